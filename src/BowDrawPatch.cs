/*
 * Raises BowDrawSitState.Active for the span of Player.UpdateAttackBowDraw when the
 * seated-with-rod test passes; the finalizer lowers it even if that method throws.
 */
using HarmonyLib;

namespace ChillFishing
{
    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
    internal static class BowDrawPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            BowDrawSitState.Active = BowDrawSitState.ShouldKeepSitting(__instance);
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            BowDrawSitState.Active = false;
        }
    }
}
