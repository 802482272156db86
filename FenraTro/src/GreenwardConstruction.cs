/*
 * Builds the Greenward guild lodge from an embedded 200-piece plan, placing pieces as the shared
 * ledger funds them. Prepare surveys and stores a plot anchor in chapter.State.B05; MayContribute
 * checks that the plot is loaded, unprotected and unobstructed before materials are paid; Tick
 * spawns the funded pieces in batches. Each spawned piece carries its plan id under Tag, and
 * Existing maps those ids back to ZDOs. Each batch is journaled in Pending and saved before
 * spawning, then merged into Placed. On completion MoveServices relocates the guildmaster NPC, and
 * a LoadWorld postfix rewrites older entrance pieces in saved worlds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace FenraTro
{
    internal static class GreenwardConstruction
    {
        /// <summary>
        /// Tag is the ZDO string key holding each spawned piece's plan id; Project is the ledger
        /// key passed to ChapterRules and ConstructionRules.
        /// </summary>
        internal const string Tag = "rb_b05_construction", Quest = "rb_b05_greenward_station", Project = "greenward_station";
        /// <summary>
        /// The resources whose plan totals are checked against the ledger, which Funded uses and
        /// Summary lists.
        /// </summary>
        internal static readonly string[] Resources = {"Wood","FineWood","BoneFragments","Bronze","LeatherScraps","Raspberry","Resin","Coal"};
        internal static readonly Vector3 HiringDeskOffset = new Vector3(1f, .15f, 3f);
        /// <summary>
        /// Cache for Plan, assigned only once a loaded plan passes validation.
        /// </summary>
        private static ConstructionPlan plan;
        /// <summary>
        /// Set after a survey finds no directly usable plot: rejection counts per reason plus up to
        /// five sample candidates.
        /// </summary>
        internal static object SurveyReport;
        /// <summary>
        /// Lazily reads the embedded B05 JSON. A plan that fails validation is never cached, so
        /// every access rereads and throws again.
        /// </summary>
        internal static ConstructionPlan Plan { get { if (plan != null) return plan; ConstructionPlan loaded; using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("FenraTro.B05.json"))
            using (var reader = new System.IO.StreamReader(stream)) loaded = JsonConvert.DeserializeObject<ConstructionPlan>(reader.ReadToEnd());
            // Needs exactly 200 pieces with distinct ids; completion and Summary compare
            // Placed.Count against this count.
            if (loaded?.pieces?.Count != 200 || loaded.pieces.Select(p => p.id).Distinct().Count() != 200) throw new System.IO.InvalidDataException("Greenward lodge blueprint identity validation failed.");
            // For each resource, the summed piece costs must equal the project's required amount,
            // so funding every resource covers exactly the whole plan.
            foreach (string resource in Resources) if (loaded.pieces.Sum(p => p.Cost(resource)) != ChapterRules.Required(Project, resource)) throw new System.IO.InvalidDataException("Greenward lodge recipe bill disagrees with the project ledger.");
            return plan = loaded; } }
        internal static Vector3 Anchor(ConstructionState s) => new Vector3(s.X, s.Y, s.Z);
        /// <summary>
        /// Rewrites older stair and guild-sign pieces of a saved lodge in place. It is called only
        /// from the LoadWorld postfix, before the chapter runtime runs.
        /// </summary>
        private static void UpgradeEntrance(ConstructionState lodge)
        {
            Vector3 origin = Anchor(lodge); var found = new List<ZDO>();
            // Gathers ZDOs from the sectors around the anchor's zone; only pieces there can be
            // upgraded.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(origin), new SimulationDistance(1, 0, true), found, null);
            // Groups tagged ZDOs by plan id; untagged ZDOs are dropped.
            var parts = found.Where(z => z.GetString(Tag, "") != "").ToLookup(z => z.GetString(Tag, ""));
            // Older stair pieces are expected to still use the wood_roof prefab.
            int oldRoof = "wood_roof".GetStableHashCode();
            foreach (var part in Plan.pieces.Where(p => p.prefab == "wood_stair" || p.id == "guild_sign"))
            {
                // Only parts the state records as placed or pending are touched.
                if (!lodge.Placed.Contains(part.id) && !lodge.Pending.Contains(part.id)) continue;
                // Ids with zero or several matching ZDOs are ambiguous and skipped.
                var matches = parts[part.id].ToArray(); if (matches.Length != 1) continue; ZDO z = matches[0];
                Vector3 target = origin + new Vector3(part.x, part.y, part.z);
                bool sign = part.id == "guild_sign";
                // The sign's older position is a fixed offset from the anchor, while stairs are
                // expected to already sit at their plan position.
                Vector3 placement = sign ? origin + new Vector3(-2, 1.5f, -5.18f) : target;
                // A piece is changed only if it is within 0.1 m and 1° of where the older revision
                // put it, so pieces a player has moved stay as they are.
                if (Vector3.Distance(z.GetPosition(), placement) > .1f || Quaternion.Angle(z.GetRotation(), Quaternion.Euler(0, part.yaw, 0)) > 1) continue;
                // An absent key reads as 0, which neither branch accepts.
                int pieceRevision = z.GetInt("rb_b05_version");
                if (sign) { const string guild = "<#B6E5A8>Greenward\nFellowship", oldGuild = "<#B6E5A8>Greenward Fellowship\nCharters · timber · willing hands";
                    // Signs are upgraded from revision 1 or 2 and only if the prefab is still
                    // "sign".
                    if ((pieceRevision != 1 && pieceRevision != 2) || z.GetPrefab() != "sign".GetStableHashCode()) continue;
                    z.SetPosition(target);
                    // Text is replaced only while it still equals the old authored text exactly,
                    // so any player edit is kept.
                    if (z.GetString(ZDOVars.s_text) == oldGuild) z.Set(ZDOVars.s_text, guild);
                } else { if (pieceRevision != 1 || z.GetPrefab() != oldRoof) continue; z.SetPrefab(part.prefab.GetStableHashCode()); }
                z.Set("rb_b05_version", Plan.version);
                Jotunn.Logger.LogInfo("Updated Greenward lodge entrance piece: " + part.id);
            }
        }
        internal static Vector3 HiringApron(ConstructionState lodge) => Anchor(lodge) + new Vector3(-5f, .15f, -3f);
        internal static Vector3 HiringDesk(ConstructionState lodge) => Anchor(lodge) + HiringDeskOffset;
        /// <summary>
        /// Returns null when the hiring desk point can hold an NPC; otherwise it returns the
        /// message to show.
        /// </summary>
        internal static string CheckHiringDesk(Vector3 point)
        {
            // The VNPC_Viking prefab's ZNetView type is used to ask whether the zone is ready for
            // that kind of object.
            ZoneSystem zones = ZoneSystem.instance; ZNetView view = ZNetScene.instance?.GetPrefab("VNPC_Viking")?.GetComponent<ZNetView>();
            if (zones == null || view == null || !zones.IsZoneLoaded(point) || !zones.IsZoneReadyForType(ZoneSystem.GetZone(point), view.m_type)
                || !zones.GetGroundHeight(point, out float ground) || ground <= zones.m_waterLevel) return "The hiring desk terrain is still loading or under water. Check the site and ask again.";
            // Casts down 1.6 m from 1 m above two spots 0.45 m either side along world Z. Each ray
            // must hit a Tag-marked wood_floor whose normal is mostly upward (y > 0.8) within 0.45
            // m of the point's height.
            foreach (float offset in new[] { -0.45f, 0.45f }) if (!Physics.RaycastAll(point + Vector3.forward * offset + Vector3.up, Vector3.down, 1.6f, ~0, QueryTriggerInteraction.Ignore)
                .Any(h => h.collider.GetComponentInParent<Piece>()?.GetComponent<ZNetView>()?.GetZDO() is ZDO z
                    && z.GetPrefab() == "wood_floor".GetStableHashCode() && z.GetString(Tag, "") != "" && h.normal.y > .8f && Mathf.Abs(h.point.y - point.y) < .45f))
                return "Wait for the lodge floors beside the repair bench to load. Check them for damage if they stay missing.";
            // A capsule of radius 0.3 from 0.45 to 1.55 m above the point; any collider that is
            // not a character or an item drop occupies the space.
            foreach (Collider c in Physics.OverlapCapsule(point + Vector3.up * .45f, point + Vector3.up * 1.55f, .3f, ~0, QueryTriggerInteraction.Ignore))
                if (c.GetComponentInParent<Character>() == null && c.GetComponentInParent<ItemDrop>() == null) return "Clear a standing space beside the repair bench inside the lodge.";
            return null;
        }
        /// <summary>
        /// Calls the iterative lookup until it reports completion, collecting ZDOs of that prefab
        /// from the whole world.
        /// </summary>
        private static List<ZDO> All(string prefab)
        { var list = new List<ZDO>(); for (int index = 0; !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref index);) { } return list; }
        /// <summary>
        /// Maps plan id to ZDO across every prefab the plan uses; untagged ZDOs are ignored, and a
        /// repeated id throws instead of choosing one.
        /// </summary>
        internal static Dictionary<string, ZDO> Existing()
        { var result = new Dictionary<string, ZDO>(); foreach (string prefab in Plan.pieces.Select(p => p.prefab).Distinct()) foreach (ZDO z in All(prefab))
            { string id = z.GetString(Tag, ""); if (id == "") continue; if (result.ContainsKey(id)) throw new System.IO.InvalidDataException("Duplicate Greenward lodge part identity: " + id); result.Add(id, z); } return result; }
        /// <summary>
        /// Collects each tree, log or destructible in the plot volume once, using the same box as
        /// Obstruction. When one object has several colliders the HashSet keeps a single entry;
        /// Prepare uses the count to rank natural candidates.
        /// </summary>
        internal static List<GameObject> NaturalObstacles(Vector3 at)
        {
            var result = new HashSet<GameObject>();
            foreach (Collider collider in ConstructionClearing.Overlap(at + new Vector3(-1f, 2f, 0f), new Vector3(5.2f, 5f, 7f)))
            {
                if (collider.isTrigger || collider.GetComponentInParent<Piece>() != null || collider.GetComponentInParent<Character>() != null || collider.GetComponentInParent<ItemDrop>() != null) continue;
                TreeBase tree = collider.GetComponentInParent<TreeBase>(); TreeLog log = collider.GetComponentInParent<TreeLog>(); Destructible rock = collider.GetComponentInParent<Destructible>();
                if (tree != null) result.Add(tree.gameObject); else if (log != null) result.Add(log.gameObject); else if (rock != null) result.Add(rock.gameObject);
            }
            return result.ToList();
        }
        /// <summary>
        /// True only for Yrsa's ZDO standing within 0.30 m of the service spot MoveServices uses,
        /// once the lodge is complete, so her presence does not count as an obstruction.
        /// </summary>
        internal static bool ServiceActor(Piece piece, Vector3 at)
        {
            ZNetView view = piece.GetComponent<ZNetView>();
            return ChapterRuntime.Current?.State?.B05?.Completed == true && view != null && view.IsValid()
                && view.GetZDO().GetString("tsn_profile") == "rb_yrsa"
                && Vector3.Distance(view.GetZDO().GetPosition(), at + new Vector3(2.5f, .1f, -1.9f)) < .30f;
        }
        /// <summary>
        /// Scans the plot box and returns the first hard blocker message. Natural obstacles only
        /// set a flag, so a hard blocker found later in the scan still takes priority over the
        /// clearing message.
        /// </summary>
        private static string Obstruction(Vector3 at)
        {
            bool naturalObstacle = false;
            foreach (Collider collider in ConstructionClearing.Overlap(at + new Vector3(-1f, 2f, 0f), new Vector3(5.2f, 5f, 7f)))
            {
                if (collider.isTrigger) continue;
                Piece piece = collider.GetComponentInParent<Piece>(); if (piece != null && ServiceActor(piece, at)) continue;
                // Pieces without a valid ZDO Tag belong to another build and block at once; the
                // lodge's own tagged pieces pass.
                if (piece != null) { ZNetView view = piece.GetComponent<ZNetView>(); if (view == null || !view.IsValid() || view.GetZDO().GetString(Tag, "") == "") return "Another building occupies the guild plot. Nothing was overwritten."; }
                // Terrain, characters and item drops never block.
                if (piece == null && collider.GetComponentInParent<Heightmap>() == null && collider.GetComponentInParent<Character>() == null && collider.GetComponentInParent<ItemDrop>() == null)
                {
                    if (collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<TreeLog>() != null || collider.GetComponentInParent<Destructible>() != null) naturalObstacle = true;
                    else { string layer = LayerMask.LayerToName(collider.gameObject.layer); if (layer == "static_solid" || layer == "Default" || layer == "Default_small" || layer == "blocker") return "A solid world object obstructs the lodge. Construction is paused."; }
                }
            }
            return naturalObstacle ? "Clear the trees, stumps or stones inside the Greenward lodge plot before contributing. No materials spent." : null;
        }
        /// <summary>
        /// Returns true when B05 has a usable plot, saving a new anchor when the survey picks one.
        /// A false return leaves the reason in s.Problem.
        /// </summary>
        internal static bool Prepare(ChapterRuntime chapter, Vector3? contributor = null)
        {
            ConstructionState s = chapter.State.B05;
            // A stored plot that still meets the building rules is kept unchanged.
            if (s.HasPlot && CampaignBuildingSite.Allowed(Anchor(s), 7f, 8f)) return true;
            // If resurveying is permitted, control falls through to a fresh survey; otherwise the
            // stored plot is kept and the call fails.
            if (s.HasPlot && CampaignBuildingSite.CanResurvey(chapter.State, Project, s)) { }
            else if (s.HasPlot) { s.Problem = "Campaign buildings need a clear plot at least 100 m from the sacrificial stones. No new materials were spent."; return false; }
            if (!SettlementPresence.Loaded(chapter.Camp)) { s.Problem = SettlementPresence.LoadingAt(chapter.Camp, 0, 0, "the landing"); return false; }
            if (!SettlementPresence.Near(chapter.Camp, 120f)) { s.Problem = "Visit Boughhaven before surveying the lodge."; return false; }
            // Counts rejections per reason for SurveyReport.
            var rejected = new Dictionary<string, int>(); void Reject(string reason) { rejected.TryGetValue(reason, out int count); rejected[reason] = count + 1; }
            var samples = new List<object>(); var naturalFallback = new SettlementPresence.SurveyScene();
            Vector3? naturalCandidate = null; int fewestNaturalNodes = int.MaxValue;
            // Both scene scans are done once and shared by every candidate check.
            Location[] expensiveLocations = UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None);
            PrivateArea[] expensiveAreas = UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None);
            // Candidates are tried in the order ServicePlots yields them; the first that passes
            // every check is stored.
            foreach (var o in TownSquare.ServicePlots(chapter, true))
            {
                Vector3 candidate = o;
                // These rejections are not counted in SurveyReport.
                if (TownSquare.Overlaps(chapter.State.Square, candidate, 7f, 8f) || !naturalFallback.Plot(candidate, 7, 8) || !TradeSitePreparation.OutsideProtected(candidate, true, expensiveLocations, expensiveAreas)) continue;
                // Keeps 18 m from the yard and site, and 24 m from the B04 and B03 anchors when
                // those plots exist.
                if (Utils.DistanceXZ(candidate, chapter.Yard) < 18f || Utils.DistanceXZ(candidate, chapter.Site) < 18f
                    || chapter.State.B04.HasPlot && Utils.DistanceXZ(candidate, BunkhouseConstruction.Anchor(chapter.State.B04)) < 24f
                    || chapter.State.B03.HasPlot && Utils.DistanceXZ(candidate, TradingPostConstruction.Anchor(chapter.State.B03)) < 24f)
                { Reject("reserved project"); continue; }
                float low = float.MaxValue, high = float.MinValue; bool terrain = true;
                // Samples ground on a 6 × 8 grid: x from -6 to 4 and z from -7 to 7 in 2 m steps.
                // Unloaded ground, or ground below 31, marks the terrain as unusable.
                for (int x = -6; x <= 4; x += 2) for (int z = -7; z <= 7; z += 2)
                    {
                        if (!ZoneSystem.instance.GetGroundHeight(candidate + new Vector3(x, 0, z), out float ground) || ground < 31f) { terrain = false; break; }
                        low = Mathf.Min(low, ground); high = Mathf.Max(high, ground);
                    }
                if (!terrain) { Reject("water or unloaded terrain"); continue; }
                // For example, samples between 32.0 and 33.6 span 1.6 m and are rejected as slope.
                if (high - low > 1.5f) { Reject("slope"); continue; }
                // The anchor sits 0.15 m above the highest sample, so the floor does not sink into
                // the ground.
                candidate.y = high + .15f;
                // Each approach point fails if its ground lies more than 1.5 m below the anchor.
                // For an anchor at 34.15, ground at 32.5 gives 34.15 - 1 - 32.5 = 0.65 > 0.5,
                // which is rejected.
                foreach (Vector3 approach in new[] { new Vector3(0, 0, -7), new Vector3(0, 0, 7), new Vector3(-5, 0, -7) })
                    if (!ZoneSystem.instance.GetGroundHeight(candidate + approach, out float ground) || candidate.y - 1f - ground > .5f) terrain = false;
                if (!terrain) { Reject("ramp approaches"); continue; }
                string obstruction = Obstruction(candidate);
                if (obstruction != null)
                {
                    Reject(obstruction);
                    if (samples.Count < 5) samples.Add(new { position = candidate.ToString(), span = high - low, obstacle = obstruction });
                    // Natural-obstacle results are recognised by their message prefix. The
                    // candidate with the fewest natural objects is remembered, and on a tie the
                    // earlier one is kept.
                    if (obstruction.StartsWith("Clear the trees", StringComparison.Ordinal))
                    {
                        int count = NaturalObstacles(candidate).Count;
                        if (count < fewestNaturalNodes) { fewestNaturalNodes = count; naturalCandidate = candidate; }
                    }
                    continue;
                }
                s.X = candidate.x; s.Y = candidate.y; s.Z = candidate.z; s.HasPlot = true; s.Problem = null; chapter.Save(); return true;
            }
            SurveyReport = new { rejected, examples = samples };
            // Stores the best natural candidate anyway and returns true, leaving the clearing
            // instruction in Problem so later checks can report it until the plot is clear.
            if (naturalCandidate is Vector3 natural)
            { s.X = natural.x; s.Y = natural.y; s.Z = natural.z; s.HasPlot = true; s.Problem = "Follow the Greenward lodge pin and clear trees, stumps or stones from a 12 × 14 m plot. No materials spent until it is clear."; chapter.Save(); return true; }
            if (TradeSitePreparation.Reserve(chapter, true, naturalFallback)) return true;
            s.Problem = "No suitable, dry lodge plot found. No materials spent; survey needs review."; return false;
        }
        /// <summary>
        /// Gates a contribution: plot prepared, contributor within 60 m, plot loaded and
        /// unprotected, site ready, every committed piece present and no obstruction.
        /// </summary>
        internal static bool MayContribute(ChapterRuntime chapter, Vector3? contributor = null)
        {
            if (!Prepare(chapter, contributor)) return false;
            ConstructionState s = chapter.State.B05;
            // Without an explicit contributor, the local player's position is used; with neither,
            // the call fails.
            Vector3? point = contributor ?? Player.m_localPlayer?.transform.position;
            if (point == null || Vector3.Distance(point.Value, Anchor(s)) > 60f) { s.Problem = "Move within 60 m of the Greenward lodge pin before contributing."; return false; }
            if (!SettlementPresence.PlotLoaded(Anchor(s), 7, 8)) { s.Problem = SettlementPresence.LoadingAt(Anchor(s), 7, 8, "Greenward lodge"); return false; }
            if (!TradeSitePreparation.OutsideProtected(Anchor(s), true, UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None), UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))) { s.Problem = "The project site is protected. Keep the original plot and review it before paying."; return false; }
            if (!TradeSitePreparation.Ready(chapter, true)) return false;
            var existing = Existing();
            // A committed piece missing from the world stops payment instead of being rebuilt.
            if (s.Placed.Any(id => !existing.ContainsKey(id))) { s.Problem = "A committed lodge piece is missing. Review the matched save before spending more materials."; return false; }
            s.Problem = Obstruction(Anchor(s)); return s.Problem == null;
        }
        /// <summary>
        /// Places all funded, unplaced pieces in one batch when the site is in range. After
        /// completion it only retries MoveServices until both ServiceMoved and RecruitReviewed are
        /// set.
        /// </summary>
        internal static void Tick(ChapterRuntime chapter)
        {
            ConstructionState s = chapter.State.B05; if (!s.HasPlot || (s.Completed && s.ServiceMoved && s.RecruitReviewed) || !StoryRules.Done(chapter.State.Story, "rb_03_charter")) return;
            Vector3 site = Anchor(s);
            if (!SettlementPresence.Near(site, 60f) || !SettlementPresence.PlotLoaded(site, 7, 8)) return;
            if (s.Completed) { MoveServices(chapter); return; }
            if (!CampaignBuildingSite.Allowed(site, 7f, 8f)) { s.Problem = "Campaign buildings need a clear plot at least 100 m from the sacrificial stones. No new materials were spent."; return; }
            if (!TradeSitePreparation.Ready(chapter, true)) return;
            var funded = ConstructionRules.Funded(chapter.State, Plan.pieces, Project, Resources);
            // Nothing is left to build when no batch is pending and every funded piece is already
            // placed.
            if (s.Pending.Count == 0 && funded.Count == s.Placed.Count) return;
            if (!TradeSitePreparation.OutsideProtected(site, true, UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None), UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))) { s.Problem = "The project site is protected. Construction is paused."; return; }
            s.Problem = Obstruction(site); if (s.Problem != null) return;
            try
            {
                var existing = Existing();
                if (s.Placed.Any(id => !existing.ContainsKey(id))) throw new System.IO.InvalidDataException("A committed lodge piece is missing; it will not be regenerated for free.");
                // Every pending id must still be funded by the ledger.
                if (s.Pending.Any(id => !funded.Any(p => p.id == id))) throw new System.IO.InvalidDataException("Greenward lodge placement journal exceeds paid ingredients.");
                // The batch includes pending ids, because they are not in Placed yet, so an
                // interrupted batch is retried.
                var batch = funded.Where(p => !s.Placed.Contains(p.id)).ToArray(); if (batch.Length == 0) return;
                foreach (ConstructionPart p in batch) if (ZNetScene.instance.GetPrefab(p.prefab) == null) throw new System.IO.InvalidDataException("Missing lodge prefab: " + p.prefab);
                // The journal is saved before any spawn, so a batch stopped partway is recognised
                // on the next pass.
                s.Pending = batch.Select(p => p.id).ToList(); chapter.Save();
                // Ground is cleared only before the first batch.
                if (s.Placed.Count == 0) ConstructionGround.Clear(site, ConstructionGround.HouseCells(site, Plan));
                foreach (ConstructionPart p in batch)
                {
                    Vector3 at = site + new Vector3(p.x, p.y, p.z);
                    // A pending piece that already exists is accepted only within 0.1 m of its
                    // plan position and is not spawned twice.
                    if (existing.TryGetValue(p.id, out ZDO old)) { if (Vector3.Distance(old.GetPosition(), at) > .1f) throw new System.IO.InvalidDataException("A pending lodge piece moved. Review before continuing."); continue; }
                    GameObject o = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(p.prefab), at, Quaternion.Euler(0, p.yaw, 0));
                    ZNetView view = o.GetComponent<ZNetView>(); view.ClaimOwnership(); view.GetZDO().Set(Tag, p.id); view.GetZDO().Set("rb_b05_version", Plan.version);
                    // The creator is cleared, and WearNTear's non-public OnPlaced is invoked
                    // through reflection as a normal placement would do.
                    o.GetComponent<Piece>()?.SetCreator(0L, default(Splatform.PlatformUserID)); WearNTear wear = o.GetComponent<WearNTear>(); if (wear != null) AccessTools.Method(typeof(WearNTear), "OnPlaced").Invoke(wear, null);
                    if (p.id == "guild_sign")
                        SignReadability.WriteAuthored(o.GetComponent<Sign>(), "<#B6E5A8>Greenward\nFellowship");
                    if (p.id == "supply_sign") SignReadability.WriteAuthored(o.GetComponent<Sign>(), "Guild supplies\nTools and timber");
                    if (p.id == "seed_sign") SignReadability.WriteAuthored(o.GetComponent<Sign>(), "Seeds for tomorrow's grove");
                    // Torch fuel is set from the part's Resin cost.
                    if (p.prefab == "piece_groundtorch_wood") view.GetZDO().Set(ZDOVars.s_fuel, (float)p.Resin);
                }
                Physics.SyncTransforms();
                if (!Diagnostics.Testing) ContributionNetwork.SaveWorld();
                // Completed becomes true once Placed holds all 200 plan pieces.
                s.Placed.UnionWith(s.Pending); s.Pending.Clear(); s.Completed = s.Placed.Count == Plan.pieces.Count; s.Problem = null; chapter.Save();
                if (s.Completed) MoveServices(chapter);
            }
            catch (System.Exception ex) { s.Problem = ex.GetBaseException().Message; chapter.Save(); Plugin.Instance.LogWarning("Greenward lodge construction paused: " + s.Problem); }
        }
        /// <summary>
        /// Moves the one existing Yrsa into the finished lodge and refreshes the NPC registry and
        /// trades. A failure stores its message in Problem for the next try.
        /// </summary>
        private static void MoveServices(ChapterRuntime chapter)
        {
            ConstructionState s = chapter.State.B05; try
            {
                if (Existing().Count != Plan.pieces.Count) throw new System.IO.InvalidDataException("Review the physical lodge before Yrsa moves in.");
                string blocked = Obstruction(Anchor(s)); if (blocked != null) throw new System.InvalidOperationException(blocked);
                // Yrsa is found by profile among all TSN_NPC ZDOs; none or several stops the move,
                // so no NPC is created or removed.
                ZDO[] npcs = All("TSN_NPC").Where(z => z.GetString("tsn_profile") == "rb_yrsa").ToArray();
                if (npcs.Length != 1) throw new System.IO.InvalidDataException("Expected one existing Yrsa. No guildmaster was spawned or replaced.");
                ZDO z = npcs[0]; Vector3 at = Anchor(s) + new Vector3(2.5f, .1f, -1.9f); Quaternion rot = Quaternion.Euler(0, 180, 0);
                // Takes ownership before writing the ZDO and also moves any live instance, so the
                // change shows without a reload.
                z.SetOwner(ZDOMan.GetSessionID()); z.SetPosition(at); z.SetRotation(rot); GameObject instance = ZNetScene.instance.FindInstance(z.m_uid); if (instance != null) instance.transform.SetPositionAndRotation(at, rot);
                // The registry is reached through reflection on TravBridge.Host and refreshed for
                // this ZDO.
                object registry = AccessTools.Property(TravBridge.Host, "Registry").GetValue(null, null); AccessTools.Method(registry.GetType(), "Refresh").Invoke(registry, new object[] { z });
                TravBridge.Call(TravBridge.Host, "BroadcastNpcs"); TownSquare.RefreshTrades(chapter);
                // The starter specialist is placed at most once, since RecruitReviewed is set only
                // after this succeeds.
                if (!s.RecruitReviewed) GuildRecruitment.PlaceStarter(HiringDesk(s));
                if (!Diagnostics.Testing) ContributionNetwork.SaveWorld(); s.RecruitReviewed = true;
                s.ServiceMoved = true; s.Problem = null; chapter.Save();
            }
            catch (System.Exception ex) { s.Problem = ex.GetBaseException().Message; chapter.Save(); }
        }
        /// <summary>
        /// The phase is the highest stage among the placed pieces, or 0 when none are placed, and
        /// it indexes five labels, so plan stages must lie between 0 and 4. Contributions are read
        /// from keys of the form "greenward_station:Wood".
        /// </summary>
        internal static string Summary(ChapterState town) { if (town?.B05 == null) return "Waiting for the shared Greenward record."; var state = town.B05; int stage = Plan.pieces.Where(p => state.Placed.Contains(p.id)).Select(p => p.stage).DefaultIfEmpty(0).Max(); return "GREENWARD GUILD LODGE\n" + (ChapterRules.Complete(town, Project) ? "Complete — Yrsa receives members at the charter counter." : state.Placed.Count + " / " + Plan.pieces.Count + " pieces built") + "\nPhase: " + new[] { "Awaiting materials", "Floor, hiring apron and counter", "Frame, walls and doors", "Weatherproof roof", "Guild stations and lights" }[stage] + "\n" + string.Join(" · ", Resources.Select(r => (town.Contributions.TryGetValue("greenward_station:" + r, out int v) ? v : 0) + "/" + ChapterRules.Required(Project, r) + " " + Label(r))) + "\n\n" + (StoryRules.Done(town.Story, "rb_03_charter") ? "Ask Yrsa: Where the Axes Gather. Contribute here, then meet her inside the finished lodge." : "Unlocks after the shared Greenward charter.") + "\n\n8 × 10 m lodge · 2 × 4 m hiring apron. Map, repairs, storage and Resin lights. One starter specialist if the guild has none; hired crew stay put. Apprentice + 750 Coins to hire. No rank or gold reward.\n\n" + (state.Problem ?? (state.HasPlot ? "Follow the Greenward lodge pin; construction runs within 60 m." : "First contribution surveys a dry plot. Clear marked natural obstructions before building.")); }
        internal static string Label(string resource) => resource == "FineWood" ? "Fine wood" : resource == "BoneFragments" ? "Bone fragments" : resource == "LeatherScraps" ? "Leather scraps" : resource == "Raspberry" ? "Raspberries" : resource;

        /// <summary>
        /// Runs after ZNet.LoadWorld to upgrade saved building pieces before play.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "LoadWorld")]
        private static class LoadBuildingRevisions
        {
            private static void Postfix(ZNet __instance, bool __result)
            {
                // Only after a successful load on the server, and only when both plugin flags
                // allow it.
                if (!__result || !__instance.IsServer() || !Plugin.TestWorld || !Plugin.VersionsValid) return;
                try
                {
                    long world = __instance.GetWorldUID(); string path = ChapterRuntime.LedgerPath(world);
                    if (!System.IO.File.Exists(path)) return;
                    ChapterState state = JsonConvert.DeserializeObject<ChapterState>(System.IO.File.ReadAllText(path));
                    // The ledger must belong to this world UID and be set up; otherwise nothing is
                    // changed.
                    if (state?.World != world || !state.Setup) return;
                    if (state.B05?.HasPlot == true) UpgradeEntrance(state.B05);
                    if (state.B03?.HasPlot == true) TradingPostConstruction.UpgradeEntrances(state.B03);
                    if (state.B04?.HasPlot == true) BunkhouseConstruction.Upgrade(state.B04, world);
                }
                catch (System.Exception ex) { Plugin.Instance.LogWarning("Could not apply the saved building revision: " + ex.GetBaseException().Message); }
            }
        }
    }
}
