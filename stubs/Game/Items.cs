// Stand-in for the game's items, attacks, skills and equipment visuals (the game itself is not
// available). Called members only; each does the plain thing its name says.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Bow = 4, Shield = 5, TwoHandedWeapon = 14, Torch = 15 }
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack;
        }
    }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Projectile = 2 }
    public AttackType m_attackType;
    public bool m_bowDraw, m_requiresReload;
    // Where the shot leaves the character, in its local space.
    public Vector3 m_attackOffset = new(0.3f, 1.4f, 0.5f);
    internal Humanoid m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character.transform.TransformPoint(m_attackOffset);
        aimDir = m_character.GetAimDir(spawnPoint);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Bows = 8 }
    readonly Dictionary<SkillType, float> levels = new();

    // Raises a skill by a level: the player is told and its level-up handler runs.
    public void RaiseSkill(SkillType skill)
    {
        float level = levels[skill] = (levels.TryGetValue(skill, out var l) ? l : 0f) + 1f;
        var player = GetComponent<Player>();
        player.OnSkillLevelup(skill, level);
        player.Message(MessageHud.MessageType.Center, $"$msg_skillup {skill}: {level}");
    }
}

public class EffectList
{
    public List<GameObject> m_effectPrefabs = new();

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        var created = new List<GameObject>();
        foreach (var prefab in m_effectPrefabs)
        {
            var effect = UnityEngine.Object.Instantiate(prefab);
            effect.transform.SetPositionAndRotation(basePos, baseRot);
            if (baseParent) effect.transform.SetParent(baseParent, true);
            effect.transform.localScale *= scale;
            created.Add(effect);
        }
        return created.ToArray();
    }
}

// Shows the held items' visuals in the hands, each tagged with the stable hash of its prefab name.
public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand, m_rightHand;
    public SkinnedMeshRenderer m_bodyModel;
    GameObject m_leftItemInstance, m_rightItemInstance;
    int m_currentLeftItemHash, m_currentRightItemHash;

    void LateUpdate()
    {
        var humanoid = GetComponent<Humanoid>();
        if (!humanoid) return;
        Show(humanoid.LeftItem, m_leftHand, ref m_leftItemInstance, ref m_currentLeftItemHash);
        Show(humanoid.RightItem, m_rightHand, ref m_rightItemInstance, ref m_currentRightItemHash);
    }

    static void Show(ItemDrop.ItemData item, Transform hand, ref GameObject instance, ref int hash)
    {
        int wanted = item?.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        if (wanted == hash) return;
        if (instance) UnityEngine.Object.Destroy(instance);
        instance = wanted != 0 ? UnityEngine.Object.Instantiate(item.m_dropPrefab, hand, false) : null;
        hash = wanted;
    }
}
