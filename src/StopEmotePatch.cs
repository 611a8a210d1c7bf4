/*
 * A false return skips the game's StopEmote, so the sitting emote survives while KeepSittingPatch
 * has its override raised.
 */
using HarmonyLib;

namespace ChillFishing
{
    /// <summary>
    /// Skips Player.StopEmote while the keep-sitting override is active.
    /// </summary>
    [HarmonyPatch(typeof(Player), "StopEmote")]
    internal static class StopEmotePatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            return !KeepSittingPatch.Active;
        }
    }
}
