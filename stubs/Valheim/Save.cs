// Stand-in for the game's persistence (SaveSystem, Game, PlayerProfile, World, FileHelpers): kept in memory, and on disk once a save path is set.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }

    /// <summary>
    /// This stub always reports false, so callers never see cloud storage as available, whereas the
    /// game reports whether the platform's cloud saves can be used.
    /// </summary>
    public static bool CloudStorageSupported
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => false;
    }
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion = 2;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public string m_fileName = "";

    public World() { }

    // The uid follows from the name, so the same world keeps its uid across restarts even without a file.
    public World(string name, string seed = "")
    {
        m_name = m_fileName = name;
        m_seedName = seed;
        m_seed = seed.GetStableHashCode();
        m_uid = ((long)name.GetStableHashCode() << 32 | (uint)("world:" + name).GetStableHashCode()) & long.MaxValue;
    }

    private static string Folder(FileHelpers.FileSource source) => Path.Combine(Utils.GetSaveDataPath(source) ?? "", "worlds_local");
    public string GetSaveFWLPath() => Path.Combine(Folder(m_fileSource), m_fileName + ".fwl");
    public string GetDBPath() => Path.Combine(Folder(m_fileSource), m_fileName + ".db");

    // Reads the world's .fwl when there is one, else makes the world.
    public static World GetCreateWorld(string name, FileHelpers.FileSource source = FileHelpers.FileSource.Local)
    {
        var world = new World(name) { m_fileSource = source };
        byte[] meta = SaveSystem.Read(world.GetSaveFWLPath());
        if (meta == null) return world;
        var pkg = new ZPackage(meta);
        world.m_name = pkg.ReadString(); world.m_seedName = pkg.ReadString(); world.m_seed = pkg.ReadInt(); world.m_uid = pkg.ReadLong(); world.m_worldGenVersion = pkg.ReadInt();
        return world;
    }

    public byte[] GetMetaData()
    {
        var pkg = new ZPackage();
        pkg.Write(m_name); pkg.Write(m_seedName); pkg.Write(m_seed); pkg.Write(m_uid); pkg.Write(m_worldGenVersion);
        return pkg.GetArray();
    }
}

// Writes saves: always into memory (so an in-process restart finds them), and to disk when a save path is set.
public static class SaveSystem
{
    private static readonly Dictionary<string, byte[]> s_memory = new Dictionary<string, byte[]>();
    public static int m_saves;

    internal static void Write(string path, byte[] data)
    {
        s_memory[Path.GetFullPath(path)] = data;
        if (Utils.GetSaveDataPath(FileHelpers.FileSource.Local) == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllBytes(path, data);
    }

    internal static byte[] Read(string path)
    {
        if (Utils.GetSaveDataPath(FileHelpers.FileSource.Local) != null && File.Exists(path)) return File.ReadAllBytes(path);
        return s_memory.TryGetValue(Path.GetFullPath(path), out byte[] data) ? data : null;
    }

    public static bool SaveWorld(World world, byte[] data)
    {
        bool ok = true;
        try { Write(world.GetSaveFWLPath(), world.GetMetaData()); Write(world.GetDBPath(), data); m_saves++; }
        catch (IOException e) { ZLog.LogError("World save failed: " + e.Message); ok = false; }
        EndSave(ok);
        return ok;
    }

    public static byte[] LoadWorld(World world) => Read(world.GetDBPath());

    public static void ClearMemory() => s_memory.Clear();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void EndSave(bool writeOK) { }
}

public class PlayerProfile
{
    public string m_filename = "";
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    private string m_playerName = "";
    private long m_playerID;
    private byte[] m_playerData;
    private readonly Dictionary<long, Vector3> m_logoutPoints = new Dictionary<long, Vector3>();
    public int m_saveCount;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource;
        m_playerName = m_filename;
        m_playerID = Utils.GenerateUID();
    }

    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id) => m_playerID = id;
    public string GetPath() => Path.Combine(Utils.GetSaveDataPath(m_fileSource) ?? "", "characters_local", m_filename + ".fch");

    // The player's own Save(ZPackage)/Load(ZPackage), where the player type has them, carries its state.
    public void SavePlayerData(Player player)
    {
        // The game calls the player's Save(ZPackage) directly. This stub finds it by reflection
        // instead, so when the player is null or its type has no such method, nothing is written
        // and the earlier player data stays.
        MethodInfo save = player?.GetType().GetMethod("Save", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ZPackage) }, null);
        if (save == null) return;
        var pkg = new ZPackage();
        save.Invoke(player, new object[] { pkg });
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        MethodInfo load = player?.GetType().GetMethod("Load", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ZPackage) }, null);
        if (load == null || m_playerData == null) return;
        load.Invoke(player, new object[] { new ZPackage(m_playerData) });
    }

    // Where the character left each world (by world id); the next join spawns there.
    public void SaveLogoutPoint() { if (Player.m_localPlayer && ZNet.instance) m_logoutPoints[ZNet.instance.GetWorldUID()] = Player.m_localPlayer.transform.position; }
    public bool HaveLogoutPoint() => ZNet.instance && m_logoutPoints.ContainsKey(ZNet.instance.GetWorldUID());
    public Vector3 GetLogoutPoint() => ZNet.instance && m_logoutPoints.TryGetValue(ZNet.instance.GetWorldUID(), out Vector3 point) ? point : Vector3.zero;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_playerName); pkg.Write(m_playerID); pkg.Write(m_playerData != null); if (m_playerData != null) pkg.Write(m_playerData);
        pkg.Write(m_logoutPoints.Count); foreach (var point in m_logoutPoints) { pkg.Write(point.Key); pkg.Write(point.Value); }
        try { SaveSystem.Write(GetPath(), pkg.GetArray()); }
        catch (IOException e) { ZLog.LogError("Profile save failed: " + e.Message); return false; }
        m_saveCount++;
        return true;
    }

    public bool Load()
    {
        byte[] data = SaveSystem.Read(GetPath());
        if (data == null) return false;
        var pkg = new ZPackage(data);
        m_playerName = pkg.ReadString(); m_playerID = pkg.ReadLong();
        m_playerData = pkg.ReadBool() ? pkg.ReadByteArray() : null;
        m_logoutPoints.Clear();
        for (int i = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0; i > 0; i--) m_logoutPoints[pkg.ReadLong()] = pkg.ReadVector3();
        return true;
    }
}

public class Game : MonoBehaviour
{
    private static Game s_instance;
    private static string s_profileFilename = "Player";
    private static FileHelpers.FileSource s_profileSource = FileHelpers.FileSource.Local;
    public static int m_worldLevel;
    private PlayerProfile m_playerProfile;

    public static Game instance => s_instance;

    // Chosen before the Game object is created, as the character menu does.
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local) { s_profileFilename = filename; s_profileSource = fileSource; }

    private void Awake()
    {
        s_instance = this;
        m_playerProfile = new PlayerProfile(s_profileFilename, s_profileSource);
        m_playerProfile.Load();
    }

    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;


    public void SavePlayerProfile(bool setLogoutPoint, bool waitForNextFrame = false)
    {
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        if (setLogoutPoint) m_playerProfile.SaveLogoutPoint();
        m_playerProfile.Save();
    }
}
