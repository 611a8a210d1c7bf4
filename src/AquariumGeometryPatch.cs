/*
 * After the scene registry wakes, this builds the aquarium geometry once when the test setting is
 * on; a non-null AquariumBuilder.aquariumPrefab skips it, and a failure is logged rather than
 * thrown.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing;

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class AquariumGeometryPatch
{
    [HarmonyPostfix]
    private static void Postfix(ZNetScene __instance)
    {
        if (!ChillFishingPlugin.EnableAquariumTest.Value)
        {
            return;
        }
        
        if (AquariumBuilder.aquariumPrefab != null)
        {
            return;
        }
        try
        {
            AquariumBuilder.BuildGeometryAndRegister(__instance);
        }
        catch (Exception ex)
        {
            ZLog.LogError($"[ChillFishing] Aquarium build failed (geometry stage): {ex}");
        }
    }
}
