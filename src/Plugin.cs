/*
 * Loads the plugin's settings, applies every Harmony patch in this assembly, and runs a per-frame
 * driver that ticks the pull-tension limiter and the sustained pull every frame, and the bite-count
 * prune and the float-area spawner on a fixed interval. The patches here replace the bait check with a random real-bite roll, scale
 * float range and nibble force, filter fishing messages, and rescale each fish's swim range, hook
 * chance and depth band as it wakes. Two wake-time scans fill a shared map from fish prefab to one
 * native biome: spawn-system entries are indexed by their biome mask, and fish prefabs found only
 * in the network scene get a manual biome or None. Awake binds every setting before patching
 * because the patches read the static entries directly.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ChillFishing
{
    /// <summary>
    /// Holds the config entries as statics so every patch class can read them without a plugin
    /// reference; they stay null until Awake binds them.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class ChillFishingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string PluginGUID = "Quamemex.valheim.ChillFishing";
        public const string PluginName = "ChillFishing";
        public const string PluginVersion = "1.2.1";

        // --- A_Bait: replaces vanilla bait filter and slows down bite rate ---
        public static ConfigEntry<bool> IgnoreBaitFilter;
        public static ConfigEntry<float> RealBiteChance;
        public static ConfigEntry<float> NibbleForceMultiplier;
        // --- A_Bait: sustained pull on a real bite ---
        public static ConfigEntry<bool> SustainedPullEnabled;
        public static ConfigEntry<float> SustainedPullDuration;
        public static ConfigEntry<float> SustainedPullForce;
        public static ConfigEntry<float> SustainedPullInterval;

        // --- B_Safety: catch range, swim range, hook chance and depth ---
        public static ConfigEntry<float> CatchRangeMultiplier;
        public static ConfigEntry<float> SwimRangeMultiplier;
        public static ConfigEntry<bool> EqualizeBaseHookChance;
        public static ConfigEntry<float> BaseHookChanceValue;
        public static ConfigEntry<float> MinDepthMultiplier;
        public static ConfigEntry<float> MaxDepthMultiplier;

        // --- G_Tension: accumulated pull tension, independent of stamina/button-tapping ---
        public static ConfigEntry<bool> LimitContinuousPull;
        public static ConfigEntry<float> MaxContinuousPullSeconds;
        public static ConfigEntry<float> PullTensionDecayRate;

        // --- H_BiteCap: limit how many times a single float can attract new fish ---
        public static ConfigEntry<bool> LimitBitesPerFloat;
        public static ConfigEntry<int> MaxBitesPerFloat;

        // --- I_Character: per-biome-tier risk/struggle scaling at hookup time ---
        public static ConfigEntry<bool> EnableSpeciesCharacter;
        public static ConfigEntry<float> BreakDistanceTierReduction;
        public static ConfigEntry<float> EscapeDurationTierMultiplier;
        public static ConfigEntry<bool> LogHookedFishStats;

        // --- C_Spawn: custom spawn weights per biome tier (separate from progression gating) ---
        public static ConfigEntry<string> FishBiomeWeights;

        // --- E_Independent: spawn/despawn around active floats ---
        public static ConfigEntry<float> IndependentSpawnTickInterval;
        public static ConfigEntry<float> IndependentSpawnRadius;
        public static ConfigEntry<int> IndependentSpawnTargetCount;
        public static ConfigEntry<int> PerSpeciesMaxNearby;
        public static ConfigEntry<string> SpeciesCapOverrides;
        public static ConfigEntry<float> UnclassifiedFishWeight;
        public static ConfigEntry<float> IndependentIdleDespawnSeconds;
        public static ConfigEntry<float> IndependentDespawnAfterSeconds;
        public static ConfigEntry<bool> SnapSpawnToDepth;

        // --- F_Waves: dampen wave height around the player's bed spawn point ---
        public static ConfigEntry<bool> DampenWavesNearBase;
        public static ConfigEntry<float> WaveHeightMultiplierNearBase;
        public static ConfigEntry<float> WaveDampenRadius;
        public static ConfigEntry<bool> UseBossProgression;

        // --- K_Debug: verbose diagnostic logging (inventory dump, spawn/hook events...) ---
        public static ConfigEntry<bool> DebugLogging;

        // --- L_Messages: hide extra "hooked"/"wrong bait"/"lost" messages, keep line-break info ---
        public static ConfigEntry<bool> QuietFishingMessages;

        // --- N_Sitting: remain seated while using the fishing rod, and use a two-handed rod pose
        //   while seated (chair/bench) instead of resting the hands on the knees.
        public static ConfigEntry<bool> KeepSittingWhileFishing;
        public static ConfigEntry<bool> FixSitRodPose;

        // --- M_Experimental: test aquarium build piece (single-slot container + decorative fish) ---
        public static ConfigEntry<bool> EnableAquariumTest;

        /// <summary>
        /// Parsed once in Awake from FishBiomeWeights; editing that entry while the game runs does
        /// not re-parse this map.
        /// </summary>
        internal static Dictionary<Heightmap.Biome, float> ParsedBiomeWeights;
        /// <summary>
        /// Parsed once in Awake from SpeciesCapOverrides, keyed by the trimmed prefab name with
        /// case-sensitive matching.
        /// </summary>
        internal static Dictionary<string, int> ParsedSpeciesCapOverrides;

        // --- Independent spawn timer ---
        private float _independentTickTimer;

        /// <summary>
        /// Rewrites a stored value only when it is exactly equal to oldDefault, using the type's
        /// default equality. A custom value is left alone. For BaseHookChanceValue, a file holding
        /// 0.175 becomes 0.0875, while 0.2 stays 0.2. It must run after Bind, because Bind is what
        /// loads the stored value into the entry.
        /// </summary>
        private static void MigrateDefault<T>(ConfigEntry<T> entry, T oldDefault, T newDefault)
        {
            if (EqualityComparer<T>.Default.Equals(entry.Value, oldDefault))
                entry.Value = newDefault;
        }

        /// <summary>
        /// Binds every setting, parses the two string settings into lookup maps, and only then
        /// applies the patches, so no patched method can run while an entry it reads is still null.
        /// </summary>
        private void Awake()
        {
            // --- A_Bait: replaces vanilla bait filter and slows down bite rate ---
            IgnoreBaitFilter = Config.Bind("A_Bait", "IgnoreBaitFilter", true,
                "Any bait catches any fish.");
            RealBiteChance = Config.Bind("A_Bait", "RealBiteChance", 0.7f,
                "Chance (0-1) that a nibble is a real bite. Otherwise the game plays its own 'wrong bait' feedback (weak tug, no hookup) -- used here purely as a false-alarm cue, unrelated to bait.");
            NibbleForceMultiplier = Config.Bind("A_Bait", "NibbleForceMultiplier", 1.6f,
                "Multiplier for FishingFloat.m_nibbleForce -- how hard the float jerks on the initial bite.");
            // --- A_Bait: sustained pull on a real bite ---
            SustainedPullEnabled = Config.Bind("A_Bait", "SustainedPullEnabled", true,
                "On a REAL bite, keep tugging the float down repeatedly for a short window instead of one instant jerk -- makes it look like the float is actually being pulled under.");
            SustainedPullDuration = Config.Bind("A_Bait", "SustainedPullDuration", 0.4f,
                "Seconds after a real bite during which extra downward tugs are applied.");
            SustainedPullForce = Config.Bind("A_Bait", "SustainedPullForce", 3f,
                "Magnitude of each extra downward tug during the sustained-pull window.");
            SustainedPullInterval = Config.Bind("A_Bait", "SustainedPullInterval", 0.08f,
                "Seconds between extra tugs during the sustained-pull window.");

            // --- B_Safety: catch range, swim range, hook chance and depth ---
            CatchRangeMultiplier = Config.Bind("B_Safety", "CatchRangeMultiplier", 1.5f,
                "Multiplier for the radius fish notice the float (FishingFloat.m_range). 1 = vanilla.");
            SwimRangeMultiplier = Config.Bind("B_Safety", "SwimRangeMultiplier", 1.5f,
                "Multiplier for how far fish roam from their spawn point (Fish.m_swimRange). 1 = vanilla.");
            EqualizeBaseHookChance = Config.Bind("B_Safety", "EqualizeBaseHookChance", true,
                "Give ALL fish species the same bite chance (Fish.m_baseHookChance), instead of vanilla per-species values. Rarity is controlled by spawn frequency, not bite chance.");
            BaseHookChanceValue = Config.Bind("B_Safety", "BaseHookChanceValue", 0.0875f,
                "Bite chance (0-1) applied to all species when EqualizeBaseHookChance is on. Vanilla default for most fish is 0.5; this is deliberately low so bites feel earned.");
            // Runs right after the bind so the rewritten value is what every later read sees.
            MigrateDefault(BaseHookChanceValue, 0.175f, 0.0875f);
            MinDepthMultiplier = Config.Bind("B_Safety", "MinDepthMultiplier", 1.8f,
                "Multiplier for Fish.m_minDepth -- how close to the surface a fish is willing to swim. Higher = fish stay further below the surface. Still capped by actual water depth at each point.");
            MaxDepthMultiplier = Config.Bind("B_Safety", "MaxDepthMultiplier", 1.4f,
                "Multiplier for Fish.m_maxDepth -- how deep a fish is willing to go. 1 = vanilla.");

            // --- G_Tension: accumulated pull tension, independent of stamina/button-tapping ---
            LimitContinuousPull = Config.Bind("G_Tension", "LimitContinuousPull", true,
                "Force the fish to struggle (Fish.Escape) once accumulated pull 'tension' hits the threshold. Tension rises while you pull and decays while you don't -- can't be bypassed by rapidly tapping the button instead of holding, and is independent of stamina.");
            MaxContinuousPullSeconds = Config.Bind("G_Tension", "MaxContinuousPullSeconds", 3f,
                "Tension threshold, in seconds of equivalent continuous pulling, before a struggle is forced.");
            PullTensionDecayRate = Config.Bind("G_Tension", "PullTensionDecayRate", 1f,
                "How fast tension decays while not pulling, relative to how fast it rises while pulling. 1 = releasing cancels pulling 1:1. Higher = easier to recover; lower = tension lingers.");

            // --- H_BiteCap: limit how many times a single float can attract new fish ---
            LimitBitesPerFloat = Config.Bind("H_BiteCap", "LimitBitesPerFloat", true,
                "Stop a float from attracting new fish after it has already been bitten MaxBitesPerFloat times this cast. Forces recasting instead of endless nibbling on one spot.");
            MaxBitesPerFloat = Config.Bind("H_BiteCap", "MaxBitesPerFloat", 2,
                "Max bites (nibbles) allowed per single cast before the float stops attracting fish.");

            // --- I_Character: per-biome-tier risk/struggle scaling at hookup time ---
            EnableSpeciesCharacter = Config.Bind("I_Character", "EnableSpeciesCharacter", true,
                "Scale break-distance risk and struggle duration by the hooked fish's biome tier (Meadows..DeepNorth), applied at the moment of hooking (Fish.OnHooked).");
            BreakDistanceTierReduction = Config.Bind("I_Character", "BreakDistanceTierReduction", 0.08f,
                "Fraction FishingFloat.m_breakDistance shrinks per biome tier step. Later biome = less slack before the line snaps if you overpull. Clamped to never go below 40% of the original.");
            EscapeDurationTierMultiplier = Config.Bind("I_Character", "EscapeDurationTierMultiplier", 0.15f,
                "Fraction Fish.m_escapeMin/m_escapeMax grows per biome tier step. Later biome = longer struggles.");
            LogHookedFishStats = Config.Bind("I_Character", "LogHookedFishStats", false,
                "Log stamina-use fields and item quality for every hooked fish -- diagnostic, off by default.");

            // --- C_Spawn: custom spawn weights per biome tier (separate from progression gating) ---
            FishBiomeWeights = Config.Bind("C_Spawn", "FishBiomeWeights",
                "Meadows:10;Ocean:9;BlackForest:6.5;Swamp:5;Mountain:7.6;Plains:5.6;Mistlands:3.2;AshLands:1.8;DeepNorth:1",
                "Base spawn chance (0-100) by fish's native biome. Format Biome:weight separated by ';' - decimal part with '.' or ',', both work. Later biome = lower value = rarer.");

            // --- J_Progression: boss defeat gates fish availability (separate from base weight) ---
            UseBossProgression = Config.Bind("J_Progression", "UseBossProgression", true,
                "Fish only become catchable once their native biome's boss is defeated in this world (Meadows/Ocean always available). Turn off to have every species catchable from the start.");

            // --- K_Debug: verbose diagnostic logging ---
            DebugLogging = Config.Bind("K_Debug", "DebugLogging", false,
                "Verbose diagnostic logging (fish inventory dump, spawn/hook events, weight parsing). Off by default to keep the log clean; turn on for bug reports.");

            // --- L_Messages: quiet the redundant fishing messages ---
            QuietFishingMessages = Config.Bind("L_Messages", "QuietFishingMessages", true,
                "Hide the 'hooked', 'wrong bait' and 'lost the fish' on-screen messages during fishing -- only 'line broke' and the final catch message still show. Set false for vanilla message behavior.");

            // --- N_Sitting: remain seated while fishing with a rod; fix the sit-time rod pose ---
            KeepSittingWhileFishing = Config.Bind("N_Sitting", "KeepSittingWhileFishing", true,
                "Casting and reeling in (right mouse) with a fishing rod no longer makes you stand up while sitting (sit emote or chair). Moving, jumping or crouching still stands you up. Set false for vanilla behavior.");
            FixSitRodPose = Config.Bind("N_Sitting", "FixSitRodPose", true,
                "While sitting on a chair/bench with a fishing rod, hold the rod with both hands like when casting instead of resting the hands on the knees. Set false for vanilla pose.");

            // --- M_Experimental: test aquarium build piece ---
            EnableAquariumTest = Config.Bind("M_Experimental", "EnableAquariumTest", true,
                "EXPERIMENTAL, not final content: registers a test 'Aquarium' build piece (1 Crystal) with a single-slot container and a decorative fish, assembled from vanilla meshes.");

            // Parsed before the E_Independent entries are bound; it depends only on
            // FishBiomeWeights, which is already bound at this point.
            ParsedBiomeWeights = ParseWeights(FishBiomeWeights.Value);

            if (DebugLogging.Value)
            {
                foreach (var kv in ParsedBiomeWeights)
                {
                    ZLog.Log($"[ChillFishing] DIAG WEIGHT: {kv.Key} = {kv.Value}");
                }
            }

            // A missing Meadows key means the whole string is kept but the Meadows entry failed to
            // parse, usually from a misspelled biome name or a missing colon. Loading continues
            // anyway; this only warns.
            if (!ParsedBiomeWeights.ContainsKey(Heightmap.Biome.Meadows))
            {
                ZLog.LogWarning("[ChillFishing] DIAG WARNING: Meadows missing from parsed weights! Check FishBiomeWeights in .cfg for a typo.");
            }

            // --- E_Independent: spawn/despawn around active floats ---
            IndependentSpawnTickInterval = Config.Bind("E_Independent", "IndependentSpawnTickInterval", 2f,
                "How often (seconds) to check active floats and roll for a new spawn near them.");
            IndependentSpawnRadius = Config.Bind("E_Independent", "IndependentSpawnRadius", 10f,
                "Radius (meters) around the float where the target fish count is maintained.");
            IndependentSpawnTargetCount = Config.Bind("E_Independent", "IndependentSpawnTargetCount", 4,
                "Target fish count (all species combined) kept near one active float.");
            PerSpeciesMaxNearby = Config.Bind("E_Independent", "PerSpeciesMaxNearby", 1,
                "Cap on one species near a float at once, unless overridden in SpeciesCapOverrides.");
            SpeciesCapOverrides = Config.Bind("E_Independent", "SpeciesCapOverrides", "Fish1:2;Fish2:2",
                "Per-prefab cap override, format Name:cap separated by ';'. Overrides PerSpeciesMaxNearby for specific species.");
            // Parsed immediately after binding, so the map reflects the value read from the config
            // file at startup.
            ParsedSpeciesCapOverrides = ParseCapOverrides(SpeciesCapOverrides.Value);
            UnclassifiedFishWeight = Config.Bind("E_Independent", "UnclassifiedFishWeight", 2.4f,
                "Rarity weight for fish found outside the normal SpawnSystem (via ZNetScene) - their real biome is unknown, so rarity is set manually as one flat number for all of them.");
            IndependentIdleDespawnSeconds = Config.Bind("E_Independent", "IndependentIdleDespawnSeconds", 30f,
                "Seconds WITHOUT an active float nearby before despawning fish this system spawned (if not caught and not hooked). Counted from the last time a float was nearby, not from creation.");
            IndependentDespawnAfterSeconds = Config.Bind("E_Independent", "IndependentDespawnAfterSeconds", 900f,
                "Emergency age cap (seconds) regardless of nearby float activity - just in case activity tracking breaks. Keep well above IndependentIdleDespawnSeconds; this is a safety net only.");
            SnapSpawnToDepth = Config.Bind("E_Independent", "SnapSpawnToDepth", true,
                "Spawn fish already at a random depth (within its own min/max depth range) instead of at the surface. Without this, newly spawned fish swim near the surface for a while before diving.");

            // --- F_Waves: dampen wave height around the player's bed spawn point ---
            DampenWavesNearBase = Config.Bind("F_Waves", "DampenWavesNearBase", true,
                "Dampen wave height (WaterVolume.CalcWave) within WaveDampenRadius of your bed's spawn point (Game.instance.GetPlayerProfile().GetCustomSpawnPoint()). Does not affect waves elsewhere, e.g. while sailing.");
            WaveDampenRadius = Config.Bind("F_Waves", "WaveDampenRadius", 50f,
                "Radius (meters) around the bed spawn point where waves are dampened.");
            WaveHeightMultiplierNearBase = Config.Bind("F_Waves", "WaveHeightMultiplierNearBase", 0.05f,
                "Wave height multiplier in that radius. 1 = vanilla, 0 = perfectly flat. 0.05 default is near-calm, guaranteed not to flood the base.");

            // Patches every [HarmonyPatch] class in this assembly, including those defined outside
            // this file.
            new Harmony(PluginGUID).PatchAll(Assembly.GetExecutingAssembly());
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// The pull-tension limiter and the sustained pull tick every frame. The bite-count prune and
        /// the float-area spawner run only once per IndependentSpawnTickInterval.
        /// </summary>
        private void Update()
        {
            ContinuousPullLimiter.Tick();
            SustainedPull.Tick();
            _independentTickTimer += Time.deltaTime;
            // With the default of 2 seconds, this returns early on every frame until about 2
            // seconds have accumulated. A value of 0 or less lets the spawner run every frame.
            if (_independentTickTimer < IndependentSpawnTickInterval.Value) return;
            // The timer resets to zero rather than subtracting the interval, so any overshoot from
            // a long frame is dropped and ticks drift slightly later than an exact 2-second grid.
            _independentTickTimer = 0f;
            // Pruning the bite counts of destroyed floats runs first, then the spawner tops up the
            // fish around each active float.
            BiteThrottle.Prune();
            FishSwarmController.Tick();
        }

        /// <summary>
        /// The array order is the tier order, Meadows first. NormalizeToSingleBiome walks it front
        /// to back, so an earlier position wins when a mask holds several biomes.
        /// </summary>
        internal static readonly Heightmap.Biome[] BiomeProgressionOrder = {
            Heightmap.Biome.Meadows, Heightmap.Biome.Ocean, Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains,
            Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        /// <summary>
        /// Pairs a world global key with the biome that key unlocks. Meadows and Ocean have no
        /// entry, so no key gates them.
        /// </summary>
        internal static readonly (string key, Heightmap.Biome biome)[] BossProgressionTiers = {
            ("defeated_eikthyr", Heightmap.Biome.BlackForest),
            ("defeated_gdking", Heightmap.Biome.Swamp),
            ("defeated_bonemass", Heightmap.Biome.Mountain),
            ("defeated_dragon", Heightmap.Biome.Plains),
            ("defeated_goblinking", Heightmap.Biome.Mistlands),
            ("defeated_queen", Heightmap.Biome.AshLands),
            ("defeated_fader", Heightmap.Biome.DeepNorth)
        };

        /// <summary>
        /// Turns "Biome:weight;Biome:weight" into a map. A piece that does not split into exactly
        /// two parts on ':' is skipped, as is a piece whose name or number fails to parse. An empty
        /// string gives an empty map.
        /// </summary>
        private static Dictionary<Heightmap.Biome, float> ParseWeights(string csv)
        {
            var dict = new Dictionary<Heightmap.Biome, float>();
            foreach (var pair in csv.Split(';'))
            {
                var parts = pair.Split(':');
                if (parts.Length == 2)
                {
                    // Commas become dots before parsing with the invariant culture, so " 3,2 " and
                    // "3.2" both give 3.2 whatever the system locale is.
                    var valueStr = parts[1].Trim().Replace(',', '.');
                    // The biome name is matched case-insensitively, so "meadows" and "Meadows"
                    // give the same key.
                    if (Enum.TryParse(parts[0].Trim(), true, out Heightmap.Biome biome) &&
                        float.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        // Assignment by key means that if a biome appears twice, the later weight
                        // replaces the earlier one.
                        dict[biome] = value;
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Turns "Name:cap;Name:cap" into a map. The count must be a whole number, so "Fish1:2.5"
        /// fails the parse and is dropped. Unparseable pieces are skipped silently, and a repeated
        /// name keeps the last cap given.
        /// </summary>
        private static Dictionary<string, int> ParseCapOverrides(string csv)
        {
            var dict = new Dictionary<string, int>();
            foreach (var pair in csv.Split(';'))
            {
                var parts = pair.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int cap))
                {
                    dict[parts[0].Trim()] = cap;
                }
            }
            return dict;
        }
    }

    /// <summary>
    /// Takes over the bait test so that whether a nibble counts as a real bite no longer depends on
    /// the bait at all.
    /// </summary>
    [HarmonyPatch(typeof(Fish), nameof(Fish.TestBate))]
    internal static class FishTestBatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Fish __instance, FishingFloat ff, ref bool __result)
        {
            // With IgnoreBaitFilter off, returning true lets the original bait test run unchanged.
            if (!ChillFishingPlugin.IgnoreBaitFilter.Value) return true;
            // The result is a pure random roll, and the float argument is ignored. With
            // RealBiteChance at 0.7, about 7 of every 10 tests return true. A setting of 0 or
            // below never returns true, and a setting above 1 always does.
            __result = UnityEngine.Random.value < ChillFishingPlugin.RealBiteChance.Value;
            // Returning false skips the original method, so the rolled __result is what the caller
            // receives.
            return false;
        }
    }

    /// <summary>
    /// Scales each float's notice radius and nibble jerk once, when that float instance wakes.
    /// </summary>
    [HarmonyPatch(typeof(FishingFloat), "Awake")]
    internal static class FishingFloatAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(FishingFloat __instance)
        {
            float rangeMul = ChillFishingPlugin.CatchRangeMultiplier.Value;
            // The exact-1 check skips the write when the setting is the neutral value. With the
            // default 1.5, a range of 10 would become 15.
            if (rangeMul != 1f) __instance.m_range *= rangeMul;

            float nibbleMul = ChillFishingPlugin.NibbleForceMultiplier.Value;
            if (nibbleMul != 1f) __instance.m_nibbleForce *= nibbleMul;
        }
    }

    /// <summary>
    /// The explicit parameter types pick the Message(string, bool) overload.
    /// </summary>
    [HarmonyPatch(typeof(FishingFloat), "Message", new Type[] { typeof(string), typeof(bool) })]
    internal static class FishingFloatMessagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(string msg)
        {
            // Returning true lets the original message show; returning false suppresses it.
            if (!ChillFishingPlugin.QuietFishingMessages.Value) return true;
            // Null or empty messages are passed through untouched, so the original method handles
            // them as it normally would.
            if (string.IsNullOrEmpty(msg)) return true;
            // Only the exact line-broke key and keys beginning with the catch key get through.
            // Every other fishing message is dropped while QuietFishingMessages is on.
            if (msg == "$msg_fishing_linebroke") return true;
            if (msg.StartsWith("$msg_fishing_catched", StringComparison.Ordinal)) return true;
            return false;
        }
    }

    /// <summary>
    /// Rescales each fish's roaming, hook chance and depth band as the fish instance wakes.
    /// </summary>
    [HarmonyPatch(typeof(Fish), "Awake")]
    internal static class FishAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Fish __instance)
        {
            float swimMul = ChillFishingPlugin.SwimRangeMultiplier.Value;
            if (swimMul != 1f) __instance.m_swimRange *= swimMul;

            // Overwrites the hook chance instead of scaling it, so every species ends up with the
            // same value while this setting is on.
            if (ChillFishingPlugin.EqualizeBaseHookChance.Value)
                __instance.m_baseHookChance = ChillFishingPlugin.BaseHookChanceValue.Value;

            float minDepthMul = ChillFishingPlugin.MinDepthMultiplier.Value;
            float maxDepthMul = ChillFishingPlugin.MaxDepthMultiplier.Value;
            if (minDepthMul != 1f) __instance.m_minDepth *= minDepthMul;
            if (maxDepthMul != 1f) __instance.m_maxDepth *= maxDepthMul;
            // Keeps the depth band at least 0.1 wide after scaling. For example, min 2 × 1.8 = 3.6
            // against max 2 × 1.4 = 2.8 would invert the band, so min is clamped to 2.7.
            if (__instance.m_minDepth > __instance.m_maxDepth - 0.1f)
                __instance.m_minDepth = __instance.m_maxDepth - 0.1f;
        }
    }

    /// <summary>
    /// Each time a SpawnSystem wakes, records the native biome of every fish prefab found in its
    /// spawn lists.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    internal static class SpawnSystemFishIndexPatch
    {
        /// <summary>
        /// Makes the inventory dump run at most once per process, and only if debug logging was on
        /// when the first SpawnSystem woke.
        /// </summary>
        private static bool _diagDone;
        /// <summary>
        /// Each SpawnData object is indexed at most once, no matter how many SpawnSystem instances
        /// wake and list it.
        /// </summary>
        private static readonly HashSet<SpawnSystem.SpawnData> _indexed = new HashSet<SpawnSystem.SpawnData>();
        /// <summary>
        /// Shared with the ZNetScene scan. If a prefab appears in several spawn entries, the biome
        /// from the last entry indexed is the one kept.
        /// </summary>
        internal static readonly Dictionary<GameObject, Heightmap.Biome> PrefabNativeBiome = new Dictionary<GameObject, Heightmap.Biome>();

        [HarmonyPostfix]
        private static void Postfix(SpawnSystem __instance)
        {
            // A SpawnSystem with no spawn lists adds nothing to the index.
            if (__instance.m_spawnLists == null) return;

            // The dump names every prefab in this SpawnSystem's lists, not only fish, and tags the
            // fish entries with [Fish].
            if (!_diagDone && ChillFishingPlugin.DebugLogging.Value)
            {
                _diagDone = true;
                var allNames = new List<string>();
                foreach (var list in __instance.m_spawnLists)
                {
                    if (list?.m_spawners == null) continue;
                    foreach (var sd in list.m_spawners)
                    {
                        if (sd?.m_prefab == null) continue;
                        bool isFish = sd.m_prefab.GetComponent<Fish>() != null;
                        allNames.Add(sd.m_prefab.name + (isFish ? "[Fish]" : ""));
                    }
                }
                ZLog.Log($"[ChillFishing] DIAG FULL INVENTORY ({allNames.Count} entries in first SpawnSystem): " + string.Join(", ", allNames));
            }

            foreach (var list in __instance.m_spawnLists)
            {
                if (list?.m_spawners == null) continue;
                foreach (var sd in list.m_spawners)
                {
                    if (sd?.m_prefab == null) continue;
                    // Checked before the Fish lookup, so a SpawnData that was already indexed
                    // skips the component search entirely.
                    if (_indexed.Contains(sd)) continue;
                    var fish = sd.m_prefab.GetComponent<Fish>();
                    if (fish == null) continue;
                    // Only entries whose prefab carries a Fish component are marked indexed;
                    // entries for other prefabs are checked again when the next SpawnSystem wakes.
                    _indexed.Add(sd);
                    IndexFish(sd, fish);
                }
            }
        }

        /// <summary>
        /// Collapses the entry's biome mask to one biome and stores it for the prefab, overwriting
        /// any earlier value, including one set by the ZNetScene scan.
        /// </summary>
        private static void IndexFish(SpawnSystem.SpawnData spawn, Fish fishComponent)
        {
            var nativeBiome = NormalizeToSingleBiome(spawn.m_biome);

            PrefabNativeBiome[spawn.m_prefab] = nativeBiome;

            if (ChillFishingPlugin.DebugLogging.Value)
            {
                ZLog.Log($"[ChillFishing] MAPPING: prefab={spawn.m_prefab.name} -> name=\"{fishComponent.m_name}\" nativeBiome={nativeBiome}");
            }
        }

        /// <summary>
        /// Returns the earliest biome in progression order that appears in the mask. For example,
        /// Swamp|Plains gives Swamp.
        /// </summary>
        private static Heightmap.Biome NormalizeToSingleBiome(Heightmap.Biome mask)
        {
            foreach (var b in ChillFishingPlugin.BiomeProgressionOrder)
                if ((mask & b) != 0) return b;
            // A mask that shares no bit with any listed biome, such as None, falls back to
            // Meadows.
            return Heightmap.Biome.Meadows;
        }
    }

    /// <summary>
    /// Finds fish prefabs that no SpawnSystem lists and gives them a map entry, so every fish
    /// prefab ends up with a biome value.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneUnlistedFishPatch
    {
        /// <summary>
        /// Limits the scan to the first ZNetScene Awake of the process.
        /// </summary>
        private static bool _done;

        // fish that exist as prefabs but are NOT in any SpawnSystem list - no natural biome in data
        private static readonly Dictionary<string, Heightmap.Biome> ManualNativeBiome = new Dictionary<string, Heightmap.Biome>
        {
            ["Fish4_cave"] = Heightmap.Biome.Mountain
        };

        [HarmonyPostfix]
        private static void Postfix(ZNetScene __instance)
        {
            if (_done) return;
            _done = true;

            var unlisted = new List<string>();
            foreach (var name in __instance.GetPrefabNames())
            {
                var go = __instance.GetPrefab(name);
                if (go == null) continue;
                var fish = go.GetComponent<Fish>();
                if (fish == null) continue;

                // Prefabs already indexed from a spawn list keep their biome. If this scan runs
                // before any SpawnSystem wakes, its entries are later replaced, because IndexFish
                // assigns by key.
                if (SpawnSystemFishIndexPatch.PrefabNativeBiome.ContainsKey(go)) continue;

                // Prefabs named in ManualNativeBiome get that biome. Every other unlisted fish
                // gets None, which marks it as having no known biome.
                Heightmap.Biome treated = ManualNativeBiome.TryGetValue(go.name, out var manual) ? manual : Heightmap.Biome.None;
                SpawnSystemFishIndexPatch.PrefabNativeBiome[go] = treated;

                unlisted.Add($"{go.name}({treated})");
            }
            // Logged only when at least one unlisted fish was found and debug logging is on.
            if (unlisted.Count > 0 && ChillFishingPlugin.DebugLogging.Value)
                ZLog.Log($"[ChillFishing] DIAG UNLISTED FISH (found via ZNetScene, not in SpawnSystem): {string.Join(", ", unlisted)}");
        }
    }
}
