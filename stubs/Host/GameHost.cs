// The host program's game (the game's part only): makes the game folder, loads the plugins, starts a listen server, runs frames and the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host;

public sealed class GameHost : IDisposable
{
    public const float FrameTime = 1f / 30f;
    // Plugin assemblies, loaded from the build output beside the host: the two mods, then the project's parts.
    private static readonly string[] PluginAssemblies = { "TravsServerNPCs", "ValheimNpc", "FenraTro", "FenraTroWorkerDefense", "FenraTroWardrobes" };
    // The campaign cast: Trav NPC profiles placed once per world at the landing, at (x, z) from it; the landing lies
    // 150 m east of the spawn (the start stones), as in a player's world where buildings keep 100 m from the stones.
    public static readonly Vector3 Landing = new Vector3(150f, 0f, 0f);
    private static readonly (string profile, float x, float z)[] Cast =
        { ("rb_yrsa", 6f, 0f), ("rpg_quartermaster", 4f, 6f), ("rpg_supply", -4f, 6f), ("rb_sigrid", -6f, 0f), ("rb_torvald", 0f, -6f) };

    public static GameHost Current { get; private set; }

    public string GameFolder { get; }
    public string SaveFolder { get; }
    public string WorldName { get; } = "RPGTest";
    public string PlayerName { get; } = "QaWanderer";
    // The game's command line after the program path, as Environment.GetCommandLineArgs() gives it to the plugins.
    public IReadOnlyList<string> Arguments { get; }
    public string LogPath { get; }
    public List<string> Log { get; } = new List<string>();
    public IEnumerable<string> Errors => Log.Where(l => l.StartsWith("[Error") || l.StartsWith("[Fatal") || l.StartsWith("[Exception"));
    // Warnings and errors are echoed here as they happen (the program passes standard error).
    public TextWriter Echo { get; set; }
    public List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
    public Vector3 SpawnPoint { get; private set; }
    public bool WorldStarted { get; private set; }
    public bool Running => !m_stopped && !EngineLoop.QuitRequested;
    public bool QuitRequested => EngineLoop.QuitRequested;
    public Terminal Console => m_console;
    public string SaveReport { get; private set; }

    private string[] m_originalArgs;
    private StreamWriter m_logFile;
    private readonly LineWriter m_logWriter;
    private readonly Action<string, string> m_originalSink;
    private GameObject m_manager, m_main;
    private Terminal m_console;
    private int m_messagesSeen;
    private bool m_stopped, m_freshWorld, m_pilotWorld;

    // Host options: --world NAME, --player NAME, --game DIR, --pilot-world; every argument also reaches the game's command line.
    public static GameHost Start(params string[] args)
    {
        if (Current != null) throw new InvalidOperationException("A game is already running in this process; stop it first.");
        var host = new GameHost(args ?? Array.Empty<string>());
        Current = host;
        try { host.Boot(); }
        catch { host.Stop(); throw; }
        return host;
    }

    private GameHost(string[] args)
    {
        Arguments = args;
        string game = "game";
        for (int i = 0; i + 1 < args.Length; i++)
            switch (args[i])
            {
                case "--world": WorldName = args[++i]; break;
                case "--player": PlayerName = args[++i]; break;
                case "--game": game = args[++i]; break;
            }
        m_pilotWorld = Array.IndexOf(args, "--pilot-world") >= 0;
        int saveDir = Array.IndexOf(args, "-savedir");
        GameFolder = Path.GetFullPath(game);
        SaveFolder = saveDir >= 0 && saveDir + 1 < args.Length ? Path.GetFullPath(args[saveDir + 1]) : Path.Combine(GameFolder, "saves");
        LogPath = Path.Combine(GameFolder, "BepInEx", "LogOutput.log");
        m_originalSink = UnityEngine.Debug.Sink;
        m_logWriter = new LineWriter(Record);
    }

    private void Record(string line)
    {
        Log.Add(line);
        m_logFile?.WriteLine(line);
        if (Echo != null && (line.StartsWith("[Warning") || line.StartsWith("[Error") || line.StartsWith("[Fatal") || line.StartsWith("[Exception"))) Echo.WriteLine(line);
    }

    private void Boot()
    {
        StandIns.Reset();
        m_originalArgs = CommandLine.Set(Arguments.ToArray());
        Paths.SetGameRoot(GameFolder);
        m_logFile = new StreamWriter(LogPath, false) { AutoFlush = true };
        BepInEx.Logging.Logger.Output = m_logWriter;
        UnityEngine.Debug.Sink = (level, line) => { lock (m_logWriter) m_logWriter.WriteLine($"[{(level == "Log" ? "Info" : level),-7}:{"Unity",10}] {line}"); };
        Utils.SetSaveDataPath(SaveFolder);
        LoadPlugins();
        if (EngineLoop.QuitRequested) { Record("[Message:      Host] The game quit while loading the plugins."); return; }
        StartWorld();
        Frame();
        SpawnPlayer();
        PlaceCast();
        Wait(1f);
        Record($"[Message:      Host] Listen server on world {WorldName} with player {PlayerName}; game folder {GameFolder}");
    }

    // BepInEx's part: plugin types from the build output, ordered by their dependencies, all listed in
    // Chainloader.PluginInfos, then created on one manager object (AddComponent runs Awake).
    private void LoadPlugins()
    {
        var types = new List<Type>();
        foreach (string name in PluginAssemblies)
        {
            Assembly assembly;
            try { assembly = Assembly.Load(new AssemblyName(name)); }
            catch (FileNotFoundException) { Record("[Warning:      Host] Plugin assembly " + name + " not found"); continue; }
            types.AddRange(assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && MetadataHelper.GetMetadata(t) != null));
        }
        var byGuid = types.ToDictionary(t => MetadataHelper.GetMetadata(t).GUID);
        var infos = types.Select(PluginInfo.FromType).ToList();
        var ordered = new List<PluginInfo>();
        while (infos.Count > 0)
        {
            PluginInfo next = infos.FirstOrDefault(i => i.Dependencies.All(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) == 0 || ordered.Any(o => o.Metadata.GUID == d.DependencyGUID) || infos.All(p => p.Metadata.GUID != d.DependencyGUID)));
            next ??= infos[0];
            infos.Remove(next);
            string missing = string.Join(", ", next.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 &&
                !ordered.Any(o => o.Metadata.GUID == d.DependencyGUID && o.Metadata.Version >= d.MinimumVersion)).Select(d => d.DependencyGUID + " " + d.MinimumVersion));
            if (missing.Length > 0)
            {
                string error = $"Could not load [{next}] because it has missing dependencies: {missing}";
                Chainloader.DependencyErrors.Add(error);
                Record("[Error  :   BepInEx] " + error);
                continue;
            }
            ordered.Add(next);
        }
        foreach (PluginInfo info in ordered) Chainloader.PluginInfos[info.Metadata.GUID] = info;
        m_manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(m_manager);
        foreach (PluginInfo info in ordered)
        {
            Record($"[Info   :   BepInEx] Loading [{info}]");
            var plugin = (BaseUnityPlugin)m_manager.AddComponent(byGuid[info.Metadata.GUID]);
            Plugins.Add(plugin);
        }
        foreach (PluginInfo info in ordered)
        {
            int patched = HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m)?.Owners.Contains(info.Metadata.GUID) == true);
            if (patched > 0) Record($"[Info   :  HarmonyX] {info.Metadata.GUID}: {patched} methods patched");
        }
    }

    // The game's part of starting a listen server: the scene managers (woken together once configured), the
    // vanilla prefabs, the world loaded from the save folder, then Jotunn's prefab event.
    private void StartWorld()
    {
        World world = World.GetCreateWorld(WorldName);
        ZNet.SetServer(true, false, world);
        Game.SetProfile(PlayerName);
        m_main = new GameObject("_GameMain");
        m_main.SetActive(false);
        var db = m_main.AddComponent<ObjectDB>();
        var scene = m_main.AddComponent<ZNetScene>();
        VanillaPrefabs.Install(scene, db);
        foreach (Type t in new[] { typeof(ZNet), typeof(ZoneSystem), typeof(EnvMan), typeof(RandEventSystem), typeof(ClutterSystem), typeof(Game),
                     typeof(global::Console), typeof(Chat), typeof(MessageHud), typeof(Hud), typeof(Menu), typeof(Minimap), typeof(StoreGui), typeof(TextViewer), typeof(TextInput) })
            m_main.AddComponent(t);
        var gui = m_main.AddComponent<InventoryGui>();
        gui.m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        gui.m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        gui.m_playerGrid.transform.SetParent(m_main.transform, false);
        gui.m_containerGrid.transform.SetParent(m_main.transform, false);
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.transform.SetParent(m_main.transform, false);
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
        m_main.SetActive(true);
        m_console = m_main.GetComponent<global::Console>();
        bool fresh = ZDOMan.instance.NrOfObjects() == 0;
        SpawnPoint = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
        ZoneSystem.instance.AddLocation("StartTemple", SpawnPoint);
        foreach (Vector3 at in new[] { SpawnPoint, SpawnPoint + Landing }) Heightmap.FindHeightmap(at); // ground tiles (with colliders) of the start and the landing
        WorldStarted = true;
        Record($"[Info   :      Host] World {world.m_name} {(fresh ? "created" : "loaded with " + ZDOMan.instance.NrOfObjects() + " objects")} ({world.GetDBPath()})");
        Jotunn.Managers.PrefabManager.InvokeOnVanillaPrefabsAvailable();
        Jotunn.Managers.NetworkManager.RegisterWithGame();
        m_freshWorld = fresh;
    }

    // The local player: the profile's character, spawned where it left this world, else at the start temple.
    private void SpawnPlayer()
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        Vector3 at = profile.HaveLogoutPoint() ? profile.GetLogoutPoint() : SpawnPoint + new Vector3(0f, 0f, 2f);
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity);
        var player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        player.SetPlayerID(profile.GetPlayerID(), profile.GetName());
        profile.LoadPlayerData(player);
        ZNet.instance.SetCharacterID(player.GetZDOID());
    }

    // The campaign cast (each profile once per world, persistent records) and, in a new world, a few free workers.
    private void PlaceCast()
    {
        if (m_freshWorld && m_pilotWorld) PlacePilot();
        var npcs = ZDOMan.instance.GetAllZDOsWithPrefab("TSN_NPC");
        foreach (var (profile, x, z) in Cast)
        {
            if (npcs.Any(n => n.GetString("tsn_profile") == profile || profile == "rb_yrsa" && n.GetString("tsn_profile") == "rb_yrsa_hiring")) continue;
            Vector3 at = SpawnPoint + Landing + new Vector3(x, 0f, z);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, "TSN_NPC".GetStableHashCode());
            zdo.Persistent = true;
            zdo.SetRotation(Quaternion.LookRotation(SpawnPoint + Landing - at));
            zdo.Set("tsn_profile", profile);
            zdo.Set("tsn_rev", 1);
        }
        if (!m_freshWorld) return;
        GameObject viking = ZNetScene.instance.GetPrefab("VNPC_Viking");
        if (viking == null) { Record("[Warning:      Host] No VNPC_Viking prefab: no free workers placed"); return; }
        for (int i = 0; i < 3; i++) Object.Instantiate(viking, SpawnPoint + new Vector3(-10f, 0f, -2f + 2f * i), Quaternion.Euler(0f, 90f, 0f));
    }

    // A world from the guild's hiring pilot (--pilot-world, new worlds): the pilot's setup (its `rb_guild setup`, still in the
    // plugin as Diagnostics.Setup) put Yrsa Greenhand (rb_yrsa_hiring) and a tagged Greenward Woodcutter either side of the
    // settlement banner at the landing; the chapter's setup later adopts that Yrsa as rb_yrsa.
    private void PlacePilot()
    {
        Vector3 at = SpawnPoint + Landing + new Vector3(0f, 0f, 4f);
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        Object.Instantiate(ZNetScene.instance.GetPrefab("vnpc_settlement_banner"), at, Quaternion.identity);
        Type diagnostics = Plugins.Select(p => p.GetType().Assembly.GetType("FenraTro.Diagnostics")).First(t => t != null);
        try { diagnostics.GetMethod("Setup", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
        catch (TargetInvocationException e) { Record("[Warning:      Host] The hiring pilot's setup failed: " + e.InnerException.Message); }
    }

    public void Frame()
    {
        if (m_stopped) throw new InvalidOperationException("The game has stopped.");
        EngineLoop.Frame(FrameTime);
    }

    // Runs game time in fixed frames; stops early when the game quits.
    public void Wait(float seconds)
    {
        int frames = Mathf.Max(1, Mathf.CeilToInt(seconds / FrameTime));
        for (int i = 0; i < frames && Running; i++) Frame();
    }

    // One typed line: a host line (HostLines) or a console command; then one frame. Returns what was printed,
    // followed by the HUD messages the player got meanwhile ("HUD: ...").
    public string Run(string line)
    {
        if (!Running) throw new InvalidOperationException("The game is not running.");
        line = (line ?? "").Trim();
        if (line.Length == 0 || m_console == null) return "";
        var output = new List<string>();
        Action<string> take = output.Add;
        m_console.m_onOutput += take;
        try
        {
            if (!HostLines.TryRun(this, line, output)) m_console.TryRunCommand(line);
            if (Running) Frame();
        }
        finally { m_console.m_onOutput -= take; }
        if (MessageHud.instance)
        {
            var messages = MessageHud.instance.m_messages;
            for (; m_messagesSeen < messages.Count; m_messagesSeen++) output.Add("HUD: " + messages[m_messagesSeen].m_text);
        }
        return string.Join("\n", output);
    }

    // Saves the world and the profile into the game folder, destroys the plugins (OnDestroy) and then everything else.
    public void Stop()
    {
        if (m_stopped) return;
        m_stopped = true;
        try
        {
            if (WorldStarted && ZNet.instance && Game.instance)
            {
                Game.instance.SavePlayerProfile(true);
                ZNet.instance.Save(true);
                World world = ZNet.GetWorld();
                SaveReport = $"Saved world {world.m_name} ({world.GetDBPath()}) and profile {PlayerName} ({Game.instance.GetPlayerProfile().GetPath()})";
                Record("[Message:      Host] " + SaveReport);
            }
            for (int i = Plugins.Count - 1; i >= 0; i--) if (Plugins[i]) Object.DestroyImmediate(Plugins[i]);
            EngineLoop.Reset();
        }
        finally
        {
            StandIns.Reset();
            Utils.SetSaveDataPath(null);
            if (m_originalArgs != null) CommandLine.Restore(m_originalArgs);
            BepInEx.Logging.Logger.Output = null;
            UnityEngine.Debug.Sink = m_originalSink;
            m_logWriter.Flush();
            m_logFile?.Dispose();
            Current = null;
        }
    }

    public void Dispose() => Stop();

    // Splits written text into lines for the log.
    private sealed class LineWriter : TextWriter
    {
        private readonly Action<string> m_line;
        private readonly System.Text.StringBuilder m_buffer = new System.Text.StringBuilder();
        public LineWriter(Action<string> line) { m_line = line; }
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
        public override void Write(char value)
        {
            if (value == '\n') { m_line(m_buffer.ToString().TrimEnd('\r')); m_buffer.Clear(); }
            else m_buffer.Append(value);
        }
        public override void Flush() { if (m_buffer.Length > 0) { m_line(m_buffer.ToString()); m_buffer.Clear(); } }
    }
}

// The process command line the plugins read: [program, game arguments...]; the runtime keeps it in one static field.
internal static class CommandLine
{
    private static readonly FieldInfo Field = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);

    internal static string[] Set(string[] args)
    {
        string[] original = Environment.GetCommandLineArgs();
        Field?.SetValue(null, new[] { original.Length > 0 ? original[0] : "valheim" }.Concat(args).ToArray());
        return original;
    }

    internal static void Restore(string[] original) => Field?.SetValue(null, original);
}
