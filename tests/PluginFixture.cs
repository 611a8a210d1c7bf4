// Loads the plug-in once per test run through the stand-in loader, in a game folder whose config
// file holds a few stored values, and keeps what the start printed.
global using Object = UnityEngine.Object;
global using Random = UnityEngine.Random;
using System.Reflection;
using BepInEx;
using ChillFishing;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChillFishing.Tests;

[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<PluginFixture>
{
}

public sealed class PluginFixture
{
    public const string StoredConfig = """
        [A_Bait]
        RealBiteChance = often
        [K_Debug]
        DebugLogging = true
        [M_Experimental]
        EnableAquariumTest = false
        [B_Safety]
        BaseHookChanceValue = 0.175
        MaxDepthMultiplier = 1.25
        [C_Spawn]
        FishBiomeWeights = Meadow:10;ocean:9,5;Swamp:2.5;Plains;Mistlands:x
        [E_Independent]
        SpeciesCapOverrides = Fish1:2.5;Fish2:3
        """;

    public PluginFixture()
    {
        GameFolder = Path.Combine(Path.GetTempPath(), "chillfishing-" + Guid.NewGuid().ToString("N"));
        ConfigPath = Path.Combine(GameFolder, "BepInEx", "config", ChillFishingPlugin.PluginGUID + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, StoredConfig);
        Random.InitState(7);
        StartLog = Capture(() => Plugins = PluginLoader.Load(typeof(ChillFishingPlugin).Assembly, GameFolder));
        StartWeights = new(ChillFishingPlugin.ParsedBiomeWeights);
        StartCaps = new(ChillFishingPlugin.ParsedSpeciesCapOverrides);
        // The world loads with debug logging on and the aquarium off; tests switch them as needed.
        WorldLog = Capture(World.Load);
        ChillFishingPlugin.DebugLogging.Value = false;
        ChillFishingPlugin.EnableAquariumTest.Value = true;
        // Keep the float-area spawner idle unless a test asks for fish.
        ChillFishingPlugin.IndependentSpawnTargetCount.Value = 0;
    }

    public string GameFolder { get; }
    public string ConfigPath { get; }
    public string StartLog { get; }
    public string WorldLog { get; }
    public Dictionary<Heightmap.Biome, float> StartWeights { get; }
    public Dictionary<string, int> StartCaps { get; }
    public IReadOnlyList<BaseUnityPlugin> Plugins { get; private set; } = [];

    /// <summary>
    /// What the action printed to the console.
    /// </summary>
    public static string Capture(Action action)
    {
        TextWriter previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }
        return output.ToString();
    }

    /// <summary>
    /// Destroys the objects a test made, so later tests see none of them.
    /// </summary>
    public static void Remove(params Component[] parts)
    {
        foreach (Component part in parts)
            Object.Destroy(part.gameObject);
    }

    public static void Frames(int count, float dt = 0.02f)
    {
        for (int i = 0; i < count; i++)
            Engine.Step(dt);
    }

    public static object? CallPrivate(Type type, string method, params object?[] args)
    {
        try
        {
            return type.GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(null, args);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException!;
        }
    }
}
