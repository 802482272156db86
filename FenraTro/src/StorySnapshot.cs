/*
 * Plain data carriers for a story snapshot: one top-level record of counts, stage strings, flags
 * and protocol numbers, with arrays of nested page, site, recruit and work-order entries.
 */
using HarmonyLib;
using Newtonsoft.Json;
using TravsServerNPCs.Npc;
using TravsServerNPCs.Server;
using TravsServerNPCs.Server.Services;
using TravsServerNPCs.Shared;
using Splatform;
using UnityEngine;

namespace FenraTro {
public sealed class StorySnapshot {
    public long World;
    public int Completed;
    public string Grove;
    public string GroveOrder;
    public string TradingPost;
    public string Greenward;
    public string Square;
    public string Stores;
    public bool SquareOffered, SquareSurveyed, SquareOpen, LodgeOpen;
    public string[] BuiltProjects;
    public bool WorkingOnRoof;
    /// <summary>
    /// Nullable, so a missing grade differs from a grade of zero.
    /// </summary>
    public float? BunkhouseGrade;
    public string Town;
    public int ContributionProtocol, HiringProtocol, WatchProtocol;
    public StoryRecruit[] Recruits;
    public WorkOrder[] WorkOrders;
    public StoryRecruit[] WatchEnemies;
    public StoryRecruit[] PatrolNecks;
    public StorySite[] Sites;
    public string[] ArrivalSpeakers;
    public StoryPage[] Pages;
}
public sealed class StoryPage { public string Id, Name, Status, Text, Reward; public bool Done; }
public sealed class StorySite { public string Id, Name; public float X, Y, Z; }
/// <summary>
/// Each recruit holds a two-part ZDO identifier and world coordinates.
/// </summary>
public sealed class StoryRecruit { public long ZdoUser; public uint ZdoId; public float X, Y, Z; }
}
