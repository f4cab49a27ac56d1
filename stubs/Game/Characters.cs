// Stand-in for the game's characters (the game itself is not available): Character, Humanoid and
// Player with the state the plug-in reads, which the example host sets, and the methods the plug-in
// patches, each doing the plain thing its name says. Patched methods are kept from inlining.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public Vector3 m_lookDir = Vector3.forward;
    public Vector3 m_velocity;
    public Transform m_eye;
    public Transform m_head;
    public bool m_dead, m_crouching, m_inDodge, m_swimming, m_onGround = true, m_running, m_blocking, m_inAttack;

    public Vector3 GetLookDir() => m_lookDir;
    public Quaternion GetLookYaw() => Quaternion.Euler(0f, Quaternion.LookRotation(m_lookDir).eulerAngles.y, 0f);
    public Vector3 GetEyePoint() => m_eye.position;
    public Vector3 GetHeadPoint() => m_head.position;
    public Vector3 GetCenterPoint() => GetComponent<Collider>().bounds.center;
    public Vector3 GetVelocity() => m_velocity;
    public bool IsDead() => m_dead;
    public bool IsCrouching() => m_crouching;
    public bool InDodge() => m_inDodge;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;
    public bool IsRunning() => m_running;
    public bool InAttack() => m_inAttack;
    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? default;
    protected virtual bool AttackTowardsPlayerLookDir => false;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_leftItem, m_rightItem;
    public bool m_drawingBow;
    public Vector3 m_lastSpawnPoint, m_lastAimDir;
    public ItemDrop.ItemData LeftItem => m_leftItem;
    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public bool IsDrawingBow() => m_drawingBow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetAimDir(Vector3 fromPoint) => GetLookDir();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackSpeedFactorMovement() => 1f;

    // Starts the current weapon's attack: turns to the look direction where the character does so,
    // then draws the projectile's spawn point and direction.
    public bool StartAttack()
    {
        var attack = GetCurrentWeapon()?.m_shared.m_attack;
        if (attack == null) return false;
        if (AttackTowardsPlayerLookDir) transform.rotation = GetLookYaw();
        attack.m_character = this;
        attack.GetProjectileSpawnPoint(out m_lastSpawnPoint, out m_lastAimDir);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    public EffectList m_skillLevelupEffects = new();
    public IDoodadController m_doodadController;
    public Transform m_attachPoint;
    public bool m_attached, m_inBed, m_sleeping, m_teleporting, m_intro, m_cutscene, m_placeMode, m_riding, m_debugFly, m_attackTowardsPlayerLookDir = true;
    public readonly List<MinorActionData> m_actionQueue = new();
    GameObject m_hovering;
    string m_emoteState = "";
    float m_lookPitch;

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
    }

    public GameObject GetHoverObject() => m_hovering;
    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attached ? m_attachPoint : null;
    public bool InBed() => m_inBed;
    public bool IsSleeping() => m_sleeping;
    public bool IsTeleporting() => m_teleporting;
    public bool InIntro() => m_intro;
    public bool InCutscene() => m_cutscene;
    public bool InPlaceMode() => m_placeMode;
    public bool IsRiding() => m_riding;
    public bool IsDebugFlying() => m_debugFly;
    public bool IsSitting() => m_emoteState == "sit";
    public bool InMinorAction() => m_actionQueue.Count > 0;
    public void StartEmote(string emote) => m_emoteState = emote;
    /// <summary>
    /// A queued action reports a fixed progress of one half in this stub. The game reports how far
    /// the action has run.
    /// </summary>
    public void GetActionProgress(out string name, out float progress, out MinorActionData data)
    {
        data = m_actionQueue.FirstOrDefault();
        name = data?.m_type.ToString() ?? "";
        progress = data != null ? 0.5f : 0f;
    }

    protected override bool AttackTowardsPlayerLookDir
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => m_attackTowardsPlayerLookDir;
    }

    // The player controller's part: reads input each frame and hands it to the player.
    void Update()
    {
        if (this != m_localPlayer || m_dead) return;
        SetMouseLook(ZInput.GetMouseDelta());
        bool block = ZInput.GetButton("Block");
        SetControls(Vector3.zero, ZInput.GetButton("Attack"), false, false, block, block, false, m_crouching, ZInput.GetButton("Run"), false, false);
        UpdateHover();
    }

    /// <summary>
    /// Only block, run and crouch are kept in this stub. The move direction, attack, jump and dodge
    /// arguments are ignored, while the game's player acts on them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_blocking = block || blockHold;
        m_running = run;
        m_crouching = crouch;
    }

    // Turns the look by the mouse movement in degrees, pitch held within straight up and down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        float yaw = Quaternion.LookRotation(m_lookDir).eulerAngles.y + mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        m_lookDir = Quaternion.Euler(m_lookPitch, yaw, 0f) * Vector3.forward;
    }

    // Hovers the nearest object ahead of the eye within reach, the player's own colliders aside.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateHover()
    {
        m_hovering = Physics.RaycastAll(GetEyePoint(), GetLookDir(), 2.5f, ~0, QueryTriggerInteraction.Ignore)
            .Where(hit => !hit.collider.transform.IsChildOf(transform)).OrderBy(hit => hit.distance)
            .Select(hit => hit.collider.gameObject).FirstOrDefault();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    // Plays the level-up effect at the head.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        m_skillLevelupEffects.Create(GetHeadPoint(), transform.rotation, null, 1f, -1, GetZDOID());
    }
}
