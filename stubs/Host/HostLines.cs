// The host's own typed lines: what a player does with keys and mouse, each a few calls into the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TravsServerNPCs.Npc;
using TravsServerNPCs.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host;

public static class HostLines
{
    private const float UseRange = 5f;

    // Verb -> (usage, action). Add a line here; the action gets the words after the verb and returns what it prints.
    public static readonly Dictionary<string, (string usage, Func<GameHost, string[], string> run)> Lines = new(StringComparer.OrdinalIgnoreCase)
    {
        ["wait"] = ("wait <seconds>: let game time pass", Wait),
        ["goto"] = ("goto <name> | goto <x> <z>: walk up to an object or a place", Goto),
        ["interact"] = ("interact <name>: use (E) the nearest object of that name within 5 m", Interact),
        ["press"] = ("press <label>: click a button of the open panel", Press),
        ["use"] = ("use <item>: use or equip an inventory item (prefab name)", Use),
        ["place"] = ("place <piece> [x z [yaw]]: build a piece, 2 m ahead or at a place", Place),
        ["take"] = ("take <item> [amount]: pick up drops or take from the nearest chest within 5 m", Take),
        ["where"] = ("where: the player's position and what is near", Where),
        ["help"] = ("help: the host lines", (h, a) => string.Join("\n", Lines.Values.Select(l => l.usage))),
    };

    internal static bool TryRun(GameHost host, string line, List<string> output)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (!Lines.TryGetValue(words[0], out var entry)) return false;
        try { output.Add(entry.run(host, words.Skip(1).ToArray())); }
        catch (Exception e) { output.Add(words[0] + ": " + e.Message); }
        return true;
    }

    private static Player Me => Player.m_localPlayer ?? throw new InvalidOperationException("no local player");
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static string Wait(GameHost host, string[] a)
    {
        float seconds = a.Length > 0 ? Number(a[0]) : 1f;
        host.Wait(seconds);
        return $"Waited {seconds:0.##} s (game time {Time.time:0.##} s)";
    }

    // Names an object by prefab name, hover name, or a Trav NPC's profile or display name.
    private static bool Named(GameObject go, string name)
    {
        var npc = go.GetComponent<NpcComponent>();
        if (npc && (Same(npc.ProfileId, name) || Same(npc.DisplayName, name))) return true;
        return Same(Utils.GetPrefabName(go), name) || go.GetComponents<Hoverable>().Any(h => Same(h.GetHoverName(), name));
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static GameObject Nearest(string name, float range = float.MaxValue)
    {
        Vector3 me = Me.transform.position;
        return Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Select(v => v.gameObject)
            .Where(g => g != Me.gameObject && Named(g, name) && Vector3.Distance(g.transform.position, me) <= range)
            .OrderBy(g => Vector3.Distance(g.transform.position, me)).FirstOrDefault();
    }

    private static string Goto(GameHost host, string[] a)
    {
        Vector3 at;
        if (a.Length >= 2 && float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) at = new Vector3(x, 0f, Number(a[1]));
        else
        {
            GameObject target = Nearest(string.Join(" ", a)) ?? throw new InvalidOperationException("nothing named " + string.Join(" ", a));
            at = target.transform.position + target.transform.forward * 2f;
        }
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        Me.TeleportTo(at, Me.transform.rotation, false);
        return "At " + at;
    }

    private static string Interact(GameHost host, string[] a)
    {
        string name = string.Join(" ", a);
        GameObject target = Nearest(name, UseRange) ?? throw new InvalidOperationException("nothing named " + name + " within " + UseRange + " m");
        foreach (MonoBehaviour c in target.GetComponents<MonoBehaviour>())
        {
            MethodInfo use = c.GetType().GetMethod("Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            if (use != null) return $"{Utils.GetPrefabName(target)}: {use.Invoke(c, new object[] { Me, false, false })}";
        }
        throw new InvalidOperationException(name + " cannot be used");
    }

    private static string Press(GameHost host, string[] a)
    {
        string label = string.Join(" ", a);
        if (DialoguePanel.Press(label) || NpcPanel.Press(label)) return "Pressed " + label;
        foreach (UnityEngine.UI.Button b in Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None))
            if (b.GetComponentInChildren<UnityEngine.UI.Text>() is { } t && Same(t.text.Trim(' ', '>', '<'), label)) { b.onClick.Invoke(); return "Pressed " + label; }
        throw new InvalidOperationException("no open button " + label);
    }

    private static ItemDrop.ItemData Item(string name) =>
        Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && Same(i.m_dropPrefab.name, name) || Same(i.m_shared.m_name, name))
        ?? throw new InvalidOperationException("no " + name + " in the inventory");

    private static string Use(GameHost host, string[] a)
    {
        ItemDrop.ItemData item = Item(string.Join(" ", a));
        Me.UseItem(Me.GetInventory(), item, true);
        return $"Used {item.m_shared.m_name}{(item.m_equipped ? " (equipped)" : "")}";
    }

    private static string Place(GameHost host, string[] a)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(a.Length > 0 ? a[0] : "");
        Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
        if (!piece) throw new InvalidOperationException("no piece " + (a.Length > 0 ? a[0] : ""));
        Vector3 at = a.Length >= 3 ? new Vector3(Number(a[1]), 0f, Number(a[2])) : Me.transform.position + Me.transform.forward * 2f;
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        Quaternion rot = a.Length >= 4 ? Quaternion.Euler(0f, Number(a[3]), 0f) : Me.transform.rotation;
        bool placed = Me.PlacePiece(piece, at, rot, false, false);
        return placed ? $"Placed {a[0]} at {at}" : $"Could not place {a[0]}";
    }

    private static string Take(GameHost host, string[] a)
    {
        if (a.Length == 0) throw new InvalidOperationException("take what?");
        int want = a.Length > 1 ? int.Parse(a[1], CultureInfo.InvariantCulture) : int.MaxValue, got = 0;
        Vector3 me = Me.transform.position;
        foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => Same(Utils.GetPrefabName(d.gameObject), a[0]) && Vector3.Distance(d.transform.position, me) <= UseRange).ToList())
        {
            if (got >= want) break;
            int stack = drop.m_itemData.m_stack;
            if (Me.Pickup(drop.gameObject, false, false)) got += stack;
        }
        Container chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(c => Vector3.Distance(c.transform.position, me) <= UseRange).OrderBy(c => Vector3.Distance(c.transform.position, me)).FirstOrDefault();
        if (got < want && chest)
            foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && Same(i.m_dropPrefab.name, a[0])).ToList())
            {
                if (got >= want) break;
                int amount = Math.Min(item.m_stack, want - got);
                ItemDrop.ItemData copy = item.Clone(); copy.m_stack = amount;
                if (!Me.GetInventory().AddItem(copy)) break;
                chest.GetInventory().RemoveItem(item, amount);
                got += amount;
            }
        return $"Took {got} {a[0]}";
    }

    private static string Where(GameHost host, string[] a)
    {
        Vector3 me = Me.transform.position;
        var near = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.gameObject != Me.gameObject && Vector3.Distance(v.transform.position, me) <= 15f)
            .OrderBy(v => Vector3.Distance(v.transform.position, me))
            .Select(v => (v.GetComponent<NpcComponent>() is { } npc && npc ? npc.ProfileId : Utils.GetPrefabName(v.gameObject)) + $" {Vector3.Distance(v.transform.position, me):0.0} m");
        return $"{Me.GetPlayerName()} at {me}; near: {string.Join(", ", near)}";
    }
}
