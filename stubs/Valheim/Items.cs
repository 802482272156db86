// Stand-in for the game's items: ItemDrop (+ItemData, SharedData), Inventory, ObjectDB, Recipe, DropTable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public float m_armor;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public bool m_useDurability;
            public float m_food, m_foodStamina, m_foodBurnTime;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_backstabBonus = 4f;
            public Attack m_attack = new Attack();
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public long m_crafterID;
        [NonSerialized] public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public Vector2i m_gridPos = Vector2i.zero;
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType switch
        {
            ItemType.Tool or ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Shield or
            ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Ammo or ItemType.Torch or ItemType.Utility or ItemType.Trinket => true,
            _ => false,
        };

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch or ItemType.Tool;
        public bool IsTwoHanded() => m_shared.m_itemType is ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public int GetValue() => m_shared.m_value * m_stack;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public HitData.DamageTypes GetDamage()
        {
            var damage = m_shared.m_damages;
            if (m_quality > 1) damage.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            return damage;
        }

    }

    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;
    private float m_spawnTime;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = (m_itemData ?? new ItemData()).Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        m_spawnTime = Time.time;
        if (!s_instances.Contains(this)) s_instances.Add(this);
        if (m_nview != null && m_nview.IsValid()) { m_loaded = true; Load(); }
    }

    private bool m_loaded;

    protected virtual void Start()
    {
        if (m_loaded || m_nview == null || !m_nview.IsValid()) return;
        m_loaded = true;
        if (m_nview.GetZDO().GetInt(ZDOVars.s_stack, 0) > 0) Load(); else Save();
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(GameObject go)
    {
        var item = go != null ? go.GetComponent<ItemDrop>() : null;
        if (item != null) OnCreateNew(item, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemDrop item, bool cheated)
    {
        if (item == null) return;
        item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
        item.Save();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_durability, item.m_durability);
        zdo.Set(ZDOVars.s_stack, item.m_stack);
        zdo.Set(ZDOVars.s_quality, item.m_quality);
        zdo.Set(ZDOVars.s_variant, item.m_variant);
        zdo.Set(ZDOVars.s_crafterID, item.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, item.m_crafterName ?? "");
        zdo.Set("worldLevel", item.m_worldLevel);
        zdo.Set("pickedUp", item.m_pickedUp);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (var kv in item.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_durability = zdo.GetFloat(ZDOVars.s_durability, item.m_durability);
        item.m_stack = zdo.GetInt(ZDOVars.s_stack, item.m_stack);
        item.m_quality = zdo.GetInt(ZDOVars.s_quality, item.m_quality);
        item.m_variant = zdo.GetInt(ZDOVars.s_variant, item.m_variant);
        item.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, item.m_crafterID);
        item.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, item.m_crafterName ?? "");
        item.m_worldLevel = zdo.GetInt("worldLevel", item.m_worldLevel);
        item.m_pickedUp = zdo.GetBool("pickedUp", item.m_pickedUp);
        int count = zdo.GetInt("dataCount", 0);
        if (count > 0) item.m_customData.Clear();
        for (int i = 0; i < count; i++) item.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public bool CanPickup(bool autoPickupDelay = true) => !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    public void Pickup(Humanoid character) => character?.Pickup(gameObject, true, false);

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null) return false;
        return character.Pickup(gameObject, true, false);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    public string GetHoverText()
    {
        string name = GetHoverName();
        return m_itemData.m_stack > 1 ? name + " x" + m_itemData.m_stack : name;
    }

    public string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_itemData.m_shared.m_name) : m_itemData.m_shared.m_name;
}

public class Inventory
{
    public Action m_onChanged;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private string m_name;
    private Sprite m_bkg;
    private int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name; m_bkg = bkg; m_width = w; m_height = h;
    }

    public string GetName() => m_name;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void GetAllItems(string name, List<ItemDrop.ItemData> items) => items.AddRange(m_inventory.Where(i => i.m_shared.m_name == name));
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public void Changed() => m_onChanged?.Invoke();

    private static bool Same(ItemDrop.ItemData a, string name, int quality, int worldLevel) =>
        a.m_shared.m_name == name && (quality < 0 || a.m_quality == quality) && (worldLevel < 0 || a.m_worldLevel == worldLevel);

    private int FreeSpaceFor(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int space = GetEmptySlots() * max;
        if (max > 1)
            space += m_inventory.Where(i => i != item && Same(i, item.m_shared.m_name, item.m_quality, item.m_worldLevel)).Sum(i => Math.Max(0, max - i.m_stack));
        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        return FreeSpaceFor(item) >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    private static bool TopFirst(ItemDrop.ItemData item) => item.IsWeapon() || item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Misc;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || !CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int remaining = item.m_stack;
        if (max > 1)
        {
            foreach (var existing in m_inventory.Where(i => i != item && Same(i, item.m_shared.m_name, item.m_quality, item.m_worldLevel)).ToList())
            {
                int room = max - existing.m_stack;
                if (room <= 0) continue;
                int moved = Math.Min(room, remaining);
                existing.m_stack += moved;
                remaining -= moved;
                if (remaining == 0) break;
            }
        }
        bool first = true;
        while (remaining > 0)
        {
            var slot = FindEmptySlot(TopFirst(item));
            if (slot.x < 0) break;
            var entry = first ? item : item.Clone();
            first = false;
            entry.m_stack = Math.Min(max, remaining);
            entry.m_gridPos = slot;
            remaining -= entry.m_stack;
            m_inventory.Add(entry);
        }
        Changed();
        return remaining == 0;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y);

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Math.Min(amount, item.m_stack);
        var at = GetItemAt(x, y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality) return false;
            int moved = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
            if (moved <= 0) return false;
            at.m_stack += moved;
        }
        else
        {
            var entry = item.Clone();
            entry.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
            entry.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(entry);
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
        return AddItem(item) ? item : null;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false) =>
        AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp);

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp = false)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = Mathf.Clamp(quality, 1, Math.Max(1, item.m_shared.m_maxQuality));
        item.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, item.m_shared.m_maxStackSize));
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp;
        if (position.x >= 0 && position.y >= 0 && GetItemAt(position.x, position.y) == null)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
            Changed();
            return item;
        }
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => Same(i, name, itemQuality, -1)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => Same(i, name, quality, -1)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);

    public bool HaveItem(ItemDrop.ItemData.ItemType type, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_itemType == type);

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));

    public ItemDrop.ItemData GetItem(int index) => index >= 0 && index < m_inventory.Count ? m_inventory[index] : null;

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item) || !CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        item.m_equipped = false;
        return AddItem(item);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version is read and then not used, so every entry is parsed in the current layout;
        // the game's loader checks it so that it can also read inventories saved in older layouts.
        int version = pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            int dataCount = pkg.ReadInt();
            for (int d = 0; d < dataCount; d++) data[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            if (name == "") continue;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
            item.m_customData = data; item.m_worldLevel = worldLevel; item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    protected virtual void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return GetItemPrefab(name.GetStableHashCode()) ?? m_items.FirstOrDefault(i => i != null && i.name == name);
    }

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var item) && item != null) return item;
        item = m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
        if (item != null) m_itemByHash[hash] = item;
        return item;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith) =>
        m_items.Select(i => i != null ? i.GetComponent<ItemDrop>() : null)
            .Where(d => d != null && d.m_itemData.m_shared.m_itemType == type && d.gameObject.name.StartsWith(startWith ?? "")).ToList();

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item?.m_shared.m_name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops == null || m_drops.Count == 0;
    public DropTable Clone() { var copy = (DropTable)MemberwiseClone(); copy.m_drops = new List<DropData>(m_drops); return copy; }

    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    public List<GameObject> GetDropList(int amount)
    {
        var result = new List<GameObject>();
        foreach (var (prefab, stack) in Roll(amount))
            for (int i = 0; i < stack; i++) result.Add(prefab);
        return result;
    }

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var result = new List<ItemDrop.ItemData>();
        foreach (var (prefab, stack) in Roll(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1)))
        {
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            result.Add(item);
        }
        return result;
    }

    private List<(GameObject, int)> Roll(int amount)
    {
        var result = new List<(GameObject, int)>();
        if (IsEmpty() || UnityEngine.Random.value > m_dropChance) return result;
        var pool = m_drops.Where(d => d.m_item != null).ToList();
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float total = pool.Sum(d => d.m_weight > 0f ? d.m_weight : 1f), pick = UnityEngine.Random.Range(0f, total);
            var chosen = pool[pool.Count - 1];
            foreach (var d in pool) { pick -= d.m_weight > 0f ? d.m_weight : 1f; if (pick <= 0f) { chosen = d; break; } }
            int min = Math.Max(1, chosen.m_stackMin), max = Math.Max(min, chosen.m_stackMax);
            result.Add((chosen.m_item, UnityEngine.Random.Range(min, max + 1)));
            if (m_oneOfEach) pool.Remove(chosen);
        }
        return result;
    }
}
