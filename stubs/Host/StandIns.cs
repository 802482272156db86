// The host's reset of the stand-ins' static state, so one process can stop a game and start another (tests).
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using TravsServerNPCs.Client;
using TravsServerNPCs.Server;
using TravsServerNPCs.UI;
using UnityEngine;

namespace Host;

internal static class StandIns
{
    // Objects, plugin table, console commands and saves in memory; then the products' own singletons, through
    // their Reset/Clear members where they have one and otherwise by clearing the static field.
    internal static void Reset()
    {
        EngineLoop.Reset();
        Chainloader.PluginInfos.Clear();
        Chainloader.DependencyErrors.Clear();
        Terminal.commands.Clear();
        SaveSystem.ClearMemory();
        ZInput.ClearDown();
        Clear(typeof(PrefabManager), "instance", nameof(PrefabManager.OnVanillaPrefabsAvailable));
        Clear(typeof(ItemManager), "instance");
        Clear(typeof(PieceManager), "instance");
        Clear(typeof(NetworkManager), "instance");
        Clear(typeof(GUIManager), "instance", "front", "back", "inputBlocks");
        ServerHost.Stop();
        ServerHost.Config.Clear();
        ServerHost.Store.Reset();
        ServerHost.Registry.Clear();
        Clear(typeof(ServerHost), "_nextScan", "_nextSave");
        ClientState.Npcs = new System.Collections.Generic.List<TravsServerNPCs.Shared.NpcInfo>();
        QuestClient.State = null;
        NpcPanel.Close();
        DialoguePanel.Close();
        Conversation.Anchor = null;
        // The workers mod keeps its prefabs with ??=, which a destroyed prefab does not refill.
        Clear(typeof(ValheimNpc.Prefabs), "s_scene", "s_viking", "s_banner", "s_post");
    }

    private static void Clear(Type type, params string[] fields)
    {
        foreach (string name in fields)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (field == null) { UnityEngine.Debug.LogWarning("Host reset: no static field " + type.Name + "." + name); continue; }
            field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
        }
    }
}
