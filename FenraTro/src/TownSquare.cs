/*
 * Runs the town square step of the chapter as a state machine over the saved TownSquareState. Act
 * routes each numbered action by the story and square flags, and Status names the next unmet step.
 * A survey (action 1) fixes the centre and ground height. An inspection (action 2) from inside the
 * square either saves the outstanding work as the Inspection text or calls Finish. Finish sets
 * Finishing, places tagged boards and benches, moves the three hosts to their meeting spots and
 * then sets Open.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FenraTro;

internal static class TownSquare
{
    /// <summary>
    /// The square spans 12 × 12 m around its centre. The cart lane below its south edge is 4 m wide
    /// and 4 m deep, covering x −2 to 2 and z −6 to −10 relative to the centre.
    /// </summary>
    internal const int HalfSize = 6, LaneHalf = 2, LaneDepth = 4;
    /// <summary>
    /// Tag is the ZDO key whose value names each placed part, for example "trades_sign".
    /// Obstructions ignores anything that carries it, and Finish and RefreshTrades look parts up by
    /// it.
    /// </summary>
    internal const string Tag = "rb_square_part", Title = "Boughhaven town square";
    internal static readonly Vector2Int DirectoryOffset = new(-5, -2);
    // The cart lane's middle, 8 m south of the square's centre; its checks use LaneHalf half extents.
    private static Vector3 LaneCentre(Vector3 centre) => centre + Vector3.back * (HalfSize + LaneDepth / 2f);
    /// <summary>
    /// Matched against each actor's tsn_profile string. The first three are hosts paired by index
    /// with Meetings, the fourth and fifth appear on the trades board, and the player must be near
    /// the first for action 0.
    /// </summary>
    private static readonly string[] Roles = { "rpg_quartermaster", "rb_sigrid", "rb_torvald", "rpg_supply", "rb_yrsa" };
    /// <summary>
    /// Host meeting spots as (x, z) offsets from the centre: 4 m north, then 4 m west and 4 m east,
    /// each 2 m north.
    /// </summary>
    private static readonly Vector2[] Meetings = { new(0, 4), new(-4, 2), new(4, 2) };

    /// <summary>
    /// Horizontal only, with Y left at 0; code that needs the surface uses Ground or the saved Y.
    /// </summary>
    internal static Vector3 Centre(TownSquareState square) => new(square.X, 0f, square.Z);
    internal static bool Overlaps(TownSquareState square, Vector3 at, float halfX, float halfZ)
    {
        // A missing or unsurveyed square blocks nothing. Otherwise the point, grown by halfX and
        // halfZ, is tested against the square box and then the lane box.
        if (square == null || !square.Surveyed) return false;
        float dx = Mathf.Abs(at.x - square.X), dz = at.z - square.Z;
        // Example: a point 9 m south and 1 m east with halfX = halfZ = 1 misses the square, since
        // 9 > 7. It hits the lane, since 1 ≤ 3 and −11 ≤ −9 ≤ −5.
        return dx <= HalfSize + halfX && Mathf.Abs(dz) <= HalfSize + halfZ ||
               dx <= LaneHalf + halfX && dz >= -(HalfSize + LaneDepth) - halfZ && dz <= -HalfSize + halfZ;
    }
    internal static IEnumerable<Vector3> ServicePlots(ChapterRuntime chapter, bool lodge)
    {
        var square = chapter.State.Square;
        // Once surveyed, 42 spots come first: a 7 × 6 grid 8 to 20 m east of the centre for the
        // lodge (mirrored west otherwise), 16 to 26 m north.
        if (square?.Surveyed == true)
            for (var z = 16; z <= 26; z += 2)
                for (var x = 8; x <= 20; x += 2) yield return Centre(square) + new Vector3(lodge ? x : -x, 0f, z);
        // Then 19 rings around the camp from 20 m to 110 m, each sampled at 72 angles 5° apart.
        // The sequence is lazy, so only the points a caller takes are built.
        for (var z = 20; z <= 110; z += 5)
            for (var i = 0; i < 72; i++)
            {
                float a = i * Mathf.PI / 36f;
                yield return chapter.Camp + new Vector3(Mathf.Cos(a) * z, 0f, Mathf.Sin(a) * z);
            }
    }

    internal static string Status(ChapterRuntime chapter)
    {
        var square = chapter.State.Square;
        // Checks run in story order, so each message names the first unmet step.
        if (!StoryRules.Done(chapter.State.Story, "rb_01_arrivals")) return "Record the first arrival accounts with Edda.";
        if (!square.Offered) return "Visit Edda and ask for the town square survey here. Any settler can help clear it.";
        if (!square.Surveyed) return "Stand at the centre of a dry 12 × 12 m plot near the village. Leave four metres open on the south for carts, then select Survey here.";
        if (square.Open) return "The square is open. Meet Edda at the north board, Sigrid to the west and Torvald to the east. The directory points to Brokk and Yrsa. The south lane is reserved for carts.";
        // Falls back to the general instruction only when no inspection text is saved.
        return square.Inspection ?? "Walk to the square pin. Clear the marked site with axes, hoes and pickaxes, then inspect it.";
    }

    internal static string Act(object ctx, int action)
    {
        var chapter = ChapterRuntime.Current;
        // Every action needs the caller's position and a ready chapter. The furnishings action is
        // passed on before any square or story check.
        if (!StoryService.Position(ctx, out var position, out var peer) || chapter?.Ready != true) return "Wait for the settlement record.";
        if (action == BunkhouseConstruction.RegisterFurnishingsAction) return BunkhouseConstruction.RegisterFurnishings(chapter, position, peer);
        var square = chapter.State.Square;
        if (!StoryRules.Done(chapter.State.Story, "rb_01_arrivals")) return Status(chapter);
        // Once the square is open, only seat registration does anything; before opening, that
        // action just reports status.
        if (square.Open && action == TownSquareSeating.RegisterAction) return TownSquareSeating.Register(square, position, peer);
        if (square.Open || action == TownSquareSeating.RegisterAction) return Status(chapter);
        // Action 0 asks for the survey. It is accepted once, and only while the caller is near the
        // first role's actor.
        if (action == 0)
        {
            if (square.Offered) return Status(chapter);
            if (!StoryService.Near(ctx, Roles[0])) return "Speak to Edda at the landing, then request the survey beside her.";
            TownSquareState.SaveChange(chapter.State, next => next.Offered = true, chapter.Save);
            return "Edda: Clear us a square where a new arrival can find a familiar face. Leave room for the carts.";
        }
        if (!square.Offered) return Status(chapter);
        // The centre must lie within 100 m of the camp or within 60 m of a bunkhouse plot anchor.
        if (action == 1 && !square.Surveyed)
        {
            Vector3 centre = ConstructionOutline.Snap(position);
            if (Utils.DistanceXZ(centre, chapter.Camp) > 100f &&
                (chapter.State.B04?.HasPlot != true || Utils.DistanceXZ(centre, BunkhouseConstruction.Anchor(chapter.State.B04)) > 60f))
                return "Survey within 100 m of the landing or 60 m of the bunkhouse.";
            // The survey runs Inspect without finish: it allows a 3 m height spread and skips the
            // step and loading checks. Obstructions found here are reported but don't refuse the
            // survey.
            string refusal = Inspect(chapter, centre, false, out var marks);
            if (refusal != null) return refusal;
            // The centre is one of Inspect's sample points, so its height was already readable.
            Vector3 ground = Ground(centre);
            string message = Work(marks);
            TownSquareState.SaveChange(chapter.State, next =>
            {
                next.X = centre.x; next.Y = ground.y; next.Z = centre.z; next.Surveyed = true; next.Inspection = message;
            }, chapter.Save);
            return message;
        }
        if (!square.Surveyed) return Status(chapter);
        // Once surveyed, action 1 can't move the site.
        if (action == 1) return "The town has a surveyed site. Follow the town square pin.";
        // Any action other than 2 lands here too. Inspecting needs the caller within 9 m of the
        // centre, which reaches the square's corners (about 8.5 m) but not the lane's far end at
        // 10 m.
        if (action != 2 || Utils.DistanceXZ(position, Centre(square)) > 9f) return "Inspect the site from inside the square.";
        string refused = Inspect(chapter, Centre(square), true, out var remaining);
        if (refused != null || remaining.Count > 0)
        {
            string message = refused ?? Work(remaining);
            // The text is saved only when it changed, so repeat inspections don't save again.
            if (square.Inspection != message) TownSquareState.SaveChange(chapter.State, next => next.Inspection = message, chapter.Save);
            return message;
        }
        // Only an inspection with no refusal and no marks reaches Finish.
        return Finish(chapter, ctx);
    }

    private static string Work(List<Vector3> marks)
    {
        // Marks arrive sorted by x, then z. For example, marks at (3.6, 1.2) and (−2.4, 7.9) give
        // "Clear 2 obstruction(s). First at -2, 8."
        if (marks.Count == 0) return "The site is marked. Inspect from inside the square to open it.";
        return "Clear " + marks.Count + " obstruction(s). First at "
            + Mathf.RoundToInt(marks[0].x) + ", " + Mathf.RoundToInt(marks[0].z) + ". Inspect again after cutting or mining.";
    }

    internal static List<Vector3> Obstructions(Vector3 centre, out bool occupied)
    {
        // The set keeps an object with several colliders to a single mark.
        var objects = new HashSet<GameObject>();
        // occupied reports construction or solid scenery that can't be cleared by cutting or
        // mining.
        occupied = false;
        // The second box is centred 8 m south with 2 m half extents, spanning the lane's z −10 to −6
        // from the centre.
        foreach ((Vector3 origin, Vector3 half) in new[]
        {
            (centre, new Vector3(HalfSize, 4f, HalfSize)),
            (LaneCentre(centre), new Vector3(LaneHalf, 4f, LaneHalf))
        })
            foreach (var collider in ConstructionClearing.Overlap(Ground(origin) + Vector3.up, half))
            {
                // Terrain, creatures and loose items never block the site.
                if (collider.GetComponentInParent<Heightmap>() || collider.GetComponentInParent<Character>() || collider.GetComponentInParent<ItemDrop>()) continue;
                var view = collider.GetComponentInParent<ZNetView>();
                // Parts tagged by Finish are skipped, so a repeat inspection after a partial
                // finish doesn't count its own boards and benches.
                if (view && view.GetZDO()?.GetString(Tag, "")?.Length > 0) continue;
                if (collider.GetComponentInParent<Piece>())
                {
                    // A piece occupies the plot unless Finishing is set and it carries one of the
                    // first three roles within 0.4 m of that role's meeting spot. The fourth and
                    // fifth roles have no spot, so their pieces always count.
                    var saved = ChapterRuntime.Current?.State?.Square;
                    var role = view?.GetZDO()?.GetString("tsn_profile", "");
                    int index = Array.IndexOf(Roles, role);
                    if (saved == null || !saved.Finishing || index < 0 || index >= Meetings.Length || Utils.DistanceXZ(view.transform.position,
                        Centre(saved) + new Vector3(Meetings[index].x, 0f, Meetings[index].y)) >= 0.4f)
                        occupied = true;
                    continue;
                }
                Component owner = collider.GetComponentInParent<TreeBase>() ?? collider.GetComponentInParent<TreeLog>()
                    ?? collider.GetComponentInParent<MineRock5>() ?? (Component)collider.GetComponentInParent<MineRock>()
                    ?? collider.GetComponentInParent<Destructible>();
                // An object with no network view, or with no saved creator, is marked for
                // clearing. One with a creator falls through to the layer test.
                if (owner && (!view || view.GetZDO()?.GetLong(ZDOVars.s_creator, 0L) == 0L)) { objects.Add(owner.gameObject); continue; }
                // Remaining colliders occupy the plot only on these named layers; colliders on any
                // other layer are ignored.
                if (new[] { "Default", "static_solid", "Default_small", "blocker" }.Contains(LayerMask.LayerToName(collider.gameObject.layer))) occupied = true;
            }
        return objects.Select(o => o.transform.position).OrderBy(p => p.x).ThenBy(p => p.z).ToList();
    }

    private static string Inspect(ChapterRuntime chapter, Vector3 centre, bool finish, out List<Vector3> marks)
    {
        // marks stays empty on every early refusal; only the final step fills it.
        marks = new List<Vector3>();
        if (!CampaignBuildingSite.Allowed(centre, HalfSize, HalfSize) ||
            !CampaignBuildingSite.Allowed(LaneCentre(centre), LaneHalf, LaneHalf))
            return "Campaign buildings need a clear plot at least 100 m from the sacrificial stones. No new materials were spent.";
        // A provisional surveyed state lets Overlaps test the candidate against each other
        // campaign plot, treated as a box of the given half extents around its anchor.
        var proposed = new TownSquareState { Surveyed = true, X = centre.x, Z = centre.z };
        var state = chapter.State;
        // Clamps a point into the box on x and z, giving the footprint's nearest point to it.
        Vector3 Closest(Vector3 a, Vector3 box, float w, float d) =>
            new Vector3(Mathf.Clamp(a.x, box.x - w, box.x + w), a.y, Mathf.Clamp(a.z, box.z - d, box.z + d));
        if (Overlaps(proposed, chapter.Yard, 3f, 3f) || Overlaps(proposed, chapter.Site, HalfSize + 1f, 8f)
            || state.B04?.HasPlot == true && Overlaps(proposed, BunkhouseConstruction.Anchor(state.B04), 5f, 5f + LaneDepth)
            || state.B03?.HasPlot == true && Overlaps(proposed, TradingPostConstruction.Anchor(state.B03) + Vector3.right, 5f, 7f)
            || state.B05?.HasPlot == true && Overlaps(proposed, GreenwardConstruction.Anchor(state.B05), 7f, 8f))
            return "Another campaign plot needs this ground. Leave both sites and their approaches clear.";
        foreach ((Vector3 box, float w, float d) in new[]
        {
            (centre, HalfSize, HalfSize),
            (LaneCentre(centre), LaneHalf, LaneHalf)
        })
        {
            foreach (var area in UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
            {
                // Only wards whose saved enabled flag is true count. A ward blocks when its radius
                // reaches the nearest point of the square or lane.
                if (area.GetComponent<ZNetView>()?.GetZDO()?.GetBool(ZDOVars.s_enabled, false) != true) continue;
                Vector3 p = area.transform.position;
                if (Utils.DistanceXZ(p, Closest(p, box, w, d)) <= area.m_radius) return "Choose public ground outside the ward.";
            }
            // A no-build location blocks if the footprint point nearest its centre lies inside it.
            foreach (var location in UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
                if (location.m_noBuild && location.IsInside(Closest(location.transform.position, box, w, d), 0f, true))
                    return "Preserve the protected landmark and its grounds.";
        }
        float low = float.MaxValue, high = float.MinValue;
        var heights = new Dictionary<Vector2Int, float>();
        var scene = new SettlementPresence.SurveyScene();
        // Samples every 2 m: 49 points in the seven full rows from z −6 to 6, plus three in each
        // lane row at z −10 and −8, 55 in all.
        for (int z = -(HalfSize + LaneDepth); z <= HalfSize; z += LaneHalf)
            for (int x = -HalfSize; x <= HalfSize; x += LaneHalf)
            {
                if (z < -HalfSize && Mathf.Abs(x) > LaneHalf) continue;
                Vector3 sample = centre + new Vector3(x, 0f, z);
                // Any unloaded sample stops the check, so a partly loaded plot is never judged.
                if (!scene.Loaded(sample) || !ZoneSystem.instance.GetGroundHeight(sample, out sample.y)) return "Wait for the whole plot to load.";
                // Each sample must sit at least 0.65 m above water level.
                if (sample.y < ZoneSystem.instance.m_waterLevel + 0.65f) return "The square needs dry, unprotected ground.";
                low = Mathf.Min(low, sample.y); high = Mathf.Max(high, sample.y);
                heights[new Vector2Int(x, z)] = sample.y;
            }
        // The spread between the lowest and highest sample must stay within 1.35 m when finishing
        // and 3 m when surveying. Heights from 30.2 to 31.8 pass a survey but fail the finish.
        if (high - low > (finish ? 1.35f : 3f)) return finish ? "Level the square and cart lane with a hoe or pickaxe, then inspect again." : "Find a gentler slope for the square.";
        // Samples 2 m apart to the east or north may differ by at most 0.65 m. Each pair is
        // checked once, and neighbours that weren't sampled are skipped.
        if (finish && heights.Any(p => new[] { Vector2Int.right, Vector2Int.up }.Any(dir => heights.TryGetValue(p.Key + dir * 2, out float n) && Mathf.Abs(n - p.Value) > 0.65f)))
            return "Smooth the steep steps between survey points before opening the cart lane.";
        // Saved solids that aren't loaded can't appear in the physics overlap, so finishing waits
        // for them first.
        if (finish && WaitingForSolids(centre)) return "Wait for saved trees, stone and structures at the square to load, then inspect again.";
        marks = Obstructions(centre, out bool solid);
        // Null means acceptable, but the caller still treats any marks as outstanding work.
        if (!solid) return null;
        return "Existing construction or a solid landmark occupies the plot. Preserve it and clear the reserved footprint.";
    }

    private static bool WaitingForSolids(Vector3 centre)
    {
        var scene = ZNetScene.instance; var saved = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(1, 0, true), saved);
        foreach (var zdo in saved)
        {
            Vector3 p = zdo.GetPosition() - centre;
            // Only objects within 3 m of the square or lane that have no loaded instance matter;
            // the x bound uses the square's width for the lane too.
            if (Mathf.Abs(p.x) > HalfSize + 3f || p.z < -(HalfSize + LaneDepth + 3f) || p.z > HalfSize + 3f || scene.FindInstance(zdo.m_uid)) continue;
            var prefab = scene.GetPrefab(zdo.GetPrefab()); if (!prefab) continue;
            // A pending piece, tree, log, rock or destructible means the overlap can't yet see
            // everything.
            if (prefab.GetComponent<Piece>() || prefab.GetComponent<TreeBase>() || prefab.GetComponent<TreeLog>() || prefab.GetComponent<MineRock>() || prefab.GetComponent<MineRock5>() || prefab.GetComponent<Destructible>()) return true;
        }
        return false;
    }

    private static Vector3 Ground(Vector3 point)
    {
        // Throws rather than return a point without a ground height.
        if (!ZoneSystem.instance.GetGroundHeight(point, out point.y)) throw new InvalidOperationException("The square's ground is still loading.");
        return point;
    }
    private static Dictionary<string, ZDO> Cast()
    {
        var saved = new List<ZDO>();
        var iterator = 0;
        // Repeats until the iterative scan reports completion, collecting every actor ZDO of that
        // prefab.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("TSN_NPC", saved, ref iterator)) { }
        var result = new Dictionary<string, ZDO>();
        foreach (var role in Roles)
        {
            ZDO[] matches = saved.Where(z => z.GetString("tsn_profile", "") == role).ToArray();
            // Each role needs exactly one actor. None, or more than one, throws, and Finish calls
            // this before placing anything.
            if (matches.Length != 1) throw new InvalidOperationException("The square needs one existing actor for " + role + ". Check the landing roster.");
            result.Add(role, matches[0]);
        }
        return result;
    }

    internal static string Bearing(Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        // Atan2(x, z) is the angle clockwise from north (+z). Dividing by 45° and rounding picks a
        // compass step, and +8 mod 8 maps negatives. A target 10 m due west gives −90° → −2 → 6 →
        // "W 10 m".
        int step = Mathf.RoundToInt(Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg / 45f);
        return new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" }[(step + 8) % 8] + " " + Mathf.RoundToInt(Utils.DistanceXZ(from, to)) + " m";
    }

    private static string Finish(ChapterRuntime chapter, object ctx)
    {
        var square = chapter.State.Square;
        Vector3 centre = Centre(square); var cast = Cast();
        string author = null;
        // On a dedicated server the signs carry the inspector's user ID as author, so the caller
        // must match a listed player with a valid ID.
        if (ZNet.instance.IsDedicated())
        {
            var peer = ZNet.instance.GetPeer(StoryService.Field<long>(ctx, "Peer"));
            var info = ZNet.instance.GetPlayerList().FirstOrDefault(p => peer != null && p.m_characterID == peer.m_characterID);
            if (peer == null || info.m_characterID != peer.m_characterID || !info.m_userInfo.m_id.IsValid)
                return "Wait for the inspector's network identity before signing the directory.";
            author = info.m_userInfo.m_id.ToString();
        }
        // Finishing is saved before anything moves and stays set if a later step throws. A repeat
        // inspection then ignores hosts already at their meeting spots.
        if (!square.Finishing) TownSquareState.SaveChange(chapter.State, next => next.Finishing = true, chapter.Save);
        var saved = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(1, 0, true), saved);
        // Parts placed by an earlier run are keyed by their Tag value, so PlacePart keeps them
        // instead of placing again.
        var byPart = saved.Where(z => z.GetString(Tag, "") != "").ToDictionary(z => z.GetString(Tag, ""));
        ConstructionGround.Clear(centre, ConstructionGround.SquareCells(centre));
        // Yaw 90° faces east, so these west-side boards face the centre; the caravan board at 4,
        // −4 uses 180° and faces south.
        PlaceBoard(byPart, centre, "directory", DirectoryOffset.x, DirectoryOffset.y, 90f, "Boughhaven\nTown square", author);
        PlaceBoard(byPart, centre, "hosts", -5f, 0f, 90f, "Edda · N\nSigrid · W\nTorvald · E", author);
        // The trades board's sign is keyed "trades_sign", which RefreshTrades rewrites later.
        PlaceBoard(byPart, centre, "trades", -5f, -4f, 90f, TradeText(centre, cast), author);
        PlaceBoard(byPart, centre, "caravan", 4f, -4f, 180f, "Caravan stall\nReserved", author);
        foreach ((string item, Vector3 offset) in TownSquareSeating.Sites)
            PlacePart(byPart, item, "piece_bench01", Ground(centre + offset), TownSquareSeating.Facing);
        object registry = AccessTools.Property(TravBridge.Host, "Registry").GetValue(null, null);
        for (int i = 0; i < Meetings.Length; i++)
        {
            var host = cast[Roles[i]];
            Vector2 place = Meetings[i];
            var point = Ground(centre + new Vector3(place.x, 0f, place.y));
            // Looks toward the centre at the host's own height, so the rotation stays level.
            var yaw = Quaternion.LookRotation(new Vector3(centre.x, point.y, centre.z) - point);
            // The ZDO is claimed by this session before its position and rotation change, and a
            // loaded instance is moved as well.
            host.SetOwner(ZDOMan.GetSessionID());
            host.SetPosition(point); host.SetRotation(yaw);
            if (ZNetScene.instance.FindInstance(host.m_uid) is { } visible) visible.transform.SetPositionAndRotation(point, yaw);
            chapter.State.LandingPositions ??= new();
            // The meeting spot is also saved as the role's landing position.
            chapter.State.LandingPositions[Roles[i]] = new[] { point.x, point.y, point.z };
            AccessTools.Method(registry.GetType(), "Refresh").Invoke(registry, new object[] { host });
        }
        TravBridge.Call(TravBridge.Host, "BroadcastNpcs");
        ContributionNetwork.SaveWorld();
        // Open is set only at the end, together with clearing Finishing and the inspection text.
        TownSquareState.SaveChange(chapter.State, next => { next.Open = true; next.Finishing = false; next.Inspection = null; }, chapter.Save);
        return "Boughhaven town square is open. Find Edda, Sigrid and Torvald by the directory.";
    }

    private static string TradeText(Vector3 centre, Dictionary<string, ZDO> cast)
        => "Brokk " + Bearing(centre, cast[Roles[3]].GetPosition()) + "\nYrsa " + Bearing(centre, cast[Roles[4]].GetPosition());

    internal static void RefreshTrades(ChapterRuntime chapter)
    {
        if (chapter.State.Square?.Open != true) return;
        var centre = Centre(chapter.State.Square);
        var saved = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(1, 0, true), saved);
        // Only the sign under the trades board key is refreshed; with none, nothing happens.
        var sign = saved.SingleOrDefault(z => z.GetString(Tag, "") == "trades_sign");
        if (sign == null) return;
        // The stored lettering is the last text this code wrote.
        var stored = sign.GetString("rb_square_lettering", "");
        if (sign.GetString(ZDOVars.s_text, "") != stored) return; // A player's edit stays with its owner until restored.
        // The new text is written as both the sign text and the stored lettering, so the next
        // refresh still recognises it as untouched.
        var lettering = "<color=white>" + TradeText(centre, Cast());
        sign.SetOwner(ZDOMan.GetSessionID());
        sign.Set(ZDOVars.s_text, lettering);
        sign.Set("rb_square_lettering", lettering);
    }

    private static void PlaceBoard(Dictionary<string, ZDO> saved, Vector3 centre, string id, float x, float z, float yaw, string text, string author)
    {
        var point = Ground(centre + new Vector3(x, 0f, z));
        var facing = Quaternion.Euler(0f, yaw, 0f);
        // The post rises 0.94 m and the sign 1.35 m, with the sign pushed 0.15 m along the facing.
        // Keys are id + "_post" and id + "_sign".
        PlacePart(saved, id + "_post", "wood_pole2", point + Vector3.up * 0.94f, facing);
        PlacePart(saved, id + "_sign", "sign", point + Vector3.up * 1.35f + facing * Vector3.forward * 0.15f, facing, text, author);
    }

    private static void PlacePart(Dictionary<string, ZDO> saved, string key, string prefab, Vector3 at, Quaternion rotation, string text = null, string author = null)
    {
        if (saved.TryGetValue(key, out var existing))
        {
            // An existing part is kept only if it is the same prefab within 0.1 m of the target.
            // Otherwise the throw stops Finish.
            if (existing.GetPrefab() != prefab.GetStableHashCode() || Vector3.Distance(existing.GetPosition(), at) > 0.1f) throw new InvalidOperationException("Inspect the moved square marker " + key + ".");
            return;
        }
        var instance = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, rotation);
        var zdo = instance.GetComponent<ZNetView>().GetZDO();
        // The Tag key marks the part, so Obstructions skips it and later runs find it.
        zdo.Set(Tag, key);
        if (text != null)
        {
            var lettering = SignReadability.Default(text);
            // Without an author, the Sign component sets the text. With one, the text, author and
            // an empty display name go straight into the ZDO.
            if (author == null) instance.GetComponent<Sign>().SetText(lettering);
            else { zdo.Set(ZDOVars.s_text, lettering); zdo.Set(ZDOVars.s_author, author); zdo.Set(ZDOVars.s_authorDisplayName, ""); }
            // The lettering is stored separately so RefreshTrades can tell an untouched sign from
            // an edited one.
            zdo.Set("rb_square_lettering", lettering);
        }
        if (instance.GetComponent<WearNTear>() is { } wear) AccessTools.Method(typeof(WearNTear), "OnPlaced").Invoke(wear, null);
    }
}
