/*
 * Checks the plugin's changes to fish and float tuning. Spawn runs setUp on a fresh prefab's
 * component and only then instantiates it, so the copy wakes with those base values and the
 * plugin's wake-time scaling shows on the clone. Each test sets the config values it needs,
 * asserts, puts changed settings back to the shared values and removes what it spawned.
 */
using UnityEngine;
using Xunit;

namespace ChillFishing.Tests;

[Collection("plugin")]
public class BiteAndTuningTests
{
    private static T Spawn<T>(string name, Action<T> setUp) where T : Component
    {
        GameObject prefab = Engine.Prefab(name);
        setUp(prefab.AddComponent<T>());
        return Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<T>();
    }

    /// <summary>
    /// Counts how many of rolls calls to TestBate bite; each call is a separate roll.
    /// </summary>
    private static int Bites(Fish fish, FishingFloat ff, int rolls) =>
        Enumerable.Range(0, rolls).Count(_ => fish.TestBate(ff));

    [Fact]
    public void AnyBaitCatchesByTheRealBiteRoll()
    {
        Fish fish = Spawn<Fish>("Fish1", f => f.m_bait = "FishingBaitForest");
        FishingFloat ff = Spawn<FishingFloat>("FishingFloat", f => f.m_bait = "FishingBaitOcean");
        ChillFishingPlugin.IgnoreBaitFilter.Value = true;
        ChillFishingPlugin.RealBiteChance.Value = 0f;
        Assert.Equal(0, Bites(fish, ff, 200));
        ChillFishingPlugin.RealBiteChance.Value = 1f;
        Assert.Equal(200, Bites(fish, ff, 200));
        ChillFishingPlugin.RealBiteChance.Value = 0.7f;
        // At 0.7, 2000 rolls expect 1400 bites; the range of ±100 is about five standard
        // deviations of roughly 20.5.
        Assert.InRange(Bites(fish, ff, 2000), 1300, 1500);

        ChillFishingPlugin.IgnoreBaitFilter.Value = false;
        // With the filter on the bait decides alone: ocean bait never gets this forest fish to
        // bite, and forest bait bites 50 of 50 though RealBiteChance is still 0.7.
        Assert.Equal(0, Bites(fish, ff, 50));
        ff.m_bait = "FishingBaitForest";
        Assert.Equal(50, Bites(fish, ff, 50));
        ChillFishingPlugin.IgnoreBaitFilter.Value = true;
        PluginFixture.Remove(fish, ff);
    }

    [Fact]
    public void FloatWakesWithScaledRangeAndNibbleForce()
    {
        ChillFishingPlugin.CatchRangeMultiplier.Value = 1.5f;
        ChillFishingPlugin.NibbleForceMultiplier.Value = 1.6f;
        FishingFloat ff = Spawn<FishingFloat>("FishingFloat", f => (f.m_range, f.m_nibbleForce) = (10f, 5f));
        // 10 × 1.5 = 15 and 5 × 1.6 = 8.
        Assert.Equal(15f, ff.m_range, 4);
        Assert.Equal(8f, ff.m_nibbleForce, 4);

        ChillFishingPlugin.CatchRangeMultiplier.Value = 1f;
        FishingFloat plain = Spawn<FishingFloat>("FishingFloat", f => f.m_range = 10f);
        // A multiplier of 1 leaves the range at exactly 10.
        Assert.Equal(10f, plain.m_range);
        ChillFishingPlugin.CatchRangeMultiplier.Value = 1.5f;
        PluginFixture.Remove(ff, plain);
    }

    [Fact]
    public void QuietMessagesLetOnlyLineBrokeAndCatchThrough()
    {
        FishingFloat ff = Spawn<FishingFloat>("FishingFloat", _ => { });
        string[] messages = ["$msg_fishing_hooked", "$msg_fishing_linebroke", "$msg_fishing_wrongbait",
            "$msg_fishing_catched Perch", "$msg_fishing_linebroke_extra", "$msg_fishing_lost", ""];

        FishingFloat.MessagesShown.Clear();
        ChillFishingPlugin.QuietFishingMessages.Value = true;
        foreach (string m in messages) ff.Message(m, false);
        // linebroke passes only as the exact key, not with a suffix, the catch message passes with
        // the fish name after it and the empty message passes too; hooked, wrongbait and lost are
        // dropped.
        Assert.Equal(["$msg_fishing_linebroke", "$msg_fishing_catched Perch", ""], FishingFloat.MessagesShown);

        FishingFloat.MessagesShown.Clear();
        ChillFishingPlugin.QuietFishingMessages.Value = false;
        foreach (string m in messages) ff.Message(m, false);
        Assert.Equal(messages, FishingFloat.MessagesShown);
        ChillFishingPlugin.QuietFishingMessages.Value = true;
        PluginFixture.Remove(ff);
    }

    [Fact]
    public void FishWakesWithScaledRangeEqualHookChanceAndAWideEnoughDepthBand()
    {
        ChillFishingPlugin.SwimRangeMultiplier.Value = 1.5f;
        ChillFishingPlugin.EqualizeBaseHookChance.Value = true;
        ChillFishingPlugin.BaseHookChanceValue.Value = 0.0875f;
        ChillFishingPlugin.MinDepthMultiplier.Value = 1.8f;
        ChillFishingPlugin.MaxDepthMultiplier.Value = 1.4f;
        // 20 × 1.5 = 30 and the hook chance becomes 0.0875; max is 2 × 1.4 = 2.8, but min 2 × 1.8
        // = 3.6 would lie past it, so min ends at 2.7, 0.1 below max.
        Fish narrow = Spawn<Fish>("Fish1", f => (f.m_swimRange, f.m_baseHookChance, f.m_minDepth, f.m_maxDepth) = (20f, 0.5f, 2f, 2f));
        Assert.Equal(30f, narrow.m_swimRange, 4);
        Assert.Equal(0.0875f, narrow.m_baseHookChance);
        Assert.Equal(2.8f, narrow.m_maxDepth, 4);
        Assert.Equal(2.7f, narrow.m_minDepth, 4);

        ChillFishingPlugin.EqualizeBaseHookChance.Value = false;
        // With room between them the depths scale plainly, 1 × 1.8 = 1.8 and 4 × 1.4 = 5.6, and
        // with equalizing off the hook chance keeps its 0.5.
        Fish wide = Spawn<Fish>("Fish2", f => (f.m_baseHookChance, f.m_minDepth, f.m_maxDepth) = (0.5f, 1f, 4f));
        Assert.Equal(0.5f, wide.m_baseHookChance);
        Assert.Equal(1.8f, wide.m_minDepth, 4);
        Assert.Equal(5.6f, wide.m_maxDepth, 4);
        ChillFishingPlugin.EqualizeBaseHookChance.Value = true;
        PluginFixture.Remove(narrow, wide);
    }
}
