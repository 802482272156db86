// Stand-in for the game's world records (ZDO, ZDOID, ZDOVars, ZDOMan): typed stores keyed by stable hashes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; private set; }
    public uint ID { get; private set; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0 && ID == 0;
    public override string ToString() => UserID + ":" + ID;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant) { m_area = area; m_distantArea = distantArea; m_includeDistant = includeDistant; }
}

// One record of the world. A string key is the same slot as its hash: Set("x", v) == Set("x".GetStableHashCode(), v).
public class ZDO
{
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private bool m_valid = true;
    private Dictionary<int, float> m_floats;
    private Dictionary<int, Vector3> m_vec3;
    private Dictionary<int, Quaternion> m_quats;
    private Dictionary<int, int> m_ints;
    private Dictionary<int, long> m_longs;
    private Dictionary<int, string> m_strings;
    private Dictionary<int, byte[]> m_byteArrays;

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }
    public uint m_timeCreated;

    public ZDO() { }
    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;
    public void IncreaseDataRevision() => DataRevision++;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; IncreaseDataRevision(); } }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; IncreaseDataRevision(); } }
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; IncreaseDataRevision(); } }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; OwnerRevision++; } }
    public void SetOwnerInternal(long uid) => m_owner = uid;

    private static void Put<T>(ref Dictionary<int, T> store, int hash, T value, ZDO zdo)
    {
        store ??= new Dictionary<int, T>();
        if (store.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        store[hash] = value;
        zdo.IncreaseDataRevision();
    }
    private static T Take<T>(Dictionary<int, T> store, int hash, T defaultValue) =>
        store != null && store.TryGetValue(hash, out T value) ? value : defaultValue;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);
    public void Set(string name, ZDOID id) => Set(name.GetStableHashCode(), id);
    public void Set(int hash, float value) => Put(ref m_floats, hash, value, this);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(ref m_ints, hash, value, this);
    public void Set(int hash, long value) => Put(ref m_longs, hash, value, this);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(ref m_strings, hash, value ?? "", this);
    public void Set(int hash, Vector3 value) => Put(ref m_vec3, hash, value, this);
    public void Set(int hash, Quaternion value) => Put(ref m_quats, hash, value, this);
    public void Set(int hash, byte[] bytes) => Put(ref m_byteArrays, hash, bytes, this);
    // A ZDOID is two longs under derived keys, so either half can also be read as a long.
    public void Set(int hash, ZDOID id) { var (user, idKey) = GetHashZDOID(hash); Set(user, id.UserID); Set(idKey, (long)id.ID); }
    public static (int, int) GetHashZDOID(int hash) => ((hash + "_u").GetStableHashCode(), (hash + "_i").GetStableHashCode());

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public float GetFloat(int hash, float defaultValue = 0f) => Take(m_floats, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Take(m_longs, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Take(m_ints, hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Take(m_strings, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(m_vec3, hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(m_quats, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(m_byteArrays, hash, defaultValue);
    public ZDOID GetZDOID(int hash) { var (user, idKey) = GetHashZDOID(hash); return new ZDOID(GetLong(user), (uint)GetLong(idKey)); }
    public bool GetFloat(int hash, out float value) { value = 0; return m_floats != null && m_floats.TryGetValue(hash, out value); }
    public bool GetInt(int hash, out int value) { value = 0; return m_ints != null && m_ints.TryGetValue(hash, out value); }
    public bool GetLong(int hash, out long value) { value = 0; return m_longs != null && m_longs.TryGetValue(hash, out value); }
    public bool GetString(int hash, out string value) { value = null; return m_strings != null && m_strings.TryGetValue(hash, out value); }
    public bool GetVec3(int hash, out Vector3 value) { value = default; return m_vec3 != null && m_vec3.TryGetValue(hash, out value); }


    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write(Persistent); pkg.Write(Distant); pkg.Write((byte)Type); pkg.Write(m_owner); pkg.Write(DataRevision); pkg.Write(m_timeCreated);
        WriteStore(pkg, m_floats, pkg.Write);
        WriteStore(pkg, m_vec3, pkg.Write);
        WriteStore(pkg, m_quats, pkg.Write);
        WriteStore(pkg, m_ints, pkg.Write);
        WriteStore(pkg, m_longs, pkg.Write);
        WriteStore(pkg, m_strings, pkg.Write);
        WriteStore(pkg, m_byteArrays, pkg.Write);
    }

    public void Load(ZPackage pkg)
    {
        m_uid = pkg.ReadZDOID(); m_prefab = pkg.ReadInt(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion();
        Persistent = pkg.ReadBool(); Distant = pkg.ReadBool(); Type = (ObjectType)pkg.ReadByte(); m_owner = pkg.ReadLong(); DataRevision = pkg.ReadUInt(); m_timeCreated = pkg.ReadUInt();
        m_floats = ReadStore(pkg, pkg.ReadFloat);
        m_vec3 = ReadStore(pkg, pkg.ReadVector3);
        m_quats = ReadStore(pkg, pkg.ReadQuaternion);
        m_ints = ReadStore(pkg, pkg.ReadInt);
        m_longs = ReadStore(pkg, pkg.ReadLong);
        m_strings = ReadStore(pkg, pkg.ReadString);
        m_byteArrays = ReadStore(pkg, pkg.ReadByteArray);
    }

    private static void WriteStore<T>(ZPackage pkg, Dictionary<int, T> store, Action<T> write)
    {
        pkg.Write(store?.Count ?? 0);
        if (store == null) return;
        foreach (var pair in store) { pkg.Write(pair.Key); write(pair.Value); }
    }

    private static Dictionary<int, T> ReadStore<T>(ZPackage pkg, Func<T> read)
    {
        int count = pkg.ReadInt();
        if (count == 0) return null;
        var store = new Dictionary<int, T>(count);
        for (int i = 0; i < count; i++) { int key = pkg.ReadInt(); store[key] = read(); }
        return store;
    }

    public override string ToString() => "ZDO " + m_uid;
}

// Int keys of the game's ZDO fields: each is the stable hash of its name without "s_".
public static class ZDOVars
{
    public static readonly int s_author = "author".GetStableHashCode();
    public static readonly int s_authorDisplayName = "authorDisplayName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_data = "data".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "maxHealth".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "tamedName".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_crafterID = "crafterID".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "pickedTime".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnPoint".GetStableHashCode();
}

public class ZDOMan
{
    private static ZDOMan s_instance;
    private static long s_sessionID = Utils.GenerateUID();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDOID> m_destroyed = new List<ZDOID>();
    private uint m_nextUid = 1;

    public static ZDOMan instance => s_instance;
    public static long GetSessionID() => s_sessionID;

    public ZDOMan() { s_instance = this; }
    public void ShutDown() { if (s_instance == this) s_instance = null; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetOwnerInternal(s_sessionID);
        zdo.SetPrefab(prefabHash);
        zdo.m_timeCreated = (uint)(ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0);
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public int NrOfObjects() => m_objectsByID.Count;
    public List<ZDO> GetAllZDOs() => new List<ZDO>(m_objectsByID.Values);

    // Only the owner may destroy a record, as in the game.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
        HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo)) return;
        m_objectsByID.Remove(uid);
        m_destroyed.Add(uid);
        zdo.Invalidate();
        if (ZNetScene.instance) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    // One process holds every record, so sending or requesting one has nothing left to do.
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }
    public void RequestZDO(ZDOID id) { }

    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int reach = Math.Max(area.m_area, area.m_distantArea);
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i at = zdo.GetSector();
            if (Math.Abs(at.x - sector.x) > reach || Math.Abs(at.y - sector.y) > reach) continue;
            bool near = Math.Abs(at.x - sector.x) <= area.m_area && Math.Abs(at.y - sector.y) <= area.m_area;
            if (near && (!zdo.Distant || distantSectorObjects == null)) sectorObjects.Add(zdo);
            else if (zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
        }
    }

    // Adds every record of the prefab on the first call and reports completion (true).
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // Unlike the game, which walks a few sectors per call and returns false until it has
        // covered them all, this gathers every match in one pass. It then sets index to
        // int.MaxValue, so a later call with that index returns true at once without adding
        // duplicates.
        if (index > 0) return true;
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index = int.MaxValue;
        return true;
    }

    public List<ZDO> GetAllZDOsWithPrefab(string prefab) { var list = new List<ZDO>(); int i = 0; GetAllZDOsWithPrefabIterative(prefab, list, ref i); return list; }

    // Persistent records only; the loaded records are owned by this session (the server).
    public void Save(ZPackage pkg)
    {
        var keep = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.Persistent) keep.Add(zdo);
        pkg.Write(m_nextUid); pkg.Write(keep.Count);
        foreach (ZDO zdo in keep) { var one = new ZPackage(); zdo.Save(one); pkg.Write(one); }
    }

    public void Load(ZPackage pkg)
    {
        m_nextUid = Math.Max(m_nextUid, pkg.ReadUInt());
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var zdo = new ZDO(); zdo.Load(pkg.ReadPackage());
            zdo.SetOwnerInternal(s_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}
