/*
 * Drives the plugin's fight rules through the fishing float and fish, using PluginFixture.Frames
 * as the clock. They cover a per-float bite cap that BiteThrottle counts, a sustained pull after a
 * real bite, pull tension that ContinuousPullLimiter builds while the local player holds block,
 * and species tiers that scale break distance and escape times on hook. Tension is read by
 * reflection from the limiter's private static PullTension dictionary. Each test places its floats
 * at its own spot along z and, because these statics are shared, clears Player.m_localPlayer and
 * removes its objects at the end.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ChillFishing.Tests;

[Collection("plugin")]
public class FightTests
{
    /// <summary>
    /// A float with no entry reads as 0, so an idle float and a cleared one look the same.
    /// </summary>
    private static float Tension(FishingFloat ff) =>
        ((Dictionary<FishingFloat, float>)typeof(ContinuousPullLimiter).GetField("PullTension", BindingFlags.Static | BindingFlags.NonPublic)!
            .GetValue(null)!).TryGetValue(ff, out float t) ? t : 0f;

    private static Player LocalPlayer()
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>
    /// hold is passed as the seventh SetControls flag with no movement, which these tests use as
    /// holding block.
    /// </summary>
    private static void Block(Player player, bool hold) =>
        player.SetControls(Vector3.zero, false, false, false, false, false, hold, false, false);

    [Fact]
    public void AFloatStopsAttractingFishAfterItsBiteCap()
    {
        ChillFishingPlugin.LimitBitesPerFloat.Value = true;
        ChillFishingPlugin.MaxBitesPerFloat.Value = 2;
        FishingFloat near = World.Float(new Vector3(100f, World.WaterLevel, 0f));
        FishingFloat other = World.Float(new Vector3(103f, World.WaterLevel, 0f));
        Fish fish = World.Copy(World.Fish1, new Vector3(101f, 28f, 0f));
        // The fish at x 101 picks the float at 100 over the one at 103.
        Assert.Same(near, fish.FindFloat());

        near.RPC_Nibble(0L, fish, true);
        // A wrong-bait nibble is not counted: after one real and one wrong nibble the float is
        // still under the cap of 2, and three nibbles later end at a count of 2.
        near.RPC_Nibble(0L, fish, false);
        Assert.Same(near, fish.FindFloat());
        near.RPC_Nibble(0L, fish, true);
        // The second real bite reaches the cap, so this fish no longer gets the near float, while
        // a fish beside the other float still finds that one.
        Assert.Null(fish.FindFloat());
        Fish byOther = World.Copy(World.Fish1, new Vector3(103f, 28f, 0f));
        Assert.Same(other, byOther.FindFloat());
        ChillFishingPlugin.LimitBitesPerFloat.Value = false;
        // Turning the limit off makes the capped float findable again without clearing its count.
        Assert.Same(near, fish.FindFloat());
        ChillFishingPlugin.LimitBitesPerFloat.Value = true;

        PluginFixture.Remove(near);
        // Removing the float keeps its count; after 2.5 s of frames it reads 0.
        Assert.Equal(2, BiteThrottle.GetCount(near));
        PluginFixture.Frames(25, 0.1f);
        Assert.Equal(0, BiteThrottle.GetCount(near));
        PluginFixture.Remove(other, fish, byOther);
    }

    [Fact]
    public void ARealBiteKeepsPullingTheFloatDownForItsDuration()
    {
        ChillFishingPlugin.SustainedPullEnabled.Value = true;
        ChillFishingPlugin.SustainedPullDuration.Value = 0.4f;
        ChillFishingPlugin.SustainedPullInterval.Value = 0.08f;
        ChillFishingPlugin.SustainedPullForce.Value = 3f;
        FishingFloat ff = World.Float(new Vector3(100f, World.WaterLevel, 50f));
        Rigidbody body = ff.GetComponent<Rigidbody>();
        float Pulls(bool correctBait)
        {
            body.velocity = Vector3.zero;
            ff.RPC_Nibble(0L, null!, correctBait);
            // The game's own nibble sets velocity.y to −m_nibbleForce at once; anything below that
            // afterwards is sustained pull.
            Assert.Equal(-ff.m_nibbleForce, body.velocity.y, 4);
            PluginFixture.Frames(100, 0.01f);
            // Each extra pull lowers velocity.y by the force of 3, so this gives the number of
            // pulls.
            return (body.velocity.y + ff.m_nibbleForce) / -3f;
        }

        // 0.4 s of pulling every 0.08 s gives 0.4 / 0.08 = 5 pulls within the 1 s of frames; wrong
        // bait or the feature turned off gives none.
        Assert.Equal(5f, Pulls(true), 3);
        Assert.Equal(0f, Pulls(false), 3);
        ChillFishingPlugin.SustainedPullEnabled.Value = false;
        Assert.Equal(0f, Pulls(true), 3);
        ChillFishingPlugin.SustainedPullEnabled.Value = true;
        PluginFixture.Remove(ff);
    }

    [Fact]
    public void HoldingBlockBuildsTensionUntilTheFishStruggles()
    {
        ChillFishingPlugin.LimitContinuousPull.Value = true;
        ChillFishingPlugin.MaxContinuousPullSeconds.Value = 3f;
        ChillFishingPlugin.PullTensionDecayRate.Value = 0.5f;
        Player player = LocalPlayer();
        FishingFloat ff = World.Float(new Vector3(100f, World.WaterLevel, 100f));
        Fish fish = World.Copy(World.Fish1, new Vector3(100f, 28f, 100f));
        fish.OnHooked(ff);

        Block(player, true);
        PluginFixture.Frames(20, 0.1f);
        // Held for 2 s, tension rises 1 per second to 2; released for 1 s at a decay of 0.5 per
        // second it falls to 1.5.
        Assert.Equal(2f, Tension(ff), 3);
        Block(player, false);
        PluginFixture.Frames(10, 0.1f);
        Assert.Equal(1.5f, Tension(ff), 3);
        Block(player, true);
        PluginFixture.Frames(14, 0.1f);
        // 1.5 + 1.4 = 2.9 is still under the 3 s limit, so the fish has not started to struggle.
        Assert.Equal(0f, fish.m_escapeTime);
        PluginFixture.Frames(2, 0.1f);
        // Two more frames pass 3: the fish gets an escape time and tension is reset, keeping at
        // most about one frame's build-up.
        Assert.InRange(fish.m_escapeTime, fish.m_escapeMin - 0.21f, fish.m_escapeMax);
        Assert.InRange(Tension(ff), 0f, 0.11f);
        Block(player, false);
        PluginFixture.Frames(30, 0.1f);
        Assert.Equal(0f, Tension(ff));

        Block(player, true);
        PluginFixture.Frames(10, 0.1f);
        // Once the catch is gone, one frame clears the float's tension even with block still held.
        PluginFixture.Remove(fish);
        PluginFixture.Frames(1, 0.1f);
        Assert.Equal(0f, Tension(ff));
        Player.m_localPlayer = null!;
        PluginFixture.Remove(player, ff);
    }

    [Fact]
    public void TensionStaysIdleWhenOffOrOnAFloatOfAnotherClient()
    {
        ChillFishingPlugin.MaxContinuousPullSeconds.Value = 3f;
        Player player = LocalPlayer();
        FishingFloat ff = World.Float(new Vector3(100f, World.WaterLevel, 150f));
        World.Copy(World.Fish1, new Vector3(100f, 28f, 150f)).OnHooked(ff);
        Block(player, true);
        // Tension builds only with the limit on and only on a float whose ZNetView this client
        // owns.
        ChillFishingPlugin.LimitContinuousPull.Value = false;
        PluginFixture.Frames(10, 0.1f);
        Assert.Equal(0f, Tension(ff));
        ChillFishingPlugin.LimitContinuousPull.Value = true;
        ff.GetComponent<ZNetView>().m_owner = false;
        PluginFixture.Frames(10, 0.1f);
        Assert.Equal(0f, Tension(ff));
        Player.m_localPlayer = null!;
        PluginFixture.Remove(ff.GetCatch(), player, ff);
    }

    [Fact]
    public void AHookedFishOfALaterBiomeBreaksSoonerAndStrugglesLonger()
    {
        ChillFishingPlugin.EnableSpeciesCharacter.Value = true;
        ChillFishingPlugin.BreakDistanceTierReduction.Value = 0.08f;
        ChillFishingPlugin.EscapeDurationTierMultiplier.Value = 0.15f;
        ChillFishingPlugin.LogHookedFishStats.Value = true;
        FishingFloat ff = World.Float(new Vector3(100f, World.WaterLevel, 200f));
        Fish swamp = World.Copy(World.Fish2, new Vector3(100f, 28f, 200f));
        string log = PluginFixture.Capture(() => swamp.OnHooked(ff));
        ChillFishingPlugin.LogHookedFishStats.Value = false;
        // The log shows the values before scaling, escapeMin 1 and escapeMax 2, at the moment of
        // hooking.
        Assert.Contains("[ChillFishing] HOOKED: Fish2(Clone) quality=1 staminaUse=1 escapeStaminaUse=2 escapeMin=1 escapeMax=2", log);
        // Both factors fit three tiers: break 1 − 3 × 0.08 = 0.76 of 15, and escape 1 + 3 × 0.15 =
        // 1.45, taking 1 to 1.45 and 2 to 2.9.
        Assert.Equal(15f * 0.76f, ff.m_breakDistance, 4);
        Assert.Equal(1.45f, swamp.m_escapeMin, 4);
        Assert.Equal(2.9f, swamp.m_escapeMax, 4);

        // The line breaks, the fish gets away and a later cast hooks it again.
        PluginFixture.Remove(ff);
        FishingFloat next = World.Float(new Vector3(100f, World.WaterLevel, 200f));
        swamp.OnHooked(next);
        // Hooking again keeps 1.45 and 2.9 rather than compounding them to 2.1025 and 4.205.
        Assert.Equal((1.45f, 2.9f), (MathF.Round(swamp.m_escapeMin, 4), MathF.Round(swamp.m_escapeMax, 4)));
        PluginFixture.Remove(next, swamp);
    }

    [Fact]
    public void UnclassifiedFishSitMidTierTheBreakFactorStopsAtFortyPercentAndUnknownFishStayAsTheyAre()
    {
        ChillFishingPlugin.BreakDistanceTierReduction.Value = 0.2f;
        ChillFishingPlugin.EscapeDurationTierMultiplier.Value = 0.15f;
        FishingFloat ff = World.Float(new Vector3(100f, World.WaterLevel, 250f));
        Fish unclassified = World.Copy(World.Fish9, new Vector3(100f, 28f, 250f));
        unclassified.OnHooked(ff);
        // With 0.2 per tier the break factor stops at 0.4, so 15 becomes 6; 1.6 matches 1 + 4 ×
        // 0.15 for a base escapeMin of 1, whose break factor 1 − 4 × 0.2 = 0.2 would lie below
        // that floor.
        Assert.Equal(15f * 0.4f, ff.m_breakDistance, 4);
        Assert.Equal(1.6f, unclassified.m_escapeMin, 4);

        FishingFloat other = World.Float(new Vector3(100f, World.WaterLevel, 260f));
        Fish unknown = World.Copy(World.FishPrefab("Salmon"), new Vector3(100f, 28f, 260f));
        unknown.OnHooked(other);
        // A fish the plugin does not classify, here Salmon, keeps its break distance of 15 and
        // escapeMin of 1.
        Assert.Equal(15f, other.m_breakDistance);
        Assert.Equal(1f, unknown.m_escapeMin);
        PluginFixture.Remove(ff, other, unclassified, unknown);
    }
}
