using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
  // Sitting and fishing.
  //
  // While the player sits attached (not in a bed, no doodad controller), holds a fishing rod in the
  // right hand and presses an attack or block without moving, the attack fields that SetControls
  // clears while sitting are written back after it ran, and StopEmote and AttachStop are cancelled
  // for the duration of the call so the player stays seated. Everything else leaves SetControls
  // untouched.
  [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
  internal static class SitControls
  {
    // Set by the prefix for the duration of SetControls. The finalizer clears it, so an early return
    // inside SetControls cannot leave it stuck true.
    internal static bool Suppress;

    // True while block is held.
    internal static bool BlockHeld;

    static readonly FieldInfo s_attack = AccessTools.Field(typeof(Player), "m_attack");
    static readonly FieldInfo s_attackHold = AccessTools.Field(typeof(Player), "m_attackHold");
    static readonly FieldInfo s_secondaryAttack = AccessTools.Field(typeof(Player), "m_secondaryAttack");
    static readonly FieldInfo s_secondaryAttackHold = AccessTools.Field(typeof(Player), "m_secondaryAttackHold");

    internal static bool HasRod(Player player)
    {
      var item = player.RightItem;
      return item != null && item.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod;
    }

    internal struct State
    {
      public bool Keep;
      public bool Attack;
      public bool AttackHold;
      public bool Secondary;
      public bool SecondaryHold;
    }

    [HarmonyPrefix]
    static void Prefix(Player __instance,
        Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, out State __state)
    {
      __state = default;
      Suppress = false;
      BlockHeld = blockHold;

      if (!Mod.KeepSit.Value)
        return;
      if (!__instance.IsSitting())
        return;
      if (!__instance.IsAttached())
        return;
      if (__instance.InBed())
        return;
      if (__instance.GetDoodadController() != null)
        return;
      if (movedir != Vector3.zero || jump || crouch)
        return;
      if (!(attack || secondaryAttack || block || blockHold))
        return;
      if (!HasRod(__instance))
        return;

      Suppress = true;
      __state = new State
      {
        Keep = true,
        Attack = attack,
        AttackHold = attackHold,
        Secondary = secondaryAttack,
        SecondaryHold = secondaryAttackHold
      };
    }

    [HarmonyPostfix]
    static void Postfix(Player __instance, State __state)
    {
      if (!__state.Keep)
        return;

      // Restore ONLY the attack-side fields; the move-side fields are left as the real input.
      s_attack?.SetValue(__instance, __state.Attack);
      s_attackHold?.SetValue(__instance, __state.AttackHold);
      s_secondaryAttack?.SetValue(__instance, __state.Secondary);
      s_secondaryAttackHold?.SetValue(__instance, __state.SecondaryHold);
    }

    // SetControls returns early in several places. Reset unconditionally.
    [HarmonyFinalizer]
    static void Finalizer()
    {
      Suppress = false;
    }
  }

  // Cancelled while SetControls runs for a seated rod action, so the sit is kept.
  [HarmonyPatch(typeof(Player), nameof(Player.StopEmote))]
  internal static class StopEmotePatch
  {
    [HarmonyPrefix]
    static bool Prefix() => !SitControls.Suppress;
  }

  // Cancelled while SetControls runs for a seated rod action, so the player stays attached.
  [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
  internal static class AttachStopPatch
  {
    [HarmonyPrefix]
    static bool Prefix() => !SitControls.Suppress;
  }

  // The cast itself: while Player.UpdateAttackBowDraw runs for a seated local player holding a rod,
  // IsAttached() reads false and CanMove() is reported as if the player were standing.
  internal static class SitCast
  {
    internal static bool Active;

    internal static bool ShouldAllow(Player p)
    {
      return Mod.KeepSit.Value
          && p == Player.m_localPlayer
          && p.IsSitting()
          && p.IsAttached()
          && !p.InBed()
          && p.GetDoodadController() == null
          && SitControls.HasRod(p);
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
  internal static class BowDrawPatch
  {
    [HarmonyPrefix]
    static void Prefix(Player __instance) { SitCast.Active = SitCast.ShouldAllow(__instance); }

    [HarmonyFinalizer]
    static void Finalizer() { SitCast.Active = false; }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.IsAttached))]
  internal static class AttachedPatch
  {
    [HarmonyPostfix]
    static void Postfix(ref bool __result)
    {
      if (SitCast.Active)
        __result = false;
    }
  }

  [HarmonyPatch(typeof(Player), nameof(Player.CanMove))]
  internal static class CanMovePatch
  {
    // On a seated cast we report CanMove as if the player were standing.
    [HarmonyPostfix]
    static void Postfix(Player __instance, ref bool __result)
    {
      if (!SitCast.Active || __result)
        return;
      __result = !__instance.IsTeleporting()
          && !__instance.InCutscene()
          && (!__instance.IsEncumbered() || __instance.HaveStamina(0f))
          && !__instance.IsStaggering();
    }
  }
}
