using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
  // Bite limit.
  //
  // Counts, per float, only the nibbles that came with the right bait. Once a float has reached the
  // limit, FindFloat no longer returns it, so fish stop going for it.
  internal static class Bites
  {
    // Keyed by float; entries of destroyed floats are dropped in Prune.
    static readonly Dictionary<FishingFloat, int> s_count = new Dictionary<FishingFloat, int>();

    public static int GetCount(FishingFloat ff)
    {
      return s_count.TryGetValue(ff, out int n) ? n : 0;
    }

    public static void Increment(FishingFloat ff)
    {
      s_count[ff] = GetCount(ff) + 1;
    }

    // Only destroyed floats.
    public static void Prune()
    {
      List<FishingFloat> dead = null;
      foreach (var k in s_count.Keys)
        if (k == null)
          (dead ?? (dead = new List<FishingFloat>())).Add(k);
      if (dead != null)
        foreach (var k in dead)
          s_count.Remove(k);
    }
  }

  [HarmonyPatch(typeof(Fish), nameof(Fish.FindFloat))]
  internal static class FindFloatPatch
  {
    [HarmonyPostfix]
    static void Postfix(ref FishingFloat __result)
    {
      if (!Mod.BiteLimit.Value)
        return;
      if (__result == null)
        return;
      if (Bites.GetCount(__result) >= Mod.BiteMax.Value)
        __result = null;
    }
  }

  // Only nibbles with the right bait count, and each one starts a tug.
  [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.RPC_Nibble))]
  internal static class NibblePatch
  {
    [HarmonyPostfix]
    static void Postfix(FishingFloat __instance, bool correctBait)
    {
      if (!correctBait)
        return;
      Bites.Increment(__instance);
      Tug.Register(__instance);
    }
  }
}
