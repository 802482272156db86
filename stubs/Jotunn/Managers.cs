// Stand-in for Jotunn.Managers: prefab lookup and cloning, item/piece/recipe registration into the game stand-in, RPCs.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers;

public class PrefabManager
{
    private static PrefabManager instance;
    public static PrefabManager Instance => instance ??= new PrefabManager();
    public static event Action OnVanillaPrefabsAvailable;

    private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
    private GameObject container;

    // The host calls this once the game's prefabs exist; afterwards every custom entity is (re)registered into the game.
    public static void InvokeOnVanillaPrefabsAvailable()
    {
        foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { handler(); }
            catch (Exception e) { Logger.LogWarning("Exception thrown at event OnVanillaPrefabsAvailable in " + handler.Method.DeclaringType + "." + handler.Method.Name + ":\n" + e); }
        }
        ItemManager.Instance.Register();
        PieceManager.Instance.Register();
    }

    // Custom prefabs first, then the game's networked prefabs, then its items.
    public GameObject GetPrefab(string name)
    {
        // This stub searches only its own clones, the game's networked prefabs and the item
        // database; Jotunn also falls back to its cache of every loaded prefab.
        if (string.IsNullOrEmpty(name)) return null;
        if (prefabs.TryGetValue(name, out var prefab) && prefab) return prefab;
        var found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
        if (found) return found;
        return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
    }

    public GameObject CreateClonedPrefab(string name, string baseName)
    {
        var source = GetPrefab(baseName);
        if (!source) { Logger.LogWarning("Failed to clone prefab " + baseName + " as " + name + ": base prefab not found"); return null; }
        return CreateClonedPrefab(name, source);
    }

    // Clones stay inactive under a hidden container, like prefabs outside the scene.
    public GameObject CreateClonedPrefab(string name, GameObject prefab)
    {
        if (!container)
        {
            container = new GameObject("_JotunnPrefabContainer");
            container.SetActive(false);
            Object.DontDestroyOnLoad(container);
        }
        bool disabled = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        GameObject clone;
        try { clone = Object.Instantiate(prefab, container.transform); }
        finally { ZNetView.m_forceDisableInit = disabled; }
        clone.name = name;
        DetachItemData(clone, prefab);
        prefabs[name] = clone;
        return clone;
    }

    // A clone must own its item data: the shared settings of the base item stay untouched when the clone's change.
    private static void DetachItemData(GameObject clone, GameObject source)
    {
        var drop = clone.GetComponent<ItemDrop>();
        var original = source.GetComponent<ItemDrop>();
        if (!drop || !original || drop.m_itemData == null || !ReferenceEquals(drop.m_itemData, original.m_itemData)) return;
        drop.m_itemData = (ItemDrop.ItemData)MemberwiseCopy(original.m_itemData);
        if (drop.m_itemData.m_shared != null) drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)MemberwiseCopy(drop.m_itemData.m_shared);
    }
    private static readonly System.Reflection.MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private static object MemberwiseCopy(object value) => memberwise.Invoke(value, null);

    internal void Remember(GameObject prefab) { if (prefab) prefabs[prefab.name] = prefab; }

    internal static void RegisterToZNetScene(GameObject prefab)
    {
        var scene = ZNetScene.instance;
        if (!scene || !prefab) return;
        if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
}

public class ItemManager
{
    private static ItemManager instance;
    public static ItemManager Instance => instance ??= new ItemManager();
    public List<CustomItem> Items { get; } = new List<CustomItem>();
    public List<CustomRecipe> Recipes { get; } = new List<CustomRecipe>();

    public bool AddItem(CustomItem customItem)
    {
        if (customItem == null || !customItem.IsValid()) { Logger.LogError("Custom item " + customItem + " is not valid"); return false; }
        if (GetItem(customItem.ItemPrefab.name) != null) { Logger.LogWarning("Custom item " + customItem + " already added"); return false; }
        Items.Add(customItem);
        PrefabManager.Instance.Remember(customItem.ItemPrefab);
        if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
        // In this stub the item goes into the current ObjectDB at once, if one exists; Jotunn adds
        // custom items when the game's ObjectDB is set up.
        Register(customItem);
        return true;
    }

    public CustomItem GetItem(string itemName) => Items.FirstOrDefault(x => x.ItemPrefab && x.ItemPrefab.name == itemName);

    public bool AddRecipe(CustomRecipe customRecipe)
    {
        if (customRecipe == null || !customRecipe.IsValid()) { Logger.LogError("Custom recipe " + customRecipe + " is not valid"); return false; }
        if (Recipes.Any(x => x.Recipe.name == customRecipe.Recipe.name)) { Logger.LogWarning("Custom recipe " + customRecipe + " already added"); return false; }
        Recipes.Add(customRecipe);
        Register(customRecipe);
        return true;
    }

    public CustomRecipe GetRecipe(string recipeName) => Recipes.FirstOrDefault(x => x.Recipe && x.Recipe.name == recipeName);

    // Puts every custom item and recipe into the current ObjectDB and ZNetScene; safe to repeat.
    public void Register()
    {
        foreach (var item in Items) Register(item);
        foreach (var recipe in Recipes) Register(recipe);
    }

    private static void Register(CustomItem item)
    {
        var db = ObjectDB.instance;
        if (!db || !item.IsValid()) return;
        if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
        db.m_itemByHash[item.ItemPrefab.name.GetStableHashCode()] = item.ItemPrefab;
        PrefabManager.RegisterToZNetScene(item.ItemPrefab);
    }

    private static void Register(CustomRecipe recipe)
    {
        var db = ObjectDB.instance;
        if (!db || !recipe.IsValid()) return;
        if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
    }
}

public class PieceManager
{
    private static PieceManager instance;
    public static PieceManager Instance => instance ??= new PieceManager();
    public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();

    public bool AddPiece(CustomPiece customPiece)
    {
        if (customPiece == null || !customPiece.IsValid()) { Logger.LogError("Custom piece " + customPiece + " is not valid"); return false; }
        if (GetPiece(customPiece.PiecePrefab.name) != null) { Logger.LogWarning("Custom piece " + customPiece + " already added"); return false; }
        Pieces.Add(customPiece);
        PrefabManager.Instance.Remember(customPiece.PiecePrefab);
        Register(customPiece);
        return true;
    }

    public CustomPiece GetPiece(string pieceName) => Pieces.FirstOrDefault(x => x.PiecePrefab && x.PiecePrefab.name == pieceName);

    // A piece table by its own prefab name, by the game's "_<Tool>PieceTable" name, or by the tool item that holds it.
    public PieceTable GetPieceTable(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (var candidate in new[] { name, "_" + name + "PieceTable" })
        {
            var prefab = PrefabManager.Instance.GetPrefab(candidate);
            var table = prefab ? prefab.GetComponent<PieceTable>() : null;
            if (table) return table;
        }
        var tool = PrefabManager.Instance.GetPrefab(name);
        var drop = tool ? tool.GetComponent<ItemDrop>() : null;
        return drop ? drop.m_itemData.m_shared.m_buildPieces : null;
    }

    public void Register() { foreach (var piece in Pieces) Register(piece); }

    private void Register(CustomPiece piece)
    {
        if (!piece.IsValid()) return;
        if (!piece.Resolved && piece.Config != null) piece.Resolved = piece.Config.Apply(piece.PiecePrefab);
        PrefabManager.RegisterToZNetScene(piece.PiecePrefab);
        var table = GetPieceTable(piece.PieceTable);
        if (table && !table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
    }
}

public class NetworkManager
{
    private static NetworkManager instance;
    public static NetworkManager Instance => instance ??= new NetworkManager();
    private readonly Dictionary<string, CustomRPC> rpcs = new Dictionary<string, CustomRPC>();
    private readonly HashSet<string> routed = new HashSet<string>();
    private ZRoutedRpc routedWith;

    // A later registration under the same name replaces the handlers (a reloaded plugin registers again).
    public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("RPC name is empty", nameof(name));
        var rpc = new CustomRPC(name, serverReceive, clientReceive);
        rpcs[name] = rpc;
        Route();
        return rpc;
    }

    // Jotunn registers every RPC with the game's router when the game starts (its Game.Start hook); the host calls this then.
    public static void RegisterWithGame() => Instance.Route();

    // Registers every RPC name with the game's current router, once per router instance.
    private ZRoutedRpc Route()
    {
        var router = ZRoutedRpc.instance;
        if (router == null) return null;
        if (routedWith != router) { routedWith = router; routed.Clear(); }
        foreach (var name in rpcs.Keys)
            if (routed.Add(name)) router.Register<ZPackage>(name, (sender, pkg) => Deliver(name, sender, pkg));
        return router;
    }

    // Through the game's router when one exists; otherwise straight to the local handler.
    internal void Send(CustomRPC rpc, long target, ZPackage package)
    {
        if (package == null) throw new ArgumentNullException(nameof(package));
        // In this stub the package goes out as one routed call, or to the local handler when there
        // is no router; Jotunn compresses large packages and splits them into fragments.
        var router = Route();
        if (router == null) Deliver(rpc.Name, ZNet.GetUID(), package);
        else router.InvokeRoutedRPC(target, rpc.Name, package);
    }

    private void Deliver(string name, long sender, ZPackage package)
    {
        if (rpcs.TryGetValue(name, out var rpc)) rpc.Receive(sender, package);
    }
}
