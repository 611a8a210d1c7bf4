/*
 * Scales the wave height from CalcWave by WaveMult for points within WaveRadius of the profile's
 * custom spawn point. Distance is measured on the horizontal plane only, ignoring y.
 */
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
  [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.CalcWave), typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float))]
  internal static class WavePatch
  {
    [HarmonyPostfix]
    static void Postfix(Vector3 worldPos, ref float __result)
    {
      if (!Mod.CalmWaves.Value)
        return;

      if (Game.instance == null)
        return;

      var profile = Game.instance.GetPlayerProfile();
      if (profile == null)
        return;

      var spawn = profile.GetCustomSpawnPoint();
      if (spawn.sqrMagnitude < 1f)
        return; // no bed, no start point

      float dx = worldPos.x - spawn.x;
      float dz = worldPos.z - spawn.z;
      float r = Mod.WaveRadius.Value;

      // Squared distances avoid a square root. With radius 50, an offset of 30 by 40 gives 2500,
      // which is on the edge, so it still scales.
      if (dx * dx + dz * dz <= r * r)
        __result *= Mod.WaveMult.Value;
    }
  }
}
