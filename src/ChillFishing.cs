/*
 * Loosens and reshapes the game's fishing through Harmony patches driven by BepInEx config
 * entries, and runs its own fish spawner around the local player's active floats. Awake binds
 * every setting, parses the biome weight and species cap strings into lookup tables, and then
 * applies the patches; each patch reads the static entries at the moment the game calls it. Two
 * catalog patches fill NativeBiome with each fish prefab's native biome, and Spawner turns that
 * table into weighted spawn candidates. Update drives two per-frame ticks and, every SpawnTick
 * seconds, a spawner cycle of pruning, activity tracking, idle despawn and top-up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
    [BepInPlugin(Id, Title, Ver)]
    public class Mod : BaseUnityPlugin
    {
        /// <summary>
        /// Id is also the Harmony instance id used in Awake, so every patch applied there is
        /// registered under it.
        /// </summary>
        public const string Id = "Quamemex.valheim.ChillFishing", Title = "ChillFishing", Ver = "1.2.3";
        /// <summary>
        /// Static so the patch classes and Spawner can read settings without a plugin reference;
        /// they stay null until Awake binds them, so every reader depends on Awake having run
        /// first.
        /// </summary>
        public static ConfigEntry<bool> AnyBait, TugOn, FlatHook;
        public static ConfigEntry<float> BiteChance, NibbleForce, TugTime, TugForce, TugStep, CatchRange, SwimRange, HookChance, MinDepth, MaxDepth;
        public static ConfigEntry<bool> PullLimit, BiteLimit;
        public static ConfigEntry<float> PullMax, PullDecay;
        public static ConfigEntry<int> BiteMax;
        public static ConfigEntry<bool> Species;
        public static ConfigEntry<float> BreakStep, EscapeStep;
        public static ConfigEntry<string> Weights;
        public static ConfigEntry<float> SpawnTick, SpawnRadius, OtherWeight, IdleSecs, DespawnSecs;
        public static ConfigEntry<int> SpawnCount, SpeciesMax;
        public static ConfigEntry<string> SpeciesCaps;
        public static ConfigEntry<bool> SnapDepth;
        public static ConfigEntry<bool> CalmWaves;
        public static ConfigEntry<float> WaveMult, WaveRadius;
        public static ConfigEntry<bool> BossGate;
        public static ConfigEntry<bool> Quiet;
        public static ConfigEntry<bool> KeepSit;
        public static ConfigEntry<bool> SitPoseOn;
        public static ConfigEntry<bool> AquaOn;
        /// <summary>
        /// Filled once in Awake from Weights.Value; Candidates skips any biome that has no entry
        /// here.
        /// </summary>
        internal static Dictionary<Heightmap.Biome, float> BiomeW;
        /// <summary>
        /// Order matters only in CatalogPatch.BiomeOf, where the first listed flag found in a spawn
        /// mask wins, so earlier biomes take priority over later ones.
        /// </summary>
        internal static readonly Heightmap.Biome[] BiomeOrder = { Heightmap.Biome.Meadows, Heightmap.Biome.Ocean, Heightmap.Biome.Mountain, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
        /// <summary>
        /// Spawner.Unlocked adds a biome once its global key is set in the world; Meadows and Ocean
        /// have no entry because they are always unlocked.
        /// </summary>
        internal static readonly (string key, Heightmap.Biome biome)[] BossKeys =
        {
            ("defeated_eikthyr", Heightmap.Biome.Mountain),
            ("defeated_gdking", Heightmap.Biome.BlackForest),
            ("defeated_bonemass", Heightmap.Biome.Swamp),
            ("defeated_dragon", Heightmap.Biome.Plains),
            ("defeated_goblinking", Heightmap.Biome.Mistlands),
            ("defeated_queen", Heightmap.Biome.AshLands),
            ("defeated_fader", Heightmap.Biome.DeepNorth),
        };
        /// <summary>
        /// Keyed by exact, trimmed prefab name from SpeciesCapOverrides and read by Spawner.Cap;
        /// filled once in Awake.
        /// </summary>
        internal static Dictionary<string, int> CapMap;

        // Upgrades a config value left at the previous release's default when that default
        // has changed. Has no effect once the value has been changed in the .cfg by hand.
        private static void Migrate<T>(ConfigEntry<T> entry, T oldDefault, T newDefault)
        {
            // Uses the default equality comparer, so a float value has to match oldDefault exactly
            // to be replaced.
            if (EqualityComparer<T>.Default.Equals(entry.Value, oldDefault))
            {
                entry.Value = newDefault;
            }
        }

        /// <summary>
        /// Config.Bind returns the value already stored in the .cfg when there is one and writes
        /// the default otherwise. ParseW and ParseCaps run only after their entries are bound, and
        /// PatchAll comes last so no patch can read an unbound entry.
        /// </summary>
        void Awake()
        {
            AnyBait = Config.Bind("A_Bait", "IgnoreBaitFilter", true, "Any bait catches any fish.");
            BiteChance = Config.Bind("A_Bait", "RealBiteChance", 0.7f, "Chance (0-1) that a nibble is a real bite. Otherwise the game plays its own 'wrong bait' feedback (weak tug, no hookup) -- used here purely as a false-alarm cue, unrelated to bait.");
            NibbleForce = Config.Bind("A_Bait", "NibbleForceMultiplier", 1.6f, "Multiplier for FishingFloat.m_nibbleForce -- how hard the float jerks on the initial bite.");
            TugOn = Config.Bind("A_Bait", "SustainedPullEnabled", true, "On a REAL bite, keep tugging the float down repeatedly for a short window instead of one instant jerk -- makes it look like the float is actually being pulled under.");
            TugTime = Config.Bind("A_Bait", "SustainedPullDuration", 0.4f, "Seconds after a real bite during which extra downward tugs are applied.");
            TugForce = Config.Bind("A_Bait", "SustainedPullForce", 3f, "Magnitude of each extra downward tug during the sustained-pull window.");
            TugStep = Config.Bind("A_Bait", "SustainedPullInterval", 0.08f, "Seconds between extra tugs during the sustained-pull window.");
            CatchRange = Config.Bind("B_Safety", "CatchRangeMultiplier", 1.5f, "Multiplier for the radius fish notice the float (FishingFloat.m_range). 1 = vanilla.");
            SwimRange = Config.Bind("B_Safety", "SwimRangeMultiplier", 1.5f, "Multiplier for how far fish roam from their spawn point (Fish.m_swimRange). 1 = vanilla.");
            FlatHook = Config.Bind("B_Safety", "EqualizeBaseHookChance", true, "Give ALL fish species the same bite chance (Fish.m_baseHookChance), instead of vanilla per-species values. Rarity is controlled by spawn frequency, not bite chance.");
            HookChance = Config.Bind("B_Safety", "BaseHookChanceValue", 0.0875f, "Bite chance (0-1) applied to all species when EqualizeBaseHookChance is on. Vanilla default for most fish is 0.5; this is deliberately low so bites feel earned.");
            // A .cfg still holding the old 0.175 default is rewritten to 0.0875, while a hand-set
            // value such as 0.2 is left unchanged.
            Migrate(HookChance, 0.175f, 0.0875f);
            MinDepth = Config.Bind("B_Safety", "MinDepthMultiplier", 1.8f, "Multiplier for Fish.m_minDepth -- how close to the surface a fish is willing to swim. Higher = fish stay further below the surface. Still capped by actual water depth at each point.");
            MaxDepth = Config.Bind("B_Safety", "MaxDepthMultiplier", 1.4f, "Multiplier for Fish.m_maxDepth -- how deep a fish is willing to go. 1 = vanilla.");
            PullLimit = Config.Bind("G_Tension", "LimitContinuousPull", true, "Force the fish to struggle (Fish.Escape) once accumulated pull 'tension' hits the threshold. Tension rises while you pull and decays while you don't -- can't be bypassed by rapidly tapping the button instead of holding, and is independent of stamina.");
            PullMax = Config.Bind("G_Tension", "MaxContinuousPullSeconds", 3f, "Tension threshold, in seconds of equivalent continuous pulling, before a struggle is forced.");
            PullDecay = Config.Bind("G_Tension", "PullTensionDecayRate", 1f, "How fast tension decays while not pulling, relative to how fast it rises while pulling. 1 = releasing cancels pulling 1:1. Higher = easier to recover; lower = tension lingers.");
            BiteLimit = Config.Bind("H_BiteCap", "LimitBitesPerFloat", true, "Stop a float from attracting new fish after it has already been bitten MaxBitesPerFloat times this cast. Forces recasting instead of endless nibbling on one spot.");
            BiteMax = Config.Bind("H_BiteCap", "MaxBitesPerFloat", 2, "Max bites (nibbles) allowed per single cast before the float stops attracting fish.");
            Species = Config.Bind("I_Character", "EnableSpeciesCharacter", true, "Scale break-distance risk and struggle duration by the hooked fish's biome tier (Meadows..DeepNorth), applied at the moment of hooking (Fish.OnHooked).");
            BreakStep = Config.Bind("I_Character", "BreakDistanceTierReduction", 0.08f, "Fraction FishingFloat.m_breakDistance shrinks per biome tier step. Later biome = less slack before the line snaps if you overpull. Clamped to never go below 40% of the original.");
            EscapeStep = Config.Bind("I_Character", "EscapeDurationTierMultiplier", 0.15f, "Fraction Fish.m_escapeMin/m_escapeMax grows per biome tier step. Later biome = longer struggles.");
            Weights = Config.Bind("C_Spawn", "FishBiomeWeights", "Meadows:10;Ocean:9;BlackForest:6.5;Swamp:5;Mountain:7.6;Plains:5.6;Mistlands:3.2;AshLands:1.8;DeepNorth:1", "Base spawn chance (0-100) by fish's native biome. Format Biome:weight separated by ';' - decimal part with '.' or ',', both work. Later biome = lower value = rarer.");
            BossGate = Config.Bind("J_Progression", "UseBossProgression", true, "Fish only become catchable once their native biome's boss is defeated in this world (Meadows/Ocean always available). Turn off to have every species catchable from the start.");
            Quiet = Config.Bind("L_Messages", "QuietFishingMessages", true, "Hide the 'hooked', 'wrong bait' and 'lost the fish' on-screen messages during fishing -- only 'line broke' and the final catch message still show. Set false for vanilla message behavior.");
            KeepSit = Config.Bind("N_Sitting", "KeepSittingWhileFishing", true, "Casting and reeling in (right mouse) with a fishing rod no longer makes you stand up while sitting (sit emote or chair). Moving, jumping or crouching still stands you up. Set false for vanilla behavior.");
            SitPoseOn = Config.Bind("N_Sitting", "FixSitRodPose", true, "While sitting on a chair/bench with a fishing rod, hold the rod with both hands like when casting instead of resting the hands on the knees. Set false for vanilla pose.");
            AquaOn = Config.Bind("M_Experimental", "EnableAquariumTest", true, "EXPERIMENTAL, not final content: registers a test 'Aquarium' build piece (1 Crystal) with a single-slot container and a decorative fish, assembled from vanilla meshes.");
            // Pairs that fail to parse are dropped without a message; only a missing Meadows entry
            // produces a warning, and any other missing biome simply never spawns.
            BiomeW = ParseW(Weights.Value);
            if (!BiomeW.ContainsKey(Heightmap.Biome.Meadows)) ZLog.LogWarning("[ChillFishing] Meadows is missing from FishBiomeWeights, check the .cfg.");

            SpawnTick = Config.Bind("E_Independent", "IndependentSpawnTickInterval", 2f, "How often (seconds) to check active floats and roll for a new spawn near them.");
            SpawnRadius = Config.Bind("E_Independent", "IndependentSpawnRadius", 10f, "Radius (meters) around the float where the target fish count is maintained.");
            SpawnCount = Config.Bind("E_Independent", "IndependentSpawnTargetCount", 4, "Target fish count (all species combined) kept near one active float.");
            SpeciesMax = Config.Bind("E_Independent", "PerSpeciesMaxNearby", 1, "Cap on one species near a float at once, unless overridden in SpeciesCapOverrides.");
            SpeciesCaps = Config.Bind("E_Independent", "SpeciesCapOverrides", "Fish1:2;Fish2:2", "Per-prefab cap override, format Name:cap separated by ';'. Overrides PerSpeciesMaxNearby for specific species.");
            // A malformed override is skipped, so that species falls back to PerSpeciesMaxNearby.
            CapMap = ParseCaps(SpeciesCaps.Value);
            OtherWeight = Config.Bind("E_Independent", "UnclassifiedFishWeight", 2.4f, "Rarity weight for fish found outside the normal SpawnSystem (via ZNetScene) - their real biome is unknown, so rarity is set manually as one flat number for all of them.");
            IdleSecs = Config.Bind("E_Independent", "IndependentIdleDespawnSeconds", 30f, "Seconds WITHOUT an active float nearby before despawning fish this system spawned (if not caught and not hooked). Counted from the last time a float was nearby, not from creation.");
            DespawnSecs = Config.Bind("E_Independent", "IndependentDespawnAfterSeconds", 900f, "Emergency age cap (seconds) regardless of nearby float activity - just in case activity tracking breaks. Keep well above IndependentIdleDespawnSeconds; this is a safety net only.");
            SnapDepth = Config.Bind("E_Independent", "SnapSpawnToDepth", true, "Spawn fish already at a random depth (within its own min/max depth range) instead of at the surface. Without this, newly spawned fish swim near the surface for a while before diving.");
            CalmWaves = Config.Bind("F_Waves", "DampenWavesNearBase", true, "Dampen wave height (WaterVolume.CalcWave) within WaveDampenRadius of your bed's spawn point (Game.instance.GetPlayerProfile().GetCustomSpawnPoint()). Does not affect waves elsewhere, e.g. while sailing.");
            WaveRadius = Config.Bind("F_Waves", "WaveDampenRadius", 50f, "Radius (meters) around the bed spawn point where waves are dampened.");
            WaveMult = Config.Bind("F_Waves", "WaveHeightMultiplierNearBase", 0.05f, "Wave height multiplier in that radius. 1 = vanilla, 0 = perfectly flat. 0.05 default is near-calm, guaranteed not to flood the base.");

            // Applies the [HarmonyPatch] classes in this assembly, including the bait, float,
            // message, fish and catalog patches below.
            new Harmony(Id).PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo("ChillFishing 1.2.3 loaded.");
        }

        // MonoBehaviour.Update is Unity's per-frame hook. Tension.Tick and Tug.Tick are
        // intentionally driven every frame; Spawner only does real work every SpawnTick seconds.
        void Update()
        {
            Tension.Tick();
            Tug.Tick();
            // Accumulates frame time until SpawnTick is reached. Because the counter is reset to
            // zero instead of being reduced by the interval, any overshoot is lost: with SpawnTick
            // 2 and 0.7 s frames, the cycle runs after 2.1 s.
            _tick += Time.deltaTime;
            if (_tick < SpawnTick.Value) return;
            _tick = 0f;
            Bites.Prune();
            Spawner.Tick();
        }
        /// <summary>
        /// Seconds accumulated since the last spawner cycle.
        /// </summary>
        private float _tick;

        /// <summary>
        /// Splits on ';' and then ':', trims both sides, accepts biome names in any letter case,
        /// and reads the weight with the invariant culture after turning ',' into '.'. For example
        /// "Swamp:5,5" yields Swamp = 5.5. A piece without exactly one ':' is skipped, and a
        /// repeated biome keeps its last value.
        /// </summary>
        static Dictionary<Heightmap.Biome, float> ParseW(string csv)
        {
            var d = new Dictionary<Heightmap.Biome, float>();
            foreach (var part in csv.Split(';'))
            {
                var kv = part.Split(':');
                if (kv.Length != 2) continue;
                var ws = kv[1].Trim().Replace(',', '.');
                if (Enum.TryParse(kv[0].Trim(), true, out Heightmap.Biome b) && float.TryParse(ws, NumberStyles.Float, CultureInfo.InvariantCulture, out var w)) d[b] = w;
            }
            return d;
        }

        // Same "Name:value;Name:value" shape as ParseW, but values are ints (per-prefab spawn caps).
        static Dictionary<string, int> ParseCaps(string csv)
        {
            var d = new Dictionary<string, int>();
            foreach (var part in csv.Split(';'))
            {
                var kv = part.Split(':');
                if (kv.Length != 2) continue;
                // The value must be a plain integer, so "Fish1:2.5" is skipped. Names stay
                // case-sensitive, and a repeated name keeps its last value.
                if (int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var c)) d[kv[0].Trim()] = c;
            }
            return d;
        }
    }

    /// <summary>
    /// A prefix on Fish.TestBate that returns false skips the original method, so __result alone
    /// decides the outcome.
    /// </summary>
    [HarmonyPatch(typeof(Fish), "TestBate")]
    static class BaitPatch
    {
        [HarmonyPrefix]
        static bool Prefix(Fish __instance, FishingFloat ff, ref bool __result)
        {
            // With AnyBait off, returning true lets the game's own check run unchanged.
            if (!Mod.AnyBait.Value) return true;
            // Skips vanilla tier/bait logic entirely; ff/__instance unused intentionally.
            __result = UnityEngine.Random.value < Mod.BiteChance.Value;
            return false;
        }
    }

    /// <summary>
    /// Runs after FishingFloat.Awake, so the multipliers are applied once to each float instance; a
    /// multiplier of exactly 1 is skipped. For example, a range of 10 with CatchRange 1.5 becomes
    /// 15.
    /// </summary>
    [HarmonyPatch(typeof(FishingFloat), "Awake")]
    static class FloatPatch
    {
        [HarmonyPostfix]
        static void Postfix(FishingFloat __instance)
        {
            var m = Mod.CatchRange.Value;
            if (m != 1f) __instance.m_range *= m;
            var nf = Mod.NibbleForce.Value;
            if (nf != 1f) __instance.m_nibbleForce *= nf;
        }
    }

    /// <summary>
    /// Targets the Message(string, bool) overload. Returning false suppresses a message, so with
    /// Quiet on the only messages shown are empty ones, the line-broke key, and keys beginning with
    /// the catched prefix, matched ordinally; every other message is dropped.
    /// </summary>
    [HarmonyPatch(typeof(FishingFloat), "Message", typeof(string), typeof(bool))]
    static class MsgPatch
    {
        [HarmonyPrefix]
        static bool Prefix(string msg)
        {
            if (!Mod.Quiet.Value) return true;
            if (string.IsNullOrEmpty(msg)) return true;
            if (msg == "$msg_fishing_linebroke") return true;
            if (msg.StartsWith("$msg_fishing_catched", StringComparison.Ordinal)) return true;
            return false;
        }
    }

    /// <summary>
    /// Runs after Fish.Awake on each fish instance. It scales swim range and depths, optionally
    /// overwrites the hook chance, and then keeps minDepth at least 0.1 below maxDepth.
    /// </summary>
    [HarmonyPatch(typeof(Fish), "Awake")]
    static class FishPatch
    {
        [HarmonyPostfix]
        static void Postfix(Fish __instance)
        {
            var m = Mod.SwimRange.Value;
            if (m != 1f) __instance.m_swimRange *= m;
            if (Mod.FlatHook.Value) __instance.m_baseHookChance = Mod.HookChance.Value;
            var mind = Mod.MinDepth.Value;
            var maxd = Mod.MaxDepth.Value;
            if (mind != 1f) __instance.m_minDepth *= mind;
            if (maxd != 1f) __instance.m_maxDepth *= maxd;
            // For example, min 2 and max 2.5 with multipliers 1.8 and 1.4 give 3.6 and 3.5, so min
            // is clamped to 3.4. Min 1 and max 2 give 1.8 and 2.8 and need no clamp.
            if (__instance.m_minDepth > __instance.m_maxDepth - 0.1f) __instance.m_minDepth = __instance.m_maxDepth - 0.1f;
        }
    }

    /// <summary>
    /// After each SpawnSystem wakes, records every fish prefab in its spawn lists together with a
    /// single native biome, which Spawner uses for boss gating and weights.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    static class CatalogPatch
    {
        /// <summary>
        /// Keyed by prefab. Biome.None marks fish added by ExtraFishPatch whose biome is unknown,
        /// and Candidates weights those with OtherWeight.
        /// </summary>
        internal static readonly Dictionary<GameObject, Heightmap.Biome> NativeBiome = new Dictionary<GameObject, Heightmap.Biome>();
        /// <summary>
        /// Ensures each SpawnData entry is processed only once, even when several SpawnSystem
        /// instances wake.
        /// </summary>
        static readonly HashSet<SpawnSystem.SpawnData> s_patched = new HashSet<SpawnSystem.SpawnData>();

        [HarmonyPostfix]
        static void Postfix(SpawnSystem __instance)
        {
            if (__instance.m_spawnLists == null) return;
            foreach (var list in __instance.m_spawnLists)
            {
                if (list?.m_spawners == null) continue;
                foreach (var sd in list.m_spawners)
                {
                    if (sd?.m_prefab == null || s_patched.Contains(sd)) continue;
                    if (sd.m_prefab.GetComponent<Fish>() == null) continue;
                    s_patched.Add(sd);
                    // Assigned unconditionally, so this overwrites a None entry left earlier by
                    // ExtraFishPatch. If a prefab appears in several entries, the last one visited
                    // sets its biome.
                    NativeBiome[sd.m_prefab] = BiomeOf(sd.m_biome);
                }
            }
        }

        /// <summary>
        /// Reduces a biome flag mask to one biome. For example, Swamp|Mistlands gives Swamp because
        /// Swamp comes first in BiomeOrder. A mask containing none of the listed flags falls back
        /// to Meadows.
        /// </summary>
        static Heightmap.Biome BiomeOf(Heightmap.Biome mask)
        {
            foreach (var b in Mod.BiomeOrder) if ((mask & b) != 0) return b;
            return Heightmap.Biome.Meadows;
        }
    }

    /// <summary>
    /// Catches fish prefabs that no SpawnSystem list contains. s_scanned limits the scan to the
    /// first ZNetScene.Awake in the process.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class ExtraFishPatch
    {
        /// <summary>
        /// Fish named here get a real biome instead of None, so they are boss-gated and weighted
        /// like catalog fish; for example, Fish4_cave uses Swamp's weight.
        /// </summary>
        static readonly Dictionary<string, Heightmap.Biome> Known = new Dictionary<string, Heightmap.Biome>
        {
            { "Fish4_cave", Heightmap.Biome.Swamp },
        };
        static bool s_scanned;

        [HarmonyPostfix]
        static void Postfix(ZNetScene __instance)
        {
            if (s_scanned) return;
            s_scanned = true;
            foreach (var name in __instance.GetPrefabNames())
            {
                var go = __instance.GetPrefab(name);
                if (go == null || go.GetComponent<Fish>() == null) continue;
                // Prefabs already catalogued by CatalogPatch keep their biome.
                if (CatalogPatch.NativeBiome.ContainsKey(go)) continue;
                var b = Known.TryGetValue(go.name, out var k) ? k : Heightmap.Biome.None;
                CatalogPatch.NativeBiome[go] = b;
            }
        }
    }

    /// <summary>
    /// Holds the only fish this system spawned. s_near maps each one to the last Time.time it was
    /// within SpawnRadius of an active float, and s_born maps it to its spawn time; both get their
    /// keys in SpawnOne and lose them together.
    /// </summary>
    static class Spawner
    {
        static readonly Dictionary<Fish, float> s_near = new Dictionary<Fish, float>();
        static readonly Dictionary<Fish, float> s_born = new Dictionary<Fish, float>(); // spawn time, for the age cap

        /// <summary>
        /// Prune runs first so later steps see only live fish. Touch refreshes activity before
        /// DespawnIdle checks it, and TopUp runs last so its counts already reflect this cycle's
        /// despawns.
        /// </summary>
        public static void Tick()
        {
            Prune();
            var floats = Centers();
            // DespawnIdle runs even with no floats nearby so spawned fish still age out.
            Touch(floats);
            DespawnIdle();
            TopUp(floats);
        }

        /// <summary>
        /// Returns the positions of floats that this client owns through its ZNetView and that are
        /// in water, so each client spawns only around its own floats.
        /// </summary>
        static List<Vector3> Centers()
        {
            var r = new List<Vector3>();
            foreach (var ff in FishingFloat.GetAllInstances())
            {
                if (ff == null) continue;
                var nview = ff.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;
                if (!ff.IsInWater()) continue;
                r.Add(ff.transform.position);
            }
            return r;
        }

        /// <summary>
        /// Refreshes the activity time of each tracked fish that is within SpawnRadius of any
        /// active float. Keys are copied with ToArray because the loop writes to s_near while
        /// iterating.
        /// </summary>
        static void Touch(List<Vector3> activeFloatCenters)
        {
            if (activeFloatCenters.Count == 0) return;
            var radius = Mod.SpawnRadius.Value;
            foreach (var f in s_near.Keys.ToArray())
            {
                if (f == null) continue;
                foreach (var c in activeFloatCenters)
                {
                    // This is a 3D distance, so depth counts: with radius 10, a fish 6 m below the
                    // float is in range only if its horizontal offset is at most 8 m.
                    if (Vector3.Distance(f.transform.position, c) <= radius)
                    {
                        s_near[f] = Time.time;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Attempts at most one spawn per float per cycle. The float must be below SpawnCount fish
        /// nearby, and at least one species must be under its cap.
        /// </summary>
        static void TopUp(List<Vector3> activeFloatCenters)
        {
            if (activeFloatCenters.Count == 0) return;
            var candidates = Candidates();
            if (candidates.Count == 0) return;
            var radius = Mod.SpawnRadius.Value;
            var want = Mod.SpawnCount.Value;
            foreach (var c in activeFloatCenters)
            {
                var have = CountNear(c, radius);
                if (have >= want) continue;
                var eligible = new List<(GameObject prefab, float w)>();
                foreach (var cand in candidates)
                {
                    var cap = Cap(cand.prefab);
                    // CountOf counts every tracked spawned fish of that species wherever it is,
                    // not only those near this float. A fish spawned for one float is visible to
                    // the next float's check in the same loop.
                    if (CountOf(cand.prefab) < cap) eligible.Add(cand);
                }
                if (eligible.Count == 0) continue;
                float total = 0f;
                foreach (var x in eligible) total += x.w;
                // The summed weight acts as a percent chance. With only Meadows 10 and Ocean 9
                // eligible, a float spawns in about 19% of cycles; a total of 100 or more spawns
                // every cycle.
                if (UnityEngine.Random.Range(0f, 100f) > total) continue;
                SpawnOne(c, radius, eligible);
            }
        }

        /// <summary>
        /// An exact prefab-name match in CapMap overrides SpeciesMax; a cap of 0 excludes that
        /// species entirely.
        /// </summary>
        static int Cap(GameObject prefab)
        {
            return Mod.CapMap.TryGetValue(prefab.name, out var ov) ? ov : Mod.SpeciesMax.Value;
        }

        static int CountOf(GameObject prefab)
        {
            // Instantiate appends "(Clone)" to the prefab name, so match on that suffix too.
            var name = prefab.name; int n = 0;
            foreach (var kv in s_near)
            {
                if (kv.Key == null) continue;
                var goName = kv.Key.gameObject.name;
                // Matches "Fish1(Clone)" for prefab Fish1 but not "Fish10(Clone)", because the
                // full "(Clone)" suffix is required directly after the name.
                if (goName == name || goName.StartsWith(name + "(Clone)")) n++;
            }
            return n;
        }

        /// <summary>
        /// Without a ZoneSystem instance, only Meadows and Ocean are returned.
        /// </summary>
        static HashSet<Heightmap.Biome> Unlocked()
        {
            var u = new HashSet<Heightmap.Biome> { Heightmap.Biome.Meadows, Heightmap.Biome.Ocean };
            if (ZoneSystem.instance != null)
            {
                foreach (var (key, biome) in Mod.BossKeys)
                {
                    if (ZoneSystem.instance.GetGlobalKey(key)) u.Add(biome);
                }
            }
            return u;
        }

        /// <summary>
        /// Builds the weighted species list. Fish with a None biome bypass both boss gating and
        /// BiomeW and use OtherWeight, and any weight at or below zero removes a species, so a
        /// weight of 0 switches it off.
        /// </summary>
        static List<(GameObject prefab, float w)> Candidates()
        {
            var c = new List<(GameObject, float)>();
            var unlocked = Mod.BossGate.Value ? Unlocked() : null;
            foreach (var kv in CatalogPatch.NativeBiome)
            {
                float w;
                if (kv.Value == Heightmap.Biome.None)
                {
                    // Fallback scan: biome is unknown, rarity is one flat manual number.
                    w = Mod.OtherWeight.Value;
                }
                else
                {
                    if (unlocked != null && !unlocked.Contains(kv.Value)) continue;
                    if (!Mod.BiomeW.TryGetValue(kv.Value, out w)) continue;
                }
                if (w > 0f) c.Add((kv.Key, w));
            }
            return c;
        }

        /// <summary>
        /// Places the fish at a uniformly random point inside a horizontal disc around the float,
        /// at the float's height. Both dictionaries get the same timestamp, so idle time and age
        /// both start at spawn.
        /// </summary>
        static void SpawnOne(Vector3 center, float radius, List<(GameObject prefab, float w)> candidates)
        {
            var pick = Pick(candidates);
            if (pick == null) return;
            var offset = UnityEngine.Random.insideUnitCircle * radius;
            var p = center + new Vector3(offset.x, 0f, offset.y);
            var go = UnityEngine.Object.Instantiate(pick, p, Quaternion.identity);
            var fish = go.GetComponent<Fish>();
            if (fish != null)
            {
                s_near[fish] = Time.time;
                s_born[fish] = Time.time;
                if (Mod.SnapDepth.Value) Snap(go, fish, p);
            }
        }

        // Vanilla fish spawn near the surface and take a while to dive to their own minDepth/maxDepth band.
        static void Snap(GameObject go, Fish fish, Vector3 spawnPos)
        {
            // Chooses the WaterVolume whose transform is nearest; squared distance gives the same
            // ordering without a square root.
            WaterVolume water = null; float best = float.MaxValue;
            foreach (var wv in WaterVolume.Instances)
            {
                float d = (wv.transform.position - spawnPos).sqrMagnitude;
                if (d < best) { best = d; water = wv; }
            }
            if (water == null || ZoneSystem.instance == null) return;
            float surface = water.GetWaterSurface(spawnPos, 1f);
            if (!ZoneSystem.instance.GetSolidHeight(spawnPos, out float floor, 0)) return;
            float depth = surface - floor;
            // For example, with surface 30, floor 24, m_height 0.5, m_maxDepth 4 and m_minDepth
            // 1.8, maxD is min(4, 5.5) = 4, so the fish is moved to a height between 26 and 28.2.
            // If maxD does not exceed minDepth, the fish stays at float height.
            float maxD = Mathf.Min(fish.m_maxDepth, depth - fish.m_height);
            if (maxD <= fish.m_minDepth) return;
            float y = UnityEngine.Random.Range(fish.m_minDepth, maxD);
            var pos = go.transform.position; pos.y = surface - y; go.transform.position = pos;
        }

        /// <summary>
        /// Weighted roulette selection. With weights 10 and 9, the total is 19 and a roll of 12
        /// passes 10 but not 19, so the second prefab is chosen. The final return covers a roll
        /// left just above the last running sum by float rounding.
        /// </summary>
        static GameObject Pick(List<(GameObject prefab, float w)> candidates)
        {
            float total = 0f;
            foreach (var c in candidates) total += c.w;
            if (total <= 0f) return null;
            float roll = UnityEngine.Random.Range(0f, total);
            float acc = 0f;
            foreach (var c in candidates)
            {
                acc += c.w;
                if (roll <= acc) return c.prefab;
            }
            return candidates[candidates.Count - 1].prefab;
        }

        static int CountNear(Vector3 point, float radius)
        {
            int n = 0;
            // Count every fish near this float, not just the ones Spawner itself spawned -- otherwise
            // vanilla-spawned fish don't suppress Spawner's TopUp, and two systems mask each other.
            foreach (var u in Fish.Instances)
            {
                var f = u as Fish;
                // The first check catches entries that are not Fish, because the as-cast yields a
                // real null; the second catches Fish that Unity has already destroyed.
                if ((object)f == null || f == null) continue;
                if (Vector3.Distance(f.transform.position, point) <= radius) n++;
            }
            return n;
        }

        /// <summary>
        /// Dead keys are collected first and removed afterwards, because removing entries while
        /// enumerating a Dictionary throws. The list is allocated only when something is actually
        /// dead.
        /// </summary>
        static void Prune()
        {
            List<Fish> dead = null;
            foreach (var kv in s_near)
            {
                // "== null" covers both real null AND Unity-destroyed (fake-null) references.
                if (kv.Key == null) (dead ?? (dead = new List<Fish>())).Add(kv.Key);
            }
            if (dead != null) foreach (var k in dead) { s_near.Remove(k); s_born.Remove(k); }
        }

        /// <summary>
        /// Hooked fish are never removed. Others go once idle time reaches IdleSecs or age reaches
        /// DespawnSecs: with IdleSecs 30, a fish last near a float at t=100 is removed on the first
        /// cycle at or after t=130.
        /// </summary>
        static void DespawnIdle()
        {
            var idleLimit = Mod.IdleSecs.Value;
            var emergencyLimit = Mod.DespawnSecs.Value;
            List<Fish> dead = null;
            foreach (var kv in s_near)
            {
                var fish = kv.Key;
                if (fish == null || fish.IsHooked()) continue;
                var idle = Time.time - kv.Value;
                if (idle >= idleLimit || Time.time - s_born[fish] >= emergencyLimit)
                {
                    (dead ?? (dead = new List<Fish>())).Add(fish);
                }
            }
            if (dead == null) return;
            foreach (var fish in dead)
            {
                // Tracking is dropped before the ownership check, so a fish this client no longer
                // owns is forgotten but not destroyed here.
                s_near.Remove(fish);
                s_born.Remove(fish);
                var nview = fish.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.IsOwner()) nview.Destroy();
            }
        }
    }
}
