/*
 * Tests that a player seated by emote or chair keeps sitting while using a fishing rod, and that a
 * seated rod pose blends onto the arm bones. Each test builds a fresh player with Angler, which
 * turns both sitting settings on, builds two four-bone arm chains, equips an item and sends one
 * neutral input; Done cleans it up. The settings are static and shared with the other classes in
 * the "plugin" collection, so a test that switches one off sets it back before finishing. Bone
 * rotations are checked against the private SitPoseRotations table and against each bone's
 * starting rotation.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ChillFishing.Tests;

[Collection("plugin")]
public class SittingTests
{
    /// <summary>
    /// A controller with no members of its own; the "doodad" case only assigns it to the player and
    /// then expects the player to stand up.
    /// </summary>
    private class Doodad : IDoodadController;

    /// <summary>
    /// Two chains of four: indices 0-3 are the left arm and 4-7 the right, so index 0 and index 4
    /// are the shoulders that Angler parents directly under Visual.
    /// </summary>
    private static readonly string[] Bones = ["LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand", "RightShoulder", "RightArm", "RightForeArm", "RightHand"];

    /// <summary>
    /// Read once by reflection from the private static field, and indexed by the same bone index as
    /// Bones.
    /// </summary>
    private static readonly Quaternion[] SitPose = (Quaternion[])typeof(SitRodPoseFixer)
        .GetField("SitPoseRotations", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;

    /// <summary>
    /// The outer loop picks the chain and the inner loop walks its four names, so chain 0 covers i
    /// = 0..3 and chain 1 covers i = 4..7, with each bone parented under the one before it.
    /// </summary>
    private static Player Angler(bool local = true, ItemDrop.ItemData.AnimationState item = ItemDrop.ItemData.AnimationState.FishingRod)
    {
        ChillFishingPlugin.KeepSittingWhileFishing.Value = true;
        ChillFishingPlugin.FixSitRodPose.Value = true;
        var go = new GameObject("Player");
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        for (int chain = 0; chain < 2; chain++)
        {
            Transform parent = visual.transform;
            for (int i = chain * 4; i < chain * 4 + 4; i++)
            {
                var bone = new GameObject(Bones[i]);
                bone.transform.SetParent(parent, false);
                // The first bone of a chain (i % 4 == 0) sits 1.4 up and 0.2 to its side; every
                // later bone hangs 0.25 below its parent.
                bone.transform.localPosition = new Vector3(chain == 0 ? -0.2f : 0.2f, i % 4 == 0 ? 1.4f : -0.25f, 0f);
                // A distinct starting rotation per bone, for example 50 degrees about Z for index
                // 5; Rest rebuilds the same value for comparisons.
                bone.transform.localRotation = Quaternion.Euler(0f, 0f, 10f * i);
                parent = bone.transform;
            }
        }
        visual.AddComponent<Animator>();
        Player player = go.AddComponent<Player>();
        // A non-local angler leaves the static local-player reference as it was, which the draw
        // and pose tests rely on to see the seated behaviour turned off.
        if (local) Player.m_localPlayer = player;
        player.EquipItem(new ItemDrop.ItemData { m_shared = { m_animationState = item } });
        // One neutral input so the new player starts with no attack, block or movement flags set.
        Press(player);
        return player;
    }

    private static void Done(Player player)
    {
        // Cleared before destroying so the static reference does not point at a destroyed player
        // in later tests.
        Player.m_localPlayer = null!;
        PluginFixture.Remove(player);
    }

    /// <summary>
    /// Reads a private bool input flag by name; a missing field makes the null-forgiving call throw
    /// and fail the test.
    /// </summary>
    private static bool Field(Player player, string name) =>
        (bool)typeof(Player).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(player)!;

    /// <summary>
    /// The secondary flag goes into two argument positions, which the first test reads back as
    /// m_secondaryAttack and m_secondaryAttackHold.
    /// </summary>
    private static void Press(Player p, Vector3 move = default, bool attack = false, bool attackHold = false, bool secondary = false,
        bool block = false, bool blockHold = false, bool jump = false, bool crouch = false) =>
        p.SetControls(move, attack, attackHold, secondary, secondary, block, blockHold, jump, crouch);

    /// <summary>
    /// Includes inactive children; First throws if the bone is missing.
    /// </summary>
    private static Transform Bone(Player p, int index) => p.GetComponentsInChildren<Transform>(true).First(t => t.name == Bones[index]);

    private static Quaternion Rest(int index) => Quaternion.Euler(0f, 0f, 10f * index);

    /// <summary>
    /// The tolerance is 0.1 degree between the two rotations.
    /// </summary>
    private static void Near(Quaternion expected, Quaternion actual) => Assert.InRange(Quaternion.Angle(expected, actual), 0f, 0.1f);

    [Fact]
    public void ASeatedAnglerStaysSeatedWhileCastingAndReeling()
    {
        Player emote = Angler();
        emote.StartEmote("sit");
        // Attack and secondary inputs while sitting by emote: the player must stay seated and
        // every one of the four flags must be kept.
        Press(emote, attack: true, attackHold: true, secondary: true);
        Assert.True(emote.IsSitting() && emote.IsAttached());
        Assert.True(Field(emote, "m_attack") && Field(emote, "m_attackHold") && Field(emote, "m_secondaryAttack") && Field(emote, "m_secondaryAttackHold"));
        Done(emote);

        Player chair = Angler();
        // A chair seat, made with AttachStart(false, false), must also hold with block held.
        chair.AttachStart(false, false);
        Press(chair, blockHold: true);
        Assert.True(chair.IsSitting() && chair.IsAttached() && chair.IsBlocking());
        Done(chair);
    }

    [Theory]
    [InlineData("off")]
    [InlineData("moving")]
    [InlineData("jumping")]
    [InlineData("crouching")]
    [InlineData("no rod")]
    [InlineData("in bed")]
    [InlineData("doodad")]
    public void OtherwiseTheAnglerStandsUpAsTheGameDoes(string when)
    {
        // Each case breaks exactly one condition of an otherwise seated angler holding a rod.
        Player p = Angler(item: when == "no rod" ? ItemDrop.ItemData.AnimationState.Bow : ItemDrop.ItemData.AnimationState.FishingRod);
        // The bed case attaches with the first argument true, which the assertion checks through
        // InBed.
        if (when == "in bed") p.AttachStart(true, false);
        else p.StartEmote("sit");
        if (when == "off") ChillFishingPlugin.KeepSittingWhileFishing.Value = false;
        if (when == "doodad") p.m_doodadController = new Doodad();
        Press(p, when == "moving" ? Vector3.forward : Vector3.zero, attack: true, jump: when == "jumping", crouch: when == "crouching");
        // The player must be up and the attack inputs dropped, as when the seat is left normally.
        Assert.False(p.IsAttached() || p.IsSitting() || p.InBed());
        Assert.False(Field(p, "m_attack") || Field(p, "m_attackHold"));
        ChillFishingPlugin.KeepSittingWhileFishing.Value = true;
        Done(p);
    }

    [Fact]
    public void TheCastDrawsWhileSeatedAndTheSeatHoldsOutsideTheDraw()
    {
        Player p = Angler();
        p.AttachStart(false, false);
        // Ten frames of 0.1 s with attack held should draw for 10 × 0.1 = 1.0 s, compared to three
        // decimals.
        Press(p, attack: true, attackHold: true);
        for (int i = 0; i < 10; i++)
        {
            Press(p, attackHold: true);
            PluginFixture.Frames(1, 0.1f);
        }
        Assert.Equal(1f, p.m_attackDrawTime, 3);
        Assert.True(p.IsSitting() && p.IsAttached());
        // CanMove staying false shows that the seat still holds.
        Assert.False(p.CanMove());
        Done(p);
    }

    [Theory]
    [InlineData("teleporting", false)]
    [InlineData("cutscene", false)]
    [InlineData("staggering", false)]
    [InlineData("encumbered, no stamina", false)]
    [InlineData("encumbered", true)]
    [InlineData("not local", false)]
    [InlineData("off", false)]
    public void TheSeatedDrawStopsWhereTheGameStopsIt(string when, bool draws)
    {
        // Only the named condition is set; "encumbered" alone still draws because stamina is 100,
        // while "encumbered, no stamina" has 0 stamina and must not draw.
        Player p = Angler(local: when != "not local");
        p.AttachStart(false, false);
        Press(p, attack: true, attackHold: true);
        p.m_teleporting = when == "teleporting";
        p.m_inCutscene = when == "cutscene";
        p.m_staggering = when == "staggering";
        p.m_encumbered = when.StartsWith("encumbered");
        p.m_stamina = when.EndsWith("no stamina") ? 0f : 100f;
        if (when == "off") ChillFishingPlugin.KeepSittingWhileFishing.Value = false;
        // Five frames of 0.02 s give 0.1 s in which any draw time above zero shows that the draw
        // ran.
        PluginFixture.Frames(5, 0.02f);
        Assert.Equal(draws, p.m_attackDrawTime > 0f);
        ChillFishingPlugin.KeepSittingWhileFishing.Value = true;
        Done(p);
    }

    [Fact]
    public void AThrowingDrawStillLeavesThePlayerSeated()
    {
        Player p = Angler();
        p.AttachStart(false, false);
        // The draw is called with a null first argument so it throws; reflection wraps the
        // exception, and the player must still be seated and unable to move afterwards.
        MethodInfo draw = typeof(Player).GetMethod("UpdateAttackBowDraw", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var e = Assert.Throws<TargetInvocationException>(() => draw.Invoke(p, [null, 0.02f]));
        Assert.IsType<ArgumentNullException>(e.InnerException);
        Assert.True(p.IsAttached());
        Assert.False(p.CanMove());
        Done(p);
    }

    [Fact]
    public void TheSeatedRodPoseBlendsInAndTakesTheSeatOffsets()
    {
        Player p = Angler();
        // The player must carry exactly one pose component.
        Assert.Single(p.gameObject.GetComponentsInChildren<SitRodPoseFixer>(true));
        p.AttachStart(false, false);
        // After 0.1 s the shoulder should be a third of the way from rest to the pose, and after a
        // further 15 frames (0.4 s in all) fully there; the expected values fit a linear blend
        // over 0.3 s.
        PluginFixture.Frames(5, 0.02f);
        Near(Quaternion.Slerp(Rest(0), SitPose[0], 1f / 3f), Bone(p, 0).localRotation);
        PluginFixture.Frames(15, 0.02f);
        Near(SitPose[0], Bone(p, 0).localRotation);
        Near(SitPose[4], Bone(p, 4).localRotation);
        // The right upper arm must end 5 to 90 degrees away from its table rotation instead of
        // matching it.
        Assert.InRange(Quaternion.Angle(SitPose[5], Bone(p, 5).localRotation), 5f, 90f);

        // A world rotation taken before re-attaching with the second argument true; one frame
        // later the arm must have turned by 5 to 90 degrees.
        Quaternion chairArm = Bone(p, 5).rotation;
        p.AttachStart(false, true);
        PluginFixture.Frames(1, 0.02f);
        Assert.InRange(Quaternion.Angle(chairArm, Bone(p, 5).rotation), 5f, 90f);
        Done(p);
    }

    [Fact]
    public void BlockReelsTheSeatedPoseAndStandingUpEasesItOut()
    {
        Player p = Angler();
        p.AttachStart(false, false);
        // Twenty frames (0.4 s) leave the pose fully applied before block is held.
        PluginFixture.Frames(20, 0.02f);
        Press(p, blockHold: true);
        PluginFixture.Frames(30, 0.02f);
        // Thirty frames with block held must move the shoulder at least a degree off the seated
        // pose; 25 frames after release bring it back.
        Assert.InRange(Quaternion.Angle(SitPose[0], Bone(p, 0).localRotation), 1f, 90f);
        Press(p);
        PluginFixture.Frames(25, 0.02f);
        Near(SitPose[0], Bone(p, 0).localRotation);

        // Moving stands the player up, and the pose eases out: after 0.1 s two thirds of the pose
        // remain, and after 0.4 s the bone is back at rest.
        Press(p, Vector3.forward);
        PluginFixture.Frames(5, 0.02f);
        Near(Quaternion.Slerp(Rest(0), SitPose[0], 2f / 3f), Bone(p, 0).localRotation);
        PluginFixture.Frames(15, 0.02f);
        Near(Rest(0), Bone(p, 0).localRotation);
        Done(p);

        // A player that is not the local one must keep its rest pose.
        Player other = Angler(local: false);
        other.AttachStart(false, false);
        PluginFixture.Frames(20, 0.02f);
        Near(Rest(0), Bone(other, 0).localRotation);
        PluginFixture.Remove(other);
    }
}
