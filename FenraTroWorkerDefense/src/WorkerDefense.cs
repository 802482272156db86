/*
 * Uses Harmony patches on a hired-viking NPC mod to change how its people react to danger. Workers
 * with a claimed bunk under a roof go to bed while a raid is near. A sleeping worker hit by a
 * hostile monster turns on it for a while instead of fleeing. Guards posted to a raid line ignore
 * or drop enemies beyond that line. Assigned guards climb wooden stairs to a single raised post,
 * and archers there stay on the gallery. A plain guard banner can post or release a medic. Per-NPC
 * state lives in ConditionalWeakTables, so each entry goes away with its NPC or Character.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;
using ValheimNpc;

namespace FenraTro.WorkerDefense;

/// <summary>
/// The hard dependency makes the host plugin load first, so Awake can find it in
/// Chainloader.PluginInfos by the same GUID.
/// </summary>
[BepInPlugin("zalmevex.fenratro.workerdefense", "FenraTro Worker Self-Defense", "0.1.11")]
[BepInDependency("zalmevex.fenratro")]
public sealed class WorkerDefense : BaseUnityPlugin
{
    /// <summary>
    /// Radius in metres around a response's origin; both the worker and its attacker must stay
    /// inside it. The same value also serves as the help-call cooldown in seconds and as the extra
    /// range added to a raid's event range.
    /// </summary>
    private const float Leash = 10f;
    /// <summary>
    /// Seconds a self-defense response lasts after the latest hit; each new hit starts the count
    /// again.
    /// </summary>
    private const float Duration = 12f;

    /// <summary>
    /// Stays null when the host has no ClaimedBunk method, and then NeedsRaidShelter always answers
    /// false.
    /// </summary>
    private static Func<VikingNpc, ZDO> claimedBunk;
    /// <summary>
    /// A static property, read with GetValue(null, null) and cast to bool at every gate, so changes
    /// take effect on the next check.
    /// </summary>
    private static PropertyInfo campaignWorld;
    /// <summary>
    /// Used only to reach the plugin logger from the static hit handler; cleared when the plugin is
    /// destroyed.
    /// </summary>
    private static WorkerDefense instance;
    private Harmony patches;

    /// <summary>
    /// Cached shelter verdicts per worker, so the costly character scan and raycasts run at most
    /// once per second per worker.
    /// </summary>
    private static readonly ConditionalWeakTable<VikingNpc, ShelterCheck> ShelterChecks =
        new ConditionalWeakTable<VikingNpc, ShelterCheck>();
    /// <summary>
    /// Compared against ZDO prefab hashes, so it matches by prefab name and not by object
    /// reference.
    /// </summary>
    private static readonly int HildirRaidShaman = "GoblinShaman_Hildir_nochest".GetStableHashCode();
    /// <summary>
    /// PieceMask is used only for the roof ray above a bunk. CoverMask also counts terrain and
    /// static geometry as cover for the line-of-sight test.
    /// </summary>
    private static readonly int PieceMask = LayerMask.GetMask("piece");
    private static readonly int CoverMask = LayerMask.GetMask("piece", "terrain", "static_solid", "Default");
    /// <summary>
    /// Open-instance delegates bound once from private VikingNpc members, so the NPC is passed as
    /// the first argument.
    /// </summary>
    private static readonly Func<VikingNpc, bool> GuardLeashed =
        AccessTools.MethodDelegate<Func<VikingNpc, bool>>(AccessTools.Method(typeof(VikingNpc), "GuardLeashed"));
    private static readonly Func<VikingNpc, Vector3, float> DistanceToLine =
        AccessTools.MethodDelegate<Func<VikingNpc, Vector3, float>>(AccessTools.Method(typeof(VikingNpc), "DistanceToGuardLine"));
    /// <summary>
    /// A static property getter, so it takes no NPC and gives one radius shared by every posted
    /// guard.
    /// </summary>
    private static readonly Func<float> GuardRadius =
        AccessTools.MethodDelegate<Func<float>>(AccessTools.PropertyGetter(typeof(VikingNpc), "GuardLeash"));
    private static readonly Action<VikingNpc> DropGuardTarget =
        AccessTools.MethodDelegate<Action<VikingNpc>>(AccessTools.Method(typeof(VikingNpc), "DropTarget"));
    /// <summary>
    /// At most one live self-defense response per worker; Active removes expired ones.
    /// </summary>
    private static readonly ConditionalWeakTable<VikingNpc, Response> Responses =
        new ConditionalWeakTable<VikingNpc, Response>();
    /// <summary>
    /// FieldRef returns a ref, so Target(ai) can be both read and assigned, as in Target(ai) =
    /// null.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly AccessTools.FieldRef<VikingNpc, float> FleeUntil =
        AccessTools.FieldRefAccess<VikingNpc, float>("m_fleeUntil");
    private static readonly AccessTools.FieldRef<VikingNpc, float> NextHelpCall =
        AccessTools.FieldRefAccess<VikingNpc, float>("m_helpCallAt");
    private static readonly Action<VikingNpc, Character> CallGuards =
        AccessTools.MethodDelegate<Action<VikingNpc, Character>>(AccessTools.Method(typeof(VikingNpc), "CallGuards"));
    private static readonly Func<VikingNpc, bool> OnGuardDuty =
        AccessTools.MethodDelegate<Func<VikingNpc, bool>>(AccessTools.Method(typeof(VikingNpc), "IsOnGuardDuty"));
    /// <summary>
    /// The bool overload is picked explicitly through the parameter-type array.
    /// </summary>
    private static readonly Action<BaseAI, bool> Alert =
        AccessTools.MethodDelegate<Action<BaseAI, bool>>(AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) }));

    /// <summary>
    /// Must finish before any patched method runs: it fills campaignWorld and claimedBunk by
    /// reflection and only then applies the patches.
    /// </summary>
    private void Awake()
    {
        instance = this;
        // Looks up the host assembly through its loaded plugin instance, so its internal types can
        // be reached by name.
        var host = Chainloader.PluginInfos["zalmevex.fenratro"].Instance.GetType().Assembly;
        campaignWorld = AccessTools.Property(host.GetType("FenraTro.Plugin"), "TestWorld");
        // The null-conditional leaves bunkMethod null when the type is absent, which turns off
        // raid sheltering without an error.
        var bunkMethod = host.GetType("FenraTro.BunkhouseBedRoute")
            ?.GetMethod("ClaimedBunk", BindingFlags.Static | BindingFlags.NonPublic);
        if (bunkMethod != null)
        {
            claimedBunk = AccessTools.MethodDelegate<Func<VikingNpc, ZDO>>(bunkMethod);
        }
        // Using the plugin GUID as the Harmony id lets UnpatchSelf remove only these patches.
        patches = new Harmony(Info.Metadata.GUID);
        // PatchAll finds every [HarmonyPatch] class in this assembly, including the ones nested in
        // AssignedGuardStairs and MedicBanner.
        patches.PatchAll(typeof(WorkerDefense).Assembly);
    }

    private void OnDestroy()
    {
        patches?.UnpatchSelf();
        instance = null;
    }

    // A worker with a claimed bunk under a finished roof takes shelter while
    // a raid is close to that bunk.
    private static bool NeedsRaidShelter(VikingNpc worker, bool requireCover)
    {
        // Cheap gates come first: only the owner's hired, settlement-mode, able worker without a
        // guard, hunter or medic job qualifies, and only while the campaign world flag is set and
        // a random-event system exists.
        if (claimedBunk == null || !worker.NetView || !worker.NetView.IsValid() || !worker.NetView.IsOwner() ||
            worker.GetMode() != VikingMode.Settlement || !worker.IsHired() || !worker.IsWorker() ||
            worker.IsDowned() || worker.IsTrader() || worker.IsAboard() || worker.IsPortalPending() ||
            worker.HasJob(VikingJob.Guard) || worker.HasJob(VikingJob.Hunter) || worker.HasJob(VikingJob.Medic) ||
            !(bool)campaignWorld.GetValue(null, null) || !RandEventSystem.instance)
        {
            return false;
        }

        // Creates an entry whose NextCheck is 0 on first use, so a new worker is evaluated at
        // once.
        var check = ShelterChecks.GetOrCreateValue(worker);
        if (Time.time >= check.NextCheck)
        {
            // Schedules the next evaluation one second ahead; calls in between return the cached
            // flags.
            check.NextCheck = Time.time + 1f;
            var settlement = ZDOMan.instance.GetZDO(worker.GetSettlementId());
            // A settlement whose raid policy is 0, or a missing settlement ZDO, yields no bunk, so
            // both flags stay false.
            var bunk = settlement != null && settlement.GetInt("vnpc_raid_policy", 0) != 0 ? claimedBunk(worker) : null;
            // Resetting both flags before recomputing keeps a true value from an earlier raid from
            // surviving once the bunk or raid is gone.
            check.Alarm = false;
            check.BehindCover = false;
            if (bunk != null)
            {
                var bed = bunk.GetPosition();
                var raid = RandEventSystem.instance.GetCurrentRandomEvent();
                // Horizontal distance only. Example: event range 50 with the raid centre 65 m from
                // the bed gives 65 < 70, so the raid counts as near.
                bool raidNear = raid != null && Utils.DistanceXZ(raid.m_pos, bed) < raid.m_eventRange + 20f;
                // In bed means within 2 m of the bunk position (4 = 2²).
                bool inBed = (worker.transform.position - bed).sqrMagnitude < 4f;
                bool exposed = false;
                // Looks at untamed, living non-players within 40 m of the bed (1600 = 40²) that
                // have a MonsterAI and are enemies of the worker.
                foreach (var other in Character.GetAllCharacters())
                {
                    if (!other || other.IsDead() || other.IsTamed() || other.IsPlayer() ||
                        (other.transform.position - bed).sqrMagnitude > 1600f)
                    {
                        continue;
                    }
                    var ai = other.GetBaseAI() as MonsterAI;
                    if (ai == null || !BaseAI.IsEnemy(worker.Character, other)) continue;
                    // Even with no current event near, one event creature or a Hildir raid shaman
                    // within 40 m marks the raid as near.
                    if (!raidNear && (ai.IsEventCreature() ||
                        ai.GetComponent<ZNetView>()?.GetZDO()?.GetPrefab() == HildirRaidShaman))
                    {
                        raidNear = true;
                    }
                    // Exposure matters only in bed: an enemy within 12 m (144 = 12²) of a point 1
                    // m above the bed with no cover on the line between them exposes the worker.
                    if (inBed)
                    {
                        var eye = bed + Vector3.up;
                        var center = other.GetCenterPoint();
                        if ((center - eye).sqrMagnitude <= 144f &&
                            !Physics.Linecast(eye, center, CoverMask, QueryTriggerInteraction.Ignore))
                        {
                            exposed = true;
                        }
                    }
                }
                // Alarm needs a piece hit within 8 m straight above the bed whose ZDO holds a
                // non-empty value under the construction key. BehindCover also needs the worker in
                // bed and not exposed, so BehindCover implies Alarm.
                if (raidNear && Physics.Raycast(bed + Vector3.up, Vector3.up, out var hit, 8f, PieceMask, QueryTriggerInteraction.Ignore))
                {
                    var roof = hit.collider.GetComponentInParent<ZNetView>();
                    check.Alarm = roof && roof.IsValid() && roof.GetZDO().GetString("rb_b04_construction", "") != "";
                    check.BehindCover = check.Alarm && inBed && !exposed;
                }
            }
        }
        // IsBedTime asks for Alarm (false); SleepThroughDanger asks for BehindCover (true).
        return requireCover ? check.BehindCover : check.Alarm;
    }

    /// <summary>
    /// A raid post is a defending, owner-controlled guard that the host reports as leashed to its
    /// guard line, in the campaign world.
    /// </summary>
    private static bool HasRaidPost(VikingNpc guard)
    {
        return guard.IsDefending() && guard.NetView && guard.NetView.IsValid() && guard.NetView.IsOwner() &&
               (bool)campaignWorld.GetValue(null, null) && GuardLeashed(guard);
    }

    /// <summary>
    /// Assaulting guards are never held back. Example: with a guard radius of 6, a target 7 m from
    /// the guard line is outside the post.
    /// </summary>
    private static bool OutsideRaidPost(VikingNpc guard, Character target)
    {
        return target && !guard.IsAssaulting() && HasRaidPost(guard) &&
               DistanceToLine(guard, target.transform.position) > GuardRadius();
    }

    /// <summary>
    /// Decides who may defend themselves: an owned, valid, able, non-trader, non-passive NPC whose
    /// passive-until timestamp has passed.
    /// </summary>
    private static bool Eligible(VikingNpc worker)
    {
        if (!worker || !worker.NetView || !worker.NetView.IsValid() || !worker.NetView.IsOwner() ||
            !ZNet.instance || worker.IsDowned() || worker.IsTrader() || worker.IsPassive())
        {
            return false;
        }
        var zdo = worker.NetView.GetZDO();
        // The stored value is compared with network time in ticks; a timestamp in the future
        // blocks the response.
        if (zdo.GetLong("vnpc_passive_until", 0L) > ZNet.instance.GetTime().Ticks)
        {
            return false;
        }
        // An unhired NPC qualifies only when its specialist guild string is "greenward"; hired
        // ones must be workers without a guard or hunter job.
        if (!worker.IsHired())
        {
            return zdo.GetString("rb_specialist_guild", "") == "greenward";
        }
        return worker.IsWorker() && !worker.HasJob(VikingJob.Guard) && !worker.HasJob(VikingJob.Hunter);
    }

    /// <summary>
    /// Only living, untamed, non-player monster AI that is an enemy counts; other vikings are
    /// excluded by their VikingNpc component.
    /// </summary>
    private static bool HostileMonster(VikingNpc worker, Character attacker)
    {
        return attacker && !attacker.IsDead() && !attacker.IsPlayer() && !attacker.IsTamed() &&
               !attacker.GetComponent<VikingNpc>() && attacker.GetComponent<MonsterAI>() &&
               BaseAI.IsEnemy(worker.Character, attacker);
    }

    /// <summary>
    /// Returns the live response or null. A response ends on timeout, loss of eligibility, health
    /// at or below 25%, or either party leaving the leash. Example: hit at t=100 gives Until 112;
    /// the worker chased 11 m from the origin ends it earlier.
    /// </summary>
    private static Response Active(VikingNpc worker)
    {
        if (!Responses.TryGetValue(worker, out var response))
        {
            return null;
        }
        if (Time.time <= response.Until && Eligible(worker) &&
            worker.Character.GetHealthPercentage() > 0.25f &&
            HostileMonster(worker, response.Attacker) &&
            Vector3.Distance(worker.transform.position, response.Origin) <= Leash &&
            Vector3.Distance(response.Attacker.transform.position, response.Origin) <= Leash)
        {
            return response;
        }

        // On expiry the entry is dropped and the AI target is cleared only if it still points at
        // this attacker, so a target chosen later is kept.
        Responses.Remove(worker);
        if (worker.NetView && worker.NetView.IsValid() && worker.NetView.IsOwner())
        {
            var ai = worker.GetComponent<MonsterAI>();
            if (ai && Target(ai) == response.Attacker)
            {
                Target(ai) = null;
            }
        }
        return null;
    }

    /// <summary>
    /// Clears the no-other-targets flag that the Orders prefix may have set, then locks the AI onto
    /// the attacker and alerts it.
    /// </summary>
    private static void FaceThreat(VikingNpc worker, Response response)
    {
        var ai = worker.GetComponent<MonsterAI>();
        if (!ai) return;
        worker.Character.m_aiCannotTargetOthers = false;
        Target(ai) = response.Attacker;
        Alert(ai, true);
    }

    /// <summary>
    /// Guards with a negative guard-assign value and exactly one post get a stair route planned
    /// through wooden floor and stair pieces, and archers standing at such a raised post are kept
    /// on their floor.
    /// </summary>
    private static class AssignedGuardStairs
    {
        /// <summary>
        /// Per-guard route state, kept between calls so a route is planned once and then walked
        /// waypoint by waypoint.
        /// </summary>
        private static readonly ConditionalWeakTable<VikingNpc, Ascent> Routes =
            new ConditionalWeakTable<VikingNpc, Ascent>();
        private static readonly Func<VikingNpc, List<Vector3>> GuardPoints =
            AccessTools.MethodDelegate<Func<VikingNpc, List<Vector3>>>(AccessTools.Method(typeof(VikingNpc), "AssignedGuardPoints"));
        private static readonly Func<VikingNpc, Vector3, Vector3, float, float, object, float, bool> Approach =
            AccessTools.MethodDelegate<Func<VikingNpc, Vector3, Vector3, float, float, object, float, bool>>(
                AccessTools.Method(typeof(VikingNpc), "Approach"));
        /// <summary>
        /// Climb and ArcherOnDuty return early for any value 0 or above, so only negative
        /// assignments proceed.
        /// </summary>
        private static readonly int Assignment = "vnpc_guard_assign".GetStableHashCode();
        private static readonly int Floor = "wood_floor".GetStableHashCode();
        private static readonly int Stair = "wood_stair".GetStableHashCode();
        private static readonly int Pieces = LayerMask.GetMask("piece");
        /// <summary>
        /// Keyed by Character because the SetMoveDir patch receives only the Character.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Watch> Watches =
            new ConditionalWeakTable<Character, Watch>();

        // An assigned guard whose single post stands above it walks a route of
        // wooden stairs and floors instead of reaching up from below.
        [HarmonyPatch(typeof(VikingNpc), "ApproachReachUp")]
        private static class ReachUp
        {
            /// <summary>
            /// Returning false from this prefix skips the original ApproachReachUp, and __result
            /// then carries Climb's arrived flag.
            /// </summary>
            private static bool Prefix(VikingNpc __instance, object __0, Vector3 point, float dt, ref bool __result)
            {
                return Climb(__instance, __0, point, dt, ref __result);
            }
        }

        /// <summary>
        /// Returns true to fall back to the original reach-up, or false after stepping the guard
        /// along a planned route.
        /// </summary>
        private static bool Climb(VikingNpc guard, object walkTask, Vector3 point, float dt, ref bool arrived)
        {
            if (!guard.NetView || !guard.NetView.IsValid() || !guard.NetView.IsOwner() ||
                guard.GetMode() != VikingMode.Settlement || guard.GetJob() != VikingJob.Guard || !guard.IsHired() ||
                guard.NetView.GetZDO().GetInt(Assignment, 0) >= 0 || !(bool)campaignWorld.GetValue(null, null))
            {
                return true;
            }

            // Acts only when the guard has exactly one post and the requested point is that post
            // within 0.1 m (0.01 = 0.1²).
            var points = GuardPoints(guard);
            if (points == null || points.Count != 1 || (points[0] - point).sqrMagnitude > 0.01f)
            {
                return true;
            }

            var route = Routes.GetOrCreateValue(guard);
            var position = guard.transform.position;
            // A route unused for more than 4 s or aimed at a moved post is dropped, so stale
            // waypoints are never followed.
            bool stale = Time.time - route.LastUse > 4f || (route.Post - point).sqrMagnitude > 0.01f;
            route.LastUse = Time.time;
            if (stale)
            {
                route.Post = point;
                route.Waypoints.Clear();
                route.RetryAt = 0f;
            }

            if (route.Waypoints.Count == 0)
            {
                // Plans only when the post is at least 0.65 m above the guard and the retry time
                // has passed. A failed search therefore waits 5 s before trying again.
                if (point.y - position.y < 0.65f || Time.time < route.RetryAt)
                {
                    return true;
                }
                route.RetryAt = Time.time + 5f;
                route.Origin = position;
                if (!FindAscent(point, route))
                {
                    return true;
                }
                // Starts from the last inner waypoint within 0.85 m of the guard, skipping the
                // first and last, so a guard already partway up does not walk back down.
                route.Next = 0;
                for (int index = 1; index < route.Waypoints.Count - 1; index++)
                {
                    if (Vector3.Distance(position, route.Waypoints[index]) < 0.85f)
                    {
                        route.Next = index;
                    }
                }
            }

            // If any piece on the route has been destroyed, the route is dropped and the original
            // reach-up takes over.
            foreach (var support in route.Supports)
            {
                if (!support)
                {
                    route.Waypoints.Clear();
                    return true;
                }
            }

            // Remembered so FinishActiveAscent can tell that the patrol's current task is this
            // ascent.
            route.WalkTask = walkTask;
            var waypoint = route.Waypoints[route.Next];
            // A waypoint counts as reached only when Approach reports success and the guard is
            // within 0.85 m of its height, which keeps a guard under a floor tile from skipping
            // it.
            if (Approach(guard, waypoint, waypoint, 0.54f, dt, walkTask, 0.72f) &&
                Mathf.Abs(position.y - waypoint.y) < 0.85f)
            {
                route.Next++;
            }
            // Arrived once every waypoint is used; clearing them makes the next call plan from
            // scratch.
            arrived = route.Next == route.Waypoints.Count;
            if (arrived)
            {
                route.Waypoints.Clear();
            }
            return false;
        }

        // Searches downward from the post's floor tile until it reaches the
        // guard's own floor or a stair foot on the ground.
        private static bool FindAscent(Vector3 post, Ascent route)
        {
            // A breadth-first search that starts on the floor tile at the post and follows Uphill
            // links back, so the found tile chains up to the post.
            var top = Surface(post, Floor, out _);
            if (!top) return false;

            var pending = new Queue<WalkTile>();
            var seen = new HashSet<Piece> { top };
            // Tile surfaces sit 0.09 m above the piece origin; later tiles use the hit point
            // snapped to the piece centre.
            pending.Enqueue(new WalkTile { Piece = top, Surface = top.transform.position + Vector3.up * 0.09f });
            WalkTile bestTile = null;
            var bestFoot = default(Vector3);

            while (pending.Count > 0)
            {
                var tile = pending.Dequeue();
                // A floor tile containing the guard's start (within 1.01 m on local x and z, and
                // from 0.18 m below to 0.75 m above its surface) ends the search with a route that
                // needs no ground foot.
                if (!tile.IsStair && route.Origin.HasValue)
                {
                    var origin = route.Origin.Value;
                    var local = tile.Piece.transform.InverseTransformPoint(origin);
                    if (Mathf.Abs(local.x) <= 1.01f && Mathf.Abs(local.z) <= 1.01f &&
                        origin.y >= tile.Surface.y - 0.18f && origin.y <= tile.Surface.y + 0.75f)
                    {
                        return BuildRoute(tile, post, route, null);
                    }
                }

                if (tile.IsStair)
                {
                    // A stair's forward axis is taken as its downhill direction, and its edge test
                    // is lowered by 0.5 m.
                    var down = tile.Piece.transform.forward;
                    if (!EdgeOpen(tile, down, -0.5f)) continue;
                    // Two metres on, a lower stair 1 m down or a floor 0.5 m down continues the
                    // chain. If either exists, no ground foot is taken from this stair.
                    var ahead = tile.Surface + down * 2f;
                    if (AddTile(tile, ahead + Vector3.down, down, true, seen, pending) ||
                        AddTile(tile, ahead + Vector3.down * 0.5f, down, false, seen, pending))
                    {
                        continue;
                    }
                    // Otherwise the ground 1.35 m ahead is a foot if it lies within 0.55 m of 0.55
                    // m below the stair surface. Example: surface 10.0 expects 9.45; ground 9.2
                    // passes, ground 8.8 (off by 0.65) fails.
                    var foot = tile.Surface + down * 1.35f;
                    float ground = ZoneSystem.instance.GetGroundHeight(foot);
                    if (Mathf.Abs(ground - (foot.y - 0.55f)) > 0.55f) continue;
                    foot.y = ground;
                    if (!route.Origin.HasValue)
                    {
                        return BuildRoute(tile, post, route, foot);
                    }
                    // Among ground feet, the one nearest the guard's start wins, and the search
                    // keeps running in case a floor tile containing the start turns up.
                    if (bestTile == null ||
                        Vector3.Distance(route.Origin.Value, foot) < Vector3.Distance(route.Origin.Value, bestFoot))
                    {
                        bestTile = tile;
                        bestFoot = foot;
                    }
                }
                else
                {
                    // Floor tiles spread in all four axis directions, to a stair 0.5 m lower or to
                    // a floor at the same height.
                    foreach (var direction in Directions(tile.Piece.transform))
                    {
                        if (!EdgeOpen(tile, direction, 0f)) continue;
                        var ahead = tile.Surface + direction * 2f;
                        AddTile(tile, ahead + Vector3.down * 0.5f, direction, true, seen, pending);
                        AddTile(tile, ahead, direction, false, seen, pending);
                    }
                }
            }
            return bestTile != null && BuildRoute(bestTile, post, route, bestFoot);
        }

        private static bool BuildRoute(WalkTile tile, Vector3 post, Ascent route, Vector3? groundFoot)
        {
            // Waypoints run from the ground foot, if any, through each tile up the Uphill chain to
            // the post; Supports keeps the same pieces so Climb can notice when one is destroyed.
            route.Supports.Clear();
            route.Waypoints.Clear();
            if (groundFoot.HasValue)
            {
                route.Waypoints.Add(groundFoot.Value);
            }
            for (var step = tile; step != null; step = step.Uphill)
            {
                route.Supports.Add(step.Piece);
                route.Waypoints.Add(step.Surface);
            }
            route.Waypoints.Add(post);
            return true;
        }

        /// <summary>
        /// Returns true whenever a matching piece exists, even if it is not queued. That is what
        /// stops a stair from also taking a ground foot.
        /// </summary>
        private static bool AddTile(WalkTile uphill, Vector3 expected, Vector3 direction, bool stair,
            HashSet<Piece> seen, Queue<WalkTile> pending)
        {
            var piece = Surface(expected, stair ? Stair : Floor, out var surface);
            if (!piece) return false;

            var offset = piece.transform.position - expected;
            // A piece must be within 0.16 m along the step, 0.52 m sideways and 0.25 m in height
            // of where it is expected, and a stair must face the step direction (dot at least
            // 0.98).
            if (Mathf.Abs(Vector3.Dot(offset, direction)) > 0.16f ||
                Mathf.Abs(Vector3.Dot(offset, Vector3.Cross(Vector3.up, direction))) > 0.52f ||
                Mathf.Abs(surface.y - expected.y) > 0.25f ||
                stair && Vector3.Dot(piece.transform.forward, direction) < 0.98f)
            {
                return false;
            }

            surface.x = piece.transform.position.x;
            surface.z = piece.transform.position.z;
            // The seen set caps the search at 40 pieces, and a piece is queued at most once.
            if (seen.Count < 40 && seen.Add(piece))
            {
                pending.Enqueue(new WalkTile { Piece = piece, Surface = surface, Uphill = uphill, IsStair = stair });
            }
            return true;
        }

        /// <summary>
        /// Casts 0.76 m outward from a point 0.62 m past the tile centre and 0.64 m plus edgeRise
        /// up; any piece hit, such as a wall or rail, closes that edge.
        /// </summary>
        private static bool EdgeOpen(WalkTile tile, Vector3 direction, float edgeRise)
        {
            return !Physics.Raycast(tile.Surface + direction * 0.62f + Vector3.up * (0.64f + edgeRise),
                direction, 0.76f, Pieces, QueryTriggerInteraction.Ignore);
        }

        private static IEnumerable<Vector3> Directions(Transform piece)
        {
            yield return piece.forward;
            yield return -piece.forward;
            yield return piece.right;
            yield return -piece.right;
        }

        /// <summary>
        /// Casts down from 0.65 m above the expected point over 1.3 m, so only a surface within
        /// 0.65 m above or below it counts, and only on a piece of the given prefab.
        /// </summary>
        private static Piece Surface(Vector3 expected, int prefab, out Vector3 surface)
        {
            surface = default(Vector3);
            if (!Physics.Raycast(expected + Vector3.up * 0.65f, Vector3.down, out var hit, 1.3f, Pieces,
                    QueryTriggerInteraction.Ignore))
            {
                return null;
            }
            var piece = hit.collider.GetComponentInParent<Piece>();
            var view = piece ? piece.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || view.GetZDO().GetPrefab() != prefab)
            {
                return null;
            }
            surface = hit.point;
            return piece;
        }

        private sealed class Ascent
        {
            internal Vector3 Post;
            /// <summary>
            /// Climb sets Origin to the guard position before every search.
            /// </summary>
            internal Vector3? Origin;
            /// <summary>
            /// Index into Waypoints of the waypoint being walked to; equal to the count once
            /// arrived.
            /// </summary>
            internal int Next;
            internal float LastUse;
            internal float RetryAt;
            internal object WalkTask;
            internal readonly List<Vector3> Waypoints = new List<Vector3>();
            internal readonly List<Piece> Supports = new List<Piece>();
        }

        /// An assigned guard finishes its active ascent before the patrol
        /// update takes over again.
        [HarmonyPatch(typeof(VikingNpc), "UpdateAssignedPatrol")]
        static class FinishActiveAscent
        {
            /// <summary>
            /// Skips the patrol update while this guard's ascent is in progress for the same task,
            /// was stepped within the last second and still targets the current single post.
            /// </summary>
            static bool Prefix(VikingNpc __instance, List<Vector3> points, object ___m_task)
            {
                if (points.Count != 1 || ___m_task == null ||
                    !AssignedGuardStairs.Routes.TryGetValue(__instance, out var route) ||
                    route.Waypoints.Count == 0 || !ReferenceEquals(route.WalkTask, ___m_task) ||
                    Time.time - route.LastUse > 1)
                {
                    return true;
                }
                return (points[0] - route.Post).sqrMagnitude > 0.01f;
            }
        }

        private sealed class WalkTile
        {
            internal Piece Piece;
            internal Vector3 Surface;
            internal WalkTile Uphill;
            internal bool IsStair;
        }

        private sealed class Watch
        {
            internal VikingNpc Guard;
            internal Vector3 Stand;
            internal Piece FloorPiece;
        }

        // An archer standing at a raised assigned post keeps watch there.
        [HarmonyPatch(typeof(VikingNpc), "UpdateRaid")]
        private static class ArcherOnDuty
        {
            /// <summary>
            /// Runs after the raid update, so the host's targeting for this frame is already done;
            /// any failed condition removes the watch.
            /// </summary>
            private static void Postfix(VikingNpc __instance, MonsterAI ___m_ai)
            {
                var guard = __instance;
                Humanoid body = guard.Character;
                if (!body) return;

                // Only a hired, awake archer on guard duty in the settlement with a negative
                // assignment, owned here and defending or holding a target, keeps watch.
                if (!guard.NetView || !guard.NetView.IsValid() || !guard.NetView.IsOwner() || !___m_ai ||
                    (!guard.IsDefending() && !___m_ai.GetTargetCreature()) ||
                    guard.IsAssaulting() || guard.IsPassive() || guard.GetMode() != VikingMode.Settlement ||
                    !guard.IsHired() || guard.IsDowned() || guard.IsSleeping() ||
                    guard.GetCombatRole() != CombatRole.Archer || !OnGuardDuty(guard) ||
                    guard.NetView.GetZDO().GetInt(Assignment, 0) >= 0 || !(bool)campaignWorld.GetValue(null, null))
                {
                    Watches.Remove(body);
                    return;
                }

                var points = GuardPoints(guard);
                if (points == null || points.Count != 1)
                {
                    Watches.Remove(body);
                    return;
                }

                var post = points[0];
                var position = body.transform.position;
                // The archer must stand within 0.45 m of the post's height and 1.5 m of it
                // horizontally.
                if (Mathf.Abs(position.y - post.y) > 0.45f || Utils.DistanceXZ(position, post) > 1.5f)
                {
                    Watches.Remove(body);
                    return;
                }

                if (Watches.TryGetValue(body, out var watch))
                {
                    // An existing watch is kept while its floor piece exists and its stand still
                    // matches the post within 0.1 m.
                    if (watch.FloorPiece && (watch.Stand - post).sqrMagnitude < 0.01f)
                    {
                        return;
                    }
                    Watches.Remove(body);
                }

                // A new watch needs the post at least 2 m above the ground and standing on a
                // wooden floor piece.
                if (post.y - ZoneSystem.instance.GetGroundHeight(post) < 2f) return;
                var floor = Surface(post, Floor, out _);
                if (floor)
                {
                    Watches.Add(body, new Watch { Guard = guard, Stand = post, FloorPiece = floor });
                }
            }
        }

        // A watching archer does not step off the edge of its gallery.
        [HarmonyPatch(typeof(Character), "SetMoveDir")]
        private static class StayOnGallery
        {
            /// <summary>
            /// Rewrites the move direction before Character applies it.
            /// </summary>
            private static void Prefix(Character __instance, ref Vector3 __0)
            {
                if (__0.sqrMagnitude < 0.001f || !Watches.TryGetValue(__instance, out var watch)) return;

                var guard = watch.Guard;
                if (!watch.FloorPiece || !guard || !guard.NetView || !guard.NetView.IsValid() ||
                    !guard.NetView.IsOwner() || !OnGuardDuty(guard) || guard.IsPassive() ||
                    guard.GetMode() != VikingMode.Settlement)
                {
                    Watches.Remove(__instance);
                    return;
                }

                // Out of the post's height band the move is left alone. Example: at 0.8 m out
                // along x, a move along +x has a positive dot and is zeroed, while a move back
                // along -x is kept.
                var offset = __instance.transform.position - watch.Stand;
                if (Mathf.Abs(offset.y) > 0.45f) return;
                offset.y = 0f;
                if (offset.sqrMagnitude > 0.65f * 0.65f && Vector3.Dot(offset, __0) > 0f)
                {
                    __0 = Vector3.zero;
                }
            }
        }
    }

    /// <summary>
    /// Values refreshed by NeedsRaidShelter; BehindCover is only true when Alarm is.
    /// </summary>
    private sealed class ShelterCheck
    {
        internal float NextCheck;
        internal bool Alarm;
        internal bool BehindCover;
    }

    [HarmonyPatch(typeof(VikingNpc), "IsBedTime")]
    private static class RaidBedTime
    {
        private static void Postfix(VikingNpc __instance, ref bool __result)
        {
            // Can only turn a false into true; the host's own bedtime answer is never overridden.
            if (!__result) __result = NeedsRaidShelter(__instance, false);
        }
    }

    [HarmonyPatch(typeof(VikingNpc), "SleepThroughDanger")]
    private static class ShelteredDuringRaid
    {
        private static void Postfix(VikingNpc __instance, ref bool __result)
        {
            // Keeps a sheltered worker asleep through danger only while it is in bed and hidden
            // from every enemy within 12 m.
            if (!__result) __result = NeedsRaidShelter(__instance, true);
        }
    }

    // A plain guard banner can station the owner's medic as a field medic.
    private static class MedicBanner
    {
        /// <summary>
        /// Matches only the plain guard post banner prefab.
        /// </summary>
        private static readonly int Banner = "vnpc_guard_post_plain".GetStableHashCode();
        private static readonly Func<GuardMarker, Vector3> StandPoint =
            AccessTools.MethodDelegate<Func<GuardMarker, Vector3>>(AccessTools.PropertyGetter(typeof(GuardMarker), "StandPoint"));
        private static readonly Func<Vector3, string> GuardAtPost =
            AccessTools.MethodDelegate<Func<Vector3, string>>(AccessTools.Method(typeof(VikingNpc), "GuardAtPost"));

        /// <summary>
        /// Returns the medic to show or order and sets stationed when that medic is already posted
        /// here. Otherwise it returns the nearest free settlement medic within 50 m, or null if
        /// another NPC already holds the post.
        /// </summary>
        private static VikingNpc Medic(GuardMarker marker, Player owner, out Vector3 point, out bool stationed)
        {
            point = default(Vector3);
            stationed = false;
            if (!owner || owner.IsDead() || !marker.TryGetComponent<ZNetView>(out var view) || !view.IsValid() ||
                view.GetZDO().GetPrefab() != Banner || !(bool)campaignWorld.GetValue(null, null))
            {
                return null;
            }

            point = StandPoint(marker);
            VikingNpc nearest = null;
            float best = 50f;
            foreach (var npc in VikingNpc.All)
            {
                if (!npc || !npc.NetView || !npc.NetView.IsValid() || !npc.IsHired() || !npc.IsOwnedBy(owner) ||
                    !npc.HasJob(VikingJob.Medic) || npc.IsDowned() || npc.IsHostile())
                {
                    continue;
                }

                var zdo = npc.NetView.GetZDO();
                // A stay-mode patrolling medic whose patrol point lies within 0.5 m of the stand
                // point (0.25 = 0.5²) is the stationed one and is returned whether or not the post
                // is occupied. The infinite default keeps a missing point from matching.
                if (npc.GetMode() == VikingMode.Stay && zdo.GetBool(ZDOVars.s_patrol, false) &&
                    (zdo.GetVec3(ZDOVars.s_patrolPoint, Vector3.positiveInfinity) - point).sqrMagnitude < 0.25f)
                {
                    stationed = true;
                    return npc;
                }

                // Candidates for posting must be awake, not assaulting, in settlement mode and in
                // the medic combat role; the 50 m start value is the search cap.
                if (npc.GetMode() == VikingMode.Settlement && !npc.IsSleeping() && !npc.IsAssaulting() &&
                    npc.GetCombatRole() == CombatRole.Medic)
                {
                    float distance = Vector3.Distance(npc.transform.position, point);
                    if (distance < best)
                    {
                        nearest = npc;
                        best = distance;
                    }
                }
            }

            // A non-null name from GuardAtPost means the post is taken, so no medic is offered.
            if (!nearest || GuardAtPost(marker.transform.position) != null)
            {
                return null;
            }
            return nearest;
        }

        [HarmonyPatch(typeof(GuardMarker), "GetHoverText")]
        private static class Hover
        {
            /// <summary>
            /// When a medic is stationed the hover text is replaced by the banner name and that
            /// medic's name; in both cases a use-key line is added naming the toggle action.
            /// </summary>
            private static void Postfix(GuardMarker __instance, ref string __result)
            {
                var medic = Medic(__instance, Player.m_localPlayer, out _, out var stationed);
                if (!medic) return;

                if (stationed)
                {
                    __result = Localization.instance.Localize("<color=#ffd070>" + __instance.GetHoverName() + "</color>") +
                               "\nField medic: " + medic.GetDisplayName();
                }
                var action = stationed
                    ? "Return " + medic.GetDisplayName() + " to settlement duties"
                    : "Post " + medic.GetDisplayName() + " here as field medic";
                __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] ") + action;
            }
        }

        [HarmonyPatch(typeof(GuardMarker), "Interact")]
        private static class Use
        {
            private static bool Prefix(GuardMarker __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                // Only a plain interaction by the local player is taken over; hold and alt
                // interactions go to the banner as usual.
                if (hold || alt || !(user is Player player) || player != Player.m_localPlayer)
                {
                    return true;
                }

                var medic = Medic(__instance, player, out var point, out var stationed);
                if (!medic) return true;

                // Once a medic applies, the interaction counts as handled and the original is
                // skipped, even if ward access is refused and no order is issued.
                __result = true;
                if (PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
                {
                    // The order toggles the medic: a stationed medic is returned to settlement
                    // duties, and a free one is ordered to guard this stand point.
                    medic.IssueOrder(player, stationed ? VikingOrder.Settle : VikingOrder.GuardPoint, point, ZDOID.None, false);
                }
                return false;
            }
        }
    }

    // A guard posted to a raid line ignores enemies beyond its line.
    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    private static class PostedGuardSenses
    {
        /// <summary>
        /// Clearing the result makes the guard's AI behave as if no enemy were found this time.
        /// </summary>
        private static void Postfix(BaseAI __instance, ref Character __result)
        {
            if (__result && __instance.TryGetComponent<VikingNpc>(out var guard) && OutsideRaidPost(guard, __result))
            {
                __result = null;
            }
        }
    }

    [HarmonyPatch(typeof(VikingNpc), "AimAiAt")]
    private static class PostedGuardAlarm
    {
        /// <summary>
        /// Returning false skips the original aim, so a guard is never turned toward a target
        /// beyond its post.
        /// </summary>
        private static bool Prefix(VikingNpc __instance, Character target)
        {
            return !OutsideRaidPost(__instance, target);
        }
    }

    [HarmonyPatch(typeof(VikingNpc), "NearestRaider")]
    private static class PostedRaidSearch
    {
        /// <summary>
        /// When the host's nearest raider lies beyond the guard line, it is replaced by the nearest
        /// enemy within 80 m that is inside the raid area plus Leash and within the guard radius of
        /// the line, or by null.
        /// </summary>
        private static void Postfix(VikingNpc __instance, RandomEvent raid, bool ___m_assault, ref Character __result)
        {
            if (___m_assault || !__result || !HasRaidPost(__instance)) return;

            float radius = GuardRadius();
            if (DistanceToLine(__instance, __result.transform.position) <= radius) return;

            __result = null;
            float best = 80f;
            foreach (var other in Character.GetAllCharacters())
            {
                if (!other || other.IsDead() || other.IsPlayer() || other.IsTamed() ||
                    !BaseAI.IsEnemy(__instance.Character, other))
                {
                    continue;
                }
                var position = other.transform.position;
                float distance = Vector3.Distance(__instance.transform.position, position);
                if (distance >= best || Utils.DistanceXZ(position, raid.m_pos) > raid.m_eventRange + Leash ||
                    DistanceToLine(__instance, position) > radius)
                {
                    continue;
                }
                __result = other;
                best = distance;
            }
        }
    }

    [HarmonyPatch(typeof(VikingNpc), "UpdateRaid")]
    private static class PostedRaidPursuit
    {
        /// <summary>
        /// Pursuit stops only beyond the radius plus 3 m, so a target that steps just past the line
        /// is not dropped at once.
        /// </summary>
        private static void Postfix(VikingNpc __instance, MonsterAI ___m_ai, bool ___m_assault)
        {
            if (___m_assault || !__instance.IsDefending() || !___m_ai) return;

            var target = ___m_ai.GetTargetCreature();
            if (!target || !HasRaidPost(__instance)) return;

            if (DistanceToLine(__instance, target.transform.position) > GuardRadius() + 3f)
            {
                DropGuardTarget(__instance);
            }
        }
    }

    private sealed class Response
    {
        /// <summary>
        /// Attacker is refreshed on every hit; Origin keeps the worker's position at the first hit
        /// and anchors the leash.
        /// </summary>
        public Character Attacker;
        public Vector3 Origin;
        public float Until;
    }

    // A hired worker notices an unhired viking hostile to its employer that is
    // targeting it. When the threat is still some way off and a free melee
    // guard stands between them, the worker calls the guards instead.
    [HarmonyPatch(typeof(VikingNpc), "FindWorkerThreat")]
    private static class HostileVikingAlarm
    {
        /// <summary>
        /// Runs only when the host found no threat; it picks the nearest unhired viking hostile to
        /// this worker's employer that is targeting the worker.
        /// </summary>
        private static void Postfix(VikingNpc __instance, ref Character __result)
        {
            if (__result || !Eligible(__instance) || !__instance.IsHired() || !(bool)campaignWorld.GetValue(null, null))
            {
                return;
            }

            long employer = __instance.GetOwnerId();
            if (employer == 0L) return;

            // Squared distance: only threats within 14 m (196 = 14²) count, and each closer one
            // lowers the limit.
            float nearest = 196f;
            foreach (var other in VikingNpc.All)
            {
                if (!other || !other.NetView || !other.NetView.IsValid() ||
                    other.NetView.GetZDO().GetLong("vnpc_hostile_to", 0L) != employer)
                {
                    continue;
                }
                float distance = (other.transform.position - __instance.transform.position).sqrMagnitude;
                if (distance >= nearest || !other.Character || other.IsDowned() || other.Character.IsDead() || other.IsHired())
                {
                    continue;
                }
                if (other.GetComponent<MonsterAI>()?.GetTargetCreature() != __instance.Character ||
                    !VikingNpc.AreEnemies(other.Character, __instance.Character))
                {
                    continue;
                }
                nearest = distance;
                __result = other.Character;
            }

            // A threat farther than 7 m (49 = 7²) with melee guard cover is handed to the guards:
            // they are called at most once per Leash seconds and the threat is hidden from the
            // worker.
            if (__result && nearest > 49f && HasMeleeCover(__instance, __result, employer))
            {
                if (Time.time >= NextHelpCall(__instance))
                {
                    NextHelpCall(__instance) = Time.time + Leash;
                    CallGuards(__instance, __result);
                }
                __result = null;
            }
        }

        /// <summary>
        /// Projectile or missing weapons never give cover. A guard counts when it is within 5 m of
        /// the attacker (25 = 5²), on the worker's side of it (non-negative dot), and has no target
        /// or is already targeting this attacker.
        /// </summary>
        private static bool HasMeleeCover(VikingNpc worker, Character attacker, long employer)
        {
            var attack = (attacker as Humanoid)?.GetCurrentWeapon()?.m_shared?.m_attack;
            if (attack == null || attack.m_attackType == Attack.AttackType.Projectile)
            {
                return false;
            }

            var toWorker = worker.transform.position - attacker.transform.position;
            foreach (var guard in VikingNpc.All)
            {
                if (!guard || !guard.NetView || !guard.NetView.IsValid() || guard.GetOwnerId() != employer ||
                    !OnGuardDuty(guard) || guard.IsPassive() ||
                    guard.NetView.GetZDO().GetLong("vnpc_passive_until", 0L) > ZNet.instance.GetTime().Ticks)
                {
                    continue;
                }
                var toGuard = guard.transform.position - attacker.transform.position;
                if (toGuard.sqrMagnitude > 25f || Vector3.Dot(toGuard, toWorker) < 0f) continue;
                var ai = guard.GetComponent<MonsterAI>();
                if (!ai) continue;
                var target = ai.GetTargetCreature();
                if (!target || target == attacker)
                {
                    return true;
                }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(VikingNpc), "OnDamagedWhileSleeping")]
    private static class OnHit
    {
        // A sleeping worker reacts to an actual attack. The attack itself has
        // already dealt its real damage.
        private static void Postfix(VikingNpc __instance, float damage, Character attacker)
        {
            if (damage <= 0 || !Eligible(__instance) || !(bool)campaignWorld.GetValue(null, null) ||
                !HostileMonster(__instance, attacker) ||
                __instance.Character.GetHealthPercentage() <= 0.25f ||
                Vector3.Distance(__instance.transform.position, attacker.transform.position) > Leash)
            {
                return;
            }

            // Reusing a live response keeps its first origin, so repeated hits cannot drag the
            // leash along; only a new response is logged.
            var response = Active(__instance);
            if (response == null)
            {
                response = new Response { Origin = __instance.transform.position };
                Responses.Add(__instance, response);
                instance.Logger.LogInfo($"Worker {__instance.Character.GetHoverName()} defending against {attacker.name}.");
            }
            response.Attacker = attacker;
            response.Until = Time.time + Duration;
            FleeUntil(__instance) = Time.time; // never waiting to panic-flee
            // Targets the attacker at once instead of waiting for the next order update.
            FaceThreat(__instance, response);
        }
    }

    // Existing flee logic asks only this predicate. A response is therefore
    // checked before the panic branch can make the worker run anywhere.
    [HarmonyPatch(typeof(VikingNpc), "IsTimidWorker")]
    private static class WorkerAlarm
    {
        /// <summary>
        /// Turns off timidity only while a response is active, so the worker stays to fight instead
        /// of running.
        /// </summary>
        private static void Postfix(VikingNpc __instance, ref bool __result)
        {
            if (__result && Active(__instance) != null) __result = false;
        }
    }

    // While responding, order handling must not pick other targets; the
    // attacker is restored as target afterwards.
    [HarmonyPatch(typeof(VikingNpc), "UpdateOrders")]
    private static class Orders
    {
        /// <summary>
        /// The response found here is passed to the postfix through __state, so both halves act on
        /// the same one.
        /// </summary>
        private static void Prefix(VikingNpc __instance, out Response __state)
        {
            __state = Active(__instance);
            if (__state != null)
            {
                __instance.Character.m_aiCannotTargetOthers = true;
            }
        }

        private static void Postfix(VikingNpc __instance, Response __state)
        {
            if (__state != null)
            {
                // Sets the target back to the attacker and clears the no-other-targets flag after
                // order handling.
                FaceThreat(__instance, __state);
            }
        }
    }
}
