/*
 * When a fish is hooked, this optionally logs the fish's fight stats. Then, if species character
 * is on, it derives a tier from the first prefab whose name the instance's name is or whose copy it
 * is. It scales the live bobber's break distance in place, and sets the fish's escape times to the
 * ones it had when first hooked, scaled, so a fish hooked again is not stretched twice.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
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
        /// <summary>
        /// Each fish's escape bounds as they were at its first hook, the base that every later
        /// hook scales again.
        /// </summary>
        private static readonly ConditionalWeakTable<Fish, float[]> BaseEscape = new ConditionalWeakTable<Fish, float[]>();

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
            float[] baseEscape = BaseEscape.GetValue(__instance, fish => new[] { fish.m_escapeMin, fish.m_escapeMax });
            __instance.m_escapeMin = baseEscape[0] * escapeFactor;
            __instance.m_escapeMax = baseEscape[1] * escapeFactor;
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
                if (instanceName != entry.Key.name && !instanceName.StartsWith(entry.Key.name + "(Clone)")) continue;

                if (entry.Value == Heightmap.Biome.None)
                    return ChillFishingPlugin.BiomeProgressionOrder.Length / 2;

                int index = Array.IndexOf(ChillFishingPlugin.BiomeProgressionOrder, entry.Value);
                return index >= 0 ? index : 0;
            }
            return -1;
        }
    }
}
