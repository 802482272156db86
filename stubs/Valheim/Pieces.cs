// Stand-in for the game's build pieces and their furniture: Piece, PieceTable, WearNTear, Container, Sign, Bed, Door, Fireplace, CraftingStation, PrivateArea, MapTable, Switch, Cover.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_groundOnly;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public string m_dlc = "";
    public EffectList m_placeEffect = new EffectList();
    public GameObject m_destroyedLootPrefab;
    public Requirement[] m_resources = new Requirement[0];

    private ZNetView m_nview;
    private long m_creator;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_allPieces.Contains(this)) s_allPieces.Add(this);
    }

    protected virtual void OnDestroy() => s_allPieces.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid, PlatformUserID creatorPlatformUserID = default)
    {
        m_creator = uid;
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;

    public void DropResources()
    {
        foreach (var r in m_resources)
        {
            if (r?.m_resItem == null || !r.m_recover) continue;
            int amount = r.m_amount;
            while (amount > 0)
            {
                var drop = Instantiate(r.m_resItem.gameObject, transform.position + Vector3.up * 0.5f, Quaternion.identity).GetComponent<ItemDrop>();
                int stack = Math.Min(amount, Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                drop.SetStack(stack);
                ItemDrop.OnCreateNew(drop, false);
                amount -= stack;
            }
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();

    public GameObject GetPiece(string name) => m_pieces.FirstOrDefault(p => p != null && p.name == name);
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public GameObject m_new, m_worn, m_broken;
    public bool m_supports = true;
    public MaterialType m_materialType;
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList();
    public Action m_onDestroyed;
    public Action m_onDamaged;

    private ZNetView m_nview;
    private Piece m_piece;
    private Collider[] m_colliders = new Collider[0];
    private float m_support = -1f;
    private float m_localHealth = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (!s_allInstances.Contains(this)) s_allInstances.Add(this);
        InitZDO();
    }

    private void InitZDO()
    {
        var zdo = Zdo;
        m_support = zdo != null ? zdo.GetFloat(ZDOVars.s_support, GetMaxSupport()) : GetMaxSupport();
        if (zdo != null && zdo.GetFloat(ZDOVars.s_health, -1f) < 0f) zdo.Set(ZDOVars.s_health, m_health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start()
    {
        InitZDO();
        m_colliders = GetComponentsInChildren<Collider>(true);
        UpdateVisual();
    }

    protected virtual void OnDestroy() => s_allInstances.Remove(this);

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public void OnPlaced()
    {
        m_colliders = GetComponentsInChildren<Collider>(true);
        SetSupport(GetMaxSupport());
        Zdo?.Set(ZDOVars.s_health, m_health);
    }

    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; verticalLoss = 0.125f; horizontalLoss = 1f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; verticalLoss = 1f / 13f; horizontalLoss = 1f / 13f; break;
            case MaterialType.HardWood: maxSupport = 140f; minSupport = 10f; verticalLoss = 1f / 7f; horizontalLoss = 1f / 6f; break;
            case MaterialType.Marble: maxSupport = 1500f; minSupport = 100f; verticalLoss = 0.125f; horizontalLoss = 0.5f; break;
            case MaterialType.Ashstone: maxSupport = 2000f; minSupport = 100f; verticalLoss = 0.1f; horizontalLoss = 1f / 3f; break;
            case MaterialType.Ancient: maxSupport = 5000f; minSupport = 100f; verticalLoss = 0.1f; horizontalLoss = 0.2f; break;
            default: maxSupport = 100f; minSupport = 10f; verticalLoss = 0.125f; horizontalLoss = 0.2f; break;
        }
    }

    public float GetMaxSupport() { GetMaterialProperties(out float max, out _, out _, out _); return max; }
    public float GetMinSupport() { GetMaterialProperties(out _, out float min, out _, out _); return min; }
    public float GetSupport() => m_support < 0f ? GetMaxSupport() : m_support;

    private void SetSupport(float support)
    {
        m_support = support;
        var zdo = Zdo;
        if (zdo != null && (m_nview.IsOwner() || !zdo.HasOwner())) zdo.Set(ZDOVars.s_support, support);
    }

    private Bounds GetBounds()
    {
        Bounds? total = null;
        foreach (var c in m_colliders)
        {
            if (c == null || c.isTrigger) continue;
            var b = c.bounds;
            if (total is Bounds t) { t.Encapsulate(b); total = t; } else total = b;
        }
        return total ?? new Bounds(transform.position, Vector3.one * 0.5f);
    }

    private bool TouchesGround(Bounds bounds)
    {
        float ground = 0f;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(bounds.center, out ground)) ground = 0f;
        return bounds.min.y <= ground + 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        if (m_colliders.Length == 0) m_colliders = GetComponentsInChildren<Collider>(true);
        GetMaterialProperties(out float maxSupport, out _, out float horizontalLoss, out float verticalLoss);
        var bounds = GetBounds();
        if (TouchesGround(bounds)) { SetSupport(maxSupport); return; }
        var touch = bounds; touch.Expand(0.1f);
        float best = 0f;
        foreach (var other in s_allInstances)
        {
            if (other == null || other == this || !other.m_supports) continue;
            var ob = other.GetBounds();
            if (!touch.Intersects(ob)) continue;
            Vector3 dir = bounds.center - ob.center;
            float vertical = dir.sqrMagnitude > 1e-6f ? Mathf.Abs(dir.normalized.y) : 1f;
            float loss = Mathf.Lerp(horizontalLoss, verticalLoss, vertical) * maxSupport;
            best = Mathf.Max(best, Mathf.Min(other.GetSupport(), maxSupport) - loss);
        }
        SetSupport(best);
    }

    private bool HaveSupport() => GetSupport() >= GetMinSupport();


    public float GetHealth() => Zdo != null ? Zdo.GetFloat(ZDOVars.s_health, m_health) : (m_localHealth < 0f ? m_health : m_localHealth);

    private void SetHealth(float health)
    {
        m_localHealth = health;
        Zdo?.Set(ZDOVars.s_health, health);
    }

    public float GetHealthPercentage() => m_health <= 0f ? 0f : Mathf.Clamp01(GetHealth() / m_health);

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (hit == null) return;
        // Damage subtracts the raw damage total straight from health on whichever peer calls it.
        // Valheim's WearNTear instead applies the piece's damage modifiers (resistances) first and
        // hands the hit to the object's owner.
        float damage = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (damage <= 0f) return;
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform);
        SetHealth(GetHealth() - damage);
        m_onDamaged?.Invoke();
        UpdateVisual();
        if (GetHealth() <= 0f) Destroy(hit, false);
    }

    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        SetHealth(m_health);
        UpdateVisual();
        return true;
    }

    public void Remove(bool repair = false)
    {
        m_piece?.DropResources();
        Destroy(null, true);
    }

    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_destroyedEffect?.Create(transform.position, transform.rotation, transform);
        if (!blockDrop && m_piece != null && m_piece.m_destroyedLootPrefab == null) m_piece.DropResources();
        m_onDestroyed?.Invoke();
        if (ZNetScene.instance != null && Zdo != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }

    private void UpdateVisual()
    {
        float health = GetHealthPercentage();
        if (m_new != null) m_new.SetActive(health > 0.75f || (m_worn == null && m_broken == null));
        if (m_worn != null) m_worn.SetActive(health > 0.25f && health <= 0.75f);
        if (m_broken != null) m_broken.SetActive(health <= 0.25f);
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open, m_closed;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;

    private Inventory m_inventory;
    private ZNetView m_nview;
    private Piece m_piece;
    private bool m_inUse, m_loading;
    private uint m_lastRevision = uint.MaxValue;

    protected virtual void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        InitZDO();
    }

    protected virtual void Start() => InitZDO();

    private bool m_zdoInit;

    private void InitZDO()
    {
        var zdo = Zdo;
        if (m_zdoInit || zdo == null) return;
        m_zdoInit = true;
        if (zdo.GetByteArray(ZDOVars.s_items) != null) Load();
        else if (m_defaultItems != null && !m_defaultItems.IsEmpty() && !zdo.GetBool(ZDOVars.s_addedDefaultItems, false)) AddDefaultItems();
    }

    protected virtual void Update()
    {
        var zdo = Zdo;
        if (zdo != null && zdo.DataRevision != m_lastRevision && zdo.GetByteArray(ZDOVars.s_items) != null) Load();
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    private void AddDefaultItems()
    {
        foreach (var item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item);
        Zdo?.Set(ZDOVars.s_addedDefaultItems, true);
    }

    private void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        var zdo = Zdo;
        if (zdo == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        var zdo = Zdo;
        if (zdo == null) return;
        var bytes = zdo.GetByteArray(ZDOVars.s_items);
        m_lastRevision = zdo.DataRevision;
        if (bytes == null) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(bytes)); }
        finally { m_loading = false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckAccess(long playerID) => m_privacy switch
    {
        PrivacySetting.Public => true,
        PrivacySetting.Private => m_piece == null || m_piece.GetCreator() == playerID,
        _ => m_piece == null || m_piece.GetCreator() == playerID || PrivateArea.CheckAccess(transform.position, 0f, false, false),
    };

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_open != null) m_open.SetActive(inUse);
        if (m_closed != null) m_closed.SetActive(!inUse);
        Zdo?.Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        (inUse ? m_openEffects : m_closeEffects)?.Create(transform.position, transform.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character is not Player player) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (!CheckAccess(player.GetPlayerID())) { character.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string state = m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "";
        string text = m_name + state + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public string GetHoverName() => m_name;
}

public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public TMP_Text m_textWidget;
    public string m_name = "Sign";
    public string m_defaultText = "Sign";
    public int m_characterLimit = 50;

    private ZNetView m_nview;
    private PlatformUserID? m_author;
    private string m_currentText, m_localText;
    private bool m_isViewable = true;
    private float m_nextUpdate;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateText();
    }

    protected virtual void Update()
    {
        if (Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + 2f;
        UpdateText();
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public string GetText() => Zdo != null ? Zdo.GetString(ZDOVars.s_text, m_defaultText) : m_localText ?? m_defaultText;

    public void SetText(string text)
    {
        text ??= "";
        if (text.Length > m_characterLimit && m_characterLimit > 0 && !text.Contains('<')) text = text.Substring(0, m_characterLimit);
        var zdo = Zdo;
        if (zdo != null)
        {
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            zdo.Set(ZDOVars.s_text, text);
            zdo.Set(ZDOVars.s_author, LocalAuthor());
            zdo.Set(ZDOVars.s_authorDisplayName, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");
        }
        else m_localText = text;
        UpdateText();
    }

    private static string LocalAuthor() => new PlatformUserID("Steam", ZDOMan.GetSessionID().ToString()).ToString();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateText()
    {
        string text = GetText();
        string author = Zdo != null ? Zdo.GetString(ZDOVars.s_author, "") : "";
        var parsed = string.IsNullOrEmpty(author) ? (PlatformUserID?)null : new PlatformUserID(author);
        if (parsed.HasValue && !parsed.Value.IsValid) parsed = null;
        if (m_currentText == text && Nullable.Equals(m_author, parsed)) return;
        m_currentText = text;
        m_author = parsed;
        UpdateViewPermission();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateViewPermission()
    {
        // The author always gets Allow here, so sign text is always shown. Valheim instead runs an
        // asynchronous platform relations check on the author and hides text from blocked or
        // unpermitted users.
        OnCheckPermissionCompleted(RelationsManagerPermissionResult.Allow);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCheckPermissionCompleted(RelationsManagerPermissionResult result)
    {
        m_isViewable = result == RelationsManagerPermissionResult.Allow;
        if (m_textWidget != null) m_textWidget.text = m_isViewable ? m_currentText ?? "" : "";
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character is not Player) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (TextInput.instance != null) TextInput.instance.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => (m_isViewable ? "\"" + GetText() + "\"" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
    public string GetHoverName() => m_name;
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;

    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public Vector3 GetSpawnPoint() => m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up * 0.5f;
    public long GetOwner() => Zdo?.GetLong(ZDOVars.s_owner, 0L) ?? 0L;
    public string GetOwnerName() => Zdo?.GetString(ZDOVars.s_ownerName, "") ?? "";

    public void SetOwner(long uid, string name)
    {
        var zdo = Zdo;
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_owner, uid);
        zdo.Set(ZDOVars.s_ownerName, name ?? "");
    }

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || human is not Player player) return false;
        long owner = GetOwner();
        if (owner == 0L)
        {
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
            SetOwner(player.GetPlayerID(), player.GetPlayerName());
        }
        else if (owner != player.GetPlayerID()) { human.Message(MessageHud.MessageType.Center, "$msg_bedownedby " + GetOwnerName()); return false; }
        // The bed only shows the spawn-point message. It stores no spawn point on the player and
        // never starts sleeping, whereas Valheim's Bed records the custom spawn point and lets its
        // owner sleep.
        human.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => GetOwner() == 0L ? "$piece_bed_unclaimed" : GetOwnerName();
    public string GetHoverName() => "$piece_bed";
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed, m_checkGuardStone = true;
    public GameObject m_doorObject;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList(), m_lockedEffects = new EffectList();

    private ZNetView m_nview;
    private int m_shownState = int.MinValue;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public int GetState() => Zdo?.GetInt(ZDOVars.s_state, 0) ?? 0;

    protected virtual void Update()
    {
        int state = GetState();
        if (state == m_shownState) return;
        m_shownState = state;
        if (m_doorObject != null) m_doorObject.transform.localRotation = Quaternion.Euler(0f, state * 90f, 0f);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || Zdo == null) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (m_keyItem != null && character.GetInventory().CountItems(m_keyItem.m_itemData.m_shared.m_name) == 0)
        {
            m_lockedEffects?.Create(transform.position, transform.rotation);
            character.Message(MessageHud.MessageType.Center, "$msg_door_needkey");
            return true;
        }
        int state = GetState();
        if (state != 0 && m_canNotBeClosed) return false;
        int next = 0;
        if (state == 0)
        {
            Vector3 toUser = (character.transform.position - transform.position).normalized;
            next = Vector3.Dot(transform.forward, toUser) < 0f ? 1 : -1;
        }
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        Zdo.Set(ZDOVars.s_state, next);
        (next == 0 ? m_closeEffects : m_openEffects)?.Create(transform.position, transform.rotation);
        Update();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name + (GetState() == 0 ? "\n[$KEY_Use] $piece_door_open" : "\n[$KEY_Use] $piece_door_close");
    public string GetHoverName() => m_name;
}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f, m_maxFuel = 10f, m_secPerFuel = 3f;
    public bool m_infiniteFuel, m_canRefill = true;
    public ItemDrop m_fuelItem;
    public SmokeSpawner m_smokeSpawner;
    public GameObject m_enabledObject;
    public EffectList m_fuelAddedEffects = new EffectList();

    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InitZDO();
    }

    protected virtual void Start() => InitZDO();

    private void InitZDO()
    {
        var zdo = Zdo;
        if (zdo != null && zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f) zdo.Set(ZDOVars.s_fuel, m_startFuel);
    }

    protected virtual void Update()
    {
        var zdo = Zdo;
        // Fuel burns down only by frame time, and only while this peer owns the loaded fire.
        // Valheim's Fireplace stores a last-update time in the ZDO and burns the elapsed time, so
        // fuel also drops while the area is unloaded.
        if (zdo != null && !m_infiniteFuel && m_secPerFuel > 0f && m_nview.IsOwner())
        {
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            if (fuel > 0f) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        }
        if (m_enabledObject != null) m_enabledObject.SetActive(IsBurning());
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public float GetFuel() => Zdo?.GetFloat(ZDOVars.s_fuel, 0f) ?? 0f;

    public void SetFuel(float fuel)
    {
        var zdo = Zdo;
        if (zdo == null) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        zdo.Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }

    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    private bool AddFuelFrom(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || Zdo == null) return false;
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuelName) { user.Message(MessageHud.MessageType.Center, "$msg_wrongitem"); return false; }
        if (GetFuel() > m_maxFuel - 1f) { user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore"); return false; }
        var inventory = user.GetInventory();
        if (item != null ? !inventory.RemoveOneItem(item) : inventory.CountItems(fuelName) == 0) { user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuelName); return false; }
        if (item == null) inventory.RemoveItem(fuelName, 1);
        SetFuel(GetFuel() + 1f);
        m_fuelAddedEffects?.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, "$msg_fireadding " + fuelName);
        return true;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null || !m_canRefill || m_infiniteFuel) return false;
        return AddFuelFrom(user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => item != null && !m_infiniteFuel && AddFuelFrom(user, item);

    public string GetHoverText() => m_name + " ( $piece_fire_fuel " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + " )";
    public string GetHoverName() => m_name;
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f, m_useDistance = 2f;
    public bool m_craftRequireRoof = true, m_craftRequireFire = true;

    protected virtual void Awake() { if (!m_allStations.Contains(this)) m_allStations.Add(this); }
    protected virtual void OnDestroy() => m_allStations.Remove(this);

    /// <summary>
    /// The level is always 1 in this stub. In Valheim, station extensions placed near the station
    /// raise its level.
    /// </summary>
    public int GetLevel() => 1;
    public bool InUseDistance(Humanoid human) => human != null && Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireRoof)
        {
            Cover.GetCoverForPoint(transform.position + Vector3.up * 0.5f, out float cover, out bool underRoof);
            if (!underRoof) { if (showMessage) player?.Message(MessageHud.MessageType.Center, "$msg_stationneedroof"); return false; }
            if (cover < 0.7f) { if (showMessage) player?.Message(MessageHud.MessageType.Center, "$msg_stationtooexposed"); return false; }
        }
        if (m_craftRequireFire && !UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None).Any(f => f.IsBurning() && Vector3.Distance(f.transform.position, transform.position) < 10f))
        {
            if (showMessage) player?.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        return true;
    }

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || user is not Player player || !InUseDistance(user)) return false;
        if (!CheckUsable(player, true)) return false;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null, 1, this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name + "\n[$KEY_Use] $piece_use";
    public string GetHoverName() => m_name;
}

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public GameObject m_enabledEffect;
    public EffectList m_flashEffect = new EffectList(), m_activateEffect = new EffectList(), m_deactivateEffect = new EffectList();

    private ZNetView m_nview;
    private Piece m_piece;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (!m_allAreas.Contains(this)) m_allAreas.Add(this);
    }

    protected virtual void OnDestroy() => m_allAreas.Remove(this);

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public void Setup(string name)
    {
        Zdo?.Set(ZDOVars.s_creatorName, name ?? "");
        SetEnabled(true);
    }

    public bool IsEnabled() => Zdo?.GetBool(ZDOVars.s_enabled, false) ?? false;

    public void SetEnabled(bool enabled)
    {
        Zdo?.Set(ZDOVars.s_enabled, enabled);
        if (m_enabledEffect != null) m_enabledEffect.SetActive(enabled);
        (enabled ? m_activateEffect : m_deactivateEffect)?.Create(transform.position, transform.rotation);
    }

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public List<long> GetPermittedPlayers()
    {
        var list = new List<long>();
        var zdo = Zdo;
        if (zdo == null) return list;
        int count = zdo.GetInt("permitted", 0);
        for (int i = 0; i < count; i++) list.Add(zdo.GetLong("pu_id" + i, 0L));
        return list;
    }

    public void AddPermitted(long playerID, string playerName)
    {
        var zdo = Zdo;
        if (zdo == null || IsPermitted(playerID)) return;
        int count = zdo.GetInt("permitted", 0);
        zdo.Set("pu_id" + count, playerID);
        zdo.Set("pu_name" + count, playerName ?? "");
        zdo.Set("permitted", count + 1);
    }

    public bool IsPermitted(long playerID) => GetPermittedPlayers().Contains(playerID);
    public long GetCreator() => m_piece != null ? m_piece.GetCreator() : 0L;
    public bool HaveLocalAccess() => Player.m_localPlayer != null && (GetCreator() == Player.m_localPlayer.GetPlayerID() || IsPermitted(Player.m_localPlayer.GetPlayerID()));

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool ok = true;
        foreach (var area in m_allAreas)
        {
            if (!area || !area.IsEnabled() || !area.IsInside(point, radius) || area.HaveLocalAccess()) continue;
            if (flash) area.m_flashEffect?.Create(area.transform.position, Quaternion.identity);
            ok = false;
        }
        return ok;
    }


    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || human is not Player player) return false;
        if (GetCreator() == player.GetPlayerID()) { SetEnabled(!IsEnabled()); return true; }
        if (IsEnabled()) return false;
        AddPermitted(player.GetPlayerID(), player.GetPlayerName());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_name + (IsEnabled() ? " ( $piece_guardstone_active )" : " ( $piece_guardstone_inactive )");
    public string GetHoverName() => m_name;
}

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public Callback m_onUse;
    public string m_hoverText = "";
    public string m_name = "";

    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_name;
}

public class MapTable : MonoBehaviour
{
    public string m_name = "$piece_cartographytable";
    public Switch m_readSwitch;
    public Switch m_writeSwitch;
    public EffectList m_writeEffects = new EffectList();

    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_readSwitch != null) m_readSwitch.m_onUse = OnRead;
        if (m_writeSwitch != null) m_writeSwitch.m_onUse = OnWrite;
    }

    private bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || user is not Player) return false;
        var data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_data) : null;
        if (data == null) return false;
        if (Minimap.instance != null) Minimap.instance.AddSharedMapData(data);
        user.Message(MessageHud.MessageType.Center, "$msg_mapsynced");
        return true;
    }

    private bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || user is not Player || m_nview == null || !m_nview.IsValid()) return false;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        var zdo = m_nview.GetZDO();
        var old = zdo.GetByteArray(ZDOVars.s_data);
        var data = Minimap.instance != null ? Minimap.instance.GetSharedMapData(old) : old ?? new ZPackage().GetArray();
        zdo.Set(ZDOVars.s_data, data ?? Array.Empty<byte>());
        m_writeEffects?.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, "$msg_mapsaved");
        return true;
    }
}

public static class Cover
{
    private static Vector3[] s_rays;
    private static int s_mask;

    private static void Setup()
    {
        if (s_rays != null) return;
        var rays = new List<Vector3>();
        const int n = 128;
        float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
        for (int i = 0; i < n; i++)
        {
            float y = 1f - (i / (float)(n - 1)) * 2f, r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y)), a = golden * i;
            var v = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
            if (v.y > -0.1f) rays.Add(v.normalized);
        }
        s_rays = rays.ToArray();
        s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
    }

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        Setup();
        int hits = 0;
        foreach (var dir in s_rays)
            if (Physics.Raycast(startPos + dir * offset, dir, out _, 30f - offset, s_mask)) hits++;
        coverPercentage = s_rays.Length == 0 ? 0f : hits / (float)s_rays.Length;
        underRoof = Physics.Raycast(startPos + Vector3.up * offset, Vector3.up, out _, 30f, s_mask);
    }
}
