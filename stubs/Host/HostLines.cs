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
        ["skiptime"] = ("skiptime <seconds>: the game's dev command: move the world clock on (days pass)", (h, a) => { ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + Number(a.Length > 0 ? a[0] : "0")); return $"Day {EnvMan.instance.GetDay()}"; }),
        ["event"] = ("event <name>: the game's dev command: start a random event (a raid) at the player", (h, a) => { var events = RandEventSystem.instance; var raid = events.m_events.FirstOrDefault(e => Same(e.m_name, a.Length > 0 ? a[0] : "")) ?? new RandomEvent { m_name = a.Length > 0 ? a[0] : "army_eikthyr" }; events.SetRandomEvent(raid, Me.transform.position); return $"Event {raid.m_name} at {raid.m_pos}"; }),
        ["goto"] = ("goto <name> | goto <x> <z>: walk up to an object or a place", Goto),
        ["interact"] = ("interact <name>: use (E) the nearest object of that name within 5 m", Interact),
        ["altinteract"] = ("altinteract <name>: alternate use (Shift+E) of the nearest object of that name within 5 m", AltInteract),
        ["press"] = ("press <label>: click a button of the open panel", Press),
        ["use"] = ("use <item>: use or equip an inventory item (prefab name)", Use),
        ["place"] = ("place <piece> [x z [yaw [height]]]: build a piece, 2 m ahead or at a place (height above the ground)", Place),
        ["rule"] = ("rule <Any|Treasury|Jobs|Ignore> [jobs]: answer the open chest-rules dialog (of altinteract on a chest)", (h, a) => { if (!ValheimNpc.ChestTags.IsOpen) throw new InvalidOperationException("no chest-rules dialog open"); ValheimNpc.ChestTags.Answer(Enum.Parse<ValheimNpc.ChestMode>(a.Length > 0 ? a[0] : "", true), a.Length > 1 ? a[1] : ""); return "Chest rule " + a[0]; }),
        ["jobs"] = ("jobs <name> <Job,Job>: tick these jobs in a hired worker's job menu (within 5 m) and press its Set button", Jobs),
        ["base"] = ("base <name>: a hired worker's menu (within 5 m): Set settlement at the nearest banner", (h, a) => { var npc = Worker(a); var banner = Nearest(ValheimNpc.SettlementBanner.PrefabName)?.GetComponent<ValheimNpc.SettlementBanner>() ?? throw new InvalidOperationException("no settlement banner"); npc.SetBase(Me, banner); return $"{npc.GetDisplayName()} based: {!npc.GetSettlementId().IsNone()}"; }),
        ["bed"] = ("bed <name>: a hired worker's menu (within 5 m): Set bed at the nearest bed", (h, a) => { var npc = Worker(a); var bed = Object.FindObjectsByType<Bed>(FindObjectsSortMode.None).OrderBy(b => Vector3.Distance(b.transform.position, Me.transform.position)).FirstOrDefault() ?? throw new InvalidOperationException("no bed"); npc.SetBed(Me, bed); return $"{npc.GetDisplayName()} bed at {bed.transform.position}"; }),
        ["give"] = ("give <item> <name>: use an inventory item on the nearest object of that name within 5 m (hand it over)", (h, a) => { var to = Nearest(string.Join(" ", a.Skip(1)), UseRange)?.GetComponent<Interactable>() ?? throw new InvalidOperationException("nothing to give to within " + UseRange + " m"); return $"Gave {a[0]}: {to.UseItem(Me, Item(a[0]))}"; }),
        ["store"] = ("store <item> [amount]: put items from the inventory into the nearest chest within 5 m", Store),
        ["take"] = ("take <item> [amount]: pick up drops or take from the nearest chest within 5 m", Take),
        ["spawnitem"] = ("spawnitem <item> [amount]: drop items 1 m ahead (the game's dev spawn of an item)", SpawnItem),
        ["write"] = ("write <text>: type text into the open text input (a sign's) and press Enter; \\n is a line break", Write),
        ["look"] = ("look <name>: the hover text of the nearest object of that name within 5 m", Look),
        ["panel"] = ("panel: the texts of the open panel", Panel),
        ["type"] = ("type <text>: type text into the open window's text box (replacing its text)", Type),
        ["read"] = ("read: the texts shown on the open window (the top canvas that takes clicks)", Read),
        ["spawnnear"] = ("spawnnear <creature> <name>: a creature 1 m beyond the nearest object of that name, seen from the player", SpawnNear),
        ["spawn"] = ("spawn <prefab> [x z]: the game's dev spawn of a world object, 2 m ahead or at a place", Spawn),
        ["strike"] = ("strike <name>: hit the nearest object or creature of that name within 5 m with a killing blow", Strike),
        ["join"] = ("join <name> [x z]: a second player joins as a client peer, beside the player or at a place", Join),
        ["peer"] = ("peer <name> <rpc> <hex>: the client peer sends a package (its bytes in hex, a leading \"world\" for the world id) to the server; prints the replies it got", PeerSend),
        ["where"] = ("where: the player's position and what is near", Where),
        ["renderers"] = ("renderers <name>: the renderers under the nearest object of that name (path, on/off, type; skinned: mesh, bones, lowest world y)", Renderers),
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

    private static string Interact(GameHost host, string[] a) => UseNamed(a, false);
    private static string AltInteract(GameHost host, string[] a) => UseNamed(a, true);

    // The worker mod's job menu sends the ticked jobs through the worker's SetJobs (its RPC_SetJobs), as its button does.
    private static string Jobs(GameHost host, string[] a)
    {
        if (a.Length < 2) throw new InvalidOperationException("jobs <name> <Job,Job>");
        var npc = Worker(a[..^1]);
        var jobs = a[^1].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(j => Enum.Parse<ValheimNpc.VikingJob>(j, true)).ToList();
        npc.SetJobs(Me, jobs);
        return $"{npc.GetDisplayName()} jobs: {string.Join(",", npc.GetJobs())}";
    }

    private static ValheimNpc.VikingNpc Worker(string[] a)
    {
        string name = string.Join(" ", a);
        return Nearest(name, UseRange)?.GetComponent<ValheimNpc.VikingNpc>() ?? throw new InvalidOperationException("no worker named " + name + " within " + UseRange + " m");
    }

    private static string UseNamed(string[] a, bool alt)
    {
        string name = string.Join(" ", a);
        GameObject target = Nearest(name, UseRange) ?? throw new InvalidOperationException("nothing named " + name + " within " + UseRange + " m");
        foreach (MonoBehaviour c in target.GetComponents<MonoBehaviour>())
        {
            MethodInfo use = c.GetType().GetMethod("Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            if (use != null) return $"{Utils.GetPrefabName(target)}: {use.Invoke(c, new object[] { Me, false, alt })}";
        }
        throw new InvalidOperationException(name + " cannot be used");
    }

    private static string Press(GameHost host, string[] a)
    {
        string label = string.Join(" ", a);
        if (DialoguePanel.Press(label) || NpcPanel.Press(label)) return "Pressed " + label;
        foreach (UnityEngine.UI.Button b in Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None))
            if (b.GetComponentInChildren<UnityEngine.UI.Text>() is { } t && (Same(t.text.Trim(' ', '>', '<'), label) || Same(t.text.Trim(), label))) { b.onClick.Invoke(); return "Pressed " + label; }
        throw new InvalidOperationException("no open button " + label);
    }

    private static string Panel(GameHost host, string[] a) =>
        string.Join("\n", new[] { GameObject.Find("TSN_DialoguePanel"), GameObject.Find("TSN_NpcPanel") }.Where(w => w).SelectMany(w => w.GetComponentsInChildren<UnityEngine.UI.Text>()).Select(t => t.text)) is { Length: > 0 } text ? text : "no open panel";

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
        at.y = ZoneSystem.instance.GetGroundHeight(at) + (a.Length >= 5 ? Number(a[4]) : 0f);
        Quaternion rot = a.Length >= 4 ? Quaternion.Euler(0f, Number(a[3]), 0f) : Me.transform.rotation;
        if (!Me.HaveRequirements(piece)) { Me.Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return $"Could not place {a[0]}"; }
        bool placed = Me.PlacePiece(piece, at, rot, false, false);
        return placed ? $"Placed {a[0]} at {at}" : $"Could not place {a[0]}";
    }

    private static string SpawnItem(GameHost host, string[] a)
    {
        GameObject prefab = a.Length > 0 ? ObjectDB.instance.GetItemPrefab(a[0]) : null;
        if (!prefab) throw new InvalidOperationException("no item " + (a.Length > 0 ? a[0] : ""));
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        int amount = a.Length > 1 ? int.Parse(a[1], CultureInfo.InvariantCulture) : 1;
        ItemDrop.DropItem(item, amount, Me.transform.position + Me.transform.forward, Quaternion.identity);
        return $"Spawned {amount} {a[0]}";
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

    private static string Store(GameHost host, string[] a)
    {
        ItemDrop.ItemData item = Item(a.Length > 0 ? a[0] : "");
        Vector3 me = Me.transform.position;
        Container chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(c => Vector3.Distance(c.transform.position, me) <= UseRange && !c.GetComponentInParent<Character>())
            .OrderBy(c => Vector3.Distance(c.transform.position, me)).FirstOrDefault() ?? throw new InvalidOperationException("no chest within " + UseRange + " m");
        ItemDrop.ItemData moved = item.Clone(); moved.m_stack = Math.Min(item.m_stack, a.Length > 1 ? int.Parse(a[1], CultureInfo.InvariantCulture) : item.m_stack);
        if (!chest.GetInventory().AddItem(moved)) return $"Stored 0 {a[0]}";
        Me.GetInventory().RemoveItem(item, moved.m_stack);
        return $"Stored {moved.m_stack} {a[0]}";
    }

    private static string Write(GameHost host, string[] a)
    {
        if (!TextInput.IsVisible()) throw new InvalidOperationException("no open text input");
        TextInput.instance.OnEnter(string.Join(" ", a).Replace("\\n", "\n"));
        return "Entered " + string.Join(" ", a);
    }

    private static string Look(GameHost host, string[] a)
    {
        string name = string.Join(" ", a);
        GameObject target = Nearest(name, UseRange) ?? throw new InvalidOperationException("nothing named " + name + " within " + UseRange + " m");
        return string.Join("\n", target.GetComponents<Hoverable>().Select(h => h.GetHoverText()));
    }

    private static string Type(GameHost host, string[] a)
    {
        UnityEngine.UI.InputField box = Object.FindObjectsByType<UnityEngine.UI.InputField>(FindObjectsSortMode.None).FirstOrDefault(f => f.isActiveAndEnabled) ?? throw new InvalidOperationException("no open text box");
        box.text = string.Join(" ", a);
        return "Typed " + box.text;
    }

    private static string Read(GameHost host, string[] a)
    {
        Canvas top = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled && c.GetComponent<UnityEngine.UI.GraphicRaycaster>()).OrderByDescending(c => c.sortingOrder).FirstOrDefault() ?? throw new InvalidOperationException("no open window");
        return string.Join("\n", top.GetComponentsInChildren<UnityEngine.UI.Text>().Where(t => !string.IsNullOrEmpty(t.text)).Select(t => t.text));
    }

    private static string SpawnNear(GameHost host, string[] a)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(a.Length > 1 ? a[0] : "");
        if (!prefab || !prefab.GetComponent<Character>()) throw new InvalidOperationException("spawnnear <creature> <name>: no creature " + (a.Length > 0 ? a[0] : ""));
        string name = string.Join(" ", a.Skip(1));
        Vector3 me = Me.transform.position, near = (Nearest(name) ?? throw new InvalidOperationException("nothing named " + name)).transform.position;
        Vector3 away = near - me; away.y = 0f;
        Vector3 at = near + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward);
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        GameObject go = Object.Instantiate(prefab, at, Quaternion.LookRotation(new Vector3(me.x - at.x, 0f, me.z - at.z).normalized));
        return $"Spawned {a[0]} at {go.transform.position}";
    }

    private static string Spawn(GameHost host, string[] a)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(a.Length > 0 ? a[0] : "") ?? throw new InvalidOperationException("no prefab " + (a.Length > 0 ? a[0] : ""));
        Vector3 at = a.Length >= 3 ? new Vector3(Number(a[1]), 0f, Number(a[2])) : Me.transform.position + Me.transform.forward * 2f;
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        return $"Spawned {a[0]} at {Object.Instantiate(prefab, at, Quaternion.identity).transform.position}";
    }

    private static string Strike(GameHost host, string[] a)
    {
        string name = string.Join(" ", a);
        GameObject target = Nearest(name, UseRange) ?? throw new InvalidOperationException("nothing named " + name + " within " + UseRange + " m");
        IDestructible hit = target.GetComponent<IDestructible>() ?? throw new InvalidOperationException(name + " cannot be hit");
        var blow = new HitData { m_point = target.transform.position, m_dir = (target.transform.position - Me.transform.position).normalized, m_toolTier = 4 };
        blow.m_damage.m_slash = blow.m_damage.m_chop = blow.m_damage.m_pickaxe = 1000f;
        blow.SetAttacker(Me);
        ZDO record = target.GetComponent<ZNetView>()?.GetZDO();
        Character creature = target.GetComponent<Character>();
        hit.Damage(blow);
        // A creature a client peer owns dies on that peer, which removes its record; the server hears of the removal.
        if (record != null && record.IsValid() && creature is not null && creature.IsDead() && ZNet.instance.GetPeers().Any(p => p.m_uid == record.GetOwner()))
            typeof(ZDOMan).GetMethod("HandleDestroyedZDO", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ZDOMan.instance, new object[] { record.m_uid });
        return "Struck " + Utils.GetPrefabName(target);
    }

    private static ZNetPeer PeerNamed(string name) => ZNet.instance.GetPeers().FirstOrDefault(p => Same(p.m_playerName, name)) ?? throw new InvalidOperationException("no peer " + name);

    private static string Join(GameHost host, string[] a)
    {
        if (a.Length == 0) throw new InvalidOperationException("join who?");
        Vector3 at = a.Length >= 3 ? new Vector3(Number(a[1]), 0f, Number(a[2])) : Me.transform.position + Me.transform.right * 1.5f;
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        var peer = new ZNetPeer(a[0].GetStableHashCode() & 0x7fffffffL | 1L << 40, a[0]);
        ZDO character = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        character.Persistent = false;
        character.Set("playerID", peer.m_uid + 1);
        character.SetOwner(peer.m_uid);
        peer.m_characterID = character.m_uid; peer.m_refPos = at;
        ZNet.instance.AddPeer(peer);
        return $"{a[0]} joined as peer {peer.m_uid} at {at}";
    }

    private static string PeerSend(GameHost host, string[] a)
    {
        if (a.Length < 3) throw new InvalidOperationException("peer <name> <rpc> <hex>");
        ZNetPeer peer = PeerNamed(a[0]);
        // A leading "world" stands for the world id's 8 bytes, as a package written with ZPackage.Write(long) holds it.
        string hex = a[2].StartsWith("world", StringComparison.OrdinalIgnoreCase) ? Convert.ToHexString(BitConverter.GetBytes(ZNet.instance.GetWorldUID())) + a[2][5..] : a[2];
        var inner = new ZPackage(Convert.FromHexString(hex));
        var data = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = peer.m_uid, m_targetPeerID = ZNet.GetUID(), m_methodHash = a[1].GetStableHashCode() };
        data.m_parameters.Write(inner);
        int seen = peer.m_sent.Count;
        ZRoutedRpc.instance.HandleRoutedRPC(data);
        host.Wait(0.1f);
        var replies = peer.m_sent.Skip(seen).Where(r => r.m_methodHash == data.m_methodHash).Select(r =>
        {
            r.m_parameters.SetPos(0);
            var reply = r.m_parameters.ReadPackage();
            if (reply.Size() < 9) return reply.Size() + " bytes";
            // A reply of one JSON string (the hiring answer) is shown whole; the others start with the world id.
            try { string json = reply.ReadString(); if (reply.GetPos() == reply.Size() && json.StartsWith('{')) return reply.Size() + " bytes: " + json; } catch (Exception) { }
            reply.SetPos(0);
            reply.ReadLong();
            return reply.Size() + " bytes: " + reply.ReadString();
        });
        return $"{a[0]} sent {a[1]} ({inner.Size()} bytes); replies: " + string.Join(" | ", replies);
    }

    private static string Renderers(GameHost host, string[] a)
    {
        string name = string.Join(" ", a);
        GameObject target = Nearest(name) ?? throw new InvalidOperationException("nothing named " + name);
        static string PathOf(Transform t, Transform root) => t == root ? root.name : PathOf(t.parent, root) + "/" + t.name;
        string Low(SkinnedMeshRenderer s) { var baked = new Mesh(); s.BakeMesh(baked, true); return baked.vertexCount == 0 ? "-" : baked.vertices.Min(v => s.transform.TransformPoint(v).y).ToString("0.###", CultureInfo.InvariantCulture); }
        return string.Join("\n", target.GetComponentsInChildren<Renderer>(true).Select(r => $"{PathOf(r.transform, target.transform)} {(r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy ? "on" : "off")} {r.GetType().Name}"
            + (r is SkinnedMeshRenderer s ? $" mesh={s.sharedMesh?.name} bones={s.bones.Length} low={Low(s)}" : "")));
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
