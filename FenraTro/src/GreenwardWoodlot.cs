/*
 * Harmony patches on VikingNpc confine a hired woodcutting worker to a circular plot around a sign
 * that its employer placed near the settlement and labelled with SignText. MarkerFor finds that
 * sign and caches its identity per worker for six seconds. The FindTaskFor patch holds the plot in
 * the thread-static jobPlot while a Woodcutting task search runs, then restores the previous
 * value. Other patches that read jobPlot therefore act only inside such a search on the same
 * thread. Deposits use a separate depositPlot to narrow chest choice, while the loot and DriveWork
 * patches call MarkerFor directly.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimNpc;

namespace FenraTro;

internal static class GreenwardWoodlot
{
    /// <summary>
    /// Compared through SignReadability.HasLabel rather than plain equality, so the sign's text
    /// only needs to satisfy that check.
    /// </summary>
    internal const string SignText = "Greenward\nWoodlot";
    /// <summary>
    /// Measured with DistanceXZ, so height differences never take a point out of the plot.
    /// </summary>
    private const float Radius = 8f;
    /// <summary>
    /// A sign counts only within this XZ distance of the settlement ZDO's position.
    /// </summary>
    private const float BannerRange = 48f;
    /// <summary>
    /// These reflection handles reach private VikingNpc members and are resolved once, when this
    /// class initialises; ChestJobs and AcceptsItem bind static methods that take the chest as
    /// their first argument.
    /// </summary>
    private static readonly AccessTools.FieldRef<VikingNpc, VikingJob> ActiveJob =
        AccessTools.FieldRefAccess<VikingNpc, VikingJob>("m_activeJob");
    private static readonly FieldInfo TaskTarget = AccessTools.Field(
        AccessTools.Inner(typeof(VikingNpc), "WorkTask"), "Target");
    private static readonly Action<VikingNpc> StopWork = AccessTools.MethodDelegate<Action<VikingNpc>>(
        AccessTools.Method(typeof(VikingNpc), "StopWork"));
    private static readonly Func<Container, HashSet<VikingJob>> ChestJobs =
        AccessTools.MethodDelegate<Func<Container, HashSet<VikingJob>>>(
            AccessTools.Method(typeof(VikingNpc), "ChestJobs"));
    private static readonly Func<Container, ItemDrop.ItemData, bool> AcceptsItem =
        AccessTools.MethodDelegate<Func<Container, ItemDrop.ItemData, bool>>(
            AccessTools.Method(typeof(VikingNpc), "ChestSuits"));
    private static readonly int SignPrefab = "sign".GetStableHashCode();
    /// <summary>
    /// Each entry lives only as long as its worker, so the cache needs no explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<VikingNpc, MarkerLookup> Lookups = new();
    /// <summary>
    /// A null value means no plot applies; the patch that sets it restores it afterwards, so nested
    /// searches on one thread don't clobber each other.
    /// </summary>
    [ThreadStatic] private static Vector3? jobPlot;
    [ThreadStatic] private static Vector3? depositPlot;

    /// <summary>
    /// The first three fields identify which scan a cached sign came from; LogTask, Log and LogPlot
    /// let RollingLog follow the log task that FindTaskFor chose.
    /// </summary>
    private sealed class MarkerLookup
    {
        internal long Employer;
        internal ZDOID Settlement;
        internal ZDOID Sign;
        internal float NextScan;
        internal object LogTask;
        internal TreeLog Log;
        internal Vector3 LogPlot;
    }

    private static bool InPlot(Vector3 centre, Vector3 point) =>
        Utils.DistanceXZ(centre, point) <= Radius;

    private static bool IsMarker(ZDO sign, long employer, Vector3 banner) =>
        sign != null && sign.GetPrefab() == SignPrefab &&
        sign.GetLong(ZDOVars.s_creator, 0L) == employer &&
        Utils.DistanceXZ(banner, sign.GetPosition()) <= BannerRange &&
        SignReadability.HasLabel(sign.GetString(ZDOVars.s_text, ""), SignText);

    /// <summary>
    /// Returns null whenever any precondition fails, including a worker this peer doesn't own, a
    /// zero employer or a missing settlement ZDO.
    /// </summary>
    private static Vector3? MarkerFor(VikingNpc worker)
    {
        if (!Plugin.VersionsValid || !Plugin.Tagged(worker) || !worker.NetView.IsOwner() ||
            !worker.IsHired() || !worker.IsWorker() || !Plugin.TestWorld ||
            ZDOMan.instance == null)
            return default;
        long employer = worker.GetOwnerId();
        ZDOID settlement = worker.GetSettlementId();
        ZDO village = ZDOMan.instance.GetZDO(settlement);
        if (employer == 0L || village == null)
            return default;
        var look = Lookups.GetOrCreateValue(worker);
        var centre = village.GetPosition();
        // On a cache hit the cached sign is still checked again, since it may have been removed,
        // relabelled or moved, but no replacement is searched for until NextScan.
        if (look.Employer == employer && look.Settlement == settlement && Time.time < look.NextScan)
        {
            if (look.Sign.IsNone())
                return default;
            var sign = ZDOMan.instance.GetZDO(look.Sign);
            return IsMarker(sign, employer, centre) ? sign.GetPosition() : default(Vector3?);
        }
        // The next scan is scheduled even when nothing is found, so a missing sign is remembered
        // as None for six seconds.
        look.Employer = employer;
        look.Settlement = settlement;
        look.NextScan = Time.time + 6f;

        var objects = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre),
            new SimulationDistance(1, 0, true), objects, null);
        ZDO best = null;
        float bestDist = float.PositiveInfinity;
        foreach (var sign in objects)
        {
            if (!IsMarker(sign, employer, centre))
                continue;
            float d = Utils.DistanceXZ(centre, sign.GetPosition());
            // The nearest sign wins, and an exact tie goes to the lower UserID and then the lower
            // ID, so the choice doesn't depend on list order.
            if (d > bestDist || (d == bestDist && best != null &&
                (sign.m_uid.UserID > best.m_uid.UserID ||
                 (sign.m_uid.UserID == best.m_uid.UserID && sign.m_uid.ID >= best.m_uid.ID))))
                continue;
            best = sign;
            bestDist = d;
        }
        look.Sign = best != null ? best.m_uid : ZDOID.None;
        return best?.GetPosition();
    }

    [HarmonyPatch(typeof(VikingNpc), nameof(VikingNpc.FindTaskFor))]
    private static class JobSearch
    {
        /// <summary>
        /// The outer value is saved in __state, and only a Woodcutting search gets a plot; any
        /// other job clears jobPlot for its duration.
        /// </summary>
        private static void Prefix(VikingNpc __instance, VikingJob job, out Vector3? __state)
        {
            __state = jobPlot;
            jobPlot = job == VikingJob.Woodcutting ? MarkerFor(__instance) : default;
        }

        /// <summary>
        /// Only tasks aimed at a TreeLog are remembered, which gives RollingLog a task and a plot
        /// to compare against.
        /// </summary>
        private static void Postfix(VikingNpc __instance, object __result)
        {
            if (!jobPlot.HasValue || __result == null)
                return;
            var log = TaskTarget.GetValue(__result) as TreeLog;
            // The cast compares the reference itself, so only an `as` mismatch or a null target
            // returns here.
            if ((object)log == null)
                return;
            var look = Lookups.GetOrCreateValue(__instance);
            look.LogTask = __result;
            look.Log = log;
            look.LogPlot = jobPlot.Value;
        }

        /// <summary>
        /// Finalizers run even when the method throws, so jobPlot can't leak into later searches.
        /// </summary>
        private static void Finalizer(Vector3? __state) => jobPlot = __state;
    }

    [HarmonyPatch(typeof(VikingNpc), nameof(VikingNpc.FindHitTask),
        typeof(bool), typeof(Vector3), typeof(float))]
    private static class TimberSearch
    {
        private static void Prefix(bool woodcutter, ref Vector3 center, ref float radius)
        {
            if (!woodcutter || !jobPlot.HasValue)
                return;
            center = jobPlot.Value;
            // This radius is wider than the 8-unit Radius, so it only bounds the search area and
            // does not by itself keep targets inside the plot.
            radius = 14f;
        }
    }

    [HarmonyPatch(typeof(VikingNpc), nameof(VikingNpc.OutputAtResourceLimit))]
    private static class TimberCandidate
    {
        /// <summary>
        /// A target outside the plot is reported as already at its resource limit and the original
        /// is skipped; with no plot, or inside it, the original decides.
        /// </summary>
        private static bool Prefix(MonoBehaviour target, ref bool __result)
        {
            if (!jobPlot.HasValue || !target ||
                InPlot(jobPlot.Value, target.transform.position))
                return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(VikingNpc), nameof(VikingNpc.DriveWork))]
    private static class RollingLog
    {
        /// <summary>
        /// Logs can roll after they are chosen. Once the tracked log leaves the plot it was chosen
        /// in, the current marker decides: for example, a log 9 units from that centre is outside
        /// Radius 8, so work stops. Tracking ends either way.
        /// </summary>
        private static void Prefix(VikingNpc __instance, object ___m_task)
        {
            if (___m_task == null || !Lookups.TryGetValue(__instance, out var look) ||
                ___m_task != look.LogTask || !look.Log ||
                InPlot(look.LogPlot, look.Log.transform.position))
                return;
            // This is checked against the current marker rather than LogPlot, because the sign may
            // have moved since the task was picked.
            var plot = MarkerFor(__instance);
            if (plot.HasValue && !InPlot(plot.Value, look.Log.transform.position))
                StopWork(__instance);
            look.LogTask = null;
            look.Log = null;
        }
    }

    [HarmonyPatch(typeof(VikingNpc), "FindDepositTask")]
    private static class PlotDelivery
    {
        /// <summary>
        /// The deposit plot applies only when no deposit centre is already set and a tagged,
        /// working, logging worker at Home stands inside its plot.
        /// </summary>
        private static void Prefix(VikingNpc __instance, Vector3? ___m_depositCenter,
            out Vector3? __state)
        {
            __state = depositPlot;
            depositPlot = default;
            if (___m_depositCenter.HasValue || !Plugin.Tagged(__instance) ||
                __instance.GetMode() != VikingMode.Home || !__instance.IsWorking() ||
                !Logging(__instance))
                return;
            var plot = MarkerFor(__instance);
            if (plot.HasValue && InPlot(plot.Value, __instance.transform.position))
                depositPlot = plot;
        }

        private static void Finalizer(Vector3? __state) => depositPlot = __state;
    }

    [HarmonyPatch(typeof(VikingNpc), nameof(VikingNpc.ChestForInner))]
    private static class ReceivingChests
    {
        private static void Prefix(VikingNpc __instance, ItemDrop.ItemData item,
            ref List<Container> chests)
        {
            // If no chest qualifies, the original list is kept, so delivery falls back to the
            // usual chests.
            if (!depositPlot.HasValue)
                return;
            long employer = __instance.GetOwnerId();
            // A chest qualifies only if it is in the plot, built by the employer, assigned to Woodcutting,
            // accepts the item and has room for it.
            var plotChests = chests.FindAll(c => c && InPlot(depositPlot.Value, c.transform.position) &&
                c.GetComponent<Piece>()?.GetCreator() == employer &&
                ChestJobs(c)?.Contains(VikingJob.Woodcutting) == true && AcceptsItem(c, item) &&
                c.GetInventory().CanAddItem(item));
            if (plotChests.Count > 0)
                chests = plotChests;
        }
    }

    [HarmonyPatch(typeof(VikingNpc), nameof(VikingNpc.SpotClearForSapling))]
    private static class ReplantLocation
    {
        /// <summary>
        /// Returning false skips the original and leaves its bool result false, so sapling spots
        /// outside the plot are rejected.
        /// </summary>
        private static bool Prefix(Vector3 point) =>
            !jobPlot.HasValue || InPlot(jobPlot.Value, point);
    }

    [HarmonyPatch(typeof(VikingNpc), nameof(VikingNpc.FindFreePlantTask))]
    private static class DistantPlanting
    {
        /// <summary>
        /// While a plot is set, far planting is skipped entirely.
        /// </summary>
        private static bool Prefix() => !jobPlot.HasValue;
    }

    [HarmonyPatch(typeof(VikingNpc), nameof(VikingNpc.FindFarHitTask))]
    private static class DistantCutting
    {
        /// <summary>
        /// While a plot is set, far cutting is skipped entirely.
        /// </summary>
        private static bool Prefix() => !jobPlot.HasValue;
    }

    [HarmonyPatch(typeof(VikingNpc), nameof(VikingNpc.IsLootable))]
    private static class CarryTimber
    {
        /// <summary>
        /// This only ever turns a lootable result into false, and only for the listed drops when
        /// the worker is logging and the drop lies outside the current plot.
        /// </summary>
        private static void Postfix(VikingNpc __instance, ItemDrop drop, ref bool __result)
        {
            if (!__result || !drop || !Plugin.Tagged(__instance) || !__instance.IsWorking())
                return;
            if (!Logging(__instance))
                return;
            switch (Utils.GetPrefabName(drop.gameObject))
            {
                case "Wood":
                case "FineWood":
                case "RoundLog":
                case "PineCone":
                case "Feathers":
                case "ElderBark":
                case "Blackwood":
                case "YggdrasilWood":
                case "BeechSeeds":
                case "BirchSeeds":
                case "FirCone":
                case "Acorn":
                case "Resin":
                    break;
                default:
                    return;
            }
            var plot = MarkerFor(__instance);
            if (plot.HasValue && !InPlot(plot.Value, drop.transform.position))
                __result = false;
        }
    }

    /// <summary>
    /// A worker counts as logging when Woodcutting is its active job, or when Woodcutting is its only job.
    /// </summary>
    private static bool Logging(VikingNpc npc) =>
        ActiveJob(npc) == VikingJob.Woodcutting ||
        (npc.GetJob() == VikingJob.Woodcutting && npc.GetJobs().Count == 1);
}
