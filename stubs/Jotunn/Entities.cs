// Stand-in for Jotunn.Entities: custom items, pieces, recipes and RPCs built on the game stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities;

public class CustomItem
{
    public GameObject ItemPrefab { get; }
    public ItemDrop ItemDrop { get; }
    public CustomRecipe Recipe { get; set; }
    public bool FixReference { get; set; }
    internal ItemConfig Config { get; }

    public CustomItem(GameObject itemPrefab, bool fixReference)
    {
        ItemPrefab = itemPrefab; ItemDrop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null; FixReference = fixReference;
    }
    // Clones the named vanilla item into an inactive prefab of the new name.
    public CustomItem(string name, string basePrefabName)
    {
        ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
        ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
        if (ItemDrop != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
    }
    public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) : this(name, basePrefabName)
    {
        Config = itemConfig;
        if (ItemDrop == null || itemConfig == null) return;
        itemConfig.Apply(ItemPrefab);
        var recipe = itemConfig.GetRecipe(ItemDrop);
        if (recipe != null) Recipe = new CustomRecipe(recipe, true, true);
    }
    public bool IsValid() => ItemPrefab && ItemDrop;
    public override string ToString() => ItemPrefab ? ItemPrefab.name : "CustomItem";
}

public class CustomPiece
{
    public GameObject PiecePrefab { get; }
    public Piece Piece { get; }
    public string PieceTable { get; set; }
    public string Category { get; set; }
    public bool FixReference { get; set; }
    internal PieceConfig Config { get; }
    internal bool Resolved { get; set; }

    public CustomPiece(GameObject piecePrefab, string pieceTable, bool fixReference)
    {
        PiecePrefab = piecePrefab; Piece = piecePrefab ? piecePrefab.GetComponent<Piece>() : null; PieceTable = pieceTable; FixReference = fixReference;
        Resolved = true;
    }
    // Clones the named vanilla piece into an inactive prefab and applies the config to it.
    public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
    {
        PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
        Piece = PiecePrefab ? PiecePrefab.GetComponent<Piece>() : null;
        Config = pieceConfig;
        PieceTable = pieceConfig?.PieceTable; Category = pieceConfig?.Category;
        if (Piece != null && pieceConfig != null) Resolved = pieceConfig.Apply(PiecePrefab);
    }
    public bool IsValid() => PiecePrefab && Piece;
    public override string ToString() => PiecePrefab ? PiecePrefab.name : "CustomPiece";
}

public class CustomRecipe
{
    public Recipe Recipe { get; }
    public bool FixReference { get; set; }
    public bool FixRequirementReferences { get; set; }
    public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
    {
        Recipe = recipe; FixReference = fixReference; FixRequirementReferences = fixRequirementReferences;
    }
    public bool IsValid() => Recipe && Recipe.m_item;
    public override string ToString() => Recipe ? Recipe.name : "CustomRecipe";
}

public class CustomRPC
{
    public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);
    public string Name { get; }
    private readonly CoroutineHandler onServerReceive, onClientReceive;

    internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
    {
        Name = name; onServerReceive = serverReceive; onClientReceive = clientReceive;
    }

    public void SendPackage(long target, ZPackage package) => NetworkManager.Instance.Send(this, target, package);
    public void SendPackage(List<ZNetPeer> peers, ZPackage package)
    {
        foreach (var peer in peers ?? new List<ZNetPeer>()) if (peer != null) SendPackage(peer.m_uid, package);
    }

    // The receiving side hands a fresh copy of the payload to the server or client handler and steps it to the end.
    internal void Receive(long sender, ZPackage package)
    {
        bool server = ZNet.instance != null && ZNet.instance.IsServer();
        var handler = server ? onServerReceive : onClientReceive;
        if (handler == null) return;
        try { Step(handler(sender, new ZPackage(package.GetArray()))); }
        catch (Exception e) { Logger.LogError("Error in RPC " + Name + ": " + e); }
    }
    /// <summary>
    /// This stub runs the whole handler at once, inside the receive call. It steps into yielded
    /// IEnumerators but moves past any other yielded value, such as a WaitForSeconds, without
    /// waiting. A Unity coroutine would resume across frames and honour those waits.
    /// </summary>
    private static void Step(IEnumerator routine)
    {
        var stack = new Stack<IEnumerator>();
        if (routine != null) stack.Push(routine);
        while (stack.Count > 0)
        {
            var top = stack.Peek();
            if (!top.MoveNext()) { stack.Pop(); continue; }
            if (top.Current is IEnumerator nested) stack.Push(nested);
        }
    }
    public override string ToString() => Name;
}
