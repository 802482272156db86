// Stand-in for the game's combat and character support types: hits, damage, attacks, status effects, skills, effects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public DamageTypes Clone() => this;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public float m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero, m_dir = Vector3.zero;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    private Character m_attackerCharacter;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
        if (attacker != null && m_hitType == HitType.Undefined) m_hitType = attacker.IsPlayer() ? HitType.PlayerHit : HitType.EnemyHit;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter) return m_attackerCharacter;
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        var go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_damageMultiplier = 1f, m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackAnimationTime = 1f;
    public EffectList m_hitEffect = new EffectList();

    public Attack Clone() => (Attack)MemberwiseClone();
}

public class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    /// <summary>
    /// itemLevel and skillLevel are ignored and the copy only joins a local list; the game's SEMan
    /// also passes those levels on to the effect, and for a character this peer does not own it
    /// sends the request to the owner instead of adding it here.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        var copy = statusEffect.Clone();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f) =>
        AddStatusEffect(ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null, resetTime, itemLevel, skillLevel);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            var se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.RemoveAt(i); }
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public float m_ttl;

    protected Character m_character;
    protected float m_time;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public virtual StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; if (!string.IsNullOrEmpty(m_startMessage)) character?.Message(m_startMessageType, m_startMessage); }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual void ResetTime() => m_time = 0f;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Dodge = 108, Ride = 110, All = 999 }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    private readonly Dictionary<SkillType, float> m_accumulators = new Dictionary<SkillType, float>();


    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_levels.Count);
        foreach (var kv in m_levels)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value);
            pkg.Write(m_accumulators.TryGetValue(kv.Key, out var acc) ? acc : 0f);
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_levels.Clear(); m_accumulators.Clear();
        for (int i = 0; i < count; i++)
        {
            var type = (SkillType)pkg.ReadInt();
            m_levels[type] = pkg.ReadSingle();
            m_accumulators[type] = pkg.ReadSingle();
        }
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach, m_follow, m_inheritParentRotation, m_randomRotation, m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];


    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        if (m_effectPrefabs == null) return created.ToArray();
        foreach (var effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null || (effect.m_variant >= 0 && variant >= 0 && effect.m_variant != variant)) continue;
            var rot = effect.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : (effect.m_inheritParentRotation ? baseRot : Quaternion.identity);
            var go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, rot);
            if (effect.m_scale) go.transform.localScale = Vector3.one * scale;
            if ((effect.m_attach || effect.m_follow) && baseParent != null) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f, m_value;
        public GameObject m_enableObject;
    }

    public GameObject m_baseEnableObject;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    private Character m_character;

    protected virtual void Start()
    {
        if (m_character == null) m_character = GetComponentInParent<Character>();
        if (m_character != null) SetupLevelVisualization(m_character.GetLevel());
    }

    public void SetupLevelVisualization(int level)
    {
        // Only a level setup's scale and enable object are used and m_value is never applied,
        // while the game's version also tints the character's materials with the setup's colour
        // values.
        if (level <= 1 || m_levelSetups.Count < level - 1) return;
        var setup = m_levelSetups[level - 2];
        transform.localScale = Vector3.one * setup.m_scale;
        if (setup.m_enableObject != null) { if (m_baseEnableObject != null) m_baseEnableObject.SetActive(false); setup.m_enableObject.SetActive(true); }
    }
}
