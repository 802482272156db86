// Stand-in for the game's panels: Minimap (pins), InventoryGui, InventoryGrid, StoreGui, TextViewer, TextInput.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
    }

    public static Minimap instance;

    private readonly List<PinData> m_pins = new List<PinData>();

    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    public bool RemovePin(Vector3 pos, float radius)
    {
        var pin = GetClosestPin(pos, radius);
        if (pin == null) return false;
        m_pins.Remove(pin);
        return true;
    }

    public PinData GetClosestPin(Vector3 pos, float radius) =>
        m_pins.Where(p => Utils.DistanceXZ(p.m_pos, pos) < radius).OrderBy(p => Utils.DistanceXZ(p.m_pos, pos)).FirstOrDefault();

    public bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save) =>
        m_pins.Any(p => p.m_name == name && p.m_type == type && p.m_save == save && Utils.DistanceXZ(p.m_pos, pos) < 1f);


    /// <summary>
    /// Only pins are written to this package and only pins are read back from it; the game's shared
    /// map data also carries the explored map, so nothing about exploration is shared through this
    /// stub.
    /// </summary>
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        var pins = new List<PinData>();
        if (oldMapData != null && oldMapData.Length > 0) pins.AddRange(ReadPins(oldMapData));
        foreach (var pin in m_pins.Where(p => p.m_save && p.m_type != PinType.Death))
            if (!pins.Any(p => p.m_name == pin.m_name && p.m_type == pin.m_type && Utils.DistanceXZ(p.m_pos, pin.m_pos) < 1f)) pins.Add(pin);
        var pkg = new ZPackage();
        pkg.Write(3);
        pkg.Write(pins.Count);
        foreach (var pin in pins)
        {
            pkg.Write(pin.m_name); pkg.Write(pin.m_pos); pkg.Write((int)pin.m_type); pkg.Write(pin.m_checked); pkg.Write(pin.m_ownerID); pkg.Write(pin.m_author.ToString());
        }
        return pkg.GetArray();
    }

    private static List<PinData> ReadPins(byte[] data)
    {
        var pins = new List<PinData>();
        var pkg = new ZPackage(data);
        if (pkg.Size() < 8) return pins;
        pkg.ReadInt();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var pin = new PinData { m_name = pkg.ReadString(), m_pos = pkg.ReadVector3(), m_type = (PinType)pkg.ReadInt(), m_checked = pkg.ReadBool(), m_ownerID = pkg.ReadLong(), m_save = true };
            string author = pkg.ReadString();
            pin.m_author = string.IsNullOrEmpty(author) ? default : new PlatformUserID(author);
            pins.Add(pin);
        }
        return pins;
    }

    public bool AddSharedMapData(byte[] dataArray)
    {
        bool added = false;
        foreach (var pin in ReadPins(dataArray))
        {
            if (HaveSimilarPin(pin.m_pos, pin.m_type, pin.m_name, true)) continue;
            m_pins.Add(pin);
            added = true;
        }
        return added;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;

    /// <summary>
    /// Only the inventory is kept, and player and dragItem are ignored; the game's grid also
    /// rebuilds its slot widgets from the inventory here, while this stub builds none.
    /// </summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) => m_inventory = inventory;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetItem(Vector2i pos) => m_inventory?.GetItemAt(pos.x, pos.y);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;

    private bool m_visible;
    private Container m_currentContainer;
    private CraftingStation m_currentStation;
    private int m_activeGroup = 1;

    protected virtual void Awake()
    {
        instance = this;
        if (m_playerGrid != null) m_playerGrid.m_onRightClick = OnRightClickItem;
        if (m_containerGrid != null) m_containerGrid.m_onRightClick = OnRightClickItem;
    }

    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1) => Show(container, activeGroup, null);

    public void Show(Container container, int activeGroup, CraftingStation station)
    {
        if (Player.m_localPlayer == null) return;
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_visible = true;
        m_activeGroup = activeGroup;
        m_currentStation = station;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        if (m_playerGrid != null) m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
        if (m_containerGrid != null) m_containerGrid.UpdateInventory(container?.GetInventory(), Player.m_localPlayer, null);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        CloseContainer();
        m_currentStation = null;
    }


    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        var player = Player.m_localPlayer;
        if (item == null || player == null || grid == null) return;
        if (grid == m_containerGrid && m_currentContainer != null)
        {
            player.GetInventory().MoveItemToThis(m_currentContainer.GetInventory(), item);
            return;
        }
        player.UseItem(grid.GetInventory() ?? player.GetInventory(), item, true);
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private bool m_visible;

    protected virtual void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    private bool m_visible;
    private string m_topic = "", m_text = "";

    protected virtual void Awake() => instance = this;
    public bool IsVisible() => m_visible;
    public void Hide() => m_visible = false;
    public string GetText() => m_text;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private bool m_visible;
    private TextReceiver m_queuedSign;
    private string m_topic = "";
    private int m_charLimit;

    protected virtual void Awake() => instance = this;
    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic ?? "";
        m_charLimit = charLimit;
        m_visible = true;
    }

    public void OnEnter(string text)
    {
        if (m_queuedSign != null)
        {
            if (m_charLimit > 0 && text != null && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
            m_queuedSign.SetText(text ?? "");
        }
        Hide();
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
    }
}
