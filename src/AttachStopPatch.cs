/*
 * A false return skips AttachStop, so the player stays on the seat while the keep-sitting flag is
 * up during SetControls.
 */
using HarmonyLib;

namespace ChillFishing
{
    /// <summary>
    /// Skips Player.AttachStop while the keep-sitting override is active.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AttachStop")]
    internal static class AttachStopPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            return !KeepSittingPatch.Active;
        }
    }
}
