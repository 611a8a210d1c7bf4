/*
 * Adds a SitRodPoseFixer component to each player as it wakes, checking first so that a player never gets a
 * second one.
 */
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<SitRodPoseFixer>() == null)
                __instance.gameObject.AddComponent<SitRodPoseFixer>();
        }
    }
}
