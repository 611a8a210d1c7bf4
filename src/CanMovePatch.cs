/*
 * While the bow-draw flag is up, turns a refused move into an allowed one unless the player is
 * teleporting, in a cutscene, staggering, or encumbered without stamina; an allowed result is
 * never changed.
 */
using HarmonyLib;

namespace ChillFishing
{
    [HarmonyPatch(typeof(Player), "CanMove")]
    internal static class CanMovePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (!BowDrawSitState.Active || __result) return;
            __result = !__instance.IsTeleporting() &&
                !__instance.InCutscene() &&
                (!__instance.IsEncumbered() || __instance.HaveStamina(0f)) &&
                !__instance.IsStaggering();
        }
    }
}
