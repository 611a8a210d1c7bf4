using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
  // Build the aquarium geometry ONCE, at ZNetScene.Awake. The recipe follows in ObjectDB.Awake.
  [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
  internal static class AquaSceneAwake
  {
    [HarmonyPostfix]
    static void Postfix(ZNetScene __instance)
    {
      if (!ChillFishingPlugin.EnableAquariumTest.Value)
        return;
      if (AquariumBuilder.aquariumPrefab != null)
        return; // already built
      try { AquariumBuilder.BuildGeometryAndRegister(__instance); }
      catch (Exception e) { ZLog.LogError("[ChillFishing] Aquarium build failed (geometry stage): " + e); }
    }
  }

  // Lang: only Chinese and Russian have their own text. Anything else falls through to English.
  [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
  internal static class LangPatch
  {
    static readonly MethodInfo AddWord = AccessTools.Method(typeof(Localization), "AddWord");

    [HarmonyPostfix]
    static void Postfix(Localization __instance, string language) { Apply(__instance, language); }

    internal static void Apply(Localization loc, string language)
    {
      if (loc == null || AddWord == null) return;
      string name, desc;
      switch (language)
      {
        case "Chinese": name = "水族箱";   desc = "可容纳一条鱼。"; break;
        case "Russian": name = "Аквариум"; desc = "Вмещает одну рыбу."; break;
        default:        name = "Aquarium"; desc = "Holds a single fish."; break;
      }
      AddWord.Invoke(loc, new object[] { "chillfishing_aquarium", name });
      AddWord.Invoke(loc, new object[] { "chillfishing_aquarium_desc", desc });
    }
  }

  // ObjectDB.Awake postfix: recipe + name/desc, once.
  [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
  internal static class AquaDbAwake
  {
    [HarmonyPostfix]
    static void Postfix(ObjectDB __instance)
    {
      if (!ChillFishingPlugin.EnableAquariumTest.Value)
        return;
      if (AquariumBuilder.aquariumPrefab == null)
        return; // geometry didn't build, don't add a recipe without its prefab
      if (AquariumBuilder.registered)
        return; // ObjectDB.Awake can run more than once
      try
      {
        AquariumBuilder.ApplyRecipeAndRegisterInHammer(__instance);
        LangPatch.Apply(Localization.instance, Localization.instance.GetSelectedLanguage());
        AquariumBuilder.registered = true;
      }
      catch (Exception e) { ZLog.LogError("[ChillFishing] Aquarium build failed (recipe/hammer stage): " + e); }
    }
  }
}
