/*
 * Supports a shared town square and the preparation of two nearby building plots.
 * TownSquareMarkers keeps minimap pins around the square while it is still closed and the player
 * is close by. TownSquareNetwork sends a numbered action to TownSquare.Act: the host runs it
 * locally, and other clients reach the server through an RPC that checks, throttles and answers
 * with a text message. TownSquareSeating tags up to two player-built benches at fixed offsets with
 * an "rb_square_part" key. TradeSitePreparation picks a graded plot for the trading post or
 * greenward station, later checks it, and saves the results into the chapter's construction state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FenraTro
{
    /// <summary>
    /// Owns only the pins it added and applies changes to the map each refresh, so unchanged pins
    /// are neither removed nor re-added.
    /// </summary>
    internal sealed class TownSquareMarkers
    {
        /// <summary>
        /// Keys are compared as exact Vector3 values, so a pin survives a refresh only when the
        /// identical position is produced again.
        /// </summary>
        private readonly Dictionary<Vector3, Minimap.PinData> pins = new Dictionary<Vector3, Minimap.PinData>();
        /// <summary>
        /// The minimap the pins belong to; Refresh clears when Minimap.instance differs, so pins
        /// are never removed through a different map instance.
        /// </summary>
        private Minimap map;
        /// <summary>
        /// Unscaled time before which no rebuild happens; Clear resets it to 0 so the next valid
        /// Refresh rebuilds at once.
        /// </summary>
        private float next;

        internal void Clear()
        {
            // Unity's bool conversion skips removal when the stored map was destroyed, but the
            // dictionary is still emptied.
            if (map) foreach (Minimap.PinData pin in pins.Values) map.RemovePin(pin);
            pins.Clear();
            map = null;
            next = 0f;
        }

        internal void Refresh(Player player)
        {
            if (map != Minimap.instance) Clear();
            StorySnapshot snapshot = StoryNetwork.View;
            StorySite square = snapshot?.Sites?.FirstOrDefault(p => p.Id == "town_square");
            // Pins show only while a snapshot exists, the square is not open, a "town_square" site
            // is listed, this is the test world and the snapshot's world UID matches the current
            // one.
            if (!Minimap.instance || snapshot == null || snapshot.SquareOpen || square == null || !Plugin.TestWorld || snapshot.World != ZNet.instance.GetWorldUID())
            {
                if (pins.Count > 0) Clear();
                return;
            }
            Vector3 position = new Vector3(square.X, square.Y, square.Z);
            // Horizontal distance only, so height differences don't hide the pins; beyond 32 m
            // they are dropped.
            if (Utils.DistanceXZ(player.transform.position, position) > 32f)
            {
                if (pins.Count > 0) Clear();
                return;
            }
            if (Time.unscaledTime < next) return;
            // Rebuilds at most every 3 seconds of unscaled time.
            next = Time.unscaledTime + 3f;
            map = Minimap.instance;
            Dictionary<Vector3, string> current = new Dictionary<Vector3, string>();
            // At most 12 obstruction pins are shown.
            foreach (Vector3 place in TownSquare.Obstructions(position, out _).Take(12)) current[place] = "Square · clear obstruction";
            // Corner pins on a 12 m grid from -HalfSize to +HalfSize; with a HalfSize of 12 that
            // gives offsets -12, 0 and 12, nine pins. A later label for the same key replaces an
            // earlier one in this dictionary.
            for (int x = -TownSquare.HalfSize; x <= TownSquare.HalfSize; x += 12)
                for (int z = -TownSquare.HalfSize; z <= TownSquare.HalfSize; z += 12) current[position + new Vector3(x, 0f, z)] = "Square corner";
            // Vector3.back is -Z, so this pin sits 10 m south of the centre.
            current[position + Vector3.back * 10f] = "4 m cart approach";
            // ToArray copies the stale keys first, so entries can be removed from pins during the
            // loop.
            foreach (Vector3 key in pins.Keys.Where(k => !current.ContainsKey(k)).ToArray())
            {
                map.RemovePin(pins[key]);
                pins.Remove(key);
            }
            // Only missing keys get a new pin; an existing pin keeps its earlier label even if the
            // wanted label differs.
            foreach (KeyValuePair<Vector3, string> wanted in current) if (!pins.ContainsKey(wanted.Key)) pins[wanted.Key] = map.AddPin(wanted.Key, Minimap.PinType.Icon3, wanted.Value, false, false, 0L);
        }
    }

    internal static class TownSquareNetwork
    {
        private static Jotunn.Entities.CustomRPC rpc;
        /// <summary>
        /// Server-side time of each sender's last accepted request, used for a 0.5 s throttle.
        /// </summary>
        private static readonly Dictionary<long, float> recent = new Dictionary<long, float>();
        /// <summary>
        /// -1 means no action has been requested since the last Reset.
        /// </summary>
        internal static int RequestedAction { get; private set; } = -1;
        internal static bool CheckingSeats => RequestedAction == TownSquareSeating.RegisterAction;
        internal static string Message;
        /// <summary>
        /// Read through reflection on every access rather than cached.
        /// </summary>
        private static long ServerPeer => (long)AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID").Invoke(ZRoutedRpc.instance, null);
        /// <summary>
        /// Receive handles requests on the server and Reply handles responses on clients.
        /// </summary>
        internal static void Register() => rpc = NetworkManager.Instance.AddRPC("RB_TownSquare_v1", Receive, Reply);
        internal static void Reset()
        {
            recent.Clear();
            Message = null;
            RequestedAction = -1;
        }
        private static void Show(string message)
        {
            Message = message;
            Plugin.Say(Player.m_localPlayer, message);
        }
        /// <summary>
        /// Any exception from the action is logged and turned into a message for the player, so
        /// neither path needs its own handler.
        /// </summary>
        private static string Run(object ctx, int action)
        {
            try { return TownSquare.Act(ctx, action); }
            catch (Exception error)
            {
                Plugin.Instance.LogWarning(error.ToString());
                return "Square inspection paused. " + error.GetBaseException().Message;
            }
        }
        /// <summary>
        /// The host runs the action directly; other clients wait for the shared square record and
        /// then send a long world UID plus an int action, 12 bytes, which Receive checks for.
        /// </summary>
        internal static void Request(int action)
        {
            if (!Plugin.TestWorld || !Plugin.VersionsValid || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;
            RequestedAction = action;
            Message = null;
            if (ChapterRuntime.Host) { Show(Run(TravBridge.Context(), action)); return; }
            if (StoryNetwork.View?.Square == null) { Show("Waiting for the shared town square record."); return; }
            ZPackage package = new ZPackage();
            package.Write(ZNet.instance.GetWorldUID());
            package.Write(action);
            rpc.SendPackage(ServerPeer, package);
        }
        private static IEnumerator Receive(long sender, ZPackage pkg)
        {
            // 12 bytes is an 8-byte long plus a 4-byte int; any other size or world UID is dropped
            // without a reply.
            if (!StoryService.Ready || pkg.Size() != 12 || pkg.ReadLong() != ZNet.instance.GetWorldUID()) yield break;
            int action = pkg.ReadInt();
            // Only actions 0 through 4 are accepted.
            if (action < 0 || action > 4) yield break;
            // A request within 0.5 s of the sender's last accepted one is dropped; the timestamp
            // is written only after validation, so rejected requests don't extend the wait.
            if (recent.TryGetValue(sender, out float last) && Time.unscaledTime - last < 0.5f) yield break;
            // Resolves the sender into the context Run needs; an invalid context also ends without
            // a reply.
            object ctx = TravBridge.Call(TravBridge.Host, "Resolve", sender);
            if (!StoryService.Valid(ctx)) yield break;
            recent[sender] = Time.unscaledTime;
            ZPackage reply = new ZPackage();
            reply.Write(ZNet.instance.GetWorldUID());
            reply.Write(Run(ctx, action));
            rpc.SendPackage(sender, reply);
        }
        private static IEnumerator Reply(long sender, ZPackage pkg)
        {
            // Accepted only on a non-server peer and only from the server peer; the 9 to 2048 byte
            // range covers the 8-byte UID plus a string of at least its length prefix.
            if (Plugin.TestWorld && !ZNet.instance.IsServer() && sender == ServerPeer && pkg.Size() >= 9 && pkg.Size() <= 2048 && pkg.ReadLong() == ZNet.instance.GetWorldUID()) Show(pkg.ReadString());
            yield break;
        }
    }

    internal static class TownSquareSeating
    {
        internal const int RegisterAction = 3;
        /// <summary>
        /// Bench offsets from the square centre; the player message treats +Z as north.
        /// </summary>
        internal static readonly (string, Vector3)[] Sites = new[]
        {
            ("west_bench", new Vector3(-3f, 0f, 5f)),
            ("east_bench", new Vector3(3f, 0f, 5f))
        };
        /// <summary>
        /// A 180° yaw, which the message calls south-facing.
        /// </summary>
        internal static readonly Quaternion Facing = Quaternion.Euler(0f, 180f, 0f);
        /// <summary>
        /// Prefab name hashes, compared with ZDO.GetPrefab.
        /// </summary>
        private static readonly HashSet<int> Benches = new HashSet<int>(new[]
        {
            "piece_bench01", "piece_bench_runed", "piece_blackwood_bench", "piece_blackwood_bench01", "piece_blackmarble_bench"
        }.Select(name => name.GetStableHashCode()));

        /// <summary>
        /// Tags at most one bench per site and returns a player message. Requires a nonzero builder
        /// within 9 m of the centre.
        /// </summary>
        internal static string Register(TownSquareState square, Vector3 inspector, long builder)
        {
            Vector3 center = new Vector3(square.X, square.Y, square.Z);
            if (builder == 0 || Vector3.Distance(inspector, center) > 9f)
                return "Stand in the town square to record a replacement bench.";
            List<ZDO> nearby = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(1, 0, true), nearby, null);
            int recorded = 0;
            List<string> open = new List<string>();
            foreach ((string key, Vector3 offset) in Sites)
            {
                // A site already tagged by any nearby ZDO is skipped and not reported as open.
                if (nearby.Any(z => z.GetString("rb_square_part", "") == key)) continue;
                Vector3 target = center + offset;
                // An unloaded ground height ends the whole call, though a site tagged earlier in
                // this loop stays tagged.
                if (!ZoneSystem.instance.GetGroundHeight(target, out target.y)) return "Wait for the square's ground to load, then check the benches again.";
                // Tolerances: 0.8 m horizontally, 0.6 m vertically, 23° from Facing.
                ZDO[] exact = nearby.Where(z => Benches.Contains(z.GetPrefab()) && Utils.DistanceXZ(z.GetPosition(), target) <= 0.8f && Mathf.Abs(z.GetPosition().y - target.y) <= 0.6f && Quaternion.Angle(z.GetRotation(), Facing) <= 23f).ToArray();
                // Needs exactly one match, built by the requester and not yet tagged; two matching
                // benches at one site leave it open.
                if (exact.Length == 1 && exact[0].GetLong(ZDOVars.s_creator, 0L) == builder && exact[0].GetString("rb_square_part", "") == "")
                {
                    ZDO piece = exact[0];
                    // Takes ownership of the ZDO before writing the tag.
                    piece.SetOwner(ZDOMan.GetSessionID());
                    piece.Set("rb_square_part", key);
                    recorded++;
                }
                else open.Add(offset.x < 0f ? "west" : "east");
            }
            if (open.Count == 0) return recorded > 0 ? "Recorded your replacement seating. Both square benches are in place." : "Both square benches are already recorded.";
            return (recorded > 0 ? "Recorded your replacement. " : "") + "Open bench sites: " + string.Join(" and ", open) + ". From the square centre go 5 m north, then 3 m to that side. Build one south-facing bench per site with your hammer. Its builder can record it here.";
        }
    }

    internal static class TradeSitePreparation
    {
        /// <summary>
        /// 2 m sample grid. A lodge spans x -7..7 and z -8..8, 8×9 = 72 points; otherwise x -4..6
        /// and z -7..7, 6×8 = 48 points, centred 1 m east.
        /// </summary>
        private static IEnumerable<Vector3> Samples(Vector3 origin, bool lodge)
        {
            int west = lodge ? -7 : -4;
            int east = lodge ? 7 : 6;
            int depth = lodge ? 8 : 7;
            for (int x = west; x <= east; x += 2)
                for (int z = -depth; z <= depth; z += 2) yield return origin + new Vector3(x, 0f, z);
        }

        /// <summary>
        /// nearest clamps a point into the footprint rectangle, so each no-build location and each
        /// enabled ward is tested against the footprint point closest to it.
        /// </summary>
        internal static bool OutsideProtected(Vector3 at, bool lodge, Location[] locations, PrivateArea[] wards)
        {
            Vector3 centre = lodge ? at : at + Vector3.right;
            int width = lodge ? 7 : 5, depth = lodge ? 8 : 7;
            Vector3 nearest(Vector3 p) => new Vector3(Mathf.Clamp(p.x, centre.x - width, centre.x + width), p.y, Mathf.Clamp(p.z, centre.z - depth, centre.z + depth));
            if (!CampaignBuildingSite.Allowed(centre, width, depth)) return false;
            foreach (Location location in locations)
                if (location.m_noBuild && location.IsInside(nearest(location.transform.position), 0f, true)) return false;
            foreach (PrivateArea ward in wards)
                if ((ward.GetComponent<ZNetView>()?.GetZDO()?.GetBool(ZDOVars.s_enabled, false) ?? false) && Utils.DistanceXZ(ward.transform.position, nearest(ward.transform.position)) <= ward.m_radius) return false;
            return true;
        }

        /// <summary>
        /// Scores each candidate plot and saves the lowest; on equal scores the earlier candidate
        /// is kept. Returns false without saving when nothing qualifies.
        /// </summary>
        internal static bool Reserve(ChapterRuntime chapter, bool lodge, SettlementPresence.SurveyScene survey)
        {
            ConstructionState state = lodge ? chapter.State.B05 : chapter.State.B03;
            string projectId = lodge ? "greenward_station" : "trading_post";
            if (!CampaignBuildingSite.CanResurvey(chapter.State, projectId, state)) return false;
            Location[] locations = UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None);
            PrivateArea[] wards = UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None);
            Vector3 best = Vector3.zero;
            float bestScore = float.MaxValue;
            HashSet<Vector2Int> plotsChecked = new HashSet<Vector2Int>();
            // The authored fallback pin itself may be against a steep hill or beside water.
            // Keep searching nearby 2 m build-grid cells instead of saving that bad point.
            foreach (Vector3 candidate in TownSquare.ServicePlots(chapter, lodge))
            {
                // Snaps to the 2 m grid, skipping repeats; a candidate at (3.1, 5) rounds to cell
                // (2, 2) because Mathf.RoundToInt rounds 2.5 to even, giving origin (4, 0, 4).
                Vector2Int cell = new Vector2Int(Mathf.RoundToInt(candidate.x / 2f), Mathf.RoundToInt(candidate.z / 2f));
                if (!plotsChecked.Add(cell)) continue;
                Vector3 origin = new Vector3(2 * cell.x, 0f, 2 * cell.y), centre = lodge ? origin : origin + Vector3.right;
                if (TownSquare.Overlaps(chapter.State.Square, centre, lodge ? 7 : 5, lodge ? 8 : 7)) continue;
                // Spacing: 18 m from site and yard, 22 m from the bunkhouse and 24 m from the
                // other project.
                if (Utils.DistanceXZ(origin, chapter.Site) < 18f) continue;
                if (Utils.DistanceXZ(origin, chapter.Yard) < 18f) continue;
                if (chapter.State.B04.HasPlot && Utils.DistanceXZ(origin, BunkhouseConstruction.Anchor(chapter.State.B04)) < 22f) continue;
                if (lodge && chapter.State.B03.HasPlot && Utils.DistanceXZ(origin, TradingPostConstruction.Anchor(chapter.State.B03)) < 24f) continue;
                if (!lodge && chapter.State.B05.HasPlot && Utils.DistanceXZ(origin, GreenwardConstruction.Anchor(chapter.State.B05)) < 24f) continue;
                if (!survey.Plot(centre, lodge ? 7 : 5, lodge ? 8 : 7) || !OutsideProtected(origin, lodge, locations, wards) || !ZoneSystem.instance.GetGroundHeight(origin, out float centreHeight)) continue;
                // The grade is the centre height rounded to whole metres.
                float grade = Mathf.RoundToInt(centreHeight);
                if (grade < 31f) continue; // never invite a heightmap change at or below the water line
                float score = 0f;
                bool withinGrade = true;
                foreach (Vector3 s in Samples(origin, lodge))
                {
                    // Every sample must load, stay at 31 m or higher and lie within 2.5 m of the
                    // grade.
                    if (!ZoneSystem.instance.GetGroundHeight(s, out float h) || h < 31f || Mathf.Abs(h - grade) > 2.5f) { withinGrade = false; break; }
                    // Only deviation beyond 0.5 m costs; a sample 1.2 m above grade adds 0.7.
                    score += Mathf.Max(0f, Mathf.Abs(h - grade) - 0.5f);
                }
                // Already worse than the best, so the costlier clearing scan is skipped.
                if (!withinGrade || score >= bestScore) continue;
                Vector3 candidateEntry = centre;
                // The clearing box is centred 1.5 m above grade.
                candidateEntry.y = grade + 1.5f;
                if (!CanClear(candidateEntry, lodge, out int clearWork)) continue;
                // Each natural obstruction found adds 1 to the score.
                score += clearWork;
                if (score >= bestScore) continue;
                bestScore = score;
                best = new Vector3(origin.x, grade, origin.z);
            }
            if (bestScore == float.MaxValue) return false;
            // The pin is stored 0.15 m above grade.
            state.X = best.x; state.Y = best.y + 0.15f; state.Z = best.z;
            state.GradeTarget = best.y; state.HasPlot = true; state.NeedsGrading = true;
            state.Problem = $"Use a hoe and pickaxe at the project pin. Level the footprint and entrances to {best.y:0} m.";
            chapter.Save();
            return true;
        }

        /// <summary>
        /// Fails on built pieces, objects with a nonzero creator and colliders on the listed solid
        /// layers; otherwise counts distinct natural resources. Terrain, characters and dropped
        /// items are ignored.
        /// </summary>
        private static bool CanClear(Vector3 centre, bool lodge, out int count)
        {
            HashSet<Component> objects = new HashSet<Component>();
            count = 0;
            Vector3 half = new Vector3(lodge ? 7 : 5, 5f, lodge ? 8 : 7);
            foreach (Collider collider in ConstructionClearing.Overlap(centre, half))
            {
                if (collider.GetComponentInParent<Heightmap>() || collider.GetComponentInParent<Character>() || collider.GetComponentInParent<ItemDrop>()) continue;
                if (collider.GetComponentInParent<Piece>()) return false;
                ZNetView view = collider.GetComponentInParent<ZNetView>();
                if (view && (view.GetZDO()?.GetLong(ZDOVars.s_creator, 0L) ?? 0L) != 0L) return false;
                Component resource = collider.GetComponentInParent<TreeBase>() ?? collider.GetComponentInParent<TreeLog>() ?? collider.GetComponentInParent<MineRock>() ?? (Component)collider.GetComponentInParent<MineRock5>() ?? collider.GetComponentInParent<Destructible>();
                if (resource) objects.Add(resource);
                // Never remove an enclosing cave/settlement/terrain component to make space.
                else
                {
                    string layer = LayerMask.LayerToName(collider.gameObject.layer);
                    if (layer == "Default" || layer == "static_solid" || layer == "Default_small" || layer == "blocker") return false;
                }
            }
            count = objects.Count;
            return true;
        }

        /// <summary>
        /// Returns true at once when no grading is pending; otherwise checks protection, every
        /// sample's grade and clearing, writing state.Problem on each failure.
        /// </summary>
        internal static bool Ready(ChapterRuntime chapter, bool lodge)
        {
            ConstructionState state = lodge ? chapter.State.B05 : chapter.State.B03;
            if (!state.NeedsGrading) return true;
            Vector3 origin = new Vector3(state.X, state.Y, state.Z);
            if (!CampaignBuildingSite.CanResurvey(chapter.State, lodge ? "greenward_station" : "trading_post", state) || !OutsideProtected(origin, lodge, UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None), UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None)))
            {
                state.Problem = "A protected site or paid structure needs review. Keep the original placement.";
                return false;
            }
            int prepared = 0, total = 0;
            float highest = float.MinValue, worstSigned = 0f;
            Vector3 worstPoint = origin;
            foreach (Vector3 s in Samples(origin, lodge))
            {
                ++total;
                if (!ZoneSystem.instance.GetGroundHeight(s, out float h)) { state.Problem = "Wait for the full survey to load."; return false; }
                if (TerrainPreparationRules.IsPrepared(h, state.GradeTarget)) ++prepared;
                float signed = h - state.GradeTarget;
                // Keeps the sample farthest from the target; its sign chooses "Lower" or "Raise"
                // in the message.
                if (Mathf.Abs(signed) > Mathf.Abs(worstSigned)) { worstSigned = signed; worstPoint = s; }
                highest = Mathf.Max(highest, h);
            }
            if (prepared < total) { state.Problem = $"Level the footprint to {state.GradeTarget:0} m. {prepared}/{total} points ready. {(worstSigned > 0f ? "Lower" : "Raise")} the soil at X {worstPoint.x:0}, Z {worstPoint.z:0}."; return false; }
            Vector3 centre = lodge ? origin : origin + Vector3.right, entry = centre;
            entry.y = state.GradeTarget + 1.5f;
            // Any remaining natural obstruction (work > 0) also blocks completion.
            if (!CanClear(entry, lodge, out int work) || work > 0)
            {
                state.Problem = "Clear the natural obstructions and keep the complete footprint and entrance free before donating.";
                return false;
            }
            state.NeedsGrading = false;
            // The final pin rests 0.15 m above the highest sample, not the target grade.
            state.Y = highest + 0.15f;
            state.Problem = null;
            chapter.Save();
            return true;
        }
    }
}
