/*
 * After the item database wakes, this adds the aquarium recipe and hammer entry only if geometry
 * set AquariumBuilder.aquariumPrefab and AquariumBuilder.registered is still false.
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
        
        if (AquariumBuilder.aquariumPrefab == null)
        {
            return;
        }
        if (AquariumBuilder.registered)
        {
            return;
        }
        try
        {
            AquariumBuilder.ApplyRecipeAndRegisterInHammer(__instance);
            // Set only after success, so a throw leaves it false and the next ObjectDB Awake
            // retries.
            AquariumBuilder.registered = true;
        }
        catch (Exception ex)
        {
            ZLog.LogError($"[ChillFishing] Aquarium build failed (recipe/hammer stage): {ex}");
        }
    }
}
