/*
 * Checks what the plugin's start did, using the log, weights and caps that the shared fixture
 * kept: bound settings, the migrated old default, parsed config strings, and that every Harmony
 * patch method was applied. The private parsers and the migration helper are also called directly
 * by reflection on crafted input.
 */
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace ChillFishing.Tests;

[Collection("plugin")]
public class StartTests(PluginFixture plugin)
{
    [Fact]
    public void StartBindsSettingsMigratesParsesAndAppliesEveryPatch()
    {
        Assert.Single(plugin.Plugins);
        Assert.IsType<ChillFishingPlugin>(plugin.Plugins[0]);
        Assert.Contains("ChillFishing 1.2.1 loaded.", plugin.StartLog);

        // The stored 0.175 is the old default and should become 0.0875 in memory and on disk; the
        // stored 1.25 is kept, and "often" cannot be read as a number, so 0.7 is expected in its
        // place.
        Assert.Equal(0.0875f, ChillFishingPlugin.BaseHookChanceValue.Value);
        Assert.Equal(0.7f, ChillFishingPlugin.RealBiteChance.Value);
        Assert.Equal(1.25f, ChillFishingPlugin.MaxDepthMultiplier.Value);
        string file = File.ReadAllText(plugin.ConfigPath);
        Assert.Contains("BaseHookChanceValue = 0.0875", file);
        // A setting absent from the stored file is expected in the rewritten file at its default.
        Assert.Contains("KeepSittingWhileFishing = true", file);

        // From the stored string, "Meadow" names no biome, "ocean:9,5" reads as 9.5, "Plains" has
        // no value and "Mistlands:x" no number, leaving only Ocean and Swamp.
        Assert.Equal(new Dictionary<Heightmap.Biome, float> { [Heightmap.Biome.Ocean] = 9.5f, [Heightmap.Biome.Swamp] = 2.5f },
            plugin.StartWeights);
        Assert.Contains("Meadows missing from parsed weights", plugin.StartLog);
        // Fish1's 2.5 is not a whole number, so only Fish2 = 3 survives.
        Assert.Equal(new Dictionary<string, int> { ["Fish2"] = 3 }, plugin.StartCaps);

        // Every Prefix, Postfix and Finalizer on types marked HarmonyPatch; set equality with the
        // applied patches owned by the plugin's GUID means none is missing and none is extra.
        var patchMethods = typeof(ChillFishingPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any())
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            .Where(m => m.Name is "Prefix" or "Postfix" or "Finalizer")
            .ToHashSet();
        var applied = Harmony.GetAllPatchedMethods()
            .Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
            .Where(p => p.owner == ChillFishingPlugin.PluginGUID)
            .Select(p => p.PatchMethod)
            .ToHashSet();
        Assert.Equal(patchMethods, applied);
    }

    [Fact]
    public void WeightsTakeEitherDecimalMarkAnyCaseSkipBrokenPiecesAndKeepTheLastRepeat()
    {
        // Trimmed pieces parse, "3,2" is accepted, three-part, valueless, non-numeric,
        // unknown-biome and empty pieces are dropped, and the later "Meadows:7" replaces the
        // earlier 3.2.
        var weights = (Dictionary<Heightmap.Biome, float>)PluginFixture.CallPrivate(typeof(ChillFishingPlugin), "ParseWeights",
            " meadows : 3,2 ;OCEAN:1.5;Swamp:2:3;Plains;Mistlands:abc;Moon:4;;Meadows:7")!;
        Assert.Equal(new Dictionary<Heightmap.Biome, float> { [Heightmap.Biome.Meadows] = 7f, [Heightmap.Biome.Ocean] = 1.5f }, weights);
        // An empty string yields an empty map.
        Assert.Empty((Dictionary<Heightmap.Biome, float>)PluginFixture.CallPrivate(typeof(ChillFishingPlugin), "ParseWeights", "")!);
    }

    [Fact]
    public void CapsTakeWholeNumbersOnlyAndKeepTheLastRepeat()
    {
        // "2.5", "x" and a missing value are dropped; the later Fish1:5 replaces the earlier 2.
        var caps = (Dictionary<string, int>)PluginFixture.CallPrivate(typeof(ChillFishingPlugin), "ParseCapOverrides",
            " Fish1 : 2 ;Fish2:2.5;Fish3:x;Fish4;Fish1:5")!;
        Assert.Equal(new Dictionary<string, int> { ["Fish1"] = 5 }, caps);
    }

    [Fact]
    public void MigrationRewritesOnlyTheOldDefault()
    {
        string path = Path.Combine(plugin.GameFolder, "migrate.cfg");
        // One entry holds the old default and one a custom value; both are bound with the new
        // default, and only the first may change, in memory and on disk.
        File.WriteAllText(path, "[B_Safety]\nOld = 0.175\nCustom = 0.2\n");
        var file = new ConfigFile(path);
        ConfigEntry<float> old = file.Bind("B_Safety", "Old", 0.0875f, "d");
        ConfigEntry<float> custom = file.Bind("B_Safety", "Custom", 0.0875f, "d");
        MethodInfo migrate = typeof(ChillFishingPlugin).GetMethod("MigrateDefault", BindingFlags.Static | BindingFlags.NonPublic)!
            .MakeGenericMethod(typeof(float));
        migrate.Invoke(null, [old, 0.175f, 0.0875f]);
        migrate.Invoke(null, [custom, 0.175f, 0.0875f]);
        Assert.Equal(0.0875f, old.Value);
        Assert.Equal(0.2f, custom.Value);
        Assert.Contains("Old = 0.0875", File.ReadAllText(path));
    }
}
