/*
 * Captures a story grove order when the local player places a Beech_Sapling within 15 units of the
 * grove site while the grove branch is "replant". The order is held in the thread-static Order
 * only for the duration of PlacePiece, and the SetCreator postfix writes it into the sapling's ZDO
 * under Key. The site comes from StoryService when it is ready, otherwise from the StoryNetwork
 * snapshot for the current world.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace FenraTro;

[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
internal static class GrovePlantStamp
{
    internal const string Key = "rb_grove_plant_order";
    [ThreadStatic] internal static string Order;
    private static void Prefix(Player __instance, Piece piece, Vector3 pos, out string __state)
    {
        __state = Order;
        Order = null;
        // Order is cleared first, so a placement that fails any check never carries a stale order.
        if (__instance != Player.m_localPlayer || piece == null ||
            !string.Equals(Utils.GetPrefabName(piece.gameObject), "Beech_Sapling",
                StringComparison.OrdinalIgnoreCase) ||
            !Plugin.TestWorld || !Plugin.VersionsValid)
            return;
        if (StoryService.Ready)
        {
            if (StoryService.State.GroveBranch == "replant" &&
                Vector3.Distance(pos, ChapterRuntime.Current.Site) <= 15f)
                Order = StoryService.State.GroveOrder;
            return;
        }
        var snapshot = StoryNetwork.View;
        // The snapshot is used only if it belongs to this world's UID and lists sites.
        if (snapshot?.World is not long world || world != ZNet.instance.GetWorldUID() ||
            snapshot.Grove != "replant" || snapshot.Sites == null)
            return;
        var clearing = Array.Find(snapshot.Sites, s => s.Id == "clearing");
        if (clearing != null && Vector3.Distance(pos,
            new Vector3(clearing.X, clearing.Y, clearing.Z)) <= 15f)
            Order = snapshot.GroveOrder;
    }

    /// <summary>
    /// Restores the outer value and returns the exception unchanged, so errors still propagate.
    /// </summary>
    private static Exception Finalizer(string __state, Exception __exception)
    {
        Order = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
internal static class GrovePlantCreatorPatch
{
    private static void Postfix(Piece __instance, long uid)
    {
        // The order is stamped only while PlacePiece holds one and the creator just set is the
        // local player.
        if (string.IsNullOrEmpty(GrovePlantStamp.Order) || uid == 0L ||
            uid != Player.m_localPlayer?.GetPlayerID() || __instance.GetCreator() != uid)
            return;
        var view = __instance.GetComponent<ZNetView>();
        // Only the ZDO owner writes, and only when the ZDO really is a Beech_Sapling.
        if (view != null && view.IsValid() && view.IsOwner() &&
            view.GetZDO().GetPrefab() == "Beech_Sapling".GetStableHashCode())
            view.GetZDO().Set(GrovePlantStamp.Key, GrovePlantStamp.Order);
    }
}
