using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
  // Line tension. Blocking while a fish is hooked builds tension; not blocking lets it decay, so
  // you can't hold a fish out indefinitely.
  //
  // At the limit the fish gets away through the game's own Fish.Escape(). Escape() is non-public;
  // we only invoke it.
  internal static class Tension
  {
    static readonly Dictionary<FishingFloat, float> s_tension = new Dictionary<FishingFloat, float>();
    static readonly MethodInfo s_escape = AccessTools.Method(typeof(Fish), "Escape");

    public static void Tick()
    {
      if (!Mod.PullLimit.Value)
        return;
      if (Player.m_localPlayer == null || s_escape == null)
        return;

      float dt = Time.deltaTime;
      float max = Mod.PullMax.Value;
      float decay = Mod.PullDecay.Value;

      // Only the owner of each float tracks its tension.
      foreach (var ff in FishingFloat.GetAllInstances())
      {
        if (ff == null)
          continue;
        var zn = ff.GetComponent<ZNetView>();
        if (zn == null || !zn.IsValid() || !zn.IsOwner())
          continue;

        Fish fish = ff.GetCatch();
        if (fish == null)
        {
          s_tension.Remove(ff);
          continue;
        }

        bool blocking = Player.m_localPlayer.IsBlocking();

        s_tension.TryGetValue(ff, out float tension);
        tension += blocking ? dt : -dt * decay;
        tension = Mathf.Clamp(tension, 0f, max);

        if (tension >= max)
        {
          s_escape.Invoke(fish, null);
          tension = 0f;
        }

        s_tension[ff] = tension;
      }
    }
  }
}
