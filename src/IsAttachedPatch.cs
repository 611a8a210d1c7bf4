/*
 * While the bow-draw flag is up, reports the player as not attached, whatever the game computed.
 */
using HarmonyLib;

namespace ChillFishing
{
    [HarmonyPatch(typeof(Player), "IsAttached")]
    internal static class IsAttachedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (BowDrawSitState.Active) __result = false;
        }
    }
}
