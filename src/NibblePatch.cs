/*
 * NibblePatch runs after each nibble RPC and feeds two separate per-bobber stores, BiteThrottle
 * and SustainedPull, from the one bite event.
 */
using HarmonyLib;

namespace ChillFishing
{
    /// <summary>
    /// Counts how many fish have bitten ("nibbled") each physical FishingFloat.
    /// The tally lives in BiteThrottle, which the per-bobber cap (FindFloat
    /// postfix) reads.
    ///
    /// Only counts nibbles with correctBait == true, so wrong-bait nibbles
    /// don't consume the cap. Each counted nibble also starts a sustained pull
    /// (see SustainedPull).
    /// </summary>
    [HarmonyPatch(typeof(FishingFloat), "RPC_Nibble")]
    internal static class NibblePatch
    {
        [HarmonyPostfix]
        private static void Postfix(FishingFloat __instance, bool correctBait)
        {
            if (!correctBait) return;
            BiteThrottle.Increment(__instance);
            SustainedPull.RegisterRealBite(__instance);
        }
    }

    /// <summary>
    /// Per-bobber tally of correct-bait bites, keyed by the FishingFloat object; a bobber with no
    /// entry reads as zero.
    /// </summary>
    internal static class BiteThrottle
    {
        private static readonly System.Collections.Generic.Dictionary<FishingFloat, int> BiteCounts = new System.Collections.Generic.Dictionary<FishingFloat, int>();

        public static int GetCount(FishingFloat ff)
        {
            return BiteCounts.TryGetValue(ff, out int c) ? c : 0;
        }

        public static void Increment(FishingFloat ff)
        {
            // Going through GetCount means the first bite creates the entry with a value of 1.
            BiteCounts[ff] = GetCount(ff) + 1;
        }

        /// <summary>
        /// Drops the entries of destroyed bobbers, collecting them first because removing from the
        /// dictionary during enumeration throws.
        /// </summary>
        public static void Prune()
        {
            System.Collections.Generic.List<FishingFloat> dead = null;
            foreach (var ff in BiteCounts.Keys)
            {
                if (ff == null)
                {
                    dead ??= new System.Collections.Generic.List<FishingFloat>();
                    dead.Add(ff);
                }
            }
            if (dead != null)
            {
                foreach (var ff in dead) BiteCounts.Remove(ff);
            }
        }
    }
}
