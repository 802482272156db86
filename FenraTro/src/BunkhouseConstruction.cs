/*
 * Builds a fixed 200-piece communal bunkhouse from an embedded JSON blueprint. It surveys a plot
 * near the camp, places the funded pieces into the world as ZDOs tagged with their blueprint id,
 * and checks that the finished building still stands. It also lets players record their own
 * replacement pieces and migrates older placements to the current layout. Prepare and
 * MayContribute gate spending. Tick does the placing: it journals ids in Pending, saves, places,
 * saves the world and only then moves them into Placed, so an interrupted batch is verified rather
 * than duplicated. Existing is the shared lookup from tag to ZDO, and the static repairRequested
 * links the contribution checks to Tick's footing-review path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimNpc;

namespace FenraTro
{
    internal static class BunkhouseConstruction
    {
        /// <summary>
        /// ZDO string key holding a piece's blueprint id. Existing finds pieces only through it,
        /// and CanRecordRepair refuses any ZDO that already carries it.
        /// </summary>
        internal const string Tag = "rb_b04_construction";
        /// <summary>
        /// Filled on the first read of Plan and reused after that.
        /// </summary>
        private static ConstructionPlan plan;
        /// <summary>
        /// The ConstructionState whose missing hearth footings may be rebuilt. Tick and
        /// MayContribute compare it by reference with the current state, and Tick clears it before
        /// attempting recovery.
        /// </summary>
        private static ConstructionState repairRequested;
        private const string ProtectedPlot = "Part of this bunkhouse plot lies in a protected location. Review its paid construction before continuing.";
        internal const int RegisterFurnishingsAction = 4;
        /// <summary>
        /// Older wording of the missing-pieces problem. It is kept so VerifyCompletedPieces can
        /// recognise it and clear it once the structure checks out again.
        /// </summary>
        private const string PreviousMissingPieces = "The completed B04 structure is missing pieces. For a destroyed bed or chest, rebuild it with the hammer and record it from the Town page inside B04. Review other structural damage before claiming construction.";
        private const string PreviousFloorRepairMessage = "B04 is missing pieces. Rebuild damaged bunks, chests, signs or bunkroom floors and record the repairs from the Town page inside B04.";
        private const string LegacyEntranceRepairMessage = "B04 is missing pieces. Restore the bunks, chests, signs, bunkroom floors, entrance or steps with your hammer, then record the repairs from the Town page inside B04.";
        private const string MissingPieces = "The bunkhouse is missing pieces. Restore the bunks, chests, signs, bunkroom floors, entrance or steps with your hammer, then record the repairs from the Town page inside the bunkhouse.";
        /// <summary>
        /// Stone floor prefab. It is used for the relocated hearth footings and is also accepted in
        /// place of the reinforceable bunkroom wood floors.
        /// </summary>
        private const string StoneFloor = "stone_floor_2x2";
        /// <summary>
        /// Written on a newly placed sign, and swapped in for OriginalSign text when old signs are
        /// upgraded.
        /// </summary>
        private const string HouseSign = "<color=white>Boughhaven\nBunkhouse";
        private const string OriginalSign = "<color=white>Boughhaven communal bunkhouse\nBuilt by the returning clans\nFour beds — keep the hearth supplied";

        /// <summary>
        /// Blueprint loaded from the assembly resource and validated before first use: exactly 200
        /// pieces with 200 distinct ids, exactly four beds, and for every resource the summed piece
        /// costs must equal the chapter's required amount. Any mismatch throws
        /// InvalidDataException.
        /// </summary>
        internal static ConstructionPlan Plan
        {
            get
            {
                if (plan != null) return plan;
                using (var s = typeof(Plugin).Assembly.GetManifestResourceStream("FenraTro.B04.json"))
                using (var r = new StreamReader(s)) plan = JsonConvert.DeserializeObject<ConstructionPlan>(r.ReadToEnd());
                // A null piece list makes the null-conditional count compare unequal to 200, so it
                // fails validation the same way as a wrong count does.
                if (plan == null || plan.pieces?.Count != 200 || plan.pieces.Select(p => p.id).Distinct().Count() != 200
                    || plan.pieces.Count(p => p.prefab == "bed") != 4)
                    throw new InvalidDataException("bunkhouse blueprint identity/count validation failed.");
                foreach (var resource in ConstructionRules.Resources)
                    if (plan.pieces.Sum(p => p.Cost(resource)) != ChapterRules.Required("bunkhouse", resource))
                        throw new InvalidDataException("bunkhouse material schedule disagrees with its blueprint.");
                return plan;
            }
        }
        /// <summary>
        /// Plot origin rebuilt from the saved coordinates. Every blueprint offset, footing column
        /// and survey box is relative to it.
        /// </summary>
        internal static Vector3 Anchor(ConstructionState state) => new Vector3(state.X, state.Y, state.Z);
        /// <summary>
        /// The chapter objective is met by a legacy completion, or by a completed build whose 200
        /// tagged pieces are all verified in the world. The verification may rewrite B04.Problem as
        /// a side effect.
        /// </summary>
        internal static bool Objective(ChapterState town) => town.B04?.LegacyCompleted == true ||
            (town.B04?.Completed == true && VerifyCompletedPieces(town.B04, Existing()));

        /// <summary>
        /// Passes only when the tagged set has exactly the blueprint's size and every blueprint id
        /// maps to a matching ZDO. Together these mean no extra or missing ids. Entrance ids are
        /// held to the iron or wooden variant, chosen by the door, with position and yaw checks.
        /// All other pieces need only the right prefab, or the stone substitute for bunkroom
        /// floors.
        /// </summary>
        private static bool VerifyCompletedPieces(ConstructionState house, Dictionary<string, ZDO> existing)
        {
            bool iron = HasIronDoor(existing);
            bool ok = existing.Count == Plan.pieces.Count && Plan.pieces.All(part =>
                existing.TryGetValue(part.id, out var native) &&
                (!IronEntrance.TryGetValue(part.id, out var expected) ? MatchesCompletedPiece(house, part, native) :
                    FitsEntrance(house, iron ? expected : part, native)));
            // On failure the footing-review request is refreshed, so a Tick can rebuild buried
            // hearth footings, and the current missing-pieces message is shown.
            if (!ok)
            {
                RequestFootingReview(house, existing);
                house.Problem = MissingPieces;
            }
            else if (house.Problem == MissingPieces || house.Problem == PreviousMissingPieces ||
                house.Problem == PreviousFloorRepairMessage || house.Problem == LegacyEntranceRepairMessage ||
                house.Problem == "The completed B04 structure is missing pieces. Review or restore the matched save before claiming construction.")
                house.Problem = null;
            return ok;
        }

        /// <summary>
        /// The iterative ZDO query fills the list in chunks and advances start each call. The empty
        /// loop body just repeats the call until it reports that every matching ZDO was visited.
        /// </summary>
        private static List<ZDO> All(string prefab)
        {
            var all = new List<ZDO>(); int start = 0;
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, all, ref start));
            return all;
        }
        /// <summary>
        /// Scans every prefab used by the blueprint or the iron entrance and keeps only ZDOs with a
        /// non-empty tag. Two ZDOs claiming the same id stop construction with an exception instead
        /// of picking one.
        /// </summary>
        internal static Dictionary<string, ZDO> Existing()
        {
            var map = new Dictionary<string, ZDO>();
            foreach (var prefab in Plan.pieces.Concat(IronEntrance.Values).Select(p => p.prefab).Distinct())
                foreach (var zdo in All(prefab))
                    if (zdo.GetString(Tag, "") is string id && id != "")
                    {
                        if (map.ContainsKey(id)) throw new InvalidDataException("Duplicate bunkhouse construction identity: " + id);
                        map.Add(id, zdo);
                    }
            return map;
        }

        /// <summary>
        /// Checks colliders in the box passed to ConstructionClearing.Overlap, lifted 2 m above the
        /// anchor, and returns the first blocking message or null. Order matters: untagged building
        /// pieces block first, then trees and logs get a directional clearing hint, then wild beech
        /// saplings, then other destructibles, then solid world layers.
        /// </summary>
        private static string Obstruction(Vector3 at)
        {
            foreach (var collider in ConstructionClearing.Overlap(at + Vector3.up * 2f, new Vector3(5f, 6f, 9f)))
            {
                if (collider.isTrigger) continue;
                var piece = collider.GetComponentInParent<Piece>();
                if (piece != null)
                {
                    var net = piece.GetComponent<ZNetView>();
                    // A piece without a valid network view, or without this construction's tag, is
                    // treated as someone else's build.
                    if (net == null || !net.IsValid() || net.GetZDO().GetString(Tag, "") == "")
                        return "The bunkhouse plot contains another building piece. Nothing was overwritten.";
                }
                // This construction's own tagged pieces, terrain, characters and dropped items
                // never block the plot.
                if (piece != null || collider.GetComponentInParent<Heightmap>() != null || collider.GetComponentInParent<Character>() != null || collider.GetComponentInParent<ItemDrop>() != null) continue;
                var tree = collider.GetComponentInParent<TreeBase>(); var log = collider.GetComponentInParent<TreeLog>();
                if (tree != null || log != null)
                {
                    // Offset from the anchor passed to the hint. For example, a log at anchor +
                    // (3, 0, −4) yields a hint built from x 3 and z −4.
                    var delta = (tree != null ? tree.transform : log.transform).position - at;
                    return NotebookModel.BunkhouseClearingHint(log != null, delta.x, delta.z);
                }
                var destructible = ConstructionClearing.WildBeech(collider);
                if (destructible) { var delta = destructible.transform.position - at; return NotebookModel.BunkhouseSaplingHint(delta.x, delta.z); }
                if (collider.GetComponentInParent<Destructible>() != null)
                    return "The bunkhouse plot contains a tree or natural obstruction. Clear the obstruction before construction continues.";
                var layer = LayerMask.LayerToName(collider.gameObject.layer);
                if (layer == "static_solid" || layer == "Default" || layer == "Default_small" || layer == "blocker")
                    return "A solid world object obstructs the bunkhouse plot. Construction is paused without overwriting it.";
            }
            return null;
        }

        /// <summary>
        /// True when the campaign site check rejects the 5 × 9 footprint, or when any no-build
        /// location contains the footprint point closest to that location's centre.
        /// </summary>
        private static bool Protected(Vector3 at, Location[] locations)
        {
            if (!CampaignBuildingSite.Allowed(at, 5f, 9f)) return true;
            foreach (var location in locations)
            {
                if (!location.m_noBuild) continue;
                var center = location.transform.position;
                // Clamps the location centre into the rectangle x ± 5, z ± 9 around the plot. For
                // example, a centre at anchor + (12, 0, 2) tests anchor + (5, 0, 2).
                var nearest = new Vector3(Mathf.Clamp(center.x, at.x - 5f, at.x + 5f), at.y, Mathf.Clamp(center.z, at.z - 9f, at.z + 9f));
                if (location.IsInside(nearest, 0f, true)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a usable plot is already saved. Otherwise it pauses with a
        /// Problem or surveys a new plot. A saved but protected plot is re-surveyed only if
        /// ConstructionRules allows it. A re-survey then returns false, so the player visits the
        /// new pin before any contribution is spent.
        /// </summary>
        internal static bool Prepare(ChapterRuntime chapter, Vector3? contributor = null)
        {
            var state = chapter.State.B04;
            if (state.HasPlot && !SettlementPresence.PlotLoaded(Anchor(state), 5, 9))
            { state.Problem = SettlementPresence.LoadingAt(Anchor(state), 5, 9, "bunkhouse"); return false; }
            var locations = Object.FindObjectsByType<Location>(FindObjectsSortMode.None);
            bool replacing = state.HasPlot;
            // An existing, unprotected plot is kept as is, and no survey runs.
            if (replacing && !Protected(Anchor(state), locations)) return true;
            if (replacing && !ConstructionRules.CanResurveyBunkhouse(chapter.State)) { state.Problem = ProtectedPlot; return false; }
            if (!SettlementPresence.Loaded(chapter.Camp)) { state.Problem = SettlementPresence.LoadingAt(chapter.Camp, 0, 0, "the landing"); return false; }
            if (!SettlementPresence.Near(chapter.Camp, 120f)) { state.Problem = "Visit Boughhaven to survey the bunkhouse plot before contributing."; return false; }
            var survey = new SettlementPresence.SurveyScene();
            // Survey bests. wooded is the obstructed flat plot with the fewest trees. graded is
            // the uneven plot with the lowest roughness, and gradeTarget is its ground level.
            Vector3? wooded = null, graded = null; int fewestTrees = int.MaxValue; float variation = float.MaxValue;
            float gradeTarget = 0f;
            // Eighteen rings from 25 m to 110 m, each with 72 headings, giving up to 1296
            // candidates.
            for (int distance = 25; distance <= 110; distance += 5) for (int step = 0; step < 72; ++step)
            {
                // PI/36 radians is 5°, so 72 steps make a full circle.
                float angle = step * Mathf.PI / 36f;
                var candidate = chapter.Camp + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                // Rejects candidates within 16 m of the yard or site, 22 m of the trading post, 24
                // m of the greenward plot, inside protected ground or overlapping the town square.
                if (Vector3.Distance(candidate, chapter.Yard) < 16f || Vector3.Distance(candidate, chapter.Site) < 16f || (chapter.State.B03?.HasPlot == true && Vector3.Distance(candidate, TradingPostConstruction.Anchor(chapter.State.B03)) < 22f) || (chapter.State.B05?.HasPlot == true && Vector3.Distance(candidate, GreenwardConstruction.Anchor(chapter.State.B05)) < 24f) || Protected(candidate, locations) || TownSquare.Overlaps(chapter.State.Square, candidate, 5f, 9f)) continue;
                float min = float.MaxValue, max = float.MinValue; bool usable = true;
                // Samples every 2 m across the width, at each survey depth. A missing height or
                // ground below 31 m rejects the whole candidate.
                for (int across = -5; across <= 5 && usable; across += 2) foreach (int depthOffset in TerrainPreparationRules.SurveyDepths)
                    if (ZoneSystem.instance.GetGroundHeight(candidate + new Vector3(across, 0f, depthOffset), out float height) && height >= 31f) { min = Mathf.Min(min, height); max = Mathf.Max(max, height); }
                    else { usable = false; break; }
                // Ground that varies by more than 4 m is never used, even with grading.
                if (!usable || max - min > 4f) continue;
                // The anchor sits 0.15 m above the highest sample, so no footprint point starts
                // below ground.
                candidate.y = max + .15f;
                // A spread above 1.8 m makes the candidate usable only after grading, and it is
                // scored rather than accepted immediately.
                if (max - min > 1.8f)
                {
                    if (survey.Plot(candidate, 5, 9))
                    {
                        int cleared = ConstructionClearing.Trees(candidate + Vector3.up * 2f, new Vector3(5f, 6f, 9f), Tag, true);
                        if (cleared >= 0 && ZoneSystem.instance.GetGroundHeight(candidate, out float average))
                        {
                            // Roughness adds 0.1 per tree to clear. For example, a 2.5 m spread
                            // with three trees scores 2.8. The grade target is the rounded ground
                            // height at the centre.
                            var grade = Mathf.Round(average); var rough = max - min + cleared * .1f;
                            if (grade >= 31f && rough < variation) { graded = candidate; variation = rough; gradeTarget = grade; }
                        }
                    }
                }
                else if (ZoneSystem.instance.GetGroundHeight(candidate + new Vector3(0f, 0f, -8f), out float rear)
                    && candidate.y - 1f - rear <= .5f && survey.Plot(candidate, 5, 9))
                {
                    if (Obstruction(candidate) != null)
                    {
                        int cleared = ConstructionClearing.Trees(candidate + Vector3.up * 2f, new Vector3(5f, 6f, 9f), Tag, true);
                        // Only positive tree counts mark a wooded fallback. A plot blocked by
                        // something other than trees is skipped.
                        if (cleared > 0 && cleared < fewestTrees) { fewestTrees = cleared; wooded = candidate; }
                        continue;
                    }
                    // The first clear, flat plot found wins immediately, with no work message.
                    return SavePlot(candidate, null, false);
                }
            }
            // Fallbacks are tried in order: a wooded flat plot before a plot that needs grading.
            if (wooded.HasValue) return SavePlot(wooded.Value, "Clear the trees and fallen logs from the marked bunkhouse plot.");
            if (graded.HasValue)
            {
                var anchor = graded.Value;
                // The saved anchor uses the rounded grade level rather than the highest sample, so
                // it matches the level the player is told to prepare.
                anchor.y = gradeTarget + .15f;
                return SavePlot(anchor, "Prepare a 10 × 18 m plot with a hoe and pickaxe at ground level " + gradeTarget.ToString("0") + " m before contributing.", true);
            }
            state.Problem = replacing
                ? "The old bunkhouse survey reaches a protected location. Visit the landing to look for a dry unprotected plot. Your materials are still yours."
                : "No empty, dry bunkhouse plot found near Boughhaven. No materials were spent; survey needs review.";
            return false;

            // Stores the plot, its grading target and the work message, then saves. A replacement
            // survey prefixes a notice to follow the new pin and returns false.
            bool SavePlot(Vector3 at, string work, bool grade = false)
            {
                state.X = at.x; state.Y = at.y; state.Z = at.z; state.HasPlot = true;
                state.NeedsGrading = grade; state.GradeTarget = grade ? gradeTarget : 0f;
                state.Problem = replacing ? "The old bunkhouse survey reached a protected location. Follow the new bunkhouse pin. " + (work ?? "Visit it before contributing.") : work;
                chapter.Save();
                return !replacing;
            }
        }
        /// <summary>
        /// Throws rather than guessing a height. Inside Tick the catch turns this into a paused
        /// Problem.
        /// </summary>
        private static float GroundAt(Vector3 position)
        {
            if (!ZoneSystem.instance.GetGroundHeight(position, out float height))
                throw new System.InvalidOperationException("Wait for the bunkhouse terrain to finish loading.");
            return height;
        }
        /// <summary>
        /// Takes the lowest ground in a 3 × 3 grid, 1 m apart, around the piece. If HearthFooting
        /// judges the piece buried, the footing moves to its rear column at z 7, with Top at the
        /// rear ground height above the anchor rounded up. Only ids listed in RearColumns may be
        /// passed here.
        /// </summary>
        private static HearthFooting SurveyFooting(ConstructionState state, ConstructionPart part)
        {
            var anchor = Anchor(state);
            var center = anchor + new Vector3(part.x, part.y, part.z);
            float lowest = float.MaxValue;
            for (int across = -1; across <= 1; ++across) for (int depth = -1; depth <= 1; ++depth)
                lowest = Mathf.Min(lowest, GroundAt(center + new Vector3(across, 0f, depth)));
            if (!HearthFooting.IsBuried(center.y, lowest)) return new HearthFooting();
            var rear = anchor + new Vector3(HearthFooting.RearColumns[part.id], 0f, 7f);
            return new HearthFooting { AtRear = true, Top = Mathf.CeilToInt(GroundAt(rear) - anchor.y) };
        }
        /// <summary>
        /// A relocated footing sits half a metre under its Top. For example, Top 2 gives an offset
        /// of (column x, 1.5, 7). Every other piece uses its blueprint offset.
        /// </summary>
        private static Vector3 Position(ConstructionState state, ConstructionPart part)
        {
            if (state.HearthFootings.TryGetValue(part.id, out var footing) && footing.AtRear)
                return Anchor(state) + new Vector3(HearthFooting.RearColumns[part.id], footing.Top - .5f, 7f);
            return Anchor(state) + new Vector3(part.x, part.y, part.z);
        }
        /// <summary>
        /// Lists Placed ids that have no tagged ZDO and lets HearthFooting decide whether they
        /// qualify for a footing rebuild. The request is withdrawn only if it belonged to this same
        /// state.
        /// </summary>
        private static void RequestFootingReview(ConstructionState state, Dictionary<string, ZDO> existing)
        {
            var missing = state.Placed.Where(id => !existing.ContainsKey(id)).ToArray();
            if (HearthFooting.MayReview(state, missing)) repairRequested = state;
            else if (repairRequested == state) repairRequested = null;
        }
        /// <summary>
        /// Spawns the piece at its computed position and yaw, claims it, and tags it with its id
        /// and the blueprint version so Existing and later upgrades can find it. The creator is set
        /// to 0, so no player owns it. A new fireplace starts with no fuel, which matches the
        /// summary's call to supply firewood.
        /// </summary>
        private static void Place(ConstructionState state, ConstructionPart part)
        {
            var prefab = ZNetScene.instance.GetPrefab(part.prefab);
            var gameObject = Object.Instantiate(prefab, Position(state, part), Quaternion.Euler(0f, part.yaw, 0f));
            var net = gameObject.GetComponent<ZNetView>(); net.ClaimOwnership(); net.GetZDO().Set(Tag, part.id); net.GetZDO().Set("rb_b04_version", Plan.version);
            gameObject.GetComponent<Piece>()?.SetCreator(0L, default(Splatform.PlatformUserID));
            var structure = gameObject.GetComponent<WearNTear>(); if (structure != null) structure.OnPlaced();
            if (part.id == "sign") SignReadability.WriteAuthored(gameObject.GetComponent<Sign>(), HouseSign);
            if (gameObject.GetComponent<Fireplace>() != null) net.GetZDO().Set(ZDOVars.s_fuel, 0f);
        }
        /// <summary>
        /// Rebuilds missing hearth footings. It succeeds only if every missing Placed id is a
        /// funded rear-column stone floor that is either already marked pending or newly qualifies.
        /// A new candidate qualifies if the stone cladding one metre above it still stands in place
        /// and a fresh survey puts its footing at the rear. New records are drafted first and
        /// stored only after every id passes, so a failure leaves HearthFootings unchanged.
        /// </summary>
        private static bool RecoverFootings(ChapterRuntime chapter, Dictionary<string, ZDO> existing, List<ConstructionPart> funded)
        {
            var state = chapter.State.B04;
            var missing = state.Placed.Where(id => !existing.ContainsKey(id)).ToArray();
            var draft = new Dictionary<string, HearthFooting>();
            foreach (var id in missing)
            {
                if (!HearthFooting.RearColumns.ContainsKey(id)) return false;
                var part = funded.SingleOrDefault(p => p.id == id && p.prefab == StoneFloor);
                if (part == null) return false;
                if (state.HearthFootings.TryGetValue(id, out var recorded))
                {
                    if (!recorded.RepairPending) return false;
                    continue;
                }
                // Single throws unless the blueprint has exactly one same-prefab piece at the same
                // x and z, one metre higher.
                var cladding = Plan.pieces.Single(p => p.prefab == part.prefab && p.x == part.x && p.z == part.z && p.y == part.y + 1f);
                if (!existing.TryGetValue(cladding.id, out var standingCladding) || standingCladding.GetPrefab() != StringExtensionMethods.GetStableHashCode(part.prefab) ||
                    Vector3.Distance(standingCladding.GetPosition(), Position(state, cladding)) > .1f) return false;
                var probe = SurveyFooting(state, part);
                if (!probe.AtRear) return false;
                probe.RepairPending = true;
                draft.Add(id, probe);
            }
            foreach (var footing in draft) state.HearthFootings.Add(footing.Key, footing.Value);
            var entries = state.HearthFootings.Where(kv => kv.Value.RepairPending).ToArray();
            // With nothing pending, recovery counts as a success only if nothing is missing
            // either.
            if (entries.Length == 0) return missing.Length == 0;
            // The pending records are saved before placing. An interrupted run then resumes from
            // them, and already-placed footings are verified instead of spawned twice.
            chapter.Save();
            foreach (var entry in entries)
            {
                var part = funded.Single(p => p.id == entry.Key && p.prefab == StoneFloor && state.Placed.Contains(p.id));
                if (!existing.TryGetValue(part.id, out var native)) Place(state, part);
                else if (native.GetPrefab() != StringExtensionMethods.GetStableHashCode(part.prefab) || Vector3.Distance(native.GetPosition(), Position(state, part)) > .1f)
                    throw new InvalidDataException("A pending bunkhouse footing moved. Review the plot before continuing.");
            }
            Physics.SyncTransforms();
            // The world is saved before the pending flags are cleared, so the ledger never claims
            // a footing that the world save lacks.
            if (!Diagnostics.Testing) ContributionNetwork.SaveWorld();
            foreach (var entry in entries) entry.Value.RepairPending = false;
            state.Problem = null;
            chapter.Save();
            return true;
        }
        /// <summary>
        /// The gate before spending materials. It needs a valid plot, a contributor within 60 m of
        /// the anchor, a loaded plot and prepared terrain. No committed piece may be missing, and
        /// nothing may obstruct the plot. It returns true only when the Problem ends up null.
        /// </summary>
        internal static bool MayContribute(ChapterRuntime chapter, Vector3? contributor = null)
        {
            if (!Prepare(chapter, contributor)) return false;
            var state = chapter.State.B04;
            // A caller-supplied position takes precedence over the local player, so checks can be
            // made for someone other than the local player.
            var reference = contributor ?? Player.m_localPlayer?.transform.position;
            if (!reference.HasValue || Vector3.Distance(reference.Value, Anchor(state)) > 60f)
            { state.Problem = "Move within 60 m of the bunkhouse plot before contributing."; return false; }
            if (!SettlementPresence.PlotLoaded(Anchor(state), 5, 9))
            { state.Problem = SettlementPresence.LoadingAt(Anchor(state), 5, 9, "bunkhouse"); return false; }
            if (!TerrainPreparation.Bunkhouse(chapter)) return false;
            var existing = Existing();
            if (state.Placed.Any(id => !existing.ContainsKey(id)))
            {
                RequestFootingReview(state, existing);
                // The message depends on whether RequestFootingReview just accepted a footing
                // rebuild for this state.
                state.Problem = repairRequested == state
                    ? "Inspecting the old hearth foundations. Retry when the stones are in place. No materials were spent."
                    : "A committed bunkhouse piece is missing. Construction review is required before spending more materials.";
                return false;
            }
            state.Problem = Obstruction(Anchor(state));
            return state.Problem == null;
        }
        /// <summary>
        /// Per-frame driver. It runs only after the rb_02_roof story step, on a loaded and prepared
        /// plot with a player within 60 m. Review mode rebuilds hearth footings. Otherwise it
        /// places the next batch of funded pieces. Every exception is caught and stored as the
        /// Problem, which pauses construction.
        /// </summary>
        internal static void Tick(ChapterRuntime chapter)
        {
            var town = chapter.State;
            var state = town.B04;
            bool review = state != null && (repairRequested == state || state.HearthFootings.Values.Any(f => f.RepairPending));
            // A completed house is skipped unless a footing review is outstanding.
            if (state == null || state.Completed && !review || !StoryRules.Unlocked(town.Story, "rb_02_roof")) return;
            if (!state.HasPlot || !SettlementPresence.PlotLoaded(Anchor(state), 5, 9)) return;
            if (!TerrainPreparation.Bunkhouse(chapter)) return;
            var funded = ConstructionRules.Funded(town, Plan.pieces, "bunkhouse", null);
            // Idle when nothing is pending and every funded piece is already placed.
            if (!review && state.Pending.Count == 0 && funded.Count == state.Placed.Count) return;
            if (!SettlementPresence.Near(Anchor(state), 60f))
            { state.Problem = "Visit the bunkhouse plot to continue building."; return; }
            if (Protected(Anchor(state), Object.FindObjectsByType<Location>(FindObjectsSortMode.None)))
            { state.Problem = ProtectedPlot; return; }
            try
            {
                var existing = Existing();
                if (review)
                {
                    var obstruction = Obstruction(Anchor(state));
                    if (obstruction != null) { state.Problem = obstruction; return; }
                    // Cleared before recovery, so a failed attempt is not retried every frame
                    // until the contribution checks request it again.
                    repairRequested = null;
                    if (!RecoverFootings(chapter, existing, funded))
                        state.Problem = "A committed bunkhouse piece is missing. Review the construction before contributing.";
                    return;
                }
                if (state.Placed.Any(id => !existing.ContainsKey(id)))
                { state.Problem = "A committed bunkhouse piece is missing. Restore the matched save or request a construction review; it will not be regenerated for free."; return; }
                var ids = funded.Select(p => p.id).ToHashSet();
                // Pending may only hold funded ids. A larger journal means the ledger and payments
                // disagree.
                if (state.Pending.Any(id => !ids.Contains(id))) throw new InvalidDataException("Placement journal exceeds funded materials.");
                var work = funded.Where(p => !state.Placed.Contains(p.id)).ToArray();
                if (work.Length == 0) return;
                // A resume means every outstanding piece was journaled and already spawned before
                // an interruption. In that case the obstruction check is skipped and the pieces
                // are only verified.
                bool resume = work.All(part => state.Pending.Contains(part.id) && existing.ContainsKey(part.id));
                if (!resume)
                {
                    var obstruction = Obstruction(Anchor(state)); if (obstruction != null) { state.Problem = obstruction; return; }
                }
                // All prefabs are checked before anything spawns, so a missing one cannot leave
                // half a batch placed.
                foreach (var part in work) if (ZNetScene.instance.GetPrefab(part.prefab) == null) throw new InvalidDataException("Missing construction prefab: " + part.prefab);
                // Footing positions are surveyed and fixed before the journal is saved, so a
                // resumed batch uses the same positions.
                foreach (var part in work.Where(p => HearthFooting.RearColumns.ContainsKey(p.id) && !existing.ContainsKey(p.id) && !state.HearthFootings.ContainsKey(p.id)))
                    state.HearthFootings.Add(part.id, SurveyFooting(state, part));
                // Write-ahead journal: Pending is saved before any spawn, so after an interruption
                // the spawned pieces are recognised by their tags.
                state.Pending = work.Select(p => p.id).ToList();
                chapter.Save();
                if (state.Placed.Count == 0 && !resume)
                    // Clear only a still-unclaimed marked plot. A matching repair may
                    // legitimately precede the first recorded piece; the existing ZDO
                    // check below remains the gate for replacing an occupied footprint.
                    ConstructionGround.Clear(Anchor(state), ConstructionGround.HouseCells(Anchor(state), Plan));
                foreach (var part in work)
                {
                    // An already-tagged piece must have the same prefab within 0.1 m. The only
                    // exception is the original rear beds, which keep their older position.
                    if (existing.TryGetValue(part.id, out var native))
                        { if (native.GetPrefab() != StringExtensionMethods.GetStableHashCode(part.prefab) || (Vector3.Distance(native.GetPosition(), Position(state, part)) > .1f && !IsOriginalRearBed(state, part, native))) throw new InvalidDataException("A pending bunkhouse piece moved; review its placement before resuming."); continue; }
                    Place(state, part);
                }
                Physics.SyncTransforms();
                // The world save comes before Placed is committed. After a crash the pieces then
                // either exist and resume, or Pending still lists them.
                if (!Diagnostics.Testing) ContributionNetwork.SaveWorld();
                state.Placed.UnionWith(state.Pending); state.Pending.Clear();
                // Completed is set only when every blueprint piece is placed.
                state.Completed = state.Placed.Count == Plan.pieces.Count; state.Problem = null; chapter.Save();
            }
            catch (System.Exception exception)
            { state.Problem = exception.GetBaseException().Message; chapter.Save(); Plugin.Instance.LogWarning("bunkhouse construction paused: " + state.Problem); }
        }

        /// <summary>
        /// The town-page status: piece count or completion note, current phase, paid versus
        /// required materials, and either the current Problem or a hint about the plot pin.
        /// </summary>
        internal static string Summary(ChapterState town)
        {
            var state = town.B04; if (state == null) return "bunkhouse construction ledger is loading.";
            var built = state.Completed ? "Complete — supply firewood and assign beds." : state.Placed.Count + " / 200 pieces built";
            var stages = new[] { "Awaiting materials", "Foundations", "Frame", "Roof", "Furnishings" };
            // The phase is the highest stage among placed pieces, or 0 ("Awaiting materials") when
            // nothing is placed.
            int stage = Plan.pieces.Where(p => state.Placed.Contains(p.id)).Select(p => p.stage).DefaultIfEmpty(0).Max();
            return "COMMUNAL BUNKHOUSE · " + built + "\nPhase: " + stages[stage] + "\n" + string.Join(", ", ConstructionRules.Resources.Select(r => ConstructionRules.Paid(town, r) + " / " + ChapterRules.Required("bunkhouse", r) + " " + r)) +
                (state.LegacyCompleted ? "\nEarlier cabin repair is preserved; the bunkhouse is an optional expansion." : "") + "\n" + (state.Problem ?? (state.HasPlot ? "Find the bunkhouse map pin." : "The first contribution surveys an empty plot."));
        }

        /// <summary>
        /// The alternative iron entrance is a second embedded blueprint, keyed by the same ids as
        /// the wooden entrance pieces it replaces.
        /// </summary>
        private static Dictionary<string, ConstructionPart> ReadIronEntrance()
        {
            using (var s = typeof(Plugin).Assembly.GetManifestResourceStream("FenraTro.B04IronEntrance.json"))
            using (var r = new StreamReader(s)) return JsonConvert.DeserializeObject<ConstructionPlan>(r.ReadToEnd()).pieces.ToDictionary(p => p.id);
        }
        /// <summary>
        /// Requires the prefab and a position within 0.16 m of the slot. Yaw is not checked.
        /// </summary>
        private static bool AtEntranceSlot(ConstructionState house, ConstructionPart part, ZDO zdo) =>
            zdo.GetPrefab() == StringExtensionMethods.GetStableHashCode(part.prefab) && Vector3.Distance(zdo.GetPosition(), Position(house, part)) <= .16f;
        /// <summary>
        /// Adds a yaw tolerance of 5° to the slot check.
        /// </summary>
        private static bool FitsEntrance(ConstructionState house, ConstructionPart part, ZDO zdo) =>
            AtEntranceSlot(house, part, zdo) && Quaternion.Angle(zdo.GetRotation(), Quaternion.Euler(0f, part.yaw, 0f)) <= 5f;
        /// <summary>
        /// The iron variant is recognised by the prefab of the ZDO tagged "door".
        /// </summary>
        private static bool HasIronDoor(Dictionary<string, ZDO> existing) =>
            existing.TryGetValue("door", out var native) && native.GetPrefab() == StringExtensionMethods.GetStableHashCode(IronEntrance["door"].prefab);
        /// <summary>
        /// Records a rebuilt entrance all at once. The variant is iron if an iron door is tagged or
        /// stands at the door slot. Each entrance id then needs exactly one fitting piece of that
        /// variant and no piece at the other variant's slot. Pieces that are already tagged must be
        /// the same ZDO. Untagged pieces must be recordable by this builder. Nothing is tagged
        /// unless every id passes.
        /// </summary>
        private static string RecordEntrance(ConstructionState house, Dictionary<string, ZDO> existing, List<ZDO> nearby, long builder, ref int recorded)
        {
            if (!IronEntrance.Keys.All(house.Placed.Contains))
                return "The saved bunkhouse project is missing entrance records. Review its construction ledger.";
            bool ironDoor = HasIronDoor(existing) || nearby.Any(z => AtEntranceSlot(house, IronEntrance["door"], z));
            var staged = new Dictionary<string, ZDO>();
            foreach (var wood in Plan.pieces.Where(p => IronEntrance.ContainsKey(p.id)))
            {
                var iron = IronEntrance[wood.id];
                var expected = ironDoor ? iron : wood;
                var other = ironDoor ? wood : iron;
                var candidates = nearby.Where(z => AtEntranceSlot(house, expected, z)).ToArray();
                bool ready = candidates.Length == 1 && FitsEntrance(house, expected, candidates[0]) && !nearby.Any(z => AtEntranceSlot(house, other, z));
                // A tagged id must be the same ZDO that stands in the slot. An untagged one is
                // staged only if CanRecordRepair accepts it. Every other case fails.
                if (ready && existing.TryGetValue(wood.id, out var native)) ready = native.m_uid == candidates[0].m_uid;
                else if (ready && CanRecordRepair(candidates[0], builder)) staged.Add(wood.id, candidates[0]);
                else ready = false;
                if (!ready)
                    return ironDoor ? "Finish the iron entrance before recording it. Fit the gate, raised half wall and both short beams. Remove the old frame and use your own hammer pieces."
                        : "Repair the wooden entrance or fit the four-piece iron entrance, then record it here.";
            }
            // The counter is shared with RegisterFurnishings, so entrance pieces count toward its
            // "Recorded N" total.
            foreach (var entry in staged) { RecordRepair(entry.Key, entry.Value, existing); ++recorded; }
            return null;
        }
        /// <summary>
        /// Ground-level wood floors with |x| ≤ 3 and z from −5 to 1. These bunkroom floors may be
        /// rebuilt in stone.
        /// </summary>
        private static bool ReinforceableFloor(ConstructionPart part) =>
            part.prefab == "wood_floor" && part.y == 0f && Mathf.Abs(part.x) <= 3f && part.z >= -5f && part.z <= 1f;
        /// <summary>
        /// A stone replacement sits 0.43 m lower than the wood floor it replaces.
        /// </summary>
        private static Vector3 StonePosition(ConstructionState house, ConstructionPart part) => Position(house, part) + Vector3.down * .43f;
        /// <summary>
        /// Accepts the blueprint prefab anywhere. It also accepts a stone floor within 0.12 m of
        /// the lowered position when the blueprint piece is a bunkroom floor.
        /// </summary>
        private static bool MatchesCompletedPiece(ConstructionState house, ConstructionPart part, ZDO native) =>
            native.GetPrefab() == StringExtensionMethods.GetStableHashCode(part.prefab) ||
            (ReinforceableFloor(part) && native.GetPrefab() == StringExtensionMethods.GetStableHashCode(StoneFloor) && Vector3.Distance(native.GetPosition(), StonePosition(house, part)) <= .12f);
        /// <summary>
        /// True for any tagged wood floor, or for a tagged stone floor whose id is a bunkroom
        /// floor. Hearth-footing stone floors therefore do not count.
        /// </summary>
        internal static bool IsBunkroomFloor(ZDO support)
        {
            if (support == null) return false; var id = support.GetString(Tag, "");
            if (id.Length == 0) return false;
            if (support.GetPrefab() == StringExtensionMethods.GetStableHashCode("wood_floor")) return true;
            return support.GetPrefab() == StringExtensionMethods.GetStableHashCode(StoneFloor) && Plan.pieces.Any(p => p.id == id && ReinforceableFloor(p));
        }
        /// <summary>
        /// A piece can be adopted only if this builder created it, it is not in use, and it carries
        /// no tag from this or the other construction and town-square ledgers.
        /// </summary>
        private static bool CanRecordRepair(ZDO zdo, long builder) =>
            zdo.GetLong(ZDOVars.s_creator, 0L) == builder && zdo.GetInt(ZDOVars.s_inUse, 0) == 0 && zdo.GetString(Tag, "") == "" &&
            zdo.GetString("rb_square_part", "") == "" && zdo.GetString("rb_b03_construction", "") == "" && zdo.GetString("rb_b05_construction", "") == "";
        /// <summary>
        /// Takes ownership before writing the tag. Adding to the shared map lets later checks in
        /// the same call, including verification, see the piece.
        /// </summary>
        private static void RecordRepair(string id, ZDO zdo, Dictionary<string, ZDO> existing)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(Tag, id); zdo.Set("rb_b04_version", Plan.version); existing.Add(id, zdo);
        }
        /// <summary>
        /// Lets a player standing within 9 m of the anchor adopt their own hammer-built
        /// replacements for beds, chests, signs, the entry ramp, bunkroom floors and the entrance.
        /// It requires the whole blueprint to be built with no batch pending, and it refuses if any
        /// of these pieces disagrees with the saved project. It returns a message listing what was
        /// recorded and what is still missing.
        /// </summary>
        internal static string RegisterFurnishings(ChapterRuntime chapter, Vector3 inspector, long builder)
        {
            var house = chapter.State.B04;
            if (house?.Completed != true || !house.HasPlot || house.Pending.Count != 0) return "Finish the shared bunkhouse before recording repairs.";
            var anchor = Anchor(house);
            if (builder == 0L || Vector3.Distance(inspector, anchor) > 9f) return "Stand inside the bunkhouse to record your repairs.";
            if (!SettlementPresence.PlotLoaded(anchor, 5, 9)) return "Wait for the bunkhouse to load, then check the repairs again.";
            var existing = Existing();
            var wanted = Plan.pieces.Where(p => p.prefab == "bed" || p.prefab == "piece_chest_wood" || p.prefab == "sign" || p.id == "entry_ramp" || ReinforceableFloor(p)).ToArray();
            if (wanted.Any(p => !house.Placed.Contains(p.id) || (existing.TryGetValue(p.id, out var saved) && !MatchesCompletedPiece(house, p, saved))))
                return "A piece disagrees with the saved bunkhouse project. Review the matched save before recording repairs.";
            var nearby = new List<ZDO>();
            // Collects the ZDOs in the anchor's zone sectors, where replacement candidates are
            // searched.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(anchor), new SimulationDistance(1, 0, true), nearby, null);
            var missing = new List<string>(); int added = 0;
            var entrance = RecordEntrance(house, existing, nearby, builder, ref added);
            foreach (var part in wanted)
            {
                if (existing.ContainsKey(part.id)) continue;
                var position = Position(house, part); var rotation = Quaternion.Euler(0f, part.yaw, 0f);
                // A replacement must be the same prefab within 0.4 m. A bunkroom floor may instead
                // be a stone floor at the lowered position.
                var candidates = nearby.Where(z => z.GetPrefab() == StringExtensionMethods.GetStableHashCode(part.prefab) && Vector3.Distance(z.GetPosition(), position) <= .4f).ToArray();
                if (candidates.Length == 0 && ReinforceableFloor(part))
                    candidates = nearby.Where(z => z.GetPrefab() == StringExtensionMethods.GetStableHashCode(StoneFloor) && MatchesCompletedPiece(house, part, z)).ToArray();
                // Exactly one candidate is required, within 10° of the blueprint yaw and
                // recordable by this builder. Anything else is reported as missing.
                if (candidates.Length != 1 || Quaternion.Angle(candidates[0].GetRotation(), rotation) > 10f || !CanRecordRepair(candidates[0], builder)) { missing.Add(part.id.Replace("_", " ")); continue; }
                RecordRepair(part.id, candidates[0], existing); ++added;
            }
            // Verification may change Problem. The chapter is saved only when it does.
            var before = house.Problem; bool complete = VerifyCompletedPieces(house, existing); if (before != house.Problem) chapter.Save();
            var prefix = added == 0 ? "" : $"Recorded {added} of your replacement pieces. ";
            if (entrance != null) prefix += entrance + " ";
            if (missing.Count > 0) return prefix + "Still missing " + string.Join(", ", missing) + ". Match the original position and facing with your hammer, then check here.";
            if (entrance != null) return prefix.TrimEnd();
            return prefix + (complete ? "All 200 bunkhouse pieces are recorded." : "Other bunkhouse structural pieces still need repair.");
        }

        /// <summary>
        /// Beds 3 and 4 from blueprint versions 1 and 2 stood at x ∓3, z 1.5 with no rotation. Tick
        /// tolerates them there instead of reporting a moved piece.
        /// </summary>
        private static bool IsOriginalRearBed(ConstructionState house, ConstructionPart part, ZDO saved)
        {
            if (part.id != "bed_3" && part.id != "bed_4") return false;
            int legacy = saved.GetInt("rb_b04_version", 0);
            if (legacy != 1 && legacy != 2) return false;
            if (saved.GetString(Tag, "") != part.id || saved.GetPrefab() != StringExtensionMethods.GetStableHashCode("bed")) return false;
            var original = Anchor(house) + new Vector3(part.id == "bed_3" ? -3f : 3f, part.y, 1.5f);
            return Vector3.Distance(saved.GetPosition(), original) < .05f && Quaternion.Angle(saved.GetRotation(), Quaternion.identity) < 1f;
        }
        /// <summary>
        /// Moves a sign from versions 1–3 to the current blueprint position. There must be exactly
        /// one tagged sign, facing 180°, at one of the two known older offsets. Its text is
        /// replaced only if it still reads the original wording, so a player's edits are kept.
        /// </summary>
        private static void UpgradeSign(ConstructionState house, IEnumerable<ZDO> taggedSigns)
        {
            if (!house.Placed.Contains("sign") && !house.Pending.Contains("sign")) return;
            var matches = taggedSigns.ToArray();
            if (matches.Length != 1) return;
            var zdo = matches[0];
            int version = zdo.GetInt("rb_b04_version", 0);
            if (version < 1 || version >= 4 || zdo.GetPrefab() != StringExtensionMethods.GetStableHashCode("sign") || Quaternion.Angle(zdo.GetRotation(), Quaternion.Euler(0f, 180f, 0f)) > 1f) return;
            var origin = Anchor(house);
            var relative = zdo.GetPosition() - origin;
            bool knownOldSign = Vector3.Distance(relative, new Vector3(-2f, 1.5f, -4.18f)) <= .05f ||
                Vector3.Distance(relative, new Vector3(-3f, 1.6f, -4.22f)) <= .05f;
            if (!knownOldSign) return;
            var recordedSign = Plan.pieces.Single(p => p.id == "sign");
            zdo.SetPosition(origin + new Vector3(recordedSign.x, recordedSign.y, recordedSign.z));
            if (SignReadability.Default(zdo.GetString(ZDOVars.s_text, "").Replace("\r\n", "\n")) == OriginalSign) zdo.Set(ZDOVars.s_text, HouseSign);
            zdo.Set("rb_b04_version", Plan.version);
        }

        /// <summary>
        /// Migrates tagged pieces around the plot. It upgrades the sign and the version-1 mounts
        /// listed in OriginalMounts, then mounts a settlement banner and moves matching NPC bases
        /// to it.
        /// </summary>
        internal static void Upgrade(ConstructionState house, long world)
        {
            var origin = Anchor(house); var nearby = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(origin), new SimulationDistance(1, 0, true), nearby, null);
            var byTag = nearby.ToLookup(z => z.GetString(Tag, ""));
            UpgradeSign(house, byTag["sign"]);
            foreach (var old in OriginalMounts)
            {
                // A mount is migrated only when it is exactly one version-1 ZDO at its old offset
                // and yaw. Anything else is left untouched.
                if (!house.Placed.Contains(old.part) && !house.Pending.Contains(old.part)) continue;
                var matches = byTag[old.part].ToArray();
                if (matches.Length != 1) continue;
                var zdo = matches[0]; var recorded = Plan.pieces.Single(p => p.id == old.part);
                if (zdo.GetInt("rb_b04_version", 0) != 1 || zdo.GetPrefab() != StringExtensionMethods.GetStableHashCode(old.prefab) ||
                    Vector3.Distance(zdo.GetPosition(), origin + old.location) > .05f || Quaternion.Angle(zdo.GetRotation(), Quaternion.Euler(0f, old.yaw, 0f)) > 1f) continue;
                zdo.SetPrefab(StringExtensionMethods.GetStableHashCode(recorded.prefab));
                zdo.SetPosition(origin + new Vector3(recorded.x, recorded.y, recorded.z));
                zdo.SetRotation(Quaternion.Euler(0f, recorded.yaw, 0f));
                zdo.Set("rb_b04_version", Plan.version);
                Jotunn.Logger.LogInfo("Updated bunkhouse part " + old.part);
            }
            // A banner is moved only when the "-rb-align-b04-banner" argument names this world id,
            // the game is not a dedicated server, and the house is complete.
            var args = System.Environment.GetCommandLineArgs(); int alignAt = System.Array.IndexOf(args, "-rb-align-b04-banner");
            var target = origin + new Vector3(4.26f, 2.95f, 1.0f); var rotation = Quaternion.Euler(0f, 180f, 0f);
            var original = origin + new Vector3(4.5122f, 1.4861f, .3889f);
            var originalRotation = Quaternion.Euler(0f, 157.5f, 0f);
            var banners = nearby.Where(z => z.GetPrefab() == StringExtensionMethods.GetStableHashCode("vnpc_settlement_banner")).ToArray();
            bool alignRequested = alignAt >= 0 && alignAt + 1 < args.Length && long.TryParse(args[alignAt + 1], out long targeted) &&
                targeted == world && !ZNet.instance.IsDedicated() && house.Completed;
            // A banner already flagged and sitting at the target is reused. Otherwise, when
            // alignment was requested, a player-created banner at the original pose is chosen.
            // Exactly one match is required.
            var aligned = banners.Where(z => z.GetBool("rb_b04_mounted_banner", false) && Vector3.Distance(z.GetPosition(), target) < .06f && Quaternion.Angle(z.GetRotation(), rotation) < 1f).ToArray();
            bool apply = aligned.Length == 0 && alignRequested;
            if (apply) aligned = banners.Where(z => z.GetLong(ZDOVars.s_creator, 0L) != 0L && Vector3.Distance(z.GetPosition(), original) < .06f && Quaternion.Angle(z.GetRotation(), originalRotation) < 1f).ToArray();
            if (aligned.Length != 1) return;
            var banner = aligned[0];
            if (apply)
            {
                banner.SetPosition(target); banner.SetRotation(rotation); banner.Set("rb_b04_mounted_banner", true);
                Jotunn.Logger.LogInfo("Aligned the existing bunkhouse settlement banner " + banner.m_uid);
            }
            // NPC bases sit 1.5 m in front of the banner. At yaw 180° forward is (0, 0, −1), so
            // the base point is target + (0, 0, −1.5).
            var basePoint = target + rotation * Vector3.forward * 1.5f;
            var oldBasePoint = original + originalRotation * Vector3.forward * 1.5f;
            foreach (var resident in All("VNPC_Viking"))
            {
                if (!resident.GetBool("vnpc_has_base", false)) continue;
                var residentBase = resident.GetVec3("vnpc_base", Vector3.zero);
                // Residents already based at the new point are refreshed. Residents at the old
                // point are moved only in the run that just aligned the banner.
                if (Vector3.Distance(residentBase, basePoint) <= .06f || (apply && Vector3.Distance(residentBase, oldBasePoint) <= .06f))
                {
                    resident.Set("vnpc_base", basePoint);
                    resident.Set("vnpc_base_user", banner.m_uid.UserID);
                    resident.Set("vnpc_base_id", (long)banner.m_uid.ID);
                }
            }
        }

        /// <summary>
        /// Read once when the class is first used. Every entrance lookup above relies on it.
        /// </summary>
        private static readonly Dictionary<string, ConstructionPart> IronEntrance = ReadIronEntrance();

        /// <summary>
        /// The version-1 prefab, offset and yaw of each migrated piece. Upgrade uses these to
        /// recognise untouched old mounts before rewriting them to their blueprint entries.
        /// </summary>
        private static readonly (string part, string prefab, Vector3 location, float yaw)[] OriginalMounts = {
            ("entry_ramp", "wood_roof", new Vector3(0f, -1f, -7f), 180f), ("part_171", "wood_wall_roof_a", new Vector3(-3f, 3f, -4f), 0f), ("part_172", "wood_wall_roof_a", new Vector3(-1f, 4f, -4f), 0f),
            ("part_173", "wood_wall_roof_a", new Vector3(1f, 4f, -4f), 180f), ("part_174", "wood_wall_roof_a", new Vector3(3f, 3f, -4f), 180f), ("part_175", "wood_wall_half", new Vector3(-1f, 3.5f, -4f), 0f),
            ("part_176", "wood_wall_half", new Vector3(1f, 3.5f, -4f), 0f), ("part_180", "wood_pole", new Vector3(-2f, 6.5f, 4f), 0f), ("part_182", "wood_pole", new Vector3(2f, 6.5f, 4f), 0f) };
    }
}
