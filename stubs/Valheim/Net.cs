// Stand-in for the game's networking (ZNet, ZNetPeer, ZNetView, ZNetScene, ZRoutedRpc, ZSyncTransform): one process is the server.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

/// <summary>
/// Networking runs in one process. ZNet holds the peer list and a clock advanced by frame time, and
/// it loads and saves the world through SaveSystem. ZRoutedRpc dispatches calls by the stable hash
/// of their name: it runs local calls directly and appends a serialized copy to the m_sent list of
/// each targeted peer. ZNetView ties a GameObject to a ZDO and holds that object's own handlers.
/// ZNetScene maps records to live objects and each frame builds the missing ones from prefabs.
/// CreateObject sets ZNetView's static init fields before instantiating, so the new view takes the
/// existing record instead of making a new one.
/// </summary>
public struct CrossNetworkUserInfo
{
    public PlatformUserID m_id;
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public bool m_server;
    public bool m_ready = true;
    public CrossNetworkUserInfo m_userInfo;
    // Routed calls the server sent to this peer, in order.
    public readonly List<ZRoutedRpc.RoutedRPCData> m_sent = new List<ZRoutedRpc.RoutedRPCData>();

    public ZNetPeer() { }
    public ZNetPeer(long uid, string playerName) { m_uid = uid; m_playerName = playerName; }
    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public Vector3 m_position;
    }

    private static ZNet s_instance;
    private static World m_world;
    private static bool m_isServer = true;
    private static bool m_isDedicated;
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private ZDOID m_characterID;
    private double m_netTime;
    private bool m_saving;
    private bool m_loaded;
    public int m_saveCount;

    public static ZNet instance => s_instance;

    // Chosen before the ZNet object is created, as the game's menu does.
    public static void SetServer(bool server, bool dedicated, World world) { m_isServer = server; m_isDedicated = dedicated; m_world = world; }
    public static World GetWorld() => m_world;

    private void Awake()
    {
        s_instance = this;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_connectionStatus = ConnectionStatus.Connected;
        if (m_isServer && m_world != null) m_loaded = LoadWorld();
    }

    /// <summary>
    /// The clock advances locally by frame time whether or not this is the server, while in the
    /// game only the server advances it and clients take the time from the server.
    /// </summary>
    private void Update() => m_netTime += Time.deltaTime;

    private void OnDestroy()
    {
        if (s_instance != this) return;
        m_zdoMan.ShutDown(); m_routedRpc.ShutDown();
        s_instance = null;
        m_connectionStatus = ConnectionStatus.None;
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public static ConnectionStatus GetConnectionStatus() => s_instance != null && m_isServer ? ConnectionStatus.Connected : m_connectionStatus;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_world?.m_name ?? "";
    public long GetWorldUID() => m_world?.m_uid ?? 0;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;

    public void SetCharacterID(ZDOID id) => m_characterID = id;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public void AddPeer(ZNetPeer peer) { m_peers.Add(peer); m_routedRpc.AddPeer(peer); }
    public void RemovePeer(ZNetPeer peer) { m_peers.Remove(peer); m_routedRpc.RemovePeer(peer); }

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (!m_isDedicated)
            list.Add(new PlayerInfo { m_name = Game.instance?.GetPlayerProfile()?.GetName() ?? "", m_host = "local", m_characterID = m_characterID });
        foreach (ZNetPeer peer in m_peers)
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = "peer", m_characterID = peer.m_characterID, m_userInfo = peer.m_userInfo, m_position = peer.m_refPos });
        return list;
    }

    public bool IsSaving() => m_saving;

    // The stand-in saves synchronously: the world is written (and EndSave reported) before this returns.
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        if (!m_isServer || m_world == null || m_zdoMan == null) return;
        SaveWorld(sync);
    }

    private void SaveWorld(bool sync)
    {
        m_saving = true;
        try
        {
            var pkg = new ZPackage();
            pkg.Write(m_netTime);
            m_zdoMan.Save(pkg);
            SaveSystem.SaveWorld(m_world, pkg.GetArray());
            m_saveCount++;
        }
        finally { m_saving = false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool LoadWorld()
    {
        byte[] data = SaveSystem.LoadWorld(m_world);
        if (data == null) return true;
        var pkg = new ZPackage(data);
        m_netTime = pkg.ReadDouble();
        m_zdoMan.Load(pkg);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save && m_isServer) Save(true);
        foreach (ZNetPeer peer in m_peers.ToArray()) RemovePeer(peer);
        m_connectionStatus = ConnectionStatus.None;
    }
}

// Calls named RPCs: local targets run at once, other peers get the serialized call in ZNetPeer.m_sent.
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();
    }

    private static ZRoutedRpc s_instance;
    private readonly bool m_server;
    private readonly Dictionary<int, RpcMethod> m_functions = new Dictionary<int, RpcMethod>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private long m_rpcMsgID = 1;
    public Action<long> m_onNewPeer;

    public static ZRoutedRpc instance => s_instance;

    public ZRoutedRpc(bool server) { m_server = server; s_instance = this; }
    public void ShutDown() { if (s_instance == this) s_instance = null; }

    public void AddPeer(ZNetPeer peer) { m_peers.Add(peer); m_onNewPeer?.Invoke(peer.m_uid); }
    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private long GetServerPeerID()
    {
        if (m_server) return ZNet.GetUID();
        ZNetPeer server = m_peers.Find(p => p.m_server);
        return server?.m_uid ?? 0L;
    }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        parameters ??= Array.Empty<object>();
        long me = ZNet.GetUID();
        int hash = methodName.GetStableHashCode();
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (targetPeerID == Everybody || targetPeerID == peer.m_uid)
            {
                var data = new RoutedRPCData { m_msgID = m_rpcMsgID++, m_senderPeerID = me, m_targetPeerID = targetPeerID, m_targetZDO = targetZDO, m_methodHash = hash };
                RpcMethod.Serialize(data.m_parameters, parameters);
                peer.m_sent.Add(data);
            }
        // A local target gets the original argument objects, converted to the handler's parameter
        // types, and only ZPackage arguments are copied. The game instead serializes the call and
        // handles that package locally too. Here, a handler given a byte array or list shares it
        // with the caller.
        if (targetPeerID == Everybody || targetPeerID == me) Dispatch(me, targetZDO, hash, parameters);
    }

    // Entry for a call that arrives from another peer (the host or a test plays that peer).
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone()) { if (m_functions.TryGetValue(data.m_methodHash, out RpcMethod method)) method.Invoke(data.m_senderPeerID, data.m_parameters); return; }
        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view) view.HandleRoutedRPC(data.m_methodHash, data.m_senderPeerID, data.m_parameters);
    }

    private void Dispatch(long sender, ZDOID targetZDO, int hash, object[] parameters)
    {
        if (targetZDO.IsNone()) { if (m_functions.TryGetValue(hash, out RpcMethod method)) method.Invoke(sender, parameters); return; }
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view) view.HandleRoutedRPC(hash, sender, parameters);
    }
}

// A registered RPC handler: its first parameter is the sender, the rest come from the call.
public class RpcMethod
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    public RpcMethod(Delegate action)
    {
        m_action = action;
        ParameterInfo[] ps = action.Method.GetParameters();
        int skip = ps.Length - action.GetType().GetMethod("Invoke").GetParameters().Length;
        var types = new List<Type>();
        for (int i = skip + 1; i < ps.Length; i++) types.Add(ps[i].ParameterType);
        m_types = types.ToArray();
    }

    public void Invoke(long sender, object[] parameters)
    {
        var args = new object[m_types.Length + 1];
        args[0] = sender;
        for (int i = 0; i < m_types.Length; i++) args[i + 1] = Convert(i < parameters.Length ? parameters[i] : null, m_types[i]);
        Call(args);
    }

    public void Invoke(long sender, ZPackage pkg)
    {
        var args = new object[m_types.Length + 1];
        args[0] = sender;
        for (int i = 0; i < m_types.Length; i++) args[i + 1] = Read(pkg, m_types[i]);
        Call(args);
    }

    private void Call(object[] args)
    {
        try { m_action.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ZLog.LogError("RPC error: " + e.InnerException); }
    }

    private static object Convert(object value, Type type)
    {
        if (value is ZPackage pkg) return new ZPackage(pkg.GetArray());
        if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value)) return value;
        if (type.IsEnum) return Enum.ToObject(type, value);
        return System.Convert.ChangeType(value, type);
    }

    public static void Serialize(ZPackage pkg, object[] parameters)
    {
        foreach (object p in parameters)
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case List<string> v: pkg.Write(v); break;
                case Enum v: pkg.Write(System.Convert.ToInt32(v)); break;
                case null: break;
                default:
                    MethodInfo write = p.GetType().GetMethod("Serialize", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ZPackage) }, null);
                    if (write != null) write.Invoke(p, new object[] { pkg });
                    else ZLog.LogWarning("RPC parameter of type " + p.GetType() + " is not serializable");
                    break;
            }
    }

    private static object Read(ZPackage pkg, Type t)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(List<string>)) { var list = new List<string>(); pkg.ReadStringList(list); return list; }
        if (t.IsEnum) return Enum.ToObject(t, pkg.ReadInt());
        object value = Activator.CreateInstance(t);
        MethodInfo read = t.GetMethod("Deserialize", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ZPackage) }, null);
        read?.Invoke(value, new object[] { pkg });
        return value;
    }
}

// Binds a GameObject to its ZDO: a fresh object gets a new record, a spawned one the record it was made for.
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    private ZDO m_zdo;
    private Dictionary<int, RpcMethod> m_handlers;
    private int m_handlersOwner;

    // A clone (a member-wise copy) gets its own handler table instead of sharing the original's.
    private Dictionary<int, RpcMethod> m_functions
    {
        get { if (m_handlersOwner != GetInstanceID() || m_handlers == null) { m_handlers = new Dictionary<int, RpcMethod>(); m_handlersOwner = GetInstanceID(); } return m_handlers; }
    }

    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_zdo.Type != m_type && m_zdo.IsOwner()) m_zdo.Type = m_type;
            transform.SetPositionAndRotation(m_zdo.GetPosition(), m_zdo.GetRotation());
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set("scale", transform.localScale);
        }
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public void SetPersistent(bool persistent) { m_persistent = persistent; if (m_zdo != null) m_zdo.Persistent = persistent; }
    public void Destroy() { if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);

    // Without a target the call goes to the record's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(int methodHash, long sender, object[] parameters)
    {
        if (m_functions.TryGetValue(methodHash, out RpcMethod method)) method.Invoke(sender, parameters);
    }

    public void HandleRoutedRPC(int methodHash, long sender, ZPackage parameters)
    {
        if (m_functions.TryGetValue(methodHash, out RpcMethod method)) method.Invoke(sender, parameters);
    }
}

// Prefabs by name and hash, and the live object of each loaded record.
public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly HashSet<int> m_missing = new HashSet<int>();
    private int m_indexed = -1;

    public static ZNetScene instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        IndexPrefabs();
    }

    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    private void IndexPrefabs()
    {
        foreach (GameObject prefab in m_prefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        m_missing.Clear();
        m_indexed = m_prefabs.Count + m_nonNetViewPrefabs.Count + m_namedPrefabs.Count;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab) return prefab;
        IndexPrefabs();
        return m_namedPrefabs.TryGetValue(hash, out prefab) && prefab ? prefab : null;
    }


    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    public void RemoveInstance(ZDO zdo, ZNetView nview) { if (m_instances.TryGetValue(zdo, out ZNetView known) && known == nview) m_instances.Remove(zdo); }
    public bool HaveInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view ? view.gameObject : null;
    }

    // Removes the object and, when this session owns it, its record.
    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view) { view.ResetZDO(); UnityEngine.Object.Destroy(view.gameObject); }
    }

    // Makes the live object of a record, as the game does when its zone is loaded.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || !prefab.GetComponent<ZNetView>()) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
    }

    /// <summary>
    /// Every record in a loaded zone that lacks a live object is built in the same frame, with no
    /// cap, and objects are never removed when their zone unloads. The game's ZNetScene limits how
    /// many objects it creates per frame and destroys objects that leave the active area.
    /// </summary>
    private void Update()
    {
        ZDOMan man = ZDOMan.instance;
        if (man == null) return;
        if (m_indexed != m_prefabs.Count + m_nonNetViewPrefabs.Count + m_namedPrefabs.Count) IndexPrefabs();
        foreach (ZDO zdo in man.GetAllZDOs())
        {
            if (HaveInstance(zdo) || m_missing.Contains(zdo.GetPrefab())) continue;
            if (ZoneSystem.instance && !ZoneSystem.instance.IsZoneLoaded(zdo.GetSector())) continue;
            if (CreateObject(zdo) == null) m_missing.Add(zdo.GetPrefab());
        }
    }
}

// Keeps an owned object's record at the object's place.
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void LateUpdate()
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
    }
}
