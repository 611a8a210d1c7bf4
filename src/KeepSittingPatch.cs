/*
 * Lets a seated angler attack or block without standing up. The prefix decides on each SetControls
 * call whether the override applies, raises Active, and saves the attack inputs in Harmony's
 * per-call state. While Active is set, StopEmotePatch and AttachStopPatch skip the game's stand-up
 * calls. The postfix writes the saved attack flags back onto the player, and the finalizer clears
 * Active even if SetControls throws.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChillFishing
{
    /// <summary>
    /// Optional quality-of-life: keep sitting while using attack or block
    /// with a fishing rod equipped.
    ///
    /// While the player is seated (sitting and attached, not in bed, not on a
    /// doodad controller), not moving, jumping or crouching, and presses
    /// attack/secondary attack/block with a fishing rod in the right hand,
    /// the active flag suppresses StopEmote and AttachStop for the duration
    /// of SetControls, and the attack inputs are written back afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class KeepSittingPatch
    {
        /// <summary>
        /// Fields are looked up by name; a field that is not found is null, and the
        /// null-conditional calls in the postfix then skip its write-back.
        /// </summary>
        private static readonly FieldInfo AttackField = AccessTools.Field(typeof(Player), "m_attack");
        private static readonly FieldInfo AttackHoldField = AccessTools.Field(typeof(Player), "m_attackHold");
        private static readonly FieldInfo SecondaryAttackField = AccessTools.Field(typeof(Player), "m_secondaryAttack");
        private static readonly FieldInfo SecondaryAttackHoldField = AccessTools.Field(typeof(Player), "m_secondaryAttackHold");
        /// <summary>
        /// Read by the StopEmote and AttachStop prefixes; it is true only between this prefix and
        /// the finalizer.
        /// </summary>
        internal static bool Active;
        /// <summary>
        /// Records the block-hold input of the latest call, whether or not the override applies.
        /// </summary>
        internal static bool BlockHeld;

        /// <summary>
        /// Tests the right-hand item's animation state rather than its name; an empty hand returns
        /// false. BowDrawSitState shares this test.
        /// </summary>
        internal static bool IsHoldingFishingRod(Player player)
        {
            ItemDrop.ItemData right = player.RightItem;
            return right != null && right.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod;
        }

        /// <summary>
        /// Harmony hands this from the prefix to the postfix of the same call; the default value
        /// has Keep false, so the postfix then does nothing.
        /// </summary>
        internal struct ControlState
        {
            public bool Keep;
            public bool Attack, AttackHold, Secondary, SecondaryHold;
        }

        [HarmonyPrefix]
        private static void Prefix(Player __instance,
            Vector3 movedir,
            bool attack, bool attackHold, bool secondaryAttack,
            bool secondaryAttackHold, bool block, bool blockHold,
            bool jump, bool crouch,
            out ControlState __state)
        {
            // Reset on every call, so an Active flag left from an earlier call cannot carry into
            // this one.
            __state = default;
            Active = false;
            BlockHeld = blockHold;
            if (!ChillFishingPlugin.KeepSittingWhileFishing.Value) return;
            if (!__instance.IsSitting()) return;
            if (!__instance.IsAttached()) return;
            if (__instance.InBed()) return;
            if (__instance.GetDoodadController() != null) return;
            if (movedir != Vector3.zero || jump || crouch) return;
            // Only an attack, secondary attack or block press, or a held block, triggers the
            // override; held attack flags on their own do not.
            if (!(attack || secondaryAttack || block || blockHold)) return;
            if (!IsHoldingFishingRod(__instance)) return;

            Active = true;
            __state = new ControlState
            {
                Keep = true,
                Attack = attack,
                AttackHold = attackHold,
                Secondary = secondaryAttack,
                SecondaryHold = secondaryAttackHold,
            };
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance, ControlState __state)
        {
            if (!__state.Keep) return;
            // Writes back the inputs as the prefix saw them, so these fields hold the pressed
            // values after SetControls returns.
            AttackField?.SetValue(__instance, __state.Attack);
            AttackHoldField?.SetValue(__instance, __state.AttackHold);
            SecondaryAttackField?.SetValue(__instance, __state.Secondary);
            SecondaryAttackHoldField?.SetValue(__instance, __state.SecondaryHold);
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            // Runs whether or not SetControls throws, so Active cannot stay raised and keep
            // blocking StopEmote and AttachStop.
            Active = false;
        }
    }
}
