using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
  // Per-species difficulty. A fish's tier is the place of its native biome in Mod.BiomeOrder; a
  // higher tier shortens the float's m_breakDistance and scales the fish's m_escapeMin/m_escapeMax
  // as they were at its first hook.
  [HarmonyPatch(typeof(Fish), nameof(Fish.OnHooked))]
  internal static class HookPatch
  {
    static readonly ConditionalWeakTable<Fish, float[]> BaseEscape = new ConditionalWeakTable<Fish, float[]>();

    [HarmonyPostfix]
    static void Postfix(Fish __instance, FishingFloat ff)
    {
      if (ff == null)
        return;
      if (!Mod.Species.Value)
        return;

      int tier = Tier(__instance.gameObject.name);
      if (tier < 0)
        return; // no entry in the catalogue, leave it vanilla

      // 0.4 is the floor.
      float breakMul = Mathf.Max(0.4f, 1f - tier * Mod.BreakStep.Value);
      ff.m_breakDistance *= breakMul;

      float escMul = 1f + tier * Mod.EscapeStep.Value;
      float[] baseEsc = BaseEscape.GetValue(__instance, f => new[] { f.m_escapeMin, f.m_escapeMax });
      __instance.m_escapeMin = baseEsc[0] * escMul;
      __instance.m_escapeMax = baseEsc[1] * escMul;
    }

    static int Tier(string instanceName)
    {
      foreach (var kv in CatalogPatch.NativeBiome)
      {
        string prefab = kv.Key.name;
        if (instanceName.StartsWith(prefab)
            && (instanceName.Length == prefab.Length || instanceName[prefab.Length] == '('))
        {
          // No biome sits in the middle of the ladder.
          if (kv.Value == Heightmap.Biome.None)
            return Mod.BiomeOrder.Length / 2;
          int i = Array.IndexOf(Mod.BiomeOrder, kv.Value);
          return i < 0 ? 0 : i;
        }
      }
      return -1;
    }
  }
}
