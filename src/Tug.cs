/*
 * Makes a float jerk downward after each counted bite. Register stamps the bite time, and each
 * Tick pushes every tracked float down by TugForce as a velocity change, at most once per TugStep
 * seconds, until TugTime seconds have passed; then the float is forgotten.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
  // After a bite the float is jerked down in steps for a while.
  internal static class Tug
  {
    static readonly Dictionary<FishingFloat, float> s_biteTime = new Dictionary<FishingFloat, float>();
    static readonly Dictionary<FishingFloat, float> s_lastPulse = new Dictionary<FishingFloat, float>();

    public static void Register(FishingFloat ff)
    {
      s_biteTime[ff] = Time.time;
      // Zero makes the next Tick pulse at once if Time.time is at least TugStep. Registering again
      // restarts the TugTime window.
      s_lastPulse[ff] = 0f;
    }

    public static void Tick()
    {
      if (!Mod.TugOn.Value)
        return;
      if (s_biteTime.Count == 0)
        return;

      float hold = Mod.TugTime.Value;
      float step = Mod.TugStep.Value;
      float push = Mod.TugForce.Value;

      // Collected first and removed after the loop, since the dictionary is being enumerated.
      List<FishingFloat> remove = null;

      foreach (var kv in s_biteTime)
      {
        var ff = kv.Key;
        if (ff == null)
        { (remove ?? (remove = new List<FishingFloat>())).Add(ff); continue; }

        if (Time.time - kv.Value >= hold)
        { (remove ?? (remove = new List<FishingFloat>())).Add(ff); continue; }

        // With TugStep 0.5 and a pulse at 10.2, the next pulse comes at the first Tick from 10.7.
        if (Time.time - s_lastPulse[ff] < step)
          continue;
        s_lastPulse[ff] = Time.time;

        var rb = ff.GetComponent<Rigidbody>();
        if (rb != null)
          rb.AddForce(Vector3.down * push, ForceMode.VelocityChange);
      }

      if (remove != null)
        foreach (var ff in remove)
        {
          s_biteTime.Remove(ff);
          s_lastPulse.Remove(ff);
        }
    }
  }
}
