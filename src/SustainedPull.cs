/*
 * RegisterRealBite writes per-bobber bite and pull times into two maps that Tick walks each time
 * it runs. Tick applies a downward velocity change to each recently bitten bobber, at most once
 * per interval, and drops the bobber from both maps when its window ends.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
    /// <summary>
    /// Optionally keep pulling the bobber down for a few seconds after each
    /// real (tally-counted) bite.
    ///
    /// Only counts real bites (nibbles with correctBait == true, recorded
    /// by the RPC_Nibble postfix). While a bite is recent, the bobber's
    /// rigidbody gets a downward velocity change at the configured interval
    /// until the configured duration has passed.
    /// </summary>
    internal static class SustainedPull
    {
        private static readonly Dictionary<FishingFloat, float> LastBiteTime = new Dictionary<FishingFloat, float>();
        private static readonly Dictionary<FishingFloat, float> LastPullTime = new Dictionary<FishingFloat, float>();

        /// <summary>
        /// A new bite restarts the window and zeroes the last pull time, so the next Tick pulls at
        /// once whenever Time.time is at least the interval.
        /// </summary>
        public static void RegisterRealBite(FishingFloat ff)
        {
            LastBiteTime[ff] = Time.time;
            LastPullTime[ff] = 0f;
        }

        public static void Tick()
        {
            if (!ChillFishingPlugin.SustainedPullEnabled.Value) return;
            if (LastBiteTime.Count == 0) return;

            float duration = ChillFishingPlugin.SustainedPullDuration.Value;
            float interval = ChillFishingPlugin.SustainedPullInterval.Value;
            float force = ChillFishingPlugin.SustainedPullForce.Value;

            List<FishingFloat> dead = null;
            foreach (var kvp in LastBiteTime)
            {
                FishingFloat ff = kvp.Key;
                if (ff == null)
                {
                    dead ??= new List<FishingFloat>();
                    dead.Add(ff);
                    continue;
                }

                // Expired or destroyed entries are collected and then removed from both maps after
                // the loop, which keeps the two maps keyed alike.
                if (Time.time - kvp.Value >= duration)
                {
                    dead ??= new List<FishingFloat>();
                    dead.Add(ff);
                    continue;
                }

                // Example: with interval 0.5 and duration 2, pulls land at about 0, 0.5, 1 and 1.5
                // seconds after the bite, each on the first frame Tick runs once the interval has
                // passed.
                if (Time.time - LastPullTime[ff] < interval) continue;
                LastPullTime[ff] = Time.time;

                Rigidbody body = ff.GetComponent<Rigidbody>();
                if (body != null)
                    body.AddForce(Vector3.down * force, ForceMode.VelocityChange);
            }

            if (dead != null)
            {
                foreach (FishingFloat ff in dead)
                {
                    LastBiteTime.Remove(ff);
                    LastPullTime.Remove(ff);
                }
            }
        }
    }
}
