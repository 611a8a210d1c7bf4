/*
 * Holds the flag and the seated-with-rod test for the bow-draw override. The test repeats
 * KeepSittingPatch's seat checks but applies only to the local player and ignores movement and
 * button input.
 */
using HarmonyLib;

namespace ChillFishing
{
    internal static class BowDrawSitState
    {
        internal static bool Active;

        internal static bool ShouldKeepSitting(Player p)
        {
            return ChillFishingPlugin.KeepSittingWhileFishing.Value &&
                p == Player.m_localPlayer &&
                p.IsSitting() &&
                p.IsAttached() &&
                !p.InBed() &&
                p.GetDoodadController() == null &&
                KeepSittingPatch.IsHoldingFishingRod(p);
        }
    }
}
