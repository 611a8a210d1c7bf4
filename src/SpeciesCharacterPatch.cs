/*
 * When a fish is hooked, this optionally logs the fish's fight stats. Then, if species character
 * is on, it derives a tier from the first prefab whose name starts the instance's name. It scales
 * both the live bobber's break distance and the fish's escape times in place.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
    /// <summary>
    /// Species "character" via stat tweaks applied when a catch is hooked.
    ///
    /// Each fish gets a tier from the position of its biome in the configured
    /// biome progression order (unclassified fish sit in the middle). Higher
    /// tiers shorten the bobber's break distance (never below 40% of it) and
    /// lengthen the fish's escape duration.
    /// </summary>
    [HarmonyPatch(typeof(Fish), "OnHooked")]
    internal static class SpeciesCharacterPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Fish __instance, FishingFloat ff)
        {
            if (ff == null) return;

            if (ChillFishingPlugin.LogHookedFishStats.Value)
            {
                ItemDrop component = __instance.GetComponent<ItemDrop>();
                int quality = component != null ? component.m_itemData.m_quality : -1;
                ZLog.Log("[ChillFishing] HOOKED: " + __instance.gameObject.name + " quality=" + quality +
                    " staminaUse=" + __instance.m_staminaUse + " escapeStaminaUse=" + __instance.m_escapeStaminaUse +
                    " escapeMin=" + __instance.m_escapeMin + " escapeMax=" + __instance.m_escapeMax);
            }

            if (!ChillFishingPlugin.EnableSpeciesCharacter.Value) return;

            int tier = GetTier(__instance.gameObject.name);
            // A fish whose name matches no prefab gets -1 and is left unchanged.
            if (tier < 0) return;

            // Example: a reduction of 0.1 at tier 3 gives a factor of 0.7; tier 8 would give 0.2,
            // which is clamped up to 0.4.
            float breakFactor = Mathf.Max(0.4f, 1f - tier * ChillFishingPlugin.BreakDistanceTierReduction.Value);
            ff.m_breakDistance *= breakFactor;

            // Example: a multiplier of 0.25 at tier 3 stretches both escape bounds by 1.75.
            float escapeFactor = 1f + tier * ChillFishingPlugin.EscapeDurationTierMultiplier.Value;
            __instance.m_escapeMin *= escapeFactor;
            __instance.m_escapeMax *= escapeFactor;
        }

        /// <summary>
        /// Returns the index of the matched prefab's biome in BiomeProgressionOrder. An
        /// unclassified fish gets half the order's length, so 3 for a six-entry order, and a biome
        /// missing from the order gets 0.
        /// </summary>
        private static int GetTier(string instanceName)
        {
            foreach (KeyValuePair<GameObject, Heightmap.Biome> entry in SpawnSystemFishIndexPatch.PrefabNativeBiome)
            {
                if (!instanceName.StartsWith(entry.Key.name)) continue;

                if (entry.Value == Heightmap.Biome.None)
                    return ChillFishingPlugin.BiomeProgressionOrder.Length / 2;

                int index = Array.IndexOf(ChillFishingPlugin.BiomeProgressionOrder, entry.Value);
                return index >= 0 ? index : 0;
            }
            return -1;
        }
    }
}
