/*
 * Keeps fish around every in-water bobber this client owns and removes the ones it spawned once
 * they stop being near a bobber. Tick runs the steps in a fixed order on each call: drop destroyed
 * entries, collect bobber positions, refresh last-seen times, despawn stale fish, then top up each
 * bobber. TrackedFish is the shared state that links these steps, and it feeds both the species
 * caps and the despawn check. The wave patch at the end works on its own and only multiplies the
 * wave value the game has already computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
    /// <summary>
    /// Proximity-triggered fish SPAWNING near active fishing bobbers.
    ///
    /// While at least one (owned) bobber is in the water, this controller gathers the
    /// known spawner prefabs, weights them by biome, and instantiates missing fish around
    /// EVERY active bobber until that bobber's own neighborhood reaches the target count.
    ///
    /// Spawned fish are tracked with a last-seen time that is refreshed while they stay
    /// near any active bobber; fish that have been away too long are despawned again.
    /// </summary>
    internal static class FishSwarmController
    {
        /// <summary>
        /// Set the first time the candidate list is logged, so the diagnostic dump appears only
        /// once even though candidates are gathered on every spawning tick.
        /// </summary>
        private static bool CandidatesLogged;
        /// <summary>
        /// Holds only fish instantiated by SpawnOne, each mapped to the Time.time it was last
        /// within the spawn radius of an active bobber; fish spawned by the game never enter this
        /// map, so they are never despawned here, yet CountFishNear still counts them.
        /// </summary>
        private static readonly Dictionary<Fish, float> TrackedFish = new Dictionary<Fish, float>();
        /// <summary>
        /// The Time.time each fish in TrackedFish was spawned at, which the emergency age cap reads.
        /// </summary>
        private static readonly Dictionary<Fish, float> SpawnTimes = new Dictionary<Fish, float>();
        /// <summary>
        /// Size of the unlocked-biome set when it was last logged; starting at -1 makes the first
        /// check log, and later checks log only when the count changes.
        /// </summary>
        private static int LastUnlockedCount = -1;

        public static void Tick()
        {
            // Despawning runs before spawning, so a fish removed this tick has already left
            // TrackedFish when the species caps are counted and no longer holds its slot.
            PruneDestroyed();
            var centers = GetActiveFloatCenters();
            RefreshLastSeen(centers);
            DespawnIdle();
            SpawnMissingFish(centers);
        }

        /// <summary>
        /// Returns the positions of bobbers that are in water and owned by this client. An empty
        /// list makes refresh and spawning return at once, while DespawnIdle still runs, so fish
        /// age out after fishing stops.
        /// </summary>
        private static List<Vector3> GetActiveFloatCenters()
        {
            var centers = new List<Vector3>();
            foreach (FishingFloat ff in FishingFloat.GetAllInstances())
            {
                if (ff == null) continue;

                ZNetView nv = ff.GetComponent<ZNetView>();
                // Only the owner simulates/spawns.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;

                if (ff.IsInWater())
                    centers.Add(ff.transform.position);
            }
            return centers;
        }

        /// <summary>
        /// Stamps Time.time on each tracked fish that is inside the radius of at least one active
        /// bobber; fish outside every radius keep their old stamp and keep aging for DespawnIdle.
        /// It iterates over a copy of the keys because assigning into the dictionary while
        /// enumerating its live key collection throws.
        /// </summary>
        private static void RefreshLastSeen(List<Vector3> activeFloatCenters)
        {
            if (activeFloatCenters.Count == 0) return;

            float radius = ChillFishingPlugin.IndependentSpawnRadius.Value;

            // Refresh last-seen for any fish still inside ANY active bobber's radius.
            foreach (Fish fish in TrackedFish.Keys.ToArray())
            {
                if (fish == null) continue;
                foreach (Vector3 center in activeFloatCenters)
                {
                    if (Vector3.Distance(fish.transform.position, center) <= radius)
                    {
                        TrackedFish[fish] = Time.time;
                        // One bobber in range is enough, so the inner loop stops at the first
                        // match.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds at most one fish per bobber per tick: it skips bobbers whose neighborhood already
        /// holds the target count, drops species that are at their cap, then rolls the remaining
        /// total weight against 100.
        /// </summary>
        private static void SpawnMissingFish(List<Vector3> activeFloatCenters)
        {
            if (activeFloatCenters.Count == 0) return;

            // Gather eligible candidates once, then apply per-bobber.
            var candidates = GatherCandidates();
            if (candidates.Count == 0) return;

            float radius = ChillFishingPlugin.IndependentSpawnRadius.Value;
            int targetCount = ChillFishingPlugin.IndependentSpawnTargetCount.Value;

            foreach (Vector3 center in activeFloatCenters)
            {
                // Only top up if THIS bobber's own neighborhood is under target.
                int haveHere = CountFishNear(center, radius);
                // The count covers every fish in range, whether spawned here or by the game, so
                // natural fish also fill the target.
                if (haveHere >= targetCount) continue;

                // Species whose cap is already reached are left out of this bobber's draw.
                var uncappedCandidates = new List<(GameObject Prefab, float Weight)>();
                foreach (var c in candidates)
                {
                    // Caps are global across all bobbers and count tracked fish only; a fish
                    // spawned for one bobber is tracked at once, so the next bobber in the loop
                    // already sees it.
                    int capForThis = GetSpeciesCap(c.Prefab);
                    if (CountActiveInstances(c.Prefab) >= capForThis) continue;
                    uncappedCandidates.Add(c);
                }
                if (uncappedCandidates.Count == 0) continue;

                // The summed weight of the remaining candidates is the chance (out of 100)
                // that this bobber gets a new fish this tick.
                float totalWeight = 0f;
                foreach (var c in uncappedCandidates) totalWeight += c.Weight;
                float biasRoll = UnityEngine.Random.Range(0f, 100f);

                // Example: uncapped weights 20 and 15 total 35, so a roll in 0 to 100 spawns a
                // fish on about 35% of ticks; a total of 100 or more always spawns.
                if (biasRoll > totalWeight) continue;

                // The bobber's own uncapped list is passed, so the weighted pick cannot choose a
                // capped species.
                SpawnOne(center, radius, uncappedCandidates);
            }
        }

        /// <summary>
        /// The override dictionary is looked up by prefab.name; a prefab without an entry falls
        /// back to the global cap.
        /// </summary>
        private static int GetSpeciesCap(GameObject prefab)
        {
            // Per-species override wins over the global PerSpeciesMaxNearby cap.
            if (ChillFishingPlugin.ParsedSpeciesCapOverrides.TryGetValue(prefab.name, out int overrideCap))
                return overrideCap;

            return ChillFishingPlugin.PerSpeciesMaxNearby.Value;
        }

        private static int CountActiveInstances(GameObject prefab)
        {
            string name = prefab.name;
            int count = 0;
            // Count tracked fish named as the prefab or as its copy, so instantiated copies of the
            // prefab are counted as the same species.
            foreach (var kvp in TrackedFish)
            {
                // A copy's name is the prefab name plus "(Clone)", so Fish1 does not count Fish10.
                if (kvp.Key != null && (kvp.Key.gameObject.name == name || kvp.Key.gameObject.name.StartsWith(name + "(Clone)")))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Starts from Meadows and Ocean, which are always open, and adds each biome whose
        /// progression global key is set in the world; without a ZoneSystem only those two are
        /// returned.
        /// </summary>
        private static HashSet<Heightmap.Biome> GetUnlockedBiomes()
        {
            var unlocked = new HashSet<Heightmap.Biome> { Heightmap.Biome.Meadows, Heightmap.Biome.Ocean };

            if (ZoneSystem.instance != null)
            {
                foreach (var (globalKey, biome) in ChillFishingPlugin.BossProgressionTiers)
                {
                    if (ZoneSystem.instance.GetGlobalKey(globalKey))
                        unlocked.Add(biome);
                }
            }

            if (ChillFishingPlugin.DebugLogging.Value && unlocked.Count != LastUnlockedCount)
            {
                LastUnlockedCount = unlocked.Count;
                ZLog.Log($"[ChillFishing] Boss progression unlocked biomes: {string.Join(", ", unlocked)}");
            }

            return unlocked;
        }

        /// <summary>
        /// Builds the weighted spawn list from every prefab and biome entry. Unclassified prefabs
        /// get the flat fallback weight; classified ones must lie in an unlocked biome when gating
        /// is on and must have a parsed biome weight. Any weight of zero or below drops the prefab.
        /// </summary>
        private static List<(GameObject Prefab, float Weight)> GatherCandidates()
        {
            var candidates = new List<(GameObject Prefab, float Weight)>();
            var skippedDebug = new List<string>();
            // A null set means no progression gate, and the biome check below then lets every
            // biome through.
            HashSet<Heightmap.Biome> unlocked = ChillFishingPlugin.UseBossProgression.Value ? GetUnlockedBiomes() : null;
            foreach (KeyValuePair<GameObject, Heightmap.Biome> entry in SpawnSystemFishIndexPatch.PrefabNativeBiome)
            {
                GameObject prefab = entry.Key;
                Heightmap.Biome biome = entry.Value;
                float weight;
                if (biome == Heightmap.Biome.None)
                {
                    // No biome classification — use a flat configurable fallback
                    // rather than excluding it outright.
                    weight = ChillFishingPlugin.UnclassifiedFishWeight.Value;
                }
                else
                {
                    // Boss-progression lock is checked against the biome the fish belongs to.
                    if (unlocked != null && !unlocked.Contains(biome))
                    {
                        skippedDebug.Add($"{prefab.name}(biome={biome}, locked)");
                        continue;
                    }

                    // Weight lookup is by biome.
                    if (!ChillFishingPlugin.ParsedBiomeWeights.TryGetValue(biome, out weight))
                    {
                        skippedDebug.Add($"{prefab.name}(biome={biome})");
                        continue;
                    }
                }

                // Negative configured weights are excluded just like zero, which keeps the totals
                // in SpawnMissingFish and PickWeighted non-negative.
                if (weight > 0f)
                    candidates.Add((prefab, weight));
                else
                    skippedDebug.Add($"{prefab.name}(biome={biome}, weight=0)");
            }

            // Skipped entries are logged only together with the first non-empty candidate list; if
            // every prefab is skipped, nothing is logged.
            if (!CandidatesLogged && candidates.Count > 0 && ChillFishingPlugin.DebugLogging.Value)
            {
                CandidatesLogged = true;
                ZLog.Log($"[ChillFishing] DIAG CANDIDATES: {string.Join(", ", candidates.ConvertAll(c => $"{c.Prefab.name}={c.Weight}"))}");

                // Logged separately and only if non-empty.
                if (skippedDebug.Count > 0)
                    ZLog.Log($"[ChillFishing] DIAG SKIPPED (no matching weight, or weight=0): {string.Join(", ", skippedDebug)}");
            }

            return candidates;
        }

        /// <summary>
        /// Picks a species and instantiates it at a random point within the radius, at the bobber's
        /// height. The new fish is tracked only if it has a Fish component; an object without one
        /// is created but never tracked or despawned here.
        /// </summary>
        private static void SpawnOne(Vector3 center, float radius, List<(GameObject Prefab, float Weight)> candidates)
        {
            GameObject pick = PickWeighted(candidates);
            if (pick == null) return;

            // insideUnitCircle returns a vector of length at most 1, so with radius 10 the fish
            // lands up to 10 units away in x and z.
            Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
            Vector3 spawnPos = center + new Vector3(offset.x, 0f, offset.y);

            GameObject instance = UnityEngine.Object.Instantiate(pick, spawnPos, Quaternion.identity);
            Fish fish = instance.GetComponent<Fish>();
            if (fish != null)
            {
                TrackedFish[fish] = Time.time;
                SpawnTimes[fish] = Time.time;
                if (ChillFishingPlugin.SnapSpawnToDepth.Value)
                    SnapToDepth(instance, fish, spawnPos);
            }

            if (ChillFishingPlugin.DebugLogging.Value)
            {
                // Counted after tracking, so the logged figure includes the fish just spawned.
                int nowCount = CountActiveInstances(pick);
                int maxCount = GetSpeciesCap(pick);
                ZLog.Log($"[ChillFishing] SPAWNED: {pick.name} at {spawnPos} (this species: {nowCount}/{maxCount}, total: {TrackedFish.Count})");
            }
        }

        /// <summary>
        /// Finds the nearest water volume by its transform position, reads the surface and ground
        /// heights at the spawn point, and moves the fish to a random depth between its minimum and
        /// the smaller of its maximum and the water depth minus its height. Example: surface 30 and
        /// ground 22 give a depth of 8; with height 1 and max depth 10 the ceiling is 7, so with
        /// min depth 2 the fish ends up between y 23 and 28.
        /// </summary>
        private static void SnapToDepth(GameObject go, Fish fish, Vector3 spawnPos)
        {
            WaterVolume nearestVolume = null;
            float nearestDistSqr = float.MaxValue;
            foreach (WaterVolume wv in WaterVolume.Instances)
            {
                float distSqr = (wv.transform.position - spawnPos).sqrMagnitude;
                if (distSqr < nearestDistSqr)
                {
                    nearestDistSqr = distSqr;
                    nearestVolume = wv;
                }
            }
            if (nearestVolume == null || ZoneSystem.instance == null) return;

            float waterSurface = nearestVolume.GetWaterSurface(spawnPos, 1f);
            if (!ZoneSystem.instance.GetSolidHeight(spawnPos, out float ground, 0)) return;

            float waterDepth = waterSurface - ground;
            float maxFeasibleDepth = Mathf.Min(fish.m_maxDepth, waterDepth - fish.m_height);
            // If even the minimum depth does not fit, the fish stays at the bobber's height.
            if (maxFeasibleDepth <= fish.m_minDepth) return;

            float depth = UnityEngine.Random.Range(fish.m_minDepth, maxFeasibleDepth);
            Vector3 pos = go.transform.position;
            pos.y = waterSurface - depth;
            go.transform.position = pos;
        }

        /// <summary>
        /// Cumulative-weight pick: it rolls in 0 to total and returns the first prefab whose
        /// running sum reaches the roll. With weights 20 and 15, a roll of 25 passes 20 and stops
        /// at 35, picking the second. It returns null only when the total is zero or below.
        /// </summary>
        private static GameObject PickWeighted(List<(GameObject Prefab, float Weight)> candidates)
        {
            float totalWeight = 0f;
            foreach (var c in candidates) totalWeight += c.Weight;
            if (totalWeight <= 0f) return null;

            float roll = UnityEngine.Random.Range(0f, totalWeight);
            float accum = 0f;
            foreach (var c in candidates)
            {
                accum += c.Weight;
                if (roll <= accum) return c.Prefab;
            }
            // Reached only when float rounding leaves the roll above the final sum; the last entry
            // is returned in that case.
            return candidates[candidates.Count - 1].Prefab;
        }

        /// <summary>
        /// Counts ALL fish within radius of a point - no exclusions.
        /// </summary>
        private static int CountFishNear(Vector3 point, float radius)
        {
            int count = 0;
            foreach (IMonoUpdater inst in Fish.Instances)
            {
                // Fish.Instances yields IMonoUpdater entries, so each one is type-tested; the null
                // check also skips fish whose Unity object has been destroyed.
                if (inst is not Fish fish || fish == null) continue;

                if (Vector3.Distance(fish.transform.position, point) <= radius)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Collects the entries of destroyed fish first and removes them after the loop, because
        /// removing from the dictionary while enumerating it throws.
        /// </summary>
        private static void PruneDestroyed()
        {
            List<Fish> dead = null;
            foreach (var kvp in TrackedFish)
            {
                if (kvp.Key == null)
                {
                    dead ??= new List<Fish>();
                    dead.Add(kvp.Key);
                }
            }
            if (dead != null)
            {
                foreach (Fish f in dead) { TrackedFish.Remove(f); SpawnTimes.Remove(f); }
            }
        }

        /// <summary>
        /// Removes every tracked, unhooked fish whose time since it was last near a bobber reaches
        /// the idle limit, or whose time since it spawned reaches the age cap, then destroys it
        /// over the network only if this client owns it: with 30 and 900, a fish goes after 30
        /// seconds away from all bobbers, or 900 seconds after it spawned even beside one.
        /// </summary>
        private static void DespawnIdle()
        {
            float idleLimit = ChillFishingPlugin.IndependentIdleDespawnSeconds.Value;
            float maxLife = ChillFishingPlugin.IndependentDespawnAfterSeconds.Value;

            List<Fish> toDespawn = null;
            foreach (var kvp in TrackedFish)
            {
                Fish fish = kvp.Key;
                if (fish == null) continue;
                // A hooked fish keeps its entry and is not despawned while on the line, however
                // old its stamp.
                if (fish.IsHooked()) continue;

                float age = Time.time - kvp.Value;
                if (age >= idleLimit || Time.time - SpawnTimes[fish] >= maxLife)
                {
                    toDespawn ??= new List<Fish>();
                    toDespawn.Add(fish);
                }
            }

            if (toDespawn == null) return;

            // Fish this client does not own are still dropped from tracking; they stay in the
            // world but are no longer counted or despawned by this controller.
            foreach (Fish f in toDespawn)
            {
                TrackedFish.Remove(f);
                SpawnTimes.Remove(f);
                ZNetView nv = f.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner())
                    nv.Destroy();
            }
        }
    }

    /// <summary>
    /// The type array selects the exact CalcWave overload that takes a Vector3 and four floats.
    /// </summary>
    [HarmonyPatch(typeof(WaterVolume), "CalcWave",
        new Type[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) })]
    internal static class WaveDampeningPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Vector3 worldPos, ref float __result)
        {
            if (!ChillFishingPlugin.DampenWavesNearBase.Value) return;
            if (Game.instance == null) return;

            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null) return;

            Vector3 basePos = profile.GetCustomSpawnPoint();
            // A spawn point within one unit of the origin counts as unset, so no dampening
            // happens.
            if (basePos.sqrMagnitude < 1f) return;

            float dx = worldPos.x - basePos.x;
            float dz = worldPos.z - basePos.z;
            // Comparing squared distances avoids a square root on every wave sample.
            float distSqr = dx * dx + dz * dz;
            float radius = ChillFishingPlugin.WaveDampenRadius.Value;

            if (distSqr <= radius * radius)
                __result *= ChillFishingPlugin.WaveHeightMultiplierNearBase.Value;
        }
    }
}
