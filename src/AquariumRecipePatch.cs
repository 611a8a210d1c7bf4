/*
 * After the item database wakes, this adds the aquarium recipe and hammer entry only if geometry
 * set T102.F116 and T102.F117 is still false.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing;

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class AquariumRecipePatch
{
    [HarmonyPostfix]
    private static void Postfix(ObjectDB __instance)
    {
        if (!ChillFishingPlugin.EnableAquariumTest.Value)
        {
            return;
        }
        
        if (T102.F116 == null)
        {
            return;
        }
        if (T102.F117)
        {
            return;
        }
        try
        {
            T102.ApplyRecipeAndRegisterInHammer(__instance);
            // Set only after success, so a throw leaves it false and the next ObjectDB Awake
            // retries.
            T102.F117 = true;
        }
        catch (Exception ex)
        {
            ZLog.LogError($"[ChillFishing] Aquarium build failed (recipe/hammer stage): {ex}");
        }
    }
}
