/*
 * Builds and maintains a fixed trading-post structure in the shared world and runs it from the
 * chapter state in chapter.State.B03. Plan loads and checks a 130-piece embedded blueprint.
 * Prepare and MayContribute survey a plot and decide whether materials may be paid. Tick places
 * each funded piece at the anchor, recording ids in Pending and saving before spawning, then
 * moving them into Placed after the world is saved. Once every piece exists, MoveBrokk moves the
 * single supplier NPC to the counter. UpgradeEntrances and the Sign patch migrate older entrances,
 * sign text and sign author in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using HarmonyLib;
using UnityEngine;

namespace FenraTro
{
    internal static class TradingPostConstruction
    {
        /// <summary>
        /// ZDO string key whose value is a piece's blueprint id; it is how placed parts are found,
        /// counted and matched to the plan. Untagged objects read as "".
        /// </summary>
        internal const string Tag = "rb_b03_construction";
        internal const string Quest = "rb_b03_trading_post";
        /// <summary>
        /// Project key shared by funding requirements, deposit transfers, contributions and the
        /// campaign site checks.
        /// </summary>
        internal const string Project = "trading_post";
        /// <summary>
        /// Exact text the spawned sign carries; NeedsSignAuthor compares against it character for
        /// character.
        /// </summary>
        const string ShopSignText = "<color=white>Brokk's\nTrading Post";
        /// <summary>
        /// Older sign text that UpgradeEntrances replaces with ShopSignText when it is found
        /// unchanged.
        /// </summary>
        const string PreviousShopSign = "Brokk's trading post\nFair coin, sound timber\nShared work — common shelter";
        /// <summary>
        /// Lazily filled by Plan, and only after validation passes, so a failed load is retried on
        /// the next access.
        /// </summary>
        static ConstructionPlan plan;

        /// <summary>
        /// Validation rejects a plan that does not have exactly 130 pieces with 130 distinct ids
        /// and exactly one "counter_top" (Counter relies on First finding it). It also rejects a
        /// plan whose summed cost of any resource differs from ChapterRules.Required for the
        /// project. Every failure throws InvalidDataException to the caller.
        /// </summary>
        internal static ConstructionPlan Plan
        {
            get
            {
                if (plan != null) return plan;
                using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("FenraTro.B03.json");
                using var reader = new StreamReader(stream);
                var loaded = JsonConvert.DeserializeObject<ConstructionPlan>(reader.ReadToEnd());
                // A null plan or null piece list makes the left side null, which is never equal to
                // 130, so it also throws.
                if (loaded?.pieces?.Count != 130
                    || loaded.pieces.Select(p => p.id).Distinct().Count() != 130
                    || loaded.pieces.Count(p => p.id == "counter_top") != 1)
                    throw new InvalidDataException("trading post blueprint identity validation failed.");
                foreach (string resource in ConstructionRules.Resources)
                    if (loaded.pieces.Sum(p => p.Cost(resource)) != ChapterRules.Required(Project, resource))
                        throw new InvalidDataException("trading post blueprint and funding requirements disagree.");
                // Caches and returns in one step; later calls skip loading entirely.
                return plan = loaded;
            }
        }

        /// <summary>
        /// Saved plot origin; every blueprint offset is added to it.
        /// </summary>
        internal static Vector3 Anchor(ConstructionState state) { return new Vector3(state.X, state.Y, state.Z); }

        /// <summary>
        /// Runs only on a dedicated server. It returns the platform id of the first ready peer
        /// whose own character ZDO carries a nonzero player id, which has a player-list entry with
        /// a valid user id, and whose resolved story key made a committed transfer to this project
        /// with that character. Otherwise it returns null.
        /// </summary>
        internal static string ContributorPlatformId(ChapterState town)
        {
            if (!ZNet.instance.IsDedicated()) return null;
            var players = ZNet.instance.GetPlayerList();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                var player = ZDOMan.instance.GetZDO(peer.m_characterID);
                // Requiring the peer to own the ZDO ties the character to this connection rather
                // than a stale or foreign object.
                if (player == null || player.GetOwner() != peer.m_uid) continue;
                long character = player.GetLong(ZDOVars.s_playerID);
                var info = players.FirstOrDefault(p => p.m_characterID == peer.m_characterID);
                // Re-comparing the character id rejects a default result when no player-list entry
                // matched.
                if (character == 0 || info.m_characterID != peer.m_characterID || !info.m_userInfo.m_id.IsValid) continue;
                var context = TravBridge.Call(TravBridge.Host, "Resolve", peer.m_uid);
                if (context != null && town.Deposits.Transfers.Values.Any(t =>
                        t.Target == Project && t.Status == "committed"
                        && t.Character == character && t.Player == StoryService.Key(context)))
                    return info.m_userInfo.m_id.ToString();
            }
            return null;
        }

        /// <summary>
        /// True only for the tagged trading-post sign that still has the placeholder author "host"
        /// and the exact current text; a null ZDO gives false.
        /// </summary>
        internal static bool NeedsSignAuthor(ZDO sign)
        {
            return sign != null && sign.GetString(Tag) == "sign" && sign.GetString(ZDOVars.s_author) == "host"
                && sign.GetString(ZDOVars.s_text) == ShopSignText;
        }

        /// <summary>
        /// Scans ZDOs in the sectors around the anchor's zone and groups them by tag. The old sign
        /// text is replaced. Then, for the two ramps and the delivery door, a piece is migrated
        /// only when it is the single match and still fits the version-2 layout: version 2, old
        /// prefab, within 0.1 m of the blueprint position and within 1° of the old yaw. Anything
        /// else is left untouched.
        /// </summary>
        internal static void UpgradeEntrances(ConstructionState shop)
        {
            Vector3 anchor = Anchor(shop);
            var all = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(anchor), new SimulationDistance(1, 0, true), all);
            // A lookup returns an empty sequence for absent keys, so missing parts simply yield
            // zero matches.
            var byTag = all.ToLookup(z => z.GetString(Tag));
            if (shop.Placed.Contains("sign") || shop.Pending.Contains("sign"))
            {
                var sign = byTag["sign"].ToArray();
                // Zero or several tagged signs, or a non-sign prefab, leave the text alone.
                if (sign.Length == 1 && sign[0].GetPrefab() == "sign".GetStableHashCode())
                {
                    // Line endings are normalised so a sign saved with CRLF still matches the LF
                    // constant.
                    string text = sign[0].GetString(ZDOVars.s_text).Replace("\r\n", "\n");
                    if (text == PreviousShopSign || text == SignReadability.Default(PreviousShopSign))
                        sign[0].Set(ZDOVars.s_text, ShopSignText);
                }
            }
            foreach (var part in Plan.pieces.Where(p => p.id == "front_ramp" || p.id == "loading_ramp" || p.id == "delivery_door"))
            {
                if (!shop.Placed.Contains(part.id) && !shop.Pending.Contains(part.id)) continue;
                var existing = byTag[part.id].ToArray();
                // Skips on zero or duplicate matches, so ambiguous pieces are never rewritten.
                if (existing.Length != 1) continue;
                var piece = existing[0];
                int version = piece.GetInt("rb_b03_version");
                Vector3 expected = anchor + new Vector3(part.x, part.y, part.z);
                bool door = part.id == "delivery_door";
                string prefab = door ? "wood_door" : "wood_roof";
                // In the version-2 layout the door stood at a fixed 90° and used the wood_door
                // prefab; ramps used the blueprint yaw with wood_roof.
                float yaw = door ? 90f : part.yaw;
                if (version != 2 || piece.GetPrefab() != prefab.GetStableHashCode()
                    || Vector3.Distance(piece.GetPosition(), expected) > 0.1f
                    || Quaternion.Angle(piece.GetRotation(), Quaternion.Euler(0f, yaw, 0f)) > 1f) continue;
                if (door)
                {
                    piece.SetRotation(Quaternion.Euler(0f, part.yaw, 0f));
                    int state = piece.GetInt(ZDOVars.s_state);
                    // Open states 1 and -1 are negated after the door turns to the blueprint yaw;
                    // a closed door (0) keeps its state.
                    if (state == 1 || state == -1) piece.Set(ZDOVars.s_state, -state);
                }
                else piece.SetPrefab(part.prefab.GetStableHashCode());
                // Stamping the current plan version means a migrated piece fails the version-2
                // check on later runs.
                piece.Set("rb_b03_version", Plan.version);
            }
        }

        /// <summary>
        /// Gathers every ZDO of one prefab world-wide; the iterative call advances cursor and is
        /// repeated until it reports completion.
        /// </summary>
        static List<ZDO> All(string prefab)
        {
            var result = new List<ZDO>();
            int cursor = 0;
            // The server has authoritative, non-loaded ZDOs. FindObjectsOfType
            // only sees loaded Unity components and would make "missing"
            // ambiguous.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, result, ref cursor)) { }
            return result;
        }

        /// <summary>
        /// Maps each tag value to its ZDO across all prefabs the blueprint uses, ignoring untagged
        /// objects. Two objects claiming one id throw, because placed/missing checks and
        /// MoveBrokk's piece count would otherwise be ambiguous.
        /// </summary>
        internal static Dictionary<string, ZDO> Existing()
        {
            var result = new Dictionary<string, ZDO>();
            foreach (string prefab in Plan.pieces.Select(p => p.prefab).Distinct())
                foreach (var zdo in All(prefab))
                {
                    string key = zdo.GetString(Tag);
                    if (key == "") continue;
                    if (result.ContainsKey(key))
                        throw new InvalidDataException("Duplicate trading post part identity: " + key);
                    result.Add(key, zdo);
                }
            return result;
        }

        /// <summary>
        /// Returns the first blocking reason inside the overlap box offset (1,2,0) from the anchor
        /// with extents (5,5,6), or null when nothing blocks. Triggers, this project's own tagged
        /// pieces, terrain, characters and item drops pass; foreign pieces, trees or destructibles,
        /// and solid-layer colliders stop it.
        /// </summary>
        static string Obstruction(Vector3 at)
        {
            foreach (Collider hit in ConstructionClearing.Overlap(at + new Vector3(1f, 2f, 0f), new Vector3(5f, 5f, 6f)))
            {
                if (hit.isTrigger) continue;
                var piece = hit.GetComponentInParent<Piece>();
                var pieceView = piece == null ? null : piece.GetComponent<ZNetView>();
                // Accept exactly the campaign supplier standing at its counter;
                // unknown pieces, walls, doors, chests, terrain and world solids
                // still block construction below.
                if (ChapterRuntime.Current?.State?.B03?.Completed == true
                    && pieceView != null && pieceView.IsValid()
                    && pieceView.GetZDO().GetString("tsn_profile") == "rpg_supply"
                    && Vector3.Distance(pieceView.GetZDO().GetPosition(), at + new Vector3(0f, 0.1f, 0.8f)) < 0.3f)
                    continue;
                if (piece != null)
                {
                    var view = piece.GetComponent<ZNetView>();
                    // A piece without a valid view, or without a tag, is foreign and blocks;
                    // tagged pieces fall through so a partly built post does not block itself.
                    if (view == null || !view.IsValid() || view.GetZDO().GetString(Tag) == "") return "Another building piece occupies the trading-post plot. Nothing was overwritten.";
                }
                // Any piece reaching here is tagged; it passes along with terrain, creatures and
                // loose items.
                if (piece != null || hit.GetComponentInParent<Heightmap>() != null
                    || hit.GetComponentInParent<Character>() != null || hit.GetComponentInParent<ItemDrop>() != null)
                    continue;
                // A naturally generated tree is clearable vegetation, not a
                // solid building, player object, or private area.
                if (hit.GetComponentInParent<TreeBase>() != null || hit.GetComponentInParent<TreeLog>() != null
                    || hit.GetComponentInParent<Destructible>() != null)
                    return "Clear the tree or natural obstruction before building the post.";
                string layer = LayerMask.LayerToName(hit.gameObject.layer);
                // Only these layers block; colliders on other layers are ignored.
                if (layer == "static_solid" || layer == "Default" || layer == "Default_small" || layer == "blocker")
                    return "A solid world object obstructs the trading post. Construction is paused.";
            }
            return null;
        }

        /// <summary>
        /// Ensures B03 has a plot and returns whether it does. A saved plot is kept if the campaign
        /// site still allows it. Otherwise a new survey runs only if CanResurvey permits. A survey
        /// picks the first clear candidate. Failing that, it picks the candidate with the fewest
        /// clearable trees, then falls back to TradeSitePreparation.Reserve. Each failure leaves a
        /// message in Problem.
        /// </summary>
        internal static bool Prepare(ChapterRuntime chapter, Vector3? contributor = null)
        {
            var shop = chapter.State.B03;
            if (shop.HasPlot)
            {
                // The +right offset with a 5 by 7 footprint is the plot shape reused by every
                // site, load and overlap check here.
                if (CampaignBuildingSite.Allowed(Anchor(shop) + Vector3.right, 5f, 7f))
                    return true;
                if (!CampaignBuildingSite.CanResurvey(chapter.State, Project, shop))
                {
                    shop.Problem = "Campaign buildings need a clear plot at least 100 m from the sacrificial stones. No new materials were spent.";
                    return false;
                }
            }
            if (!SettlementPresence.Loaded(chapter.Camp))
            {
                shop.Problem = SettlementPresence.LoadingAt(chapter.Camp, 0, 0, "the landing");
                return false;
            }
            if (!SettlementPresence.Near(chapter.Camp, 120f))
            {
                shop.Problem = "Visit Boughhaven before surveying the trading post.";
                return false;
            }
            // One survey scene serves every candidate and the Reserve fallback.
            var scene = new SettlementPresence.SurveyScene();

            Vector3? best = null;
            int bestTrees = int.MaxValue;
            var protectedLocations = UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None);
            var privateAreas = UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None);
            foreach (Vector3 p in TownSquare.ServicePlots(chapter, false))
            {
                Vector3 plot = p;
                // Candidates must avoid the town square and protected areas and keep their
                // distance: 16 m from the yard, 18 m from the site, 22 m from a bunkhouse anchor
                // and 24 m from a greenward anchor.
                if (TownSquare.Overlaps(chapter.State.Square, plot + Vector3.right, 5f, 7f)
                    || !TradeSitePreparation.OutsideProtected(plot, false, protectedLocations, privateAreas)
                    || Utils.DistanceXZ(plot, chapter.Yard) < 16f || Utils.DistanceXZ(plot, chapter.Site) < 18f
                    || (chapter.State.B04.HasPlot && Utils.DistanceXZ(plot, BunkhouseConstruction.Anchor(chapter.State.B04)) < 22f)
                    || (chapter.State.B05.HasPlot && Utils.DistanceXZ(plot, GreenwardConstruction.Anchor(chapter.State.B05)) < 24f)) continue;
                float low = float.MaxValue, high = float.MinValue;
                bool level = true;
                // Samples a 6 by 7 grid (x −4..6, z −6..6, step 2), 42 points; any point without
                // ground or below height 31 marks the plot unusable.
                for (int x = -4; x <= 6; x += 2)
                    for (int z = -6; z <= 6; z += 2)
                    {
                        if (!ZoneSystem.instance.GetGroundHeight(plot + new Vector3(x, 0f, z), out float g) || g < 31f) { level = false; break; }
                        low = Mathf.Min(low, g); high = Mathf.Max(high, g);
                    }
                if (!level || high - low > 1.5f) continue;
                // The floor sits 0.15 m above the highest sample, so no sampled ground pokes
                // through.
                plot.y = high + 0.15f;
                // The ground 6 m back must be within 1.5 m of the floor. Example: high 33.2 gives
                // y 33.35; deep 31.8 gives 33.35−1−31.8 = 0.55 > 0.5, rejected even though the
                // spread is 1.4.
                if (!ZoneSystem.instance.GetGroundHeight(plot + new Vector3(0f, 0f, -6f), out float deep) || plot.y - 1f - deep > 0.5f) continue;
                if (!scene.Plot(plot + Vector3.right, 5, 7))
                    continue;
                // An obstructed plot is remembered only when trees caused it; a zero count means
                // something unclearable, so it is dropped.
                if (Obstruction(plot) != null)
                {
                    int trees = ConstructionClearing.Trees(plot + new Vector3(1f, 2f, 0f), new Vector3(5f, 5f, 6f), Tag);
                    if (trees > 0 && trees < bestTrees) { bestTrees = trees; best = plot; }
                    continue;
                }
                // The first clear candidate wins at once, is saved, and ends the survey.
                shop.X = plot.x; shop.Y = plot.y; shop.Z = plot.z;
                shop.HasPlot = true; shop.Problem = null;
                chapter.Save();
                return true;
            }
            if (best.HasValue)
            {
                Vector3 plot = best.Value;
                shop.X = plot.x; shop.Y = plot.y; shop.Z = plot.z;
                shop.HasPlot = true;
                // Returns true with a message; MayContribute still refuses payment while
                // Obstruction reports the trees.
                shop.Problem = "Follow the trading post pin and clear the trees and fallen logs from the marked trading-post plot. No materials spent until it is clear.";
                chapter.Save();
                return true;
            }
            if (TradeSitePreparation.Reserve(chapter, false, scene)) return true;
            shop.Problem = "No empty, dry trading-post plot found. No materials were spent; survey needs review.";
            return false;
        }

        /// <summary>
        /// Gate before materials are accepted. It requires a plot, a contributor or local player
        /// within 60 m of the pin, a loaded plot, an unprotected site, a ready trade site, every
        /// placed piece still present and no obstruction. If neither position is available the
        /// reference is null and payment is refused.
        /// </summary>
        internal static bool MayContribute(ChapterRuntime chapter, Vector3? contributor = null)
        {
            if (!Prepare(chapter, contributor)) return false;
            var shop = chapter.State.B03;
            var reference = contributor ?? Player.m_localPlayer?.transform.position;
            if (!reference.HasValue || Vector3.Distance(reference.Value, Anchor(shop)) > 60f)
            {
                shop.Problem = "Move within 60 m of the trading-post pin before contributing.";
                return false;
            }
            if (!SettlementPresence.PlotLoaded(Anchor(shop) + Vector3.right, 5, 7))
            {
                shop.Problem = SettlementPresence.LoadingAt(Anchor(shop) + Vector3.right, 5, 7, "trading post");
                return false;
            }
            var locations = UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None);
            var privateAreas = UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None);
            if (!TradeSitePreparation.OutsideProtected(Anchor(shop), false, locations, privateAreas))
            {
                shop.Problem = "The project site is protected. Keep the original plot and review it before paying.";
                return false;
            }
            // Ready reports its own problem, so none is set here.
            if (!TradeSitePreparation.Ready(chapter, false)) return false;
            var existing = Existing();
            if (shop.Placed.Any(id => !existing.ContainsKey(id)))
            {
                shop.Problem = "A committed trading-post piece is missing. Review the matched save before spending more materials.";
                return false;
            }
            shop.Problem = Obstruction(Anchor(shop));
            return shop.Problem == null;
        }

        /// <summary>
        /// Advances construction once the shared roof story step is done and the site is loaded
        /// within 60 m. Pending is saved before any object spawns, and Placed is updated only after
        /// the world is saved. An interrupted batch is therefore resumed: pieces already spawned
        /// are verified by position rather than duplicated.
        /// </summary>
        internal static void Tick(ChapterRuntime chapter)
        {
            var shop = chapter.State.B03;
            if (!shop.HasPlot || (shop.Completed && shop.ServiceMoved) || !StoryRules.Done(chapter.State.Story, "rb_02_roof")) return;
            // Work advances only when the saved site is loaded and close.
            if (!SettlementPresence.Near(Anchor(shop), 60f)
                || !SettlementPresence.PlotLoaded(Anchor(shop) + Vector3.right, 5, 7)) return;
            if (shop.Completed)
            {
                MoveBrokk(chapter);
                return;
            }
            if (!CampaignBuildingSite.Allowed(Anchor(shop) + Vector3.right, 5f, 7f))
            {
                shop.Problem = "Campaign buildings need a clear plot at least 100 m from the sacrificial stones. No new materials were spent.";
                return;
            }
            if (!TradeSitePreparation.Ready(chapter, false)) return;

            var funded = ConstructionRules.Funded(chapter.State, Plan.pieces, Project);
            // Nothing new has been funded and nothing is left to restore.
            if (shop.Pending.Count == 0 && funded.Count == shop.Placed.Count) return;
            var locations = UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None);
            var privateAreas = UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None);
            if (!TradeSitePreparation.OutsideProtected(Anchor(shop), false, locations, privateAreas))
            {
                shop.Problem = "The project site is protected. Construction is paused.";
                return;
            }
            shop.Problem = Obstruction(Anchor(shop));
            if (shop.Problem != null) return;
            try
            {
                var existing = Existing();
                if (shop.Placed.Any(id => !existing.ContainsKey(id)))
                    throw new InvalidDataException("A committed trading-post piece is missing; it will not be regenerated for free.");
                // Every pending id must still be funded, so the journal never spends past
                // contributions.
                if (shop.Pending.Any(id => !funded.Any(p => p.id == id)))
                    throw new InvalidDataException("trading post placement journal exceeds funded materials.");
                var missing = funded.Where(p => !shop.Placed.Contains(p.id)).ToArray();
                if (missing.Length == 0) return;
                // All prefabs are checked before anything spawns, so a missing one aborts without
                // a partial batch.
                foreach (var part in missing)
                    if (ZNetScene.instance.GetPrefab(part.prefab) == null)
                        throw new InvalidDataException("Missing trading-post prefab: " + part.prefab);
                // Persist the pending set first. A later crash or reboot may only finish these identities.
                shop.Pending = missing.Select(p => p.id).ToList();
                chapter.Save();
                // Ground is cleared only before the very first batch.
                if (shop.Placed.Count == 0)
                    ConstructionGround.Clear(Anchor(shop), ConstructionGround.HouseCells(Anchor(shop), Plan));
                foreach (var part in missing)
                {
                    Vector3 position = Anchor(shop) + new Vector3(part.x, part.y, part.z);
                    // A piece left by an interrupted batch is accepted only within 0.1 m of its
                    // blueprint position.
                    if (existing.TryGetValue(part.id, out var found))
                    {
                        if (Vector3.Distance(found.GetPosition(), position) > 0.1f)
                            throw new InvalidDataException("A pending trading-post piece moved. Review before continuing.");
                        continue;
                    }
                    var prefab = ZNetScene.instance.GetPrefab(part.prefab);
                    var instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, part.yaw, 0f));
                    var view = instance.GetComponent<ZNetView>();
                    // Claim the object before stamping anything.
                    view.ClaimOwnership();
                    view.GetZDO().Set(Tag, part.id);
                    view.GetZDO().Set("rb_b03_version", Plan.version);
                    // The server has no local Player; do not derive a fake owner.
                    instance.GetComponent<Piece>()?.SetCreator(0, default);
                    var wear = instance.GetComponent<WearNTear>();
                    // Runs WearNTear's OnPlaced through reflection on each spawned piece that has
                    // the component.
                    if (wear != null) AccessTools.Method(typeof(WearNTear), "OnPlaced").Invoke(wear, null);
                    if (part.id == "sign")
                        SignReadability.WriteAuthored(instance.GetComponent<Sign>(), ShopSignText);
                }
                // Pushes the new transforms into physics so later overlap queries see the spawned
                // colliders.
                Physics.SyncTransforms();
                // Flush only after every new server-owned ZDO is stamped.
                if (!Diagnostics.Testing) ContributionNetwork.SaveWorld();

                shop.Placed.UnionWith(shop.Pending);
                shop.Pending.Clear();
                // Complete when placed ids reach the blueprint count, 130.
                shop.Completed = shop.Placed.Count == Plan.pieces.Count;
                shop.Problem = null;
                // The ledger update is the recovery boundary.
                chapter.Save();
                if (shop.Completed)
                    MoveBrokk(chapter);
            }
            catch (Exception e)
            {
                // Any failure records the innermost message and saves. Pending is kept, so a later
                // tick retries the same ids.
                shop.Problem = e.GetBaseException().Message;
                chapter.Save();
                Plugin.Instance.LogWarning("trading post construction paused: " + shop.Problem);
            }
        }

        /// <summary>
        /// Requires all 130 tagged pieces, a clear plot and exactly one supplier ZDO world-wide. It
        /// then takes ownership, moves the ZDO and any loaded instance to the counter, refreshes
        /// the host's NPC registry through reflection, broadcasts NPCs, refreshes trades and saves.
        /// A failure leaves ServiceMoved false, so Tick calls it again.
        /// </summary>
        static void MoveBrokk(ChapterRuntime chapter)
        {
            var shop = chapter.State.B03;
            try
            {
                if (Existing().Count != Plan.pieces.Count) throw new InvalidDataException("Finish/review the physical trading post before Brokk moves in.");
                string blocker = Obstruction(Anchor(shop));
                if (blocker != null) throw new InvalidOperationException(blocker);
                var suppliers = All("TSN_NPC").Where(z => z.GetString("tsn_profile") == "rpg_supply").ToArray();
                // Several suppliers are ambiguous; none means there is nobody to move.
                if (suppliers.Length != 1) throw new InvalidDataException("Expected exactly one existing Brokk. No supplier was spawned or replaced.");
                var supplier = suppliers[0];
                // Just in front of the counter, 0.8 m along z and 0.1 m up, turned 180°.
                Vector3 destination = Anchor(shop) + new Vector3(0f, 0.1f, 0.8f);
                Quaternion rotation = Quaternion.Euler(0f, 180f, 0f);
                supplier.SetOwner(ZDOMan.GetSessionID());
                supplier.SetPosition(destination);
                supplier.SetRotation(rotation);
                var loaded = ZNetScene.instance.FindInstance(supplier.m_uid);
                if (loaded != null) loaded.transform.SetPositionAndRotation(destination, rotation);
                object registry = AccessTools.Property(TravBridge.Host, "Registry").GetValue(null, null);
                AccessTools.Method(registry.GetType(), "Refresh").Invoke(registry, new object[] { supplier });
                TravBridge.Call(TravBridge.Host, "BroadcastNpcs");
                TownSquare.RefreshTrades(chapter);
                if (!Diagnostics.Testing) ContributionNetwork.SaveWorld();
                shop.ServiceMoved = true; shop.Problem = null;
                chapter.Save();
            }
            catch (Exception e) { shop.Problem = e.GetBaseException().Message; chapter.Save(); }
        }

        /// <summary>
        /// Returns the counter's view only when its zone is loaded and its object is instantiated;
        /// otherwise null. Only the counter's own sector is searched.
        /// </summary>
        internal static ZNetView Counter(Vector3 anchor)
        {
            var counter = Plan.pieces.First(p => p.id == "counter_top");
            if (!ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(anchor + new Vector3(counter.x, counter.y, counter.z)))) return null;
            var all = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(anchor + new Vector3(counter.x, counter.y, counter.z)), new SimulationDistance(0, 0, false), all);
            var zdo = all.FirstOrDefault(z => z.GetString(Tag) == "counter_top");
            return zdo == null ? null : ZNetScene.instance.FindInstance(zdo.m_uid)?.GetComponent<ZNetView>();
        }

        internal static string Summary(ChapterState town)
        {
            if (town?.B03 == null) return "Waiting for the shared trading-post record.";
            var shop = town.B03;
            // Phase is the highest stage among placed pieces, 0 when none, and indexes a
            // five-entry list. Example: placed stages 1 and 2 give "Frame, walls and doors".
            int phase = Plan.pieces.Where(p => shop.Placed.Contains(p.id)).Select(p => p.stage).DefaultIfEmpty(0).Max();
            // Missing contribution keys count as 0 paid.
            int wood = town.Contributions.TryGetValue("trading_post:Wood", out int woodPaid) ? woodPaid : 0;
            int coal = town.Contributions.TryGetValue("trading_post:Coal", out int coalPaid) ? coalPaid : 0;
            return "BROKK'S TRADING POST\n" +
                   (ChapterRules.Complete(town, Project) ? "Complete — Brokk trades behind the counter." :
                    shop.Placed.Count + " / " + Plan.pieces.Count + " pieces built") + "\n" +
                   "Phase: " + new[] { "Awaiting materials", "Floor, loading strip and counter", "Frame, walls and doors", "Weatherproof roof", "Stock chests and sign" }[phase] + "\n" +
                   wood + " / 250 Wood · " + coal + " / 1 Coal\n\n" +
                   (StoryRules.Done(town.Story, "rb_02_roof") ? "Speak with Brokk: A Counter for Every Cargo. Contribute here, then return to him at the finished post. No personal rank or repeat gold is granted." : "Unlocks after the shared bunkhouse mission.") + "\n\n" +
                   "6 × 8 m shop · 2 × 4 m loading strip. Brokk brings his own decorative scales. His existing stock and prices are preserved.\n\n" + (shop.Problem ?? (shop.HasPlot ? "Follow the trading post pin; building runs within 60 m." : "The first contribution surveys an empty plot."));
        }

        /// <summary>
        /// Before a sign updates its text on a dedicated test-world server, this fills in the real
        /// author of the trading-post sign that still reads "host". It prefers the saved
        /// SignAuthor, else a connected committed contributor. It writes only when this session
        /// holds ownership after claiming it.
        /// </summary>
        [HarmonyPatch(typeof(Sign), "UpdateText")]
        static class RepairTradingPostAuthor
        {
            static void Prefix(Sign __instance)
            {
                if (ZNet.instance == null || !ZNet.instance.IsDedicated() || ChapterRuntime.Current?.Ready != true || !Plugin.TestWorld) return;
                var view = __instance.GetComponent<ZNetView>();
                var zdo = view?.GetZDO();
                if (!NeedsSignAuthor(zdo)) return;
                var chapter = ChapterRuntime.Current;
                string platform = chapter.State.B03.SignAuthor ?? ContributorPlatformId(chapter.State);
                if (string.IsNullOrEmpty(platform)) return;
                view.ClaimOwnership();
                if (view.IsOwner()) zdo.Set(ZDOVars.s_author, platform);
            }
        }
    }
}
