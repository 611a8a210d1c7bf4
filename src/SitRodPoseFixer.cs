/*
 * Each frame after animation, this overrides the local player's eight arm bone rotations with a
 * fixed seated pose while they sit holding a rod, and layers a looping reel motion on top while
 * KeepSittingPatch.BlockHeld is set. LateUpdate decides whether the pose applies and fades a blend weight toward it.
 * It resolves the bones once by name under the animator, then writes local rotations from the
 * precomputed pose and pull-delta tables. ApplyOffset then nudges single arm bones in world space
 * from ground or ship angle tables. Static fields initialize in textual order, so the source
 * tables must stay declared above the fields built from them.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing;

internal class SitRodPoseFixer : MonoBehaviour
{
    private const float BlendInDuration = 0.3f;
    private const float PullBlendDuration = 0.25f;
    private const float PullCycleDuration = 2.12f;
    private const int PullStartFrame = 16;

    /// <summary>
    /// Read by reflection in TryResolveBones; if this lookup yields null, bones never resolve and
    /// nothing is posed.
    /// </summary>
    private static readonly FieldInfo AnimatorField = AccessTools.Field(typeof(Character), "m_animator");

    /// <summary>
    /// This order sets the index for every per-bone table: 0 to 3 is the left arm chain, 4 to 7 the
    /// right.
    /// </summary>
    private static readonly string[] ArmBoneNames =
    {
        "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand",
        "RightShoulder", "RightArm", "RightForeArm", "RightHand"
    };

    private static readonly Vector3[] SitPoseA =
    {
        new Vector3(68.8f, 88.4f, 170.5f), new Vector3(26.7f, 303.4f, 296.2f), new Vector3(27f, 4.2f, 316.4f),
        new Vector3(335.7f, 40.4f, 6f), new Vector3(63.2f, 265.8f, 214.8f), new Vector3(30.4f, 14.4f, 22.8f),
        new Vector3(16.3f, 318.7f, 23.3f), new Vector3(348.8f, 323.6f, 318.4f)
    };

    private static readonly Vector3[] SitPoseB =
    {
        new Vector3(68.1f, 88.6f, 169.7f), new Vector3(28.8f, 306.4f, 309.8f), new Vector3(35.1f, 359.4f, 303.4f),
        new Vector3(339.8f, 43.7f, 6.2f), new Vector3(61.8f, 264.3f, 217.5f), new Vector3(29.8f, 16.2f, 24.4f),
        new Vector3(11f, 319.6f, 16.9f), new Vector3(350.6f, 324.6f, 315.8f)
    };

    /// <summary>
    /// Each bone's target is the halfway slerp between its SitPoseA and SitPoseB rotations.
    /// </summary>
    private static readonly Quaternion[] SitPoseRotations = BuildSitRotations();

    /// <summary>
    /// Flat Euler triples, three floats per bone in ArmBoneNames order (8 × 3 = 24).
    /// </summary>
    private static readonly float[] PullPoseStart =
    {
        69f, 88.7f, 163.8f, 58.6f, 294.3f, 286f, 17.7f, 38.4f, 333.9f, 350.1f, 41.7f, 6f,
        72.9f, 271.8f, 173.7f, 51.5f, 44.8f, 20f, 0.3f, 6.9f, 34.6f, 11f, 353.4f, 356.5f
    };

    private static readonly float[] PullPoseEnd =
    {
        80.5f, 91.4f, 190.7f, 35.1f, 302.1f, 263.4f, 34.7f, 11.9f, 298.2f, 25f, 43.2f, 2.9f,
        72.9f, 271.8f, 173.7f, 50.1f, 31.8f, 14f, 4.8f, 2f, 89.8f, 12.1f, 349.8f, 340.3f
    };

    /// <summary>
    /// One sample per step of the reel cycle; 1 applies the full pull delta and 0 none, and index
    /// 16 is the only 0.
    /// </summary>
    private static readonly float[] PullCurve =
    {
        1f, 1f, 1f, 0.963768f, 0.911232f, 0.844203f, 0.764493f, 0.677536f, 0.585145f, 0.48913f,
        0.393116f, 0.28442f, 0.202899f, 0.130435f, 0.0706522f, 0.0271739f, 0f, 0.00905797f, 0.221014f, 0.516304f,
        0.804348f
    };

    /// <summary>
    /// The left chain gets 35% of the pull delta, the right chain all of it.
    /// </summary>
    private static readonly float[] PullBoneWeights =
    {
        0.35f, 0.35f, 0.35f, 0.35f, 1f, 1f, 1f, 1f
    };

    /// <summary>
    /// Inverse(start) * end is a local delta, so multiplying a sit rotation by it moves the bone
    /// the way it moves from start to end.
    /// </summary>
    private static readonly Quaternion[] PullDeltaRotations = BuildPullDeltas();

    /// <summary>
    /// Degrees per slot: x pitches about the character's right axis (negated), y yaws about its up
    /// axis, z twists about the bone's own axis.
    /// </summary>
    private static readonly Vector3[] PullOffsetsGround =
    {
        new Vector3(-1f, 0f, 0f), Vector3.zero, Vector3.zero,
        new Vector3(21f, -25f, 0f), new Vector3(24f, 27f, 0f), new Vector3(6f, 0f, 0f)
    };

    private static readonly Vector3[] PullOffsetsShip =
    {
        new Vector3(-29f, 0f, 0f), new Vector3(-2f, 0f, 0f), new Vector3(-4f, 0f, 0f),
        new Vector3(14f, 10f, 0f), new Vector3(27f, -5f, 0f), new Vector3(6f, 0f, 0f)
    };

    private static readonly Vector3[] SitOffsetsGround =
    {
        new Vector3(16f, 9f, 0f), new Vector3(13f, -22f, 0f), new Vector3(10f, -20f, 0f),
        new Vector3(27f, 6f, 0f), Vector3.zero, Vector3.zero
    };

    private static readonly Vector3[] SitOffsetsShip =
    {
        new Vector3(16f, 22f, 0f), new Vector3(39f, -40f, 30f), new Vector3(32f, 12f, 0f),
        new Vector3(37f, -5f, 0f), Vector3.zero, Vector3.zero
    };

    /// <summary>
    /// Slot k rotates bone OffsetBoneIndices[k] (right arm, forearm, hand, then the left ones) and
    /// twists it about the line from AxisFromIndices[k] to AxisToIndices[k]; hands reuse the
    /// forearm-to-hand line.
    /// </summary>
    private static readonly int[] OffsetBoneIndices = { 5, 6, 7, 1, 2, 3 };
    private static readonly int[] AxisFromIndices = { 5, 6, 6, 1, 2, 2 };
    private static readonly int[] AxisToIndices = { 6, 7, 7, 2, 3, 3 };

    private Player player;
    private Transform[] bones;
    private float blend;
    private float pullBlend;
    private float pullPhase;
    /// <summary>
    /// LateUpdate swaps these only while the pose is valid, so the last table stays in use while
    /// fading out.
    /// </summary>
    private Vector3[] sitOffsets = SitOffsetsGround;
    private Vector3[] pullOffsets = PullOffsetsGround;

    private static Quaternion[] BuildSitRotations()
    {
        var array = new Quaternion[SitPoseA.Length];
        for (var i = 0; i < array.Length; i++)
        {
            var poseA = Quaternion.Euler(SitPoseA[i].x, SitPoseA[i].y, SitPoseA[i].z);
            var poseB = Quaternion.Euler(SitPoseB[i].x, SitPoseB[i].y, SitPoseB[i].z);
            array[i] = Quaternion.Slerp(poseA, poseB, 0.5f);
        }

        return array;
    }

    private static Quaternion[] BuildPullDeltas()
    {
        var array = new Quaternion[ArmBoneNames.Length];
        for (var i = 0; i < array.Length; i++)
        {
            var start = Quaternion.Euler(PullPoseStart[i * 3], PullPoseStart[i * 3 + 1], PullPoseStart[i * 3 + 2]);
            var end = Quaternion.Euler(PullPoseEnd[i * 3], PullPoseEnd[i * 3 + 1], PullPoseEnd[i * 3 + 2]);
            array[i] = Quaternion.Inverse(start) * end;
        }

        return array;
    }

    private void Awake()
    {
        player = GetComponent<Player>();
    }

    private void LateUpdate()
    {
        // LateUpdate runs after the animator has written this frame's pose, so these writes
        // replace it.
        if (player == null || player != Player.m_localPlayer)
            return;
        var isValid = ChillFishingPlugin.FixSitRodPose.Value && IsSittingWithRod(player);
        if (isValid)
        {
            var onShip = player.IsAttachedToShip();
            sitOffsets = onShip ? SitOffsetsShip : SitOffsetsGround;
            pullOffsets = onShip ? PullOffsetsShip : PullOffsetsGround;
        }

        // Full in 0.3 s: at 60 fps each frame adds about 0.0167 / 0.3 ≈ 0.056.
        blend = Mathf.MoveTowards(blend, isValid ? 1f : 0f, Time.deltaTime / BlendInDuration);
        // A failed bone lookup leaves bones null and is retried next frame.
        if (blend <= 0f || bones == null && !TryResolveBones())
            return;
        var isPulling = isValid && KeepSittingPatch.BlockHeld;
        // A pull starting from rest sets the phase to 16/21 ≈ 0.762, which lands on PullCurve[16]
        // = 0, so reeling starts with no delta.
        if (isPulling && pullBlend <= 0f)
            pullPhase = (float)PullStartFrame / PullCurve.Length;
        pullBlend = Mathf.MoveTowards(pullBlend, isPulling ? 1f : 0f, Time.deltaTime / PullBlendDuration);
        // Wraps every 2.12 s; for example, phase 0.5 gives curvePos 10.5, index 10, t 0.5, curve
        // lerp(0.393, 0.284) ≈ 0.339, then times pullBlend.
        pullPhase = (pullPhase + Time.deltaTime / PullCycleDuration) % 1f;
        var curvePos = pullPhase * PullCurve.Length;
        var index = Mathf.FloorToInt(curvePos) % PullCurve.Length;
        var t = curvePos - Mathf.Floor(curvePos);
        var pullWeight = Mathf.Lerp(PullCurve[index], PullCurve[(index + 1) % PullCurve.Length], t) * pullBlend;
        for (var i = 0; i < bones.Length; i++)
        {
            var rotation = SitPoseRotations[i];
            if (pullWeight > 0f)
                rotation *= Quaternion.Slerp(Quaternion.identity, PullDeltaRotations[i], PullBoneWeights[i] * pullWeight);
            // At blend 1 the animated rotation is fully replaced; lower values mix the two
            // smoothly.
            bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, rotation, blend);
        }

        // Offsets run after the local rotations and in slot order, so an upper-arm nudge also
        // carries the forearm and hand that are nudged after it.
        for (var j = 0; j < sitOffsets.Length; j++)
            ApplyOffset(j, sitOffsets[j], blend);
        // Scaled by both weights, so pull offsets vanish when either the sit pose or the reel is
        // faded out.
        var pullOffsetWeight = blend * pullWeight;
        if (!(pullOffsetWeight > 0f))
            return;
        for (var k = 0; k < pullOffsets.Length; k++)
            ApplyOffset(k, pullOffsets[k], pullOffsetWeight);
    }

    private void ApplyOffset(int k, Vector3 v, float w)
    {
        if (v == Vector3.zero)
            return;
        var rotation = Quaternion.AngleAxis(v.y * w, transform.up) * Quaternion.AngleAxis(-v.x * w, transform.right);
        var axis = bones[AxisToIndices[k]].position - bones[AxisFromIndices[k]].position;
        // The twist is skipped when the two bones coincide, since a near-zero vector has no
        // direction to normalize.
        if (axis.sqrMagnitude > 1E-08f)
            rotation = Quaternion.AngleAxis(v.z * w, axis.normalized) * rotation;
        var bone = bones[OffsetBoneIndices[k]];
        // Pre-multiplying applies the nudge in world space on top of the bone's current world
        // rotation.
        bone.rotation = rotation * bone.rotation;
    }

    private static bool IsSittingWithRod(Player p)
    {
        return p.IsSitting() && p.IsAttached() && !p.InBed() &&
               p.GetDoodadController() == null && !p.InAttack() && KeepSittingPatch.IsHoldingFishingRod(p);
    }

    private bool TryResolveBones()
    {
        // All eight bones must be found; a partial result is dropped, so bones is either null or
        // complete.
        var animator = AnimatorField?.GetValue(player) as Animator;
        if (animator == null)
            return false;
        var array = new Transform[ArmBoneNames.Length];
        for (var i = 0; i < ArmBoneNames.Length; i++)
        {
            array[i] = FindChild(animator.transform, ArmBoneNames[i]);
            if (array[i] == null)
                return false;
        }

        bones = array;
        return true;
    }

    private static Transform FindChild(Transform t, string name)
    {
        // Depth-first, so a match deep in an earlier child wins over a shallower one in a later
        // child.
        foreach (Transform item in t)
        {
            if (item.name == name)
                return item;
            var found = FindChild(item, name);
            if (found != null)
                return found;
        }

        return null;
    }
}
