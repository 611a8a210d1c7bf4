/*
 * Keeps one tension value per owned bobber that has a fish on it, stored in PullTension and
 * updated each time Tick runs. Blocking adds elapsed time, and not blocking subtracts elapsed time
 * times the decay rate. On reaching the maximum, the fish's Escape method is called through
 * reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
    /// <summary>
    /// Optional limit on continuous pulling against a hooked fish.
    ///
    /// Holding block while a fish is on an owned bobber builds up tension; letting go
    /// makes it decay again. Once the tension reaches the configured maximum, the fish
    /// escapes (Fish.Escape) and the tension starts over.
    /// </summary>
    internal static class ContinuousPullLimiter
    {
        private static readonly Dictionary<FishingFloat, float> PullTension = new Dictionary<FishingFloat, float>();
        /// <summary>
        /// Looked up once; if the method is not found, Tick does nothing.
        /// </summary>
        private static readonly MethodInfo EscapeMethod =
            AccessTools.Method(typeof(Fish), "Escape");

        public static void Tick()
        {
            if (!ChillFishingPlugin.LimitContinuousPull.Value) return;
            if (Player.m_localPlayer == null || EscapeMethod == null) return;

            float dt = Time.deltaTime;
            float maxSeconds = ChillFishingPlugin.MaxContinuousPullSeconds.Value;
            float decayRate = ChillFishingPlugin.PullTensionDecayRate.Value;

            foreach (FishingFloat ff in FishingFloat.GetAllInstances())
            {
                if (ff == null) continue;

                ZNetView nv = ff.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;

                Fish fish = ff.GetCatch();
                if (fish == null)
                {
                    // Dropping the entry when nothing is hooked makes the next catch on this
                    // bobber start from zero.
                    PullTension.Remove(ff);
                    continue;
                }

                bool blocking = Player.m_localPlayer.IsBlocking();

                PullTension.TryGetValue(ff, out float tension);
                // Example: with a max of 10 and decay 0.5, blocking for 8 seconds and then
                // releasing for 4 leaves 8 - 2 = 6.
                tension += blocking ? dt : -dt * decayRate;
                tension = Mathf.Clamp(tension, 0f, maxSeconds);

                if (tension >= maxSeconds)
                {
                    EscapeMethod.Invoke(fish, null);
                    // Reset after the escape, so a later catch does not start at the limit.
                    tension = 0f;
                }

                PullTension[ff] = tension;
            }
        }
    }
}
