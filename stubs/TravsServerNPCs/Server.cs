// Stand-in for Trav's Server NPCs server side: the per-world store, NPC registry, content config and host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json;
using TravsServerNPCs.Client;
using TravsServerNPCs.Server.Services;
using TravsServerNPCs.Shared;
using UnityEngine;

namespace TravsServerNPCs.Server
{
    public class PlayerData
    {
        public string Name = "";
        public Dictionary<string, ActiveQuest> ActiveQuests = new Dictionary<string, ActiveQuest>();
        public Dictionary<string, DateTime> CompletedQuests = new Dictionary<string, DateTime>();
        public Dictionary<string, int> QuestCompletions = new Dictionary<string, int>();
        public List<string> Factions = new List<string>();
        // Keyed "profile:entry@yyyy-MM-dd"; only today's keys are kept.
        public Dictionary<string, int> DailyPurchases = new Dictionary<string, int>();
    }

    public class StockState
    {
        public int Remaining;
        public string Day = "";
    }

    public class WorldData
    {
        public Dictionary<string, PlayerData> Players = new Dictionary<string, PlayerData>();
        // Keyed "profile:entry".
        public Dictionary<string, StockState> TraderStock = new Dictionary<string, StockState>();
    }

    public class DataStore
    {
        public WorldData Data { get; private set; } = new WorldData();
        public string Path { get; private set; }
        public bool Dirty { get; private set; }

        public void Load(string path)
        {
            Path = path; Dirty = false;
            Data = path != null && File.Exists(path) ? JsonConvert.DeserializeObject<WorldData>(File.ReadAllText(path)) ?? new WorldData() : new WorldData();
        }
        public void Reset() { Data = new WorldData(); Path = null; Dirty = false; }
        public void MarkChanged() { Dirty = true; }
        public void Save()
        {
            if (Path == null) return;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            string temporary = Path + ".tmp";
            File.WriteAllText(temporary, JsonConvert.SerializeObject(Data));
            if (File.Exists(Path)) File.Delete(Path);
            File.Move(temporary, Path);
            Dirty = false;
        }
        public PlayerData Player(string key)
        {
            if (!Data.Players.TryGetValue(key, out PlayerData data)) { Data.Players[key] = data = new PlayerData(); Dirty = true; }
            return data;
        }
    }

    public class NpcRegistry
    {
        public const string Prefab = "TSN_NPC";
        private readonly List<NpcInfo> _all = new List<NpcInfo>();
        public List<NpcInfo> All => _all;

        public void Clear() { _all.Clear(); }

        public void Refresh(ZDO zdo)
        {
            if (zdo == null) return;
            long user = zdo.m_uid.UserID; uint id = zdo.m_uid.ID;
            string profile = zdo.GetString("tsn_profile", "");
            NpcInfo info = _all.FirstOrDefault(n => n.ZdoUser == user && n.ZdoId == id);
            if (string.IsNullOrEmpty(profile)) { if (info != null) _all.Remove(info); return; }
            if (info == null) _all.Add(info = new NpcInfo { ZdoUser = user, ZdoId = id });
            string name = zdo.GetString("tsn_name", "");
            info.ProfileId = profile;
            info.Name = !string.IsNullOrEmpty(name) ? name : ServerHost.Config.Current.GetProfile(profile)?.Name ?? profile;
            Vector3 p = zdo.GetPosition();
            info.X = p.x; info.Y = p.y; info.Z = p.z;
            info.Rev = zdo.GetInt("tsn_rev", 0);
        }

        public void Scan()
        {
            if (ZDOMan.instance == null) return;
            var zdos = new List<ZDO>(); int cursor = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefab, zdos, ref cursor)) { }
            var seen = new HashSet<(long, uint)>();
            foreach (ZDO zdo in zdos) { Refresh(zdo); seen.Add((zdo.m_uid.UserID, zdo.m_uid.ID)); }
            _all.RemoveAll(n => !seen.Contains((n.ZdoUser, n.ZdoId)));
        }
    }

    // Content packs: JSON text in ConfigBundle's shape, from files, embedded resources or callers.
    public class ContentConfig
    {
        public const string ResourceSuffix = "TravContentPack.json";
        public ConfigBundle Current { get; private set; } = new ConfigBundle();
        public List<string> Sources { get; } = new List<string>();

        public void Load(string json, string source = "text")
        {
            Current.Merge(ConfigBundle.Parse(json));
            Sources.Add(source);
            if (ClientState.Config == null || ServerHost.Running) ClientState.Config = Current;
        }
        public void LoadFile(string path) => Load(File.ReadAllText(path), path);
        public void LoadFolder(string folder)
        {
            if (folder == null || !Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal)) LoadFile(file);
        }
        // Any loaded assembly may embed a pack whose resource name ends in TravContentPack.json.
        public void LoadEmbedded()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic) continue;
                string[] names;
                try { names = assembly.GetManifestResourceNames(); } catch { continue; }
                foreach (string name in names.Where(n => n.EndsWith(ResourceSuffix, StringComparison.Ordinal)).OrderBy(n => n, StringComparer.Ordinal))
                {
                    string source = assembly.GetName().Name + ":" + name;
                    if (Sources.Contains(source)) continue;
                    using Stream stream = assembly.GetManifestResourceStream(name);
                    using var reader = new StreamReader(stream);
                    Load(reader.ReadToEnd(), source);
                }
            }
        }
        public void Clear() { Current = new ConfigBundle(); Sources.Clear(); ClientState.Config = Current; }
    }

    public class PlayerContext
    {
        public string PlayerId;
        public string Name;
        public long Peer;
        public PlayerData Data;
    }

    public static class ServerHost
    {
        public static bool Running { get; private set; }
        public static DataStore Store { get; } = new DataStore();
        public static NpcRegistry Registry { get; } = new NpcRegistry();
        public static ContentConfig Config { get; } = new ContentConfig();
        public static string DataFolder => System.IO.Path.Combine(Paths.ConfigPath, "TravsServerNPCs", "worlds");
        private static readonly Dictionary<string, long> Peers = new Dictionary<string, long>();
        private static float _nextScan, _nextSave;

        public static void Start()
        {
            if (Running || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Config.LoadEmbedded();
            Store.Load(System.IO.Path.Combine(DataFolder, Safe(ZNet.instance.GetWorldName()) + ".json"));
            Running = true;
            ClientState.Config = Config.Current;
            Registry.Scan();
            BroadcastNpcs();
            PushState(Resolve(ZNet.GetUID()));
        }

        public static void Stop()
        {
            if (!Running) return;
            if (Store.Dirty) Store.Save();
            Running = false;
            Registry.Clear(); Peers.Clear();
            ClientState.Npcs = new List<NpcInfo>();
            QuestClient.State = null;
        }

        // Called every frame by the plugin: starts with a server world, stops when it goes away.
        public static void Tick()
        {
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            if (!server) { if (Running) Stop(); return; }
            if (!Running) Start();
            if (!Running) return;
            // A player who has just joined gets the state at once, as on connecting.
            if (Time.unscaledTime >= _nextScan || QuestClient.State == null && Player.m_localPlayer != null) { _nextScan = Time.unscaledTime + 2f; Registry.Scan(); BroadcastNpcs(); PushState(Resolve(ZNet.GetUID())); }
            if (Store.Dirty && Time.unscaledTime >= _nextSave) { _nextSave = Time.unscaledTime + 30f; Store.Save(); }
        }

        public static PlayerContext Resolve(long peer)
        {
            if (!Running) return null;
            string key = KeyFor(peer);
            if (key == null) return null;
            Peers[key] = peer;
            return ContextFor(key, Store.Player(key));
        }

        public static PlayerContext ContextFor(string key, PlayerData data)
        {
            if (key == null) return null;
            Peers.TryGetValue(key, out long peer);
            if (peer == 0 && Player.m_localPlayer != null && KeyFor(ZNet.GetUID()) == key) peer = ZNet.GetUID();
            return new PlayerContext { PlayerId = key, Data = data, Peer = peer, Name = data?.Name };
        }

        // The host's own peer is its local player; a remote peer is the player of its character ZDO.
        public static string KeyFor(long peer)
        {
            if (ZNet.instance == null) return null;
            if (peer == ZNet.GetUID()) return Player.m_localPlayer == null ? null : Player.m_localPlayer.GetPlayerID().ToString();
            ZNetPeer netPeer = ZNet.instance.GetPeer(peer);
            if (netPeer == null) return null;
            ZDO zdo = ZDOMan.instance?.GetZDO(netPeer.m_characterID);
            long id = zdo == null ? 0L : zdo.GetLong("playerID", 0L);
            return id == 0L ? null : id.ToString();
        }

        public static bool IsLocal(PlayerContext ctx) => ctx != null && ZNet.instance != null && ctx.Peer == ZNet.GetUID();

        // World progress keys; the stand-in world keeps none until the game stand-in exposes them.
        public static IEnumerable<string> GlobalKeys() => Array.Empty<string>();
        public static bool HasKey(string key) => GlobalKeys().Contains(key, StringComparer.OrdinalIgnoreCase);

        // State reaches this machine's client directly; there is no remote transport in the stand-in.
        public static void PushState(PlayerContext ctx)
        {
            if (ctx?.Data == null || !IsLocal(ctx)) return;
            QuestClient.State = QuestService.View(ctx.Data);
        }

        public static void BroadcastNpcs()
        {
            ClientState.Npcs = Registry.All.Select(n => new NpcInfo { ProfileId = n.ProfileId, Name = n.Name, X = n.X, Y = n.Y, Z = n.Z, ZdoUser = n.ZdoUser, ZdoId = n.ZdoId, Rev = n.Rev }).ToList();
        }

        public static void BroadcastFactions()
        {
            if (Running && ZNet.instance != null) PushState(Resolve(ZNet.GetUID()));
        }

        private static string Safe(string name)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = (name ?? "world").Replace(c, '_');
            return string.IsNullOrEmpty(name) ? "world" : name;
        }
    }
}
