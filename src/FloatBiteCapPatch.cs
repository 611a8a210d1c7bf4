/*
 * Reads the bite tally that NibblePatch fills in BiteThrottle, so a bobber stays rejected for as
 * long as its tally remains at or above the cap.
 */
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
    /// <summary>
    /// Cap the number of fish that can bite any single physical fishing
    /// bobber (FishingFloat).
    ///
    /// Stateless gate on Fish.FindFloat's return value: once a given float has
    /// reached the configured cap, it stops being offered as the target for the
    /// current search (returns null, i.e. "no eligible bobber").
    /// </summary>
    [HarmonyPatch(typeof(Fish), "FindFloat")]
    internal static class FloatBiteCapPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref FishingFloat __result)
        {
            if (!ChillFishingPlugin.LimitBitesPerFloat.Value) return;
            if (__result == null) return;

            // Example: with a cap of 3, the bobber is refused once three bites are counted; a cap
            // of 0 refuses every bobber.
            if (BiteThrottle.GetCount(__result) >= ChillFishingPlugin.MaxBitesPerFloat.Value)
                __result = null;
        }
    }
}
