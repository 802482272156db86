/*
 * Reaches the server host by reflection to get the local player's data and to persist it. Context
 * returns null unless this process is a non-dedicated server with a local player and the host
 * reports Running. Data and HasRank build on Context, so they yield null or false outside that
 * setup.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Linq;
using TravsServerNPCs.Npc;
using TravsServerNPCs.Server;
using UnityEngine;
using ValheimNpc;

namespace FenraTro;

internal static class TravBridge
{
    internal static readonly Type Host = AccessTools.TypeByName("TravsServerNPCs.Server.ServerHost");

    internal static object Call(Type type, string name, params object[] args)
    {
        return AccessTools.Method(type, name).Invoke(null, args);
    }

    internal static object Context()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.instance.IsDedicated() || Player.m_localPlayer == null)
            return null;
        if (!(bool)AccessTools.Property(Host, "Running").GetValue(null, null))
            return null;
        return Call(Host, "Resolve", ZNet.GetUID());
    }

    internal static PlayerData Data()
    {
        object context = Context();
        return context == null ? null : (PlayerData)AccessTools.Field(context.GetType(), "Data").GetValue(context);
    }

    internal static bool HasRank()
    {
        PlayerData data = Data();
        // True only when the player's factions contain at least one of three specific ids.
        return data != null && (data.Factions.Contains("rb_greenward_apprentice") || data.Factions.Contains("rb_greenward_journeyman") || data.Factions.Contains("rb_greenward_master"));
    }

    internal static void Save()
    {
        // While Diagnostics.Testing is set, nothing is saved or pushed.
        if (Diagnostics.Testing) return;
        object store = AccessTools.Property(Host, "Store").GetValue(null, null);
        AccessTools.Method(store.GetType(), "MarkChanged").Invoke(store, null);
        AccessTools.Method(store.GetType(), "Save").Invoke(store, null);
        Call(Host, "PushState", Context());
    }
}
