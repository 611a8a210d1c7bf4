/*
 * After the item database wakes, this adds the aquarium recipe and hammer entry only if geometry
 * set T102.aquariumPrefab and T102.registered is still false.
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
        
        if (T102.aquariumPrefab == null)
        {
            return;
        }
        if (T102.registered)
        {
            return;
        }
        try
        {
            T102.ApplyRecipeAndRegisterInHammer(__instance);
            // Set only after success, so a throw leaves it false and the next ObjectDB Awake
            // retries.
            T102.registered = true;
        }
        catch (Exception ex)
        {
            ZLog.LogError($"[ChillFishing] Aquarium build failed (recipe/hammer stage): {ex}");
        }
    }
}
