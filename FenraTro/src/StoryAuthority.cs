/*
 * Keeps a per-world campaign snapshot on every machine and feeds it to the map and to the quest
 * UI. Where StoryService is ready, Tick builds the snapshot directly from local state. Otherwise a
 * client polls the server every three seconds with its world UID, and the server answers with a
 * JSON snapshot built for that sender. The shared View and the pins dictionary are reset whenever
 * the world changes or the test world is left. The Harmony patches below read View, or live state,
 * to gate quest availability, trim the delivery quest and replace reward text.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TravsServerNPCs.Server;
using TravsServerNPCs.Shared;
using UnityEngine;
namespace FenraTro;

internal static class StoryNetwork
{
    /// <summary>
    /// next is the unscaled time before which Tick will not poll again, and world is the UID the
    /// current View and pins belong to.
    /// </summary>
    static CustomRPC rpc; static float next; static long world;
    /// <summary>
    /// Holds the time of each sender's last accepted request, used by ServerReceive to drop
    /// requests that come less than a second apart; entries are only removed by Reset.
    /// </summary>
    static readonly Dictionary<long, float> received = new();
    /// <summary>
    /// Pins are keyed by site Id, so repeated SyncPins calls move or rename existing pins instead
    /// of stacking duplicates.
    /// </summary>
    static readonly Dictionary<string, Minimap.PinData> pins = new();
    /// <summary>
    /// Latest snapshot; it stays null until the first local build or accepted reply, and the
    /// patches treat null as no campaign state.
    /// </summary>
    internal static StorySnapshot View;
    /// <summary>
    /// Resolved through reflection on every access rather than cached.
    /// </summary>
    static long ServerPeer => (long)AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID").Invoke(ZRoutedRpc.instance, null);
    /// <summary>
    /// A single RPC name carries requests to the server and replies to clients, so this must run
    /// before Tick sends anything.
    /// </summary>
    internal static void Register() => rpc = NetworkManager.Instance.AddRPC("RB_WorldStory_v1", ServerReceive, ClientReceive);
    /// <summary>
    /// Pins are removed from the minimap only if one exists, but the dictionary is always cleared;
    /// next = 0 makes the following Tick poll at once.
    /// </summary>
    internal static void Reset() { foreach (var pin in pins.Values) if (Minimap.instance is not null) Minimap.instance.RemovePin(pin); pins.Clear(); TownSquareNetwork.Reset(); ClearingWatchNetwork.Reset(); View = null; world = 0; next = 0; received.Clear(); }
    internal static void Tick()
    {
        // Any frame without a network instance or outside the test world wipes all state.
        if (ZNet.instance is null || !Plugin.TestWorld) { Reset(); return; }
        long current = ZNet.instance.GetWorldUID();
        // Reset runs before the new UID is adopted, so pins and View from the previous world never
        // carry over.
        if (world != current) { Reset(); world = current; }
        if (Player.m_localPlayer is null || Time.unscaledTime < next) return;
        // Throttles to one poll per three seconds, e.g. a poll at 10.0 blocks until 13.0; unscaled
        // time keeps this independent of game time scale.
        next = Time.unscaledTime + 3;
        // A host with ready story state builds its own view and never uses the RPC.
        if (StoryService.Ready) { View = Snapshot(TravBridge.Context()); SyncPins(); return; }
        if (ZNet.instance.IsServer() || ZRoutedRpc.instance is null) return;
        // The request is just the world UID as one long, which is what the server's 8-byte size
        // check expects.
        var pkg = new ZPackage(); pkg.Write(world); rpc.SendPackage(ServerPeer, pkg);
    }
    static IEnumerator ServerReceive(long sender, ZPackage pkg)
    {
        // Drops requests while the service is not ready, of any other size, or for a different
        // world.
        if (!StoryService.Ready || pkg.Size() != 8 || pkg.ReadLong() != ZNet.instance.GetWorldUID()) yield break;
        // Per-sender rate limit: requests at 5.0 and 5.4 keep only the first, while one at 6.1 is
        // answered.
        if (received.TryGetValue(sender, out float seen) && Time.unscaledTime - seen < 1) yield break;
        received[sender] = Time.unscaledTime;
        // The sender is mapped to a player context through the bridge; an invalid context gets no
        // reply at all.
        var ctx = TravBridge.Call(TravBridge.Host, "Resolve", sender);
        if (!StoryService.Valid(ctx)) yield break;
        // The reply goes only to the requesting peer, as a JSON string.
        var response = new ZPackage(); response.Write(JsonConvert.SerializeObject(Snapshot(ctx))); rpc.SendPackage(sender, response);
    }
    static IEnumerator ClientReceive(long sender, ZPackage pkg)
    {
        // Only a pure client accepts replies, only from the server peer and only up to 32 KiB.
        if (ZNet.instance is null || ZNet.instance.IsServer() || ZRoutedRpc.instance is null || sender != ServerPeer || pkg.Size() > 32 * 1024) yield break;
        var snapshot = JsonConvert.DeserializeObject<StorySnapshot>(pkg.ReadString());
        // The snapshot is taken only for this world and with exactly eight pages, matching the
        // eight briefs; otherwise the old View stays.
        if (snapshot is not null && snapshot.World == ZNet.instance.GetWorldUID() && snapshot.Pages?.Length == 8) { View = snapshot; SyncPins(); }
    }
    static void SyncPins()
    {
        if (Minimap.instance is null || View?.Sites is null) return;
        // The yard pin shows only once the world allows rb_08_hearth and the clearing pin once it
        // allows rb_06_marks; all other sites always show.
        bool visible(StorySite s) => s.Id switch { "yard" => CampaignOffers.WorldAllows(View, "rb_08_hearth"), "clearing" => CampaignOffers.WorldAllows(View, "rb_06_marks"), _ => true };
        // Keys are copied with ToArray before removal so the dictionary is not changed while being
        // enumerated; this drops sites that vanished or became hidden.
        foreach (var stale in pins.Keys.Where(id => !View.Sites.Any(s => s.Id == id && visible(s))).ToArray()) { Minimap.instance.RemovePin(pins[stale]); pins.Remove(stale); }
        foreach (var site in View.Sites)
        {
            // Sites with empty Ids or non-finite coordinates are skipped, so no pin is made at an
            // unusable position.
            if (!visible(site) || string.IsNullOrEmpty(site.Id) || float.IsNaN(site.X) || float.IsNaN(site.Y) || float.IsNaN(site.Z) || float.IsInfinity(site.X) || float.IsInfinity(site.Y) || float.IsInfinity(site.Z)) continue;
            var position = new Vector3(site.X, site.Y, site.Z);
            var name = SettlementNames.Display(site.Name);
            // New pins use Icon3 and are added with both flags set to false.
            if (pins.TryGetValue(site.Id, out var pin)) { pin.m_pos = position; pin.m_name = name; }
            else pins[site.Id] = Minimap.instance.AddPin(position, Minimap.PinType.Icon3, name, false, false);
        }
    }
    /// <summary>
    /// Builds one player's view from a context, returning null when the context is invalid; the
    /// server and local hosts both use it.
    /// </summary>
    internal static StorySnapshot Snapshot(object ctx)
    {
        if (!StoryService.Valid(ctx)) return null;
        var data = StoryService.Data(ctx); var key = StoryService.Key(ctx); var state = StoryService.State;
        // briefs are indexed by page position in StoryRules.Ids, so its eight entries must stay in
        // that order; only the first depends on state.
        var briefs = new[] {
            NotebookModel.ArrivalObjective(StoryRules.Done(state, "rb_01_arrivals"), data.ActiveQuests.ContainsKey("rb_01_arrivals"), state.Witnesses.Contains("rb_sigrid"), state.Witnesses.Contains("rb_torvald")),
            "Build the shared bunkhouse with 385 Wood, 63 Stone and 1 Coal through Town. Foundations, frame, roof and furnishings appear as materials arrive. Edda also offers a shared town square survey in Notebook > Town > Town square. Supply hearth firewood and assign beds afterward. Completed older cabin repairs keep their story credit; the bunkhouse is an optional expansion for those worlds.",
            "Meet Yrsa and turn in the charter personally. The world's charter milestone is shared; membership is earned by each person speaking with her.",
            "The world needs one delivery of 20 Wood to Brokk. That contributor earns 30 Coins. A chartered new member can separately receive a once-only 270-Coin hiring grant and flint axe, including through a later recap. Legacy grants are preserved.",
            $"Hire a Greenward Woodcutter for {HiringPolicy.Price} Coins. If none is available, build the lodge through Yrsa's Where the Axes Gather. Give the worker an axe, assign a settlement and a warm bunkhouse bed, and fund its tagged treasury through Town. Budget {WorkerWorkplace.DailyWage} Coins per payable game day for each hire.",
            "Begin the voluntary clearing watch through Town at its marker. One completed watch advances the world. Accepted participants present for its completion can claim their reward.",
            "One settlement resolution: protect for 30 Wood, or replant for 20 Wood plus three new beech saplings. The first committed choice binds the world and is shown on Town. Other guilds remain available.",
            "Shared goal: funded timber yard, new timber production and a paid wage day. Your personal Journeyman promotion additionally requires your own qualified worker to deposit 10 newly produced Wood and receive wages. Old world projects never charge twice."
        };
        // When no position is found, all nearby scans below yield empty results, but peer is still
        // passed to the town summary.
        bool valid = StoryService.Position(ctx, out var nearby, out long peer);
        var sites = new List<StorySite>(); void add(string id, string name, Vector3 at) => sites.Add(new StorySite { Id = id, Name = name, X = at.x, Y = at.y, Z = at.z });
        var town = ChapterRuntime.Current.State;
        // Building sites appear only once a plot exists for them.
        if (town.B04?.HasPlot == true) add("b04", "Communal bunkhouse", BunkhouseConstruction.Anchor(town.B04));
        if (town.B03?.HasPlot == true) add("b03", "Brokk's trading post", TradingPostConstruction.Anchor(town.B03));
        if (town.B05?.HasPlot == true) add("b05", "Greenward lodge", GreenwardConstruction.Anchor(town.B05));
        // The square appears once surveyed, and its name depends on whether it is open.
        if (town.Square?.Surveyed == true) add("town_square", town.Square.Open ? "Boughhaven town square" : "Town square survey", new Vector3(town.Square.X, town.Square.Y, town.Square.Z));
        // Camp, clearing and yard are always sent; their visibility is filtered on the client in
        // SyncPins.
        add("camp", "Boughhaven landing", ChapterRuntime.Current.Camp); add("clearing", "Marked clearing", ChapterRuntime.Current.Site); add("yard", "Shared timber yard", ChapterRuntime.Current.Yard);
        // Scans objects in sectors around the player's zone, leaving the list empty when the
        // position is invalid.
        var zdos = new List<ZDO>(); if (valid) ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(nearby), new SimulationDistance(2, 0, false), zdos, null);
        var locals = GuildRecruitment.LocalVikings(zdos, nearby);
        int neck = "Neck".GetStableHashCode();
        // The first progress value of an active rb_contract_paths quest, or 0 if absent, sets how
        // many patrol targets are still needed.
        int remaining = NpcSyncRules.RemainingPatrolTargets(ZNet.instance.IsDedicated(), data.ActiveQuests.TryGetValue("rb_contract_paths", out var route), route?.Progress?.FirstOrDefault() ?? 0);
        // Patrol targets are untamed, living Neck objects within 32 m (1024 is 32 squared),
        // nearest first, capped at the remaining count.
        StoryRecruit[] patrol = (valid && remaining > 0) ? zdos.Where(z => z.GetPrefab() == neck && !z.GetBool(ZDOVars.s_tamed, false) && z.GetFloat(ZDOVars.s_health, 1) > 0 && (nearby - z.GetPosition()).sqrMagnitude <= 1024).OrderBy(z => (nearby - z.GetPosition()).sqrMagnitude).Take(remaining).Select(z => new StoryRecruit { ZdoUser = z.m_uid.UserID, ZdoId = z.m_uid.ID, X = z.GetPosition().x, Y = z.GetPosition().y, Z = z.GetPosition().z }).ToArray() : Array.Empty<StoryRecruit>();
        // Recruits keep the order of locals and are not sorted by distance, up to 16 within 32 m.
        var recruits = locals.Where(z => z.GetString("rb_specialist_guild", "") == "greenward" && (nearby - z.GetPosition()).sqrMagnitude <= 1024).Take(16).Select(z => new StoryRecruit { ZdoUser = z.m_uid.UserID, ZdoId = z.m_uid.ID, X = z.GetPosition().x, Y = z.GetPosition().y, Z = z.GetPosition().z }).ToArray();
        var wave = valid ? ChapterRuntime.Current.VisibleWave(nearby) : Array.Empty<StoryRecruit>();
        var arrivalSpeakers = NotebookModel.ArrivalSpeakers(StoryRules.Done(state, "rb_01_arrivals"), data.CompletedQuests.ContainsKey("rb_01_arrivals") || StoryRules.Mission(state, "rb_01_arrivals").Claims.Contains(key), data.ActiveQuests.ContainsKey("rb_01_arrivals"), state.Witnesses.Contains("rb_sigrid"), state.Witnesses.Contains("rb_torvald"));
        bool workingOnRoof = NotebookModel.NeedsRoofWork(data.ActiveQuests.ContainsKey("rb_02_roof"), StoryRules.Done(state, "rb_02_roof"), town.B04?.Completed == true, town.B04?.LegacyCompleted == true);
        // A grade target is reported only while the bunkhouse plot needs grading and nothing is
        // placed or pending; otherwise it is null.
        float? grade = town.B04?.HasPlot == true && town.B04.NeedsGrading && !town.B04.Completed && town.B04.Placed.Count == 0 && town.B04.Pending.Count == 0 ? town.B04.GradeTarget : null;
        var built = new[] { "bunkhouse", "timber_yard", "trading_post", "greenward_station" }.Where(project => ChapterRules.BuiltProject(town, project) is not null).ToArray();
        return new StorySnapshot {
            BuiltProjects = built,
            Stores = CommunalStores.Report,
            SquareOffered = town.Square?.Offered == true,
            SquareSurveyed = town.Square?.Surveyed == true,
            SquareOpen = town.Square?.Open == true,
            Square = TownSquare.Status(ChapterRuntime.Current),
            BunkhouseGrade = grade,
            WorkingOnRoof = workingOnRoof,
            ArrivalSpeakers = arrivalSpeakers,
            LodgeOpen = town.B05?.Completed == true && town.B05.ServiceMoved && town.B05.RecruitReviewed,
            WorkOrders = WorkerWorkplace.Nearby(locals),
            WatchEnemies = wave,
            PatrolNecks = patrol,
            World = ZNet.instance.GetWorldUID(),
            Completed = StoryRules.CompletedCount(state),
            Grove = state.GroveBranch,
            GroveOrder = state.GroveOrder,
            Town = ChapterRuntime.Current.Summary(peer),
            ContributionProtocol = 1,
            HiringProtocol = 1,
            WatchProtocol = 1,
            Recruits = recruits,
            Sites = sites.ToArray(),
            TradingPost = TradingPostConstruction.Summary(ChapterRuntime.Current.State),
            Greenward = GreenwardConstruction.Summary(ChapterRuntime.Current.State),
            Pages = StoryRules.Ids.Select((id, i) => {
                // Each page combines the quest definition, the shared mission record and the
                // world-wide done flag.
                var quest = ChapterRuntime.GetQuest(id); var mission = StoryRules.Mission(state, id); bool done = StoryRules.Done(state, id);
                // A personal completion or this key in the mission's claims counts as already
                // claimed.
                bool claimed = data.CompletedQuests.ContainsKey(id) || mission.Claims.Contains(key);
                bool payable = StoryRules.RewardEligible(state, id, key);
                // The hiring grant is open only to keys not yet granted and who have not completed
                // the greenward hiring trial.
                bool grant = id == "rb_04_honest_work" && !state.EmploymentGrants.Contains(key) && !data.CompletedQuests.ContainsKey("rb_hiring_greenward_trial");
                // For example, rb_04_honest_work done, payable and with grant open reads "30 Coins
                // timber pay; 270-Coin grant + axe after personal charter."; any other done page
                // that is not payable reads "Recap only: no past mission gold.".
                string reward = claimed ? "Already claimed / recapped." : id == "rb_04_honest_work" ? (done ? (payable ? "30 Coins timber pay; " : "No past timber payment; ") + (grant ? "270-Coin grant + axe after personal charter." : "employment grant already used.") : grant ? "30 Coins for delivery + once-only 270-Coin chartered hiring grant and axe." : "30 Coins for delivery; your employment grant was already used.") : done && !payable ? "Recap only: no past mission gold." : (quest.Rewards.Coins + " Coins for verified participants.");
                // The first page names no speaker; the charter and indices 4 to 6 name Yrsa, index
                // 3 names Brokk, and the rest name Edda.
                return new StoryPage { Id = id, Name = quest.Name, Done = done, Status = claimed ? "Personal claim / recap recorded" : done ? (payable ? "World done · reward available" : "World done · recap available") : StoryRules.Unlocked(state, id) ? (mission.Joined.Contains(key) ? "Current world mission · joined" : "Current world mission · speak with NPC") : "World mission locked", Text = briefs[i] + "\n\n" + reward + (i == 0 ? "" : "\n\nSpeak with " + (id == "rb_03_charter" || i == 4 || i == 5 || i == 6 ? "Yrsa" : i == 3 ? "Brokk" : "Edda") + " to accept and turn in."), Reward = reward };
            }).ToArray()
        };
    }
}

[HarmonyPatch(typeof(TravsServerNPCs.Shared.QuestRules), nameof(TravsServerNPCs.Shared.QuestRules.Availability))]
internal static class SharedStoryAvailabilityPatch
{
    [HarmonyPrefix]
    static bool Prefix(ref QuestDef q, PlayerStateView st, ref string __result)
    {
        // Building quests are gated on shared progress: the trading post needs two completed
        // missions and the greenward station three; -1 (no state yet) blocks both.
        if (Plugin.TestWorld && (q.Id == "rb_b03_trading_post" || q.Id == "rb_b05_greenward_station"))
        {
            int done = StoryService.Ready ? StoryRules.CompletedCount(StoryService.State) : StoryNetwork.View?.Completed ?? -1;
            bool greenward = q.Id == "rb_b05_greenward_station";
            if (done < (greenward ? 3 : 2)) { __result = greenward ? "Finish the shared Greenward charter first." : "Finish the shared bunkhouse mission first."; return false; }
            return true;
        }
        // Outside the test world, and for quests that are neither story nor contract quests, the
        // original check runs unchanged.
        if (!Plugin.TestWorld || (!StoryRules.IsStory(q.Id) && !q.Id.StartsWith("rb_contract_", StringComparison.Ordinal))) return true;
        int completed = StoryService.Ready ? StoryRules.CompletedCount(StoryService.State) : StoryNetwork.View?.Completed ?? -1;
        // -1 means neither local state nor a received snapshot exists yet.
        if (completed < 0) { __result = "Waiting for the world's campaign state."; return false; }
        int idx = Array.IndexOf(StoryRules.Ids, q.Id);
        // Story quest idx opens once idx ≤ completed, so two completions open indices 0 to 2;
        // contract quests, with idx -1, need all eight.
        if (idx >= 0 ? idx > completed : completed < 8) { __result = "The world story has not reached this mission."; return false; }
        // These two quests also need one of the three greenward faction ranks.
        if ((q.Id == "rb_04_honest_work" || q.Id == "rb_08_hearth") && !st.Factions.Any(f => f == "rb_greenward_apprentice" || f == "rb_greenward_journeyman" || f == "rb_greenward_master")) { __result = "Meet Yrsa and earn your personal Greenward charter first."; return false; }
        // A JSON round trip makes a separate copy, so removing prerequisites does not change the
        // shared definition; the ref swap hands the copy to the original method.
        q = JsonConvert.DeserializeObject<QuestDef>(JsonConvert.SerializeObject(q));
        // Story prerequisites are dropped because world progress checked above replaces them.
        q.RequiresQuests = q.RequiresQuests.Where(r => !StoryRules.IsStory(r)).ToList();
        return true;
    }
}

[HarmonyPatch]
internal static class SharedStoryViewPatch
{
    /// <summary>
    /// The target is found by type and method name at patch time.
    /// </summary>
    static MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.Server.Services.QuestService"), "View");
    /// <summary>
    /// Before a view is built, the player whose data is this exact object has its progress
    /// refreshed; a default pair with a null key means no match.
    /// </summary>
    [HarmonyPrefix] static void Prefix(PlayerData p) { if (!StoryService.Ready) return; var player = StoryService.Players.FirstOrDefault(k => k.Value == p); if (player.Key is not null) StoryService.UpdateProgress(StoryService.Context(player.Key, p)); }
    /// <summary>
    /// Once the world delivery is done, the active delivery quest loses its steps so the player is
    /// not asked for more timber.
    /// </summary>
    [HarmonyPostfix] static void Postfix(ref PlayerStateView __result) { if (!StoryService.Ready || !StoryRules.Done(StoryService.State, "rb_04_honest_work")) return; var active = __result.Active.FirstOrDefault(a => a.Id == "rb_04_honest_work"); if (active is not null) { active.Steps.Clear(); active.LiveStepsDone = true; active.Description += "\n\nWORLD DELIVERY COMPLETE: this is a personal claim/recap. Bring no more timber."; } }
}

[HarmonyPatch]
internal static class SharedStoryRewardDisplayPatch
{
    static MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.UI.Views"), "RewardText");
    [HarmonyPrefix] static bool Prefix(QuestRewards rw, ref string __result)
    {
        var view = StoryNetwork.View; if (view is null || !Plugin.TestWorld) return true;
        // The client config is read through reflection on a static property.
        var configProperty = AccessTools.Property(AccessTools.TypeByName("TravsServerNPCs.Client.ClientState"), "Config");
        var config = (ConfigBundle)configProperty.GetValue(null, null);
        // Pages are matched by reference to the config's reward object, so only that exact
        // instance is recognised.
        var page = view.Pages.FirstOrDefault(p => ReferenceEquals(config?.GetQuest(p.Id)?.Rewards, rw));
        // Text is replaced only for done pages and, in any state, the delivery quest; otherwise
        // the original text is used.
        if (page is null || (!page.Done && page.Id != "rb_04_honest_work")) return true;
        __result = page.Reward; return false;
    }
}
