using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
  // Attaches SitPose to every Player as it is built. Only the local player is posed.
  [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
  internal static class SitPoseAwake
  {
    [HarmonyPostfix]
    static void Postfix(Player __instance)
    {
      if (__instance.GetComponent<SitPose>() == null)
        __instance.gameObject.AddComponent<SitPose>();
    }
  }

  // Seated fishing pose.
  //
  // The SEAT pose is a fixed set of local rotations on the arm bones, eased in while the player sits
  // with a rod.
  //
  // The REEL pose is on top of it and only runs while block is held: a rotation DELTA from the seat
  // pose, weighted over one rep by Profile(), so a rep starts and ends at the seat pose.
  //
  // After that, per-limb angle tweaks (one set for a chair, one for a ship) are applied in world
  // space against the character's facing.
  internal class SitPose : MonoBehaviour
  {
    static readonly FieldInfo s_anim = AccessTools.Field(typeof(Character), "m_animator");

    static readonly string[] BoneNames =
    { "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand",
      "RightShoulder", "RightArm", "RightForeArm", "RightHand" };

    // Local rotation of each bone in the seat pose, indexed like BoneNames.
    static readonly UnityEngine.Quaternion[] TargetPose =
    {
      new UnityEngine.Quaternion(0.60956f, -0.35159f, 0.5562f, 0.44211f), // LeftShoulder
      new UnityEngine.Quaternion(0.40192f, -0.29319f, -0.31296f, 0.80904f), // LeftArm
      new UnityEngine.Quaternion(-0.23605f, -0.12938f, 0.41047f, -0.87124f), // LeftForeArm
      new UnityEngine.Quaternion(0.1612f, -0.36115f, -0.11762f, -0.91091f), // LeftHand
      new UnityEngine.Quaternion(0.70773f, 0.13784f, -0.43075f, 0.54274f), // RightShoulder
      new UnityEngine.Quaternion(0.27825f, 0.07322f, 0.1619f, 0.94393f), // RightArm
      new UnityEngine.Quaternion(-0.04898f, 0.36119f, -0.20315f, -0.90877f), // RightForeArm
      new UnityEngine.Quaternion(-0.0327f, 0.31684f, 0.37229f, -0.87175f)  // RightHand
    };

    // Rotation of each bone that carries the reel, relative to TargetPose: q_reel = q_target *
    // Slerp(identity, delta, w). w comes from Profile() over one rep.
    static readonly UnityEngine.Quaternion[] ReelDelta =
    {
      new UnityEngine.Quaternion(-0.03519f, -0.00388f, 0.07383f, 0.99664f), // LeftShoulder
      new UnityEngine.Quaternion(-0.02239f, -0.07061f, -0.08532f, 0.9936f), // LeftArm
      new UnityEngine.Quaternion(0.08756f, -0.01714f, -0.07066f, 0.9935f), // LeftForeArm
      new UnityEngine.Quaternion(0.10644f, -0.00366f, -0.00977f, 0.99426f), // LeftHand
      new UnityEngine.Quaternion(0f, 0f, -0f, 1f), // RightShoulder
      new UnityEngine.Quaternion(-0.03253f, -0.06487f, 0.03561f, 0.99673f), // RightArm
      new UnityEngine.Quaternion(-0.01948f, -0.05461f, 0.4642f, 0.88383f), // RightForeArm
      new UnityEngine.Quaternion(0.01559f, -0.02822f, -0.1346f, 0.99038f)  // RightHand
    };

    // Per-limb tweaks in degrees, indexed like TBone: x about the facing's right, y about up,
    // z about the bone's axis to its child.
    static readonly UnityEngine.Vector3[] ReelChair =
    {
      new UnityEngine.Vector3(-1f, 0f, 0f),
      UnityEngine.Vector3.zero,
      UnityEngine.Vector3.zero,
      new UnityEngine.Vector3(21f, -25f, 0f),
      new UnityEngine.Vector3(24f, 27f, 0f),
      new UnityEngine.Vector3(6f, 0f, 0f)
    };

    static readonly UnityEngine.Vector3[] ReelShip =
    {
      new UnityEngine.Vector3(-29f, 0f, 0f),
      new UnityEngine.Vector3(-2f, 0f, 0f),
      new UnityEngine.Vector3(-4f, 0f, 0f),
      new UnityEngine.Vector3(14f, 10f, 0f),
      new UnityEngine.Vector3(27f, -5f, 0f),
      new UnityEngine.Vector3(6f, 0f, 0f)
    };

    static readonly UnityEngine.Vector3[] Chair =
    {
      new UnityEngine.Vector3(16f, 9f, 0f),
      new UnityEngine.Vector3(13f, -22f, 0f),
      new UnityEngine.Vector3(10f, -20f, 0f),
      new UnityEngine.Vector3(27f, 6f, 0f),
      UnityEngine.Vector3.zero,
      UnityEngine.Vector3.zero
    };

    static readonly UnityEngine.Vector3[] Ship =
    {
      new UnityEngine.Vector3(16f, 22f, 0f),
      new UnityEngine.Vector3(39f, -40f, 30f),
      new UnityEngine.Vector3(32f, 12f, 0f),
      new UnityEngine.Vector3(37f, -5f, 0f),
      UnityEngine.Vector3.zero,
      UnityEngine.Vector3.zero
    };

    static readonly int[] TBone = { 5, 6, 7, 1, 2, 3 }; // RightArm, RightForeArm, RightHand, LeftArm, LeftForeArm, LeftHand
    static readonly int[] AxFrom = { 5, 6, 6, 1, 2, 2 };
    static readonly int[] AxTo = { 6, 7, 7, 2, 3, 3 };       // the twist axis runs from AxFrom to AxTo

    // Ease times in seconds for the seat pose and the reel, and the length of one rep.
    const float Blend = 0.30f;
    const float ReelBlend = 0.25f;
    const float ReelLoop = 2.12f;
    Player _player;
    UnityEngine.Transform[] _bones;
    float _weight;
    float _reelWeight;
    float _phase;
    UnityEngine.Vector3[] _tweak = Chair;
    UnityEngine.Vector3[] _reelTweak = ReelChair;

    // Reel weight over one rep, in 21 steps: held, eased out, at rest, eased back in. It ends where
    // it started, so reps join without a jump.
    static float Profile(float phase)
    {
      float t = phase * 21f;
      if (t < 2f) return 1f;
      if (t < 16f) return 1f - Mathf.SmoothStep(0f, 1f, (t - 2f) / 14f);
      if (t < 17f) return 0f;
      return Mathf.SmoothStep(0f, 1f, (t - 17f) / 4f);
    }

    void Awake() { _player = GetComponent<Player>(); }

    void LateUpdate()
    {
      if (_player == null || _player != Player.m_localPlayer)
        return;

      // On a ship the ship tweaks are used, otherwise the chair ones.
      bool on = Mod.SitPoseOn.Value && Applies(_player);
      if (on)
      {
        bool floating = _player.IsAttachedToShip();
        _tweak = floating ? Ship : Chair;
        _reelTweak = floating ? ReelShip : ReelChair;
      }
      _weight = Mathf.MoveTowards(_weight, on ? 1f : 0f, Time.deltaTime / Blend);
      if (_weight <= 0f) return;
      if (_bones == null && !FindBones()) return;

      // The reel eases on and off on its own, so holding the button splices the loop in rather than
      // snapping into the middle of a rep.
      bool reel = on && SitControls.BlockHeld;
      if (reel && _reelWeight <= 0f) _phase = 0.7619048f;
      _reelWeight = Mathf.MoveTowards(_reelWeight, reel ? 1f : 0f, Time.deltaTime / ReelBlend);
      _phase = (_phase + Time.deltaTime / ReelLoop) % 1f;
      float r = Profile(_phase) * _reelWeight;

      for (int i = 0; i < _bones.Length; i++)
      {
        UnityEngine.Quaternion q = TargetPose[i];
        if (r > 0f) q = q * UnityEngine.Quaternion.Slerp(UnityEngine.Quaternion.identity, ReelDelta[i], r);
        _bones[i].localRotation = UnityEngine.Quaternion.Slerp(_bones[i].localRotation, q, _weight);
      }
      for (int k = 0; k < _tweak.Length; k++) Tweak(k, _tweak[k], _weight);
      // The reel tweaks are scaled by both the pose and the reel weight.
      float rp = _weight * r;
      if (rp > 0f) for (int k = 0; k < _reelTweak.Length; k++) Tweak(k, _reelTweak[k], rp);
    }

    void Tweak(int k, UnityEngine.Vector3 v, float w)
    {
      if (v == UnityEngine.Vector3.zero) return;
      UnityEngine.Transform h = _player.transform;
      UnityEngine.Quaternion spin = UnityEngine.Quaternion.AngleAxis(v.y * w, h.up) * UnityEngine.Quaternion.AngleAxis(-v.x * w, h.right);
      // The twist turns the bone about its own axis to its child.
      UnityEngine.Vector3 ax = _bones[AxTo[k]].position - _bones[AxFrom[k]].position;
      if (ax.sqrMagnitude > 1e-8f)
        spin = UnityEngine.Quaternion.AngleAxis(v.z * w, ax.normalized) * spin;
      UnityEngine.Transform b = _bones[TBone[k]];
      b.rotation = spin * b.rotation;
    }

    // Only while sitting attached, not in a bed, with no doodad controller, not attacking and
    // actually holding a fishing rod. Every other sit leaves the animator alone.
    static bool Applies(Player p)
    {
      return p.IsSitting()
          && p.IsAttached()
          && !p.InBed()
          && p.GetDoodadController() == null
          && !p.InAttack()
          && SitControls.HasRod(p);
    }

    // FindFirst walks recursively so any prefab depth works; a missing bone fails the lookup.
    bool FindBones()
    {
      var anim = s_anim != null ? s_anim.GetValue(_player) as Animator : null;
      if (anim == null)
        return false;
      var root = anim.transform;

      var found = new Transform[BoneNames.Length];
      for (int i = 0; i < BoneNames.Length; i++)
      {
        found[i] = FindFirst(root, BoneNames[i]);
        if (found[i] == null)
          return false;
      }
      _bones = found;
      return true;
    }

    static Transform FindFirst(Transform t, string name)
    {
      foreach (Transform c in t)
      {
        if (c.name == name)
          return c;
        var deep = FindFirst(c, name);
        if (deep != null)
          return deep;
      }
      return null;
    }
  }
}
