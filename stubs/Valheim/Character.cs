// Stand-in for the game's living things: Character, Humanoid (equipment, inventory, attacks) and Player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_aiCannotTargetOthers;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f, m_speed = 4f, m_runSpeed = 7f, m_turnSpeed = 300f;
    public Transform m_eye;
    public EffectList m_hitEffects = new EffectList(), m_deathEffects = new EffectList();
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward;
    protected bool m_run, m_walk;
    private HitData m_lastHit;
    private float m_localHealth = float.NaN, m_localMaxHealth = float.NaN;
    private int m_localLevel = 1;
    private bool m_deathHandled;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_hitEffects ??= new EffectList(); m_deathEffects ??= new EffectList();
        if (!s_characters.Contains(this)) s_characters.Add(this);
        InitZDO();
    }

    protected bool m_zdoInit;

    protected virtual void InitZDO()
    {
        var zdo = Zdo;
        if (m_zdoInit || zdo == null) return;
        m_zdoInit = true;
        if (zdo.GetFloat(ZDOVars.s_maxHealth, -1f) < 0f) zdo.Set(ZDOVars.s_maxHealth, float.IsNaN(m_localMaxHealth) ? m_health * m_localLevel : m_localMaxHealth);
        if (zdo.GetFloat(ZDOVars.s_health, -1f) < 0f) zdo.Set(ZDOVars.s_health, GetMaxHealth());
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0f || IsDead()) return;
        m_seman?.Update(dt);
        // Moves the transform directly along the move direction with no rigidbody, gravity or
        // collision, at a fixed walk, normal or run speed with no acceleration. The game drives a
        // physics body instead.
        Vector3 move = Vector3.ClampMagnitude(new Vector3(m_moveDir.x, 0f, m_moveDir.z), 1f);
        if (move.sqrMagnitude > 1e-6f)
        {
            float speed = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
            transform.position += move * speed * dt;
        }
        Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (look.sqrMagnitude > 1e-6f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look.normalized), m_turnSpeed * dt);
    }

    protected ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public virtual Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public BaseAI GetBaseAI() => m_baseAI != null ? m_baseAI : m_baseAI = GetComponent<BaseAI>();
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    public virtual bool IsTamed()
    {
        var zdo = Zdo;
        return zdo != null && zdo.GetBool(ZDOVars.s_tamed, false);
    }

    public void SetTamed(bool tamed) => Zdo?.Set(ZDOVars.s_tamed, tamed);

    public int GetLevel() => Zdo != null ? Zdo.GetInt(ZDOVars.s_level, m_localLevel) : m_localLevel;

    public void SetLevel(int level)
    {
        level = Math.Max(1, level);
        float fraction = GetHealthPercentage();
        m_localLevel = level;
        Zdo?.Set(ZDOVars.s_level, level);
        SetMaxHealth(m_health * level);
        SetHealth(GetMaxHealth() * fraction);
    }

    public virtual float GetMaxHealth()
    {
        var zdo = Zdo;
        if (zdo != null) return zdo.GetFloat(ZDOVars.s_maxHealth, m_health * GetLevel());
        return float.IsNaN(m_localMaxHealth) ? m_health * m_localLevel : m_localMaxHealth;
    }

    public virtual void SetMaxHealth(float health)
    {
        m_localMaxHealth = health;
        Zdo?.Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public virtual float GetHealth()
    {
        var zdo = Zdo;
        if (zdo != null) return zdo.GetFloat(ZDOVars.s_health, GetMaxHealth());
        return float.IsNaN(m_localHealth) ? GetMaxHealth() : m_localHealth;
    }

    public virtual void SetHealth(float health)
    {
        health = Mathf.Max(0f, health);
        m_localHealth = health;
        Zdo?.Set(ZDOVars.s_health, health);
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max <= 0f ? 0f : GetHealth() / max;
    }

    /// <summary>
    /// showText is ignored here, whereas the game shows the healed amount as floating text when it
    /// is true.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public virtual bool IsDead() => m_deathHandled;

    /// <summary>
    /// This stub subtracts the hit's whole total damage on the calling peer. The game sends the hit
    /// to the owner and applies armor, resistances, blocking and stagger before any health is lost.
    /// </summary>
    public virtual void Damage(HitData hit)
    {
        if (hit == null || IsDead() || !CanBeDamaged()) return;
        m_lastHit = hit;
        float damage = hit.GetTotalDamage();
        var attacker = hit.GetAttacker();
        m_hitEffects?.Create(hit.m_point, Quaternion.identity, transform);
        SetHealth(GetHealth() - damage);
        m_onDamaged?.Invoke(damage, attacker);
        GetBaseAI()?.OnDamaged(damage, attacker);
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual bool CanBeDamaged() => true;


    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_deathHandled) return;
        m_deathHandled = true;
        SetHealth(0f);
        m_deathEffects?.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 1e-6f) m_lookDir = dir.normalized; }
    public void SetRun(bool run) => m_run = run;
    /// <summary>
    /// Fixed at half a metre for every body, whereas the game reads the radius of the character's
    /// collider.
    /// </summary>
    public float GetRadius() => 0.5f;
    public virtual Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    /// <summary>
    /// Always one metre above the feet, whatever the body's size, whereas the game takes the centre
    /// of the collider's bounds.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public virtual string GetHoverText() => GetHoverName();
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    public int m_inventoryWidth = 8, m_inventoryHeight = 4;

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem;
    protected float m_attackTimer;
    private bool m_defaultItemsGiven;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        m_inventory.m_onChanged += OnInventoryChanged;
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected virtual void Start()
    {
        InitZDO();
        if (!IsPlayer() && !m_defaultItemsGiven) GiveDefaultItems();
    }

    protected override void Update()
    {
        base.Update();
        if (m_attackTimer > 0f) m_attackTimer -= Time.deltaTime;
    }

    protected virtual void OnInventoryChanged()
    {
        foreach (var slot in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem })
            if (slot != null && !m_inventory.ContainsItem(slot)) UnequipItem(slot, false);
    }

    public Inventory GetInventory() => m_inventory;

    public void GiveDefaultItems()
    {
        m_defaultItemsGiven = true;
        foreach (var prefab in m_defaultItems.Where(p => p != null)) GiveDefaultItem(prefab);
        foreach (var set in new[] { m_randomWeapon, m_randomArmor, m_randomShield })
            if (set != null && set.Length > 0) GiveDefaultItem(set[UnityEngine.Random.Range(0, set.Length)]);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item) && item.IsEquipable() && m_inventory.ContainsItem(item)) EquipItem(item, false);
    }


    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem ||
                         item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);

    /// <summary>
    /// triggerEquipEffects is ignored here, as it is in UnequipItem, so no equip or unequip effects
    /// ever play, unlike in the game.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && m_leftItem == null) { UnequipItem(m_leftItem, false); m_leftItem = item; }
                else { UnequipItem(m_rightItem, false); if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) UnequipItem(m_leftItem, false); m_rightItem = item; }
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) m_rightItem = item; else m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem })
            UnequipItem(item, false);
    }

    protected void SetupEquipment()
    {
        if (m_visEquipment == null) return;
        static int Hash(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        m_visEquipment.SetRightItem(Hash(m_rightItem), m_rightItem?.m_quality ?? 0);
        m_visEquipment.SetLeftItem(Hash(m_leftItem), m_leftItem?.m_variant ?? 0, m_leftItem?.m_quality ?? 0);
        m_visEquipment.SetChestItem(Hash(m_chestItem));
        m_visEquipment.SetLegItem(Hash(m_legItem));
        m_visEquipment.SetHelmetItem(Hash(m_helmetItem));
        m_visEquipment.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0);
        m_visEquipment.SetUtilityItem(Hash(m_utilityItem));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item);
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
            if (item.m_shared.m_food > 0f) Heal(item.m_shared.m_food);
            inventory.RemoveOneItem(item);
            return;
        }
        Message(MessageHud.MessageType.Center, "$msg_cantuseitem");
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead() || !drop.CanPickup(autoPickupDelay)) return false;
        var item = drop.m_itemData.Clone();
        if (item.m_dropPrefab == null) item.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(go));
        if (!m_inventory.CanAddItem(item)) { Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
        m_inventory.AddItem(item);
        if (autoequip && item.IsWeapon() && m_rightItem == null && item.m_pickedUp) EquipItem(item);
        if (ZNetScene.instance != null && go.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(go); else Destroy(go);
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, item.GetIcon());
        return true;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        inventory ??= m_inventory;
        if (item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        if (IsItemEquiped(item)) UnequipItem(item, false);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>
    /// Deals the damage at once when the target is within weapon range plus both radii, then blocks
    /// new attacks for the attack's animation time, or one second when there is none.
    /// secondaryAttack is ignored. The game only starts the attack animation and deals damage
    /// later, from the attack's own hit detection.
    /// </summary>
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_attackTimer > 0f || IsDead() || target == null || target.IsDead()) return false;
        var weapon = GetCurrentWeapon();
        var attack = weapon?.m_shared.m_attack;
        float range = attack != null ? attack.m_attackRange : 1.5f;
        if (Vector3.Distance(transform.position, target.transform.position) > range + target.GetRadius() + GetRadius()) return false;
        m_attackTimer = attack != null && attack.m_attackAnimationTime > 0f ? attack.m_attackAnimationTime : 1f;
        var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = (target.transform.position - transform.position).normalized, m_skill = weapon?.m_shared.m_skillType ?? Skills.SkillType.Unarmed, m_toolTier = (short)(weapon?.m_shared.m_toolTier ?? 0) };
        hit.m_damage = weapon != null ? weapon.GetDamage() : new HitData.DamageTypes { m_blunt = 2f };
        if (attack != null) hit.m_damage.Modify(attack.m_damageMultiplier);
        hit.SetAttacker(this);
        target.Damage(hit);
        return true;
    }

}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public PieceTable m_buildPieces;
    public float m_baseHP = 25f;
    public float m_maxPlaceDistance = 5f;
    public bool m_autoRun;

    private long m_playerID;
    private string m_playerName = "";
    private bool m_godMode, m_ghostMode, m_noPlacementCost, m_teleporting;
    private Skills m_skills;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    protected override void Awake()
    {
        m_faction = Faction.Players;
        m_health = m_baseHP;
        m_inventoryWidth = 8; m_inventoryHeight = 4;
        base.Awake();
        m_customData = new Dictionary<string, string>();
        m_skills = GetComponent<Skills>();
        if (m_skills == null) m_skills = gameObject.AddComponent<Skills>();
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;


    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p && p.GetPlayerID() == playerID);

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name ?? "";
        var zdo = Zdo;
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_playerID, playerID);
        zdo.Set(ZDOVars.s_playerName, m_playerName);
    }

    public long GetPlayerID() => Zdo != null ? Zdo.GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public string GetPlayerName() => Zdo != null ? Zdo.GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;
    public override string GetHoverName() => GetPlayerName();

    public override float GetMaxHealth() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_maxHealth, m_baseHP) : base.GetMaxHealth();

    private bool m_dead;

    public override bool IsDead() => Zdo != null ? Zdo.GetBool(ZDOVars.s_dead, m_dead) : m_dead;

    protected override bool CanBeDamaged() => !m_godMode && !m_ghostMode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        if (IsDead()) return;
        SetHealth(0f);
        m_dead = true;
        Zdo?.Set(ZDOVars.s_dead, true);
        UnequipAllItems();
        m_deathEffects?.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    /// <summary>
    /// Writes a short layout of this stub's own: a version number of 1, then health, inventory,
    /// recipes, materials, custom data and skills. This is not the game's much longer player data,
    /// and Load must read the fields back in exactly this order.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count);
        foreach (var recipe in m_knownRecipes) pkg.Write(recipe);
        pkg.Write(m_knownMaterial.Count);
        foreach (var material in m_knownMaterial) pkg.Write(material);
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(true);
        m_skills.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        SetMaxHealth(pkg.ReadSingle());
        float health = pkg.ReadSingle();
        m_inventory.Load(pkg);
        m_knownRecipes.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_knownRecipes.Add(pkg.ReadString());
        m_knownMaterial.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_knownMaterial.Add(pkg.ReadString());
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
        if (pkg.ReadBool()) m_skills.Load(pkg);
        SetHealth(health > 0f ? health : GetMaxHealth());
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList()) { item.m_equipped = false; EquipItem(item, false); }
    }

    public void Revive()
    {
        m_dead = false;
        Zdo?.Set(ZDOVars.s_dead, false);
        SetHealth(GetMaxHealth());
    }

    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool IsTeleporting() => m_teleporting;

    /// <summary>
    /// Moves the player on the same frame and ignores distantTeleport. The game instead fades out,
    /// waits for the destination area to load, and only then places the player.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead()) return false;
        m_teleporting = true;
        transform.position = pos;
        transform.rotation = rot;
        m_lookDir = rot * Vector3.forward;
        m_moveDir = Vector3.zero;
        m_teleporting = false;
        return true;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }


    public bool HaveRequirements(Piece piece)
    {
        if (piece == null) return false;
        if (m_noPlacementCost) return true;
        return piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements)
            if (r.m_resItem != null)
            {
                int amount = r.GetAmount(qualityLevel) * multiplier;
                if (amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheat)
    {
        // Places and takes what it can; the requirement check belongs to the build input (the host's place line).
        if (piece == null || IsDead()) return false;
        var instance = Instantiate(piece.gameObject, pos, rot);
        var placed = instance.GetComponent<Piece>();
        if (placed != null)
        {
            placed.SetCreator(GetPlayerID(), default);
            placed.m_placeEffect?.Create(pos, rot, instance.transform);
        }
        instance.GetComponent<WearNTear>()?.OnPlaced();
        instance.GetComponent<PrivateArea>()?.Setup(GetPlayerName());
        if (!cheat && !m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        return true;
    }
}
