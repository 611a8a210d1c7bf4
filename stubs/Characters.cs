/*
 * Stand-in for the game's character classes and items: a player that sits (emote, chair, ship or
 * bed), takes control input, draws a cast and reports its states, as the mod's callers and
 * comments describe the game doing. Plain game work; no game is needed or used.
 */
using System;
using UnityEngine;

public interface IDoodadController
{
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_quality = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            TwoHandedClub,
            Bow,
            FishingRod
        }

        public class SharedData
        {
            public AnimationState m_animationState;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class Character : MonoBehaviour
{
    private Animator m_animator;
    /// <summary>
    /// States the host side sets: sitting (and where), bed, ship, attack, teleport, cutscene,
    /// stagger, load and stamina.
    /// </summary>
    public bool m_sitting;
    public bool m_attached;
    public bool m_inBed;
    public bool m_attachedToShip;
    public bool m_inAttack;
    public bool m_teleporting;
    public bool m_inCutscene;
    public bool m_staggering;
    public bool m_encumbered;
    public float m_stamina = 100f;
    public IDoodadController m_doodadController;

    protected virtual void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public bool IsSitting() => m_sitting;
    public virtual bool IsAttached() => m_attached;
    public bool InBed() => m_inBed;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public bool InAttack() => m_inAttack;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool IsStaggering() => m_staggering;
    public bool IsEncumbered() => m_encumbered;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public IDoodadController GetDoodadController() => m_doodadController;
}

public class Humanoid : Character
{
    private ItemDrop.ItemData m_rightItem;
    protected bool m_blocking;

    public ItemDrop.ItemData RightItem => m_rightItem;

    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;

    public bool IsBlocking() => m_blocking;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private string m_emote;
    private bool m_attack;
    private bool m_attackHold;
    private bool m_secondaryAttack;
    private bool m_secondaryAttackHold;
    /// <summary>
    /// How long the current cast has been drawn; 0 when no draw is going on.
    /// </summary>
    public float m_attackDrawTime;

    protected override void Awake()
    {
        base.Awake();
    }

    private void Update()
    {
        if (RightItem != null && m_attackHold)
            UpdateAttackBowDraw(RightItem, Time.deltaTime);
    }

    /// <summary>
    /// The sit emote seats the player on the spot.
    /// </summary>
    public void StartEmote(string emote)
    {
        m_emote = emote;
        if (emote == "sit")
            m_sitting = m_attached = true;
    }

    public void AttachStart(bool isBed, bool onShip)
    {
        m_attached = true;
        m_inBed = isBed;
        m_sitting = !isBed;
        m_attachedToShip = onShip;
    }

    private void StopEmote()
    {
        if (m_emote == "sit")
            m_sitting = m_attached = false;
        m_emote = null;
    }

    private void AttachStop()
    {
        m_attached = m_sitting = m_inBed = m_attachedToShip = false;
    }

    /// <summary>
    /// Takes this frame's input. While seated, moving, an attack, secondary attack or block press,
    /// a held block, a jump or a crouch stands the player up and clears the attack inputs; held
    /// attack flags on their own do not.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run = false, bool autoRun = false, bool dodge = false)
    {
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = blockHold;
        if ((IsAttached() || m_emote != null) &&
            (movedir != Vector3.zero || attack || secondaryAttack || block || blockHold || jump || crouch))
        {
            StopEmote();
            AttachStop();
            m_attack = m_attackHold = m_secondaryAttack = m_secondaryAttackHold = false;
        }
    }

    public override bool IsAttached() => m_attached;

    public bool CanMove() => !IsAttached() && !IsSitting() && !IsTeleporting() && !InCutscene() && !IsStaggering() &&
        !(IsEncumbered() && !HaveStamina(0f));

    /// <summary>
    /// The cast's draw goes on while the player can move and is not attached; otherwise it drops.
    /// </summary>
    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null) throw new ArgumentNullException(nameof(weapon));
        m_attackDrawTime = CanMove() && !IsAttached() ? m_attackDrawTime + dt : 0f;
    }
}
