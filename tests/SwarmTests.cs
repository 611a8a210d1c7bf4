/*
 * Tests of the fish catalogue built from spawn lists, fish spawned around a fishing float,
 * candidate selection by biome weight and boss progression, wave calming near the spawn point, and
 * the debug log lines. SpawnSettings sets every shared spawn option so results do not depend on
 * earlier tests. A fish counts as new when it is missing from a snapshot of Fish.Instances taken
 * before the test acts, and each test sets the target count back to 0 and removes what it made.
 */
using UnityEngine;
using Xunit;
using Biome = Heightmap.Biome;

namespace ChillFishing.Tests;

[Collection("plugin")]
public class SwarmTests(PluginFixture plugin)
{
    /// <summary>
    /// The catalogue maps each fish prefab to a single biome.
    /// </summary>
    private static Dictionary<GameObject, Biome> Catalogue => SpawnSystemFishIndexPatch.PrefabNativeBiome;

    private static void SpawnSettings(Dictionary<Biome, float> weights, float unclassified = 40f)
    {
        ChillFishingPlugin.ParsedBiomeWeights = weights;
        ChillFishingPlugin.UnclassifiedFishWeight.Value = unclassified;
        ChillFishingPlugin.UseBossProgression.Value = true;
        ChillFishingPlugin.IndependentSpawnRadius.Value = 10f;
        ChillFishingPlugin.PerSpeciesMaxNearby.Value = 1;
        // Fish1's override of 2 lifts it above the per-species limit of 1 nearby.
        ChillFishingPlugin.ParsedSpeciesCapOverrides = new() { ["Fish1"] = 2 };
        ChillFishingPlugin.IndependentIdleDespawnSeconds.Value = 5f;
        ChillFishingPlugin.SnapSpawnToDepth.Value = true;
    }

    private static List<Fish> NewFish(HashSet<Fish> before) =>
        Fish.Instances.OfType<Fish>().Where(f => f != null && !before.Contains(f)).ToList();

    [Fact]
    public void CatalogueRecordsEachFishWithOneBiome()
    {
        // A fish listed with a set of biome flags gets one biome, e.g. Swamp | Plains becomes
        // Swamp; Boar has no Fish component and is not catalogued.
        Assert.Equal(Biome.Meadows, Catalogue[World.Fish1]);
        Assert.Equal(Biome.Swamp, Catalogue[World.Fish2]);
        Assert.Equal(Biome.Mountain, Catalogue[World.Fish4Cave]);
        Assert.Equal(Biome.None, Catalogue[World.Fish9]);
        Assert.False(Catalogue.ContainsKey(World.Boar));

        GameObject fish7 = World.FishPrefab("Fish7");
        // A later spawn list re-maps an already catalogued fish; the entries are put back
        // afterwards for the other tests.
        World.SpawnList((fish7, Biome.DeepNorth | Biome.Mistlands | Biome.AshLands), (World.Fish4Cave, Biome.Ocean | Biome.Mountain));
        Assert.Equal(Biome.Mistlands, Catalogue[fish7]);
        Assert.Equal(Biome.Ocean, Catalogue[World.Fish4Cave]);
        Catalogue[World.Fish4Cave] = Biome.Mountain;
        Catalogue.Remove(fish7);
    }

    [Fact]
    public void FishSpawnAroundAFloatUpToTheirCapsAtDepthAndDespawnWhenLeft()
    {
        SpawnSettings(new() { [Biome.Meadows] = 60f, [Biome.Swamp] = 50f });
        ChillFishingPlugin.IndependentSpawnTargetCount.Value = 4;
        var before = Fish.Instances.OfType<Fish>().ToHashSet();
        FishingFloat ff = World.Float(new Vector3(5f, World.WaterLevel, 5f));
        var seen = new HashSet<Fish>();
        // Waits up to 200 frames for three fish; each new one must lie within 10 units of the
        // float horizontally (squared distance at most 100) and inside its own depth range.
        for (int frame = 0; frame < 200 && seen.Count < 3; frame++)
        {
            PluginFixture.Frames(1, 0.1f);
            foreach (Fish fish in NewFish(before).Where(seen.Add))
            {
                Vector3 p = fish.transform.position;
                Assert.InRange((p.x - 5f) * (p.x - 5f) + (p.z - 5f) * (p.z - 5f), 0f, 100.01f);
                float depth = World.Water.GetWaterSurface(p, 1f) - p.y;
                Assert.InRange(depth, fish.m_minDepth - 0.001f, fish.m_maxDepth + 0.001f);
            }
        }
        PluginFixture.Frames(60, 0.1f);
        List<Fish> spawned = NewFish(before);
        // Even with a target of 4, only two Fish1 (their cap of 2) and one unclassified Fish9
        // appear; Fish2 is missing because the Swamp boss key is not set.
        Assert.Equal(["Fish1(Clone)", "Fish1(Clone)", "Fish9(Clone)"], spawned.Select(f => f.name).Order());

        ff.m_inWater = false;
        spawned[0].OnHooked(ff);
        // After 7 s, past the 5 s idle limit, the hooked fish must remain while every other one is
        // gone.
        PluginFixture.Frames(70, 0.1f);
        Assert.True(spawned[0] != null);
        Assert.All(spawned.Skip(1), f => Assert.True(f == null));
        ChillFishingPlugin.IndependentSpawnTargetCount.Value = 0;
        PluginFixture.Remove(spawned[0], ff);
    }

    [Fact]
    public void CandidatesFollowBossProgressionAndWeights()
    {
        SpawnSettings(new() { [Biome.Meadows] = 60f, [Biome.Swamp] = 50f, [Biome.Mountain] = 0f });
        string Candidates() => string.Join(",", ((List<(GameObject Prefab, float Weight)>)PluginFixture.CallPrivate(
            typeof(FishSwarmController), "GatherCandidates")!).Select(c => $"{c.Prefab.name}={c.Weight}").Order());

        // Without the key only the Meadows fish and the unclassified one at weight 40 appear;
        // setting the key adds Swamp, zero weights drop entries, and turning progression off
        // admits Mountain.
        Assert.Equal("Fish1=60,Fish9=40", Candidates());
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        Assert.Equal("Fish1=60,Fish2=50,Fish9=40", Candidates());
        ChillFishingPlugin.UnclassifiedFishWeight.Value = 0f;
        ChillFishingPlugin.ParsedBiomeWeights.Remove(Biome.Meadows);
        Assert.Equal("Fish2=50", Candidates());
        ChillFishingPlugin.UseBossProgression.Value = false;
        ChillFishingPlugin.ParsedBiomeWeights[Biome.Mountain] = 7f;
        Assert.Equal("Fish2=50,Fish4_cave=7", Candidates());
        ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
    }

    [Fact]
    public void NoSpawnForAFloatThatIsCrowdedNotOwnedOrOutOfWater()
    {
        SpawnSettings(new() { [Biome.Meadows] = 100f });
        ChillFishingPlugin.IndependentSpawnTargetCount.Value = 4;
        // Four fish near the first float meet the target of 4; the second float is out of water
        // and the third's view is not owned, so 5 s pass with no spawn.
        var crowd = Enumerable.Range(0, 4).Select(i => World.Copy(World.Fish9, new Vector3(-40f + i, 25f, -40f))).ToList();
        var before = Fish.Instances.OfType<Fish>().ToHashSet();
        FishingFloat crowded = World.Float(new Vector3(-40f, World.WaterLevel, -40f));
        FishingFloat dry = World.Float(new Vector3(40f, World.WaterLevel, 40f), inWater: false);
        FishingFloat other = World.Float(new Vector3(-40f, World.WaterLevel, 40f));
        other.GetComponent<ZNetView>().m_owner = false;
        PluginFixture.Frames(50, 0.1f);
        Assert.Empty(NewFish(before));
        ChillFishingPlugin.IndependentSpawnTargetCount.Value = 0;
        PluginFixture.Remove([.. crowd, crowded, dry, other]);
    }

    [Fact]
    public void WavesCalmWithinTheRadiusOfTheBed()
    {
        float Wave(Vector3 p) => WaterVolume.CalcWave(p, 10f, 3f, 1f, 1f);
        // Horizontally, near is 50 units from the spawn point at (100, 100) and far is 60 units
        // from it.
        var near = new Vector3(130f, 500f, 140f);
        var far = new Vector3(160f, 0f, 100f);
        ChillFishingPlugin.DampenWavesNearBase.Value = false;
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(new Vector3(100f, 0f, 100f));
        float rawNear = Wave(near), rawFar = Wave(far);
        Assert.NotEqual(0f, rawNear);

        ChillFishingPlugin.DampenWavesNearBase.Value = true;
        // Near the spawn point the wave is scaled to 5%; once the spawn point moves away, near is
        // also untouched.
        Assert.Equal(rawNear * 0.05f, Wave(near), 5);
        Assert.Equal(rawFar, Wave(far));
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(new Vector3(0.5f, 0f, 0.5f));
        Assert.Equal(rawNear, Wave(near));
        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(Vector3.zero);
    }

    [Fact]
    public void DebugLoggingWritesItsLinesOnlyWhenOn()
    {
        // These lines come from start and world load, which ran with debug logging on.
        Assert.Contains("DIAG WEIGHT: Ocean = 9.5", plugin.StartLog);
        Assert.Contains("DIAG FULL INVENTORY (3 entries in first SpawnSystem): Fish1[Fish], Fish2[Fish], Boar", plugin.WorldLog);
        Assert.Contains("MAPPING: prefab=Fish2 -> name=\"$animal_Fish2\" nativeBiome=Swamp", plugin.WorldLog);
        Assert.Contains("DIAG UNLISTED FISH (found via ZNetScene, not in SpawnSystem): Fish1(None), Fish2(None), Fish4_cave(Mountain), Fish9(None)", plugin.WorldLog);

        SpawnSettings(new() { [Biome.Meadows] = 100f });
        GameObject fish8 = World.FishPrefab("Fish8");
        var before = Fish.Instances.OfType<Fish>().ToHashSet();
        FishingFloat ff = World.Float(new Vector3(60f, World.WaterLevel, -60f));
        // Registers a new Meadows fish, runs 2.5 s with a target of 1, then resets the target and
        // removes the new fish, returning everything printed.
        string Run()
        {
            ChillFishingPlugin.IndependentSpawnTargetCount.Value = 1;
            string log = PluginFixture.Capture(() =>
            {
                World.SpawnList((fish8, Biome.Meadows));
                PluginFixture.Frames(25, 0.1f);
            });
            ChillFishingPlugin.IndependentSpawnTargetCount.Value = 0;
            PluginFixture.Remove([.. NewFish(before)]);
            return log;
        }

        string quiet = Run();
        Assert.DoesNotContain("[ChillFishing]", quiet);
        ChillFishingPlugin.DebugLogging.Value = true;
        string loud = Run();
        ChillFishingPlugin.DebugLogging.Value = false;
        Assert.Contains("MAPPING: prefab=Fish8", loud);
        Assert.Contains("DIAG CANDIDATES: ", loud);
        Assert.Contains("SPAWNED: Fish", loud);
        // With no boss key set, only Meadows and Ocean are unlocked.
        Assert.Contains("Boss progression unlocked biomes: Meadows, Ocean", loud);
        Catalogue.Remove(fish8);
        PluginFixture.Remove(ff);
    }
}
