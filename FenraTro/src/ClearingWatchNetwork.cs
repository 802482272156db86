/*
 * Carries clearing-watch requests and results between clients and the server over two custom RPCs.
 * A client's Start either runs the watch directly when it is the host or sends the world uid to
 * the server. ServerReceive validates and throttles the request, starts the watch, and Notify
 * returns the message either locally or to the requesting peer, where ClientReceive shows it.
 * Separately, a client that owns a watched object reports its death. The server accepts the report
 * only from a sender within 100 m of the chapter site.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace FenraTro;

internal static class ClearingWatchNetwork
{
    static Jotunn.Entities.CustomRPC rpc, deathRpc;
    static readonly Dictionary<long, float> lastStart = new();
    internal static string Message;
    /// <summary>
    /// Looks up the server peer id through reflection on each use.
    /// </summary>
    static long ServerPeer => (long)AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID").Invoke(ZRoutedRpc.instance, null);
    internal static void Register()
    {
        rpc = NetworkManager.Instance.AddRPC("RB_ClearingWatch_v1", ServerReceive, ClientReceive);
        deathRpc = NetworkManager.Instance.AddRPC("RB_WatchDeath_v1", ReceiveDeath, Ignore);
    }
    /// <summary>
    /// Clients have nothing to do with death reports, so the client side of that RPC discards them.
    /// </summary>
    static IEnumerator Ignore(long sender, ZPackage package) { yield break; }
    internal static void SendDeath(ZDO zdo)
    {
        // Only a non-server client that owns the object reports, so the host never sends to
        // itself.
        if (!Plugin.TestWorld || !Plugin.VersionsValid || ZNet.instance.IsServer() || !zdo.IsOwner()) return;
        var package = new ZPackage(); package.Write(ZNet.instance.GetWorldUID());
        package.Write(zdo.GetString("rb_watch_run", "")); package.Write(zdo.m_uid);
        deathRpc.SendPackage(ServerPeer, package);
    }
    static IEnumerator ReceiveDeath(long sender, ZPackage package)
    {
        // The world uid is read first, matching the write order in SendDeath. The run id and
        // object id are read only after the distance check.
        if (!StoryService.Ready || package.Size() != 53 || package.ReadLong() != ZNet.instance.GetWorldUID()) yield break;
        // Rejects senders that cannot be resolved or are farther than 100 m from the site.
        if (!StoryService.Position(TravBridge.Call(TravBridge.Host, "Resolve", sender), out var position, out _) ||
            Vector3.Distance(position, ChapterRuntime.Current.Site) > 100f) yield break;
        var runId = package.ReadString(); var id = package.ReadZDOID();
        ChapterRuntime.Current.ReportDeath(sender, runId, id);
        yield break;
    }
    internal static void Reset() { lastStart.Clear(); Message = null; }
    static void Show(string message) { Message = message; Plugin.Say(Player.m_localPlayer, message); }
    internal static void Start()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead() || !Plugin.TestWorld || !Plugin.VersionsValid) return;
        if (ChapterRuntime.Host) { Show(ChapterRuntime.Current.StartWatch(TravBridge.Context())); return; }
        // A client waits until the server has announced watch protocol 1 before sending anything.
        if (StoryNetwork.View?.WatchProtocol != 1) { Show("Waiting for the clearing watch record from the server."); return; }
        var package = new ZPackage(); package.Write(ZNet.instance.GetWorldUID()); rpc.SendPackage(ServerPeer, package);
    }
    static IEnumerator ServerReceive(long sender, ZPackage package)
    {
        // A start request is exactly 8 bytes, the single world uid written by Start.
        if (!StoryService.Ready || package.Size() != 8 || package.ReadLong() != ZNet.instance.GetWorldUID()) yield break;
        // Drops repeat requests from the same peer within one second of unscaled time.
        if (lastStart.TryGetValue(sender, out var last) && Time.unscaledTime - last < 1f) yield break;
        var ctx = TravBridge.Call(TravBridge.Host, "Resolve", sender); if (!StoryService.Valid(ctx)) yield break;
        // The throttle time is recorded only after the sender resolves to a valid context.
        lastStart[sender] = Time.unscaledTime; Notify(ctx, ChapterRuntime.Current.StartWatch(ctx));
        yield break;
    }
    internal static void Notify(object ctx, string message)
    {
        long peer = StoryService.Field<long>(ctx, "Peer");
        // When the requesting peer is this machine, the message is shown directly instead of being
        // sent.
        if (peer == ZNet.GetUID()) { Show(message); return; }
        var package = new ZPackage(); package.Write(ZNet.instance.GetWorldUID()); package.Write(message);
        rpc.SendPackage(peer, package);
    }
    static IEnumerator ClientReceive(long sender, ZPackage package)
    {
        // Accepts only packages from the server peer, for this world, and between 9 and 1024 bytes
        // in size.
        if (!Plugin.TestWorld || ZNet.instance.IsServer() || sender != ServerPeer || package.Size() < 9 || package.Size() > 1024 ||
            package.ReadLong() != ZNet.instance.GetWorldUID()) yield break;
        Show(package.ReadString());
        yield break;
    }
}
