/*
 * Runs one story chapter per world on the server, with its state kept in a JSON ledger named after
 * the world id. Tick reloads that ledger when the world changes and, before setup, only tries the
 * landing survey. After setup it runs once per second: it settles any interrupted contribution,
 * ticks the construction projects, and checks woodcutter readiness, story credit, the two-wave
 * clearing watch and grove replanting. Material and coin contributions go through Spend, which
 * writes a pending record to disk before taking items, so that Recover can finish or block an
 * interrupted spend later. Commission places the five cast NPCs and the clearing sign, then marks
 * the ledger as set up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using TravsServerNPCs.Npc;
using TravsServerNPCs.Server;
using UnityEngine;

namespace FenraTro
{
    /// <summary>
    /// One instance per plugin, reached through Current. All fields below are reset together by
    /// Reset, so a world switch never carries watch or landing state across.
    /// </summary>
    internal sealed class ChapterRuntime
    {
        /// <summary>
        /// Null until Load runs for the current world. Reset sets it back to null when the server
        /// conditions stop holding.
        /// </summary>
        internal ChapterState State;
        /// <summary>
        /// Once non-null, it stops Tick's main work and blocks the landing survey. Load, Recover
        /// and a failed landing can set it, and only Reset clears it.
        /// </summary>
        internal string Error;
        /// <summary>
        /// Ledger file for the loaded world. Save writes nothing while this is null.
        /// </summary>
        string path;
        /// <summary>
        /// World uid that State belongs to. Tick reloads whenever the live uid differs.
        /// </summary>
        long world;
        /// <summary>
        /// Unscaled-time deadline that limits the main tick to once per second.
        /// </summary>
        float next;
        /// <summary>
        /// Watch progress: 0 means idle, 1 means the first wave (two Greylings) is alive, 2 means
        /// the second wave (one Greydwarf) is alive.
        /// </summary>
        int phase;
        /// <summary>
        /// A new id for each watch run, stamped on spawned enemies as rb_watch_run. ReportDeath and
        /// RecordRemoved ignore anything from another run.
        /// </summary>
        string watchId;
        /// <summary>
        /// Earliest time a new watch may start. CancelEncounter sets it 60 seconds ahead only when
        /// enemies had been spawned.
        /// </summary>
        DateTime retryAfter;
        /// <summary>
        /// Written onto the clearing sign by Commission, and by RefreshClearingSign when it
        /// replaces the older text.
        /// </summary>
        const string MarkerText = "<color=white>Marks beneath the bark\nNotebook > Town: Begin watch\nReplant beech nearby";
        readonly List<Character> encounter = new List<Character>();
        /// <summary>
        /// Network ids of the current wave. The wave counts as finished when defeated holds exactly
        /// this set.
        /// </summary>
        readonly HashSet<ZDOID> encounterIds = new HashSet<ZDOID>();
        readonly HashSet<ZDOID> defeated = new HashSet<ZDOID>();
        /// <summary>
        /// One record per spawned enemy, used to time how long its ZDO has been missing and to hold
        /// owner reports.
        /// </summary>
        readonly Dictionary<ZDOID, WatchDeath> deaths = new Dictionary<ZDOID, WatchDeath>();
        internal bool Ready => State != null && State.Setup && Error == null;
        internal static ChapterRuntime Current => Plugin.Instance?.Chapter;
        /// <summary>
        /// Looks the method up by name on every call. AccessTools.Method returns null for an
        /// unknown name, so the Invoke would then throw.
        /// </summary>
        internal static object Call(ValheimNpc.VikingNpc npc, string name, params object[] args) =>
            AccessTools.Method(typeof(ValheimNpc.VikingNpc), name).Invoke(npc, args);
        /// <summary>
        /// Reads the private m_backpack container field, so that WorkerReadiness can also search
        /// the worker's backpack for an axe.
        /// </summary>
        internal static Inventory Bag(ValheimNpc.VikingNpc npc) =>
            ((Container)AccessTools.Field(typeof(ValheimNpc.VikingNpc), "m_backpack").GetValue(npc)).GetInventory();
        /// <summary>
        /// Both checks read the local quest data through TravBridge and return false when no data
        /// is available.
        /// </summary>
        internal static bool Active(string id) => TravBridge.Data()?.ActiveQuests.ContainsKey(id) ?? false;
        internal static bool Done(string id) => TravBridge.Data()?.CompletedQuests.ContainsKey(id) ?? false;

        internal static bool Host => Plugin.HostPlayer(Player.m_localPlayer) && Plugin.TestWorld &&
            Plugin.VersionsValid;
        /// <summary>
        /// Reads the host's static Running property by reflection on each access, so the getter
        /// throws if that property is absent.
        /// </summary>
        internal static bool Server => ZNet.instance != null && ZNet.instance.IsServer() &&
            Plugin.TestWorld && Plugin.VersionsValid &&
            (bool)AccessTools.Property(TravBridge.Host, "Running").GetValue(null);
        internal Vector3 Camp =>
            new Vector3(State.CampX, State.CampY, State.CampZ);
        internal Vector3 Site => new Vector3(State.SiteX, State.SiteY, State.SiteZ);
        internal Vector3 Yard => new Vector3(State.YardX, State.YardY, State.YardZ);
        /// <summary>
        /// The five NPC profiles a landing needs. Commission refuses to run unless all of them
        /// exist, and PlanCast assigns positions in this order.
        /// </summary>
        static readonly string[] Cast =
        {
            "rpg_quartermaster", "rpg_supply", "rb_yrsa", "rb_sigrid", "rb_torvald"
        };

        /// <summary>
        /// Runs every frame, but most work is gated by the one-second throttle below.
        /// </summary>
        internal void Tick()
        {
            // Drops all state when this process stops qualifying as server, so a later session
            // reloads the ledger from disk.
            if (!Server) { if (State != null) Reset(); return; }
            var identity = ZNet.instance.GetWorldUID();
            if (State == null || world != identity) Load(identity);
            // Before setup only the landing survey runs, and it keeps its own five-second
            // throttle.
            if (!Ready) { TickLanding(); return; }
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            // Settles an interrupted spend before anything reads the contribution totals. It may
            // set Error, which halts the rest of the tick.
            Recover();
            if (Error != null) return;
            StoryService.Initialize();
            // Checked again after story initialization, so no construction or story step runs
            // while the ledger is flagged.
            if (Error != null) return;
            // Ledgers without B04 are migrated once and saved, so later ticks skip this branch.
            if (State.B04 == null) { ConstructionRules.Migrate(State); Save(); }
            CommunalStores.Refresh(this);
            BunkhouseConstruction.Tick(this);
            TradingPostConstruction.Tick(this);
            GreenwardConstruction.Tick(this);
            if (phase > 0) TickEncounter();
            ObserveGrove();
            if (ChapterRules.Complete(State, "timber_yard") && !State.YardBuilt) BuildYard();
            // Any hired woodcutter that passes every readiness check gets its work record marked
            // qualified. The ledger is saved only when that flag first flips.
            if (StoryRules.Unlocked(State.Story, "rb_05_share_burden"))
                foreach (var worker in ValheimNpc.VikingNpc.All.Where(n =>
                    n != null && n.NetView.IsValid() && n.IsHired() &&
                    n.HasJob(ValheimNpc.VikingJob.Woodcutting) && !n.IsTrader()))
                    if (WorkerReadiness(worker) == null)
                    {
                        var evidence = Evidence(worker);
                        if (!evidence.Qualified) { evidence.Qualified = true; Save(); }
                    }
            // For each tracked player: credit the share-burden quest when a qualified record
            // exists for that player's owner id, then push story progress to the host only when
            // UpdateProgress reports a change.
            foreach (var player in StoryService.Players)
            {
                object ctx = StoryService.Context(player.Key, player.Value);
                if (player.Value.ActiveQuests.ContainsKey("rb_05_share_burden") &&
                    StoryService.Position(ctx, out _, out var owner) &&
                    State.Workers.Values.Any(w => w.Owner == owner && w.Qualified))
                    StoryService.Credit("rb_05_share_burden", player.Key);
                if (StoryService.UpdateProgress(ctx) && !Diagnostics.Testing)
                {
                    StoryService.Save();
                    TravBridge.Call(TravBridge.Host, "PushState", ctx);
                }
            }
        }
        /// <summary>
        /// CancelEncounter may set retryAfter, so the following line clears it afterwards. A fresh
        /// world therefore never starts with a watch cooldown.
        /// </summary>
        internal void Reset()
        {
            CommunalStores.Reset();
            ResetLanding();
            CancelEncounter();
            retryAfter = default;
            ClearingWatchNetwork.Reset();
            State = null;
            Error = null;
            world = 0;
            path = null;
        }
        /// <summary>
        /// For example, world uid 42 maps to ConfigPath/FenraTro/chapter-42.json.
        /// </summary>
        internal static string LedgerPath(long identifier) =>
            Path.Combine(Paths.ConfigPath, "FenraTro", "chapter-" + identifier + ".json");

        void Load(long identifier)
        {
            // Clears the previous world's state first, so a failed load leaves no stale fields
            // behind.
            Reset();
            world = identifier;
            path = LedgerPath(identifier);
            try
            {
                // A missing file starts a fresh ledger stamped with this world's uid.
                State = File.Exists(path)
                    ? JsonConvert.DeserializeObject<ChapterState>(File.ReadAllText(path))
                    : new ChapterState { World = identifier };
                // Rejects a null ledger, a schema outside 1..CurrentSchema, or a file for another
                // world. The catch below turns any of these into Error, while State stays non-null
                // but not Ready.
                if (State == null || State.Schema < 1 || State.Schema > ChapterState.CurrentSchema ||
                    State.World != identifier)
                    throw new InvalidDataException("Chapter state does not match this world.");
                // Fills sections that older ledgers lack, so later code can dereference them
                // without null checks.
                if (State.Square == null) State.Square = new TownSquareState();
                if (State.Story == null) State.Story = new WorldStory();
                if (State.B03 == null) State.B03 = new ConstructionState();
                if (State.B05 == null) State.B05 = new ConstructionState();
                if (State.Deposits == null) State.Deposits = new ContributionBook();
                if (State.Hires == null) State.Hires = new HireBook();
                // Ledgers older than schema 8 may still have saved watch enemies. Each one flagged
                // rb_clearing_enemy is taken over, made non-persistent and destroyed, and the
                // world is saved only if any were found.
                if (State.Schema < 8 && State.Setup)
                {
                    var enemies = AllZdos("Greyling").Concat(AllZdos("Greydwarf"))
                        .Where(z => z.GetBool("rb_clearing_enemy")).ToArray();
                    foreach (var enemy in enemies)
                    { enemy.SetOwner(ZDOMan.GetSessionID()); enemy.Persistent = false;
                        ZDOMan.instance.DestroyZDO(enemy); }
                    if (enemies.Length != 0) ContributionNetwork.SaveWorld();
                }
                // Upgrades and saves only when the schema rose, so a current ledger is never
                // rewritten on load.
                if (State.Schema < ChapterState.CurrentSchema)
                {
                    State.Schema = ChapterState.CurrentSchema;
                    Save();
                }
                // Ledgers already set up get their applicant roles repaired and the clearing sign
                // text brought up to MarkerText.
                if (State.Setup)
                {
                    GuildRecruitment.RepairSavedApplicantRoles();
                    RefreshClearingSign();
                }
            }
            catch (Exception exception)
            {
                Error = "Chapter ledger needs recovery: " + exception.Message;
                Plugin.Instance.LogWarning(Error);
            }
        }
        /// <summary>
        /// Writes nothing while diagnostics testing is on or no ledger is loaded.
        /// </summary>
        internal void Save()
        {
            if (Diagnostics.Testing) return;
            if (State == null || path == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes to a temporary file and then swaps it in, so the ledger path holds either the
            // old or the new JSON. The previous copy is kept as .bak.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonConvert.SerializeObject(State, Formatting.Indented));
            if (File.Exists(path))
                File.Replace(temporary, path, path + ".bak");
            else
                File.Move(temporary, path);
        }
        /// <summary>
        /// Follows Host.Config.Current.GetQuest by reflection. It returns null when Config is null.
        /// </summary>
        internal static TravsServerNPCs.Shared.QuestDef GetQuest(string id)
        {
            object host = AccessTools.Property(TravBridge.Host, "Config").GetValue(null);
            if (host == null) return null;
            object current = AccessTools.Property(host.GetType(), "Current").GetValue(host);
            return (TravsServerNPCs.Shared.QuestDef)AccessTools.Method(current.GetType(), "GetQuest")
                .Invoke(current, new object[] { id });
        }

        /// <summary>
        /// Serializes prefab name, stack, quality and grid slot, sorted by row then column. Equal
        /// strings mean the same items sit in the same slots, which is how Recover tells whether a
        /// spend removed anything.
        /// </summary>
        static string Fingerprint(Inventory inventory) =>
            JsonConvert.SerializeObject(inventory.GetAllItems()
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .Select(i => new
                    { item = i.m_dropPrefab?.name, i.m_stack, i.m_quality,
                      x = i.m_gridPos.x, y = i.m_gridPos.y }));

        /// <summary>
        /// Case order: with no pending record it does nothing. A missing or different local player
        /// sets Error. An unchanged inventory means items were never taken, so the record is
        /// dropped. A matching profile marker on a non-fund target means items were taken and
        /// saved, so the credit is applied. Anything else sets Error.
        /// </summary>
        void Recover()
        {
            var transaction = State.Pending;
            if (transaction == null) return;
            if (Player.m_localPlayer == null || transaction.Player != Player.m_localPlayer.GetPlayerID())
            { Error = "A contribution from another character needs recovery. Load that character with the matched save."; return; }
            if (Fingerprint(Player.m_localPlayer.GetInventory()) == transaction.Before)
            { State.Pending = null; Save(); return; }
            // Fund targets are never replayed here, because their coins go into a world treasury.
            // They fall to the review error instead.
            if (Player.m_localPlayer.m_customData.TryGetValue(
                    "FenraTro.LastContribution", out var last) && last == transaction.Id &&
                !transaction.Target.StartsWith("fund:", StringComparison.Ordinal))
            { Apply(transaction); State.Pending = null; Save(); }
            else Error = "An interrupted contribution needs a matched-save review before more materials can be spent.";
        }

        /// <summary>
        /// Each step is saved before the next: the pending record with the Before fingerprint, item
        /// removal, the After fingerprint, the profile marker and profile save, then Apply. A stop
        /// after the first save finds Before unchanged. A stop after the profile save finds the
        /// marker and replays Apply.
        /// </summary>
        bool Spend(string target, string resource, int amount)
        {
            if (!Ready || State.Pending != null || !Host) return false;
            // Refuses while any notebook transfer in the deposit book is still pending, so the two
            // contribution paths never overlap.
            if (State.Deposits.Transfers.Values.Any(ContributionRules.Pending))
            { Plugin.Say(Player.m_localPlayer,
                "Finish pending notebook contributions before using legacy project controls."); return false; }
            var player = Player.m_localPlayer;
            var inventory = player.GetInventory();
            var prefab = ObjectDB.instance.GetItemPrefab(resource)?.GetComponent<ItemDrop>();
            // Counts by shared item name, so every stack of that item in the inventory counts
            // toward the amount.
            if (prefab == null || amount <= 0 || inventory.CountItems(prefab.m_itemData.m_shared.m_name) < amount)
            { Plugin.Say(player, "You do not have the required materials."); return false; }
            var transaction = new PendingContribution
            { Id = Guid.NewGuid().ToString("N"), Player = player.GetPlayerID(),
              Target = target, Resource = resource, Amount = amount,
              Before = Fingerprint(inventory) };
            State.Pending = transaction;
            Save();
            inventory.RemoveItem(prefab.m_itemData.m_shared.m_name, amount);
            transaction.After = Fingerprint(inventory);
            Save();
            player.m_customData["FenraTro.LastContribution"] = transaction.Id;
            if (!Diagnostics.Testing) Game.instance.SavePlayerProfile(false, false);
            // If Apply throws (fund target without a treasury or room), State.Pending stays set
            // and the exception leaves this method. The next Recover then reports it for review.
            Apply(transaction);
            State.Pending = null;
            Save();
            return true;
        }
        void Apply(PendingContribution transaction)
        {
            // The target prefix selects the branch. For example, "project:bunkhouse" with Wood
            // adds the amount to the key "bunkhouse:Wood", because Substring(8) drops "project:".
            if (transaction.Target.StartsWith("project:", StringComparison.Ordinal))
            {
                string id = transaction.Target.Substring(8) + ":" + transaction.Resource;
                State.Contributions.TryGetValue(id, out var current);
                State.Contributions[id] = current + transaction.Amount;
                if (transaction.Target == "project:bunkhouse")
                    StoryService.CreditLocal("rb_02_roof");
                if (transaction.Target == "project:timber_yard") StoryService.CreditLocal("rb_08_hearth");
            }
            else if (transaction.Target.StartsWith("grove:", StringComparison.Ordinal))
            {
                // Records the choice for this player and for the whole world. The spend's id
                // becomes GroveOrder, which ObserveGrove otherwise generates itself.
                State.Grove[transaction.Player] = new GroveChoice
                { Branch = transaction.Target.Substring(6) };
                State.Story.GroveBranch = transaction.Target.Substring(6);
                State.Story.GroveAuthor = StoryService.LocalKey;
                State.Story.GroveDecisionTicks = ZNet.instance.GetTime().Ticks;
                State.Story.GroveOrder = transaction.Id;
                StoryService.CreditLocal("rb_07_grove");
            }
            else if (transaction.Target.StartsWith("fund:", StringComparison.Ordinal))
            {
                // Uses the first owned woodcutter's first treasury, the same container
                // FundTreasury checked for room.
                var worker = OwnedWoodcutters().FirstOrDefault();
                var treasury = worker == null
                    ? null : ((List<Container>)Call(worker, "MyTreasury")).FirstOrDefault();
                if (treasury == null) throw new InvalidOperationException(
                    "The worker's settlement treasury is not available; restore the matched save.");
                var coinPrefab = ObjectDB.instance.GetItemPrefab("Coins");
                // A clone of the Coins item data with its stack set to the spent amount.
                var coins = coinPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                coins.m_dropPrefab = coinPrefab; coins.m_stack = transaction.Amount;
                if (!treasury.GetInventory().AddItem(coins))
                    throw new InvalidOperationException("Treasury has no room; restore the matched save.");
                State.TreasuryFunding.TryGetValue(transaction.Player, out var current);
                State.TreasuryFunding[transaction.Player] = current + transaction.Amount;
                StoryService.CreditLocal("rb_05_share_burden");
                // Saves the world right away, so the added coins persist alongside the ledger's
                // funding total.
                if (!Diagnostics.Testing) ZNet.instance.Save(false, false, false);
            }
        }
        /// <summary>
        /// Each gate replies with a message and returns before any item is taken.
        /// </summary>
        internal void Contribute(string project, string resource)
        {
            if (!Host || !Ready || State.B04 == null) return;
            string built = ChapterRules.BuiltProject(State, project);
            if (built != null)
            { Plugin.Say(Player.m_localPlayer, built + " is already built. You can keep your materials."); return; }
            if (project == "trading_post") { ContributeTradingPost(resource); return; }
            if (project == "greenward_station") { ContributeGreenward(resource); return; }
            // Every project other than the bunkhouse, trading post and greenward station, such as
            // the timber yard, is tied to the hearth quest.
            string task = project == "bunkhouse" ? "rb_02_roof" : "rb_08_hearth";
            // The bunkhouse also accepts materials from a player without the active quest when its
            // legacy build finished and the roof task is already done. In every case the task must
            // be unlocked.
            if ((!Active(task) &&
                    !(project == "bunkhouse" && State.B04.LegacyCompleted && StoryRules.Done(
                        State.Story, task))) ||
                !StoryRules.Unlocked(State.Story, task))
                { Plugin.Say(Player.m_localPlayer, "Join the unlocked town project through Edda first."); return; }
            if (ChapterRules.Required(project, resource) <= 0)
            { Plugin.Say(Player.m_localPlayer, "This project does not use that material."); return; }
            if (project == "bunkhouse" && !BunkhouseConstruction.MayContribute(this))
                { Plugin.Say(Player.m_localPlayer, State.B04.Problem); return; }
            if (project == "timber_yard" && !PrepareYard())
            { Plugin.Say(Player.m_localPlayer,
                "Campaign buildings need a clear plot at least 100 m from the sacrificial stones. No new materials were spent."); return; }
            // Offer works from what is still missing (required minus delivered) and from what the
            // player holds.
            State.Contributions.TryGetValue(project + ":" + resource, out var delivered);
            var prefab = ObjectDB.instance.GetItemPrefab(resource).GetComponent<ItemDrop>();
            int offer = ChapterRules.Offer(
                ChapterRules.Required(project, resource) - delivered,
                Player.m_localPlayer.GetInventory()
                    .CountItems(prefab.m_itemData.m_shared.m_name));
            // Limits each bunkhouse spend to 50 Wood, 10 Stone or 1 of anything else. For example,
            // an offer of 80 Wood becomes 50.
            if (project == "bunkhouse")
                offer = Math.Min(offer, resource == "Wood" ? 50 : resource == "Stone" ? 10 : 1);
            if (offer == 0)
            { Plugin.Say(Player.m_localPlayer, "No contribution is needed or you have no materials to offer."); return; }
            if (Spend("project:" + project, resource, offer))
            {
                // Advances the bunkhouse right away, so the new materials count without waiting
                // for the next tick.
                if (project == "bunkhouse") BunkhouseConstruction.Tick(this);
                Plugin.Say(Player.m_localPlayer, "Contributed " + offer + " " + resource +
                    " to the town project.");
            }
        }
        /// <summary>
        /// Needs the trading-post quest active and the bunkhouse roof task done. Contributions are
        /// stored under "trading_post:&lt;resource&gt;".
        /// </summary>
        void ContributeTradingPost(string resource)
        {
            var status = State.B03; if (!Active("rb_b03_trading_post") ||
                !StoryRules.Done(State.Story, "rb_02_roof"))
            { Plugin.Say(Player.m_localPlayer, "After the shared bunkhouse mission, accept A Counter for Every Cargo from Brokk."); return; }
            int required = ChapterRules.Required("trading_post", resource);
            if (required <= 0)
            { Plugin.Say(Player.m_localPlayer, "The trading post does not use that material."); return; }
            if (!TradingPostConstruction.MayContribute(this))
                { Plugin.Say(Player.m_localPlayer, status.Problem); return; }
            string key = "trading_post:" + resource;
            State.Contributions.TryGetValue(key, out var delivered);
            var prefab = ObjectDB.instance.GetItemPrefab(resource).GetComponent<ItemDrop>();
            // Per-spend cap: 50 Wood, or 1 of any other material.
            int cap = resource == "Wood" ? 50 : 1;
            int offer = Math.Min(cap, ChapterRules.Offer(required - delivered,
                Player.m_localPlayer.GetInventory().CountItems(prefab.m_itemData.m_shared.m_name)));
            if (offer <= 0)
            { Plugin.Say(Player.m_localPlayer, "No contribution is needed or you have no materials to offer."); return; }
            if (Spend("project:trading_post", resource, offer))
            { TradingPostConstruction.Tick(this);
              Plugin.Say(Player.m_localPlayer, "Contributed " + offer + " " + resource + " to Brokk's shared trading post."); }
        }
        /// <summary>
        /// Needs the lodge quest active and the charter task done. Contributions are stored under
        /// "greenward_station:&lt;resource&gt;".
        /// </summary>
        void ContributeGreenward(string resource)
        {
            var status = State.B05; if (!Active("rb_b05_greenward_station") ||
                !StoryRules.Done(State.Story, "rb_03_charter"))
            { Plugin.Say(Player.m_localPlayer, "After the shared charter, accept Where the Axes Gather from Yrsa."); return; }
            int required = ChapterRules.Required("greenward_station", resource);
            if (required <= 0) { Plugin.Say(Player.m_localPlayer, "The lodge does not use that material."); return; }
            if (!GreenwardConstruction.MayContribute(this))
                { Plugin.Say(Player.m_localPlayer, status.Problem); return; }
            string key = "greenward_station:" + resource;
            State.Contributions.TryGetValue(key, out var delivered);
            var prefab = ObjectDB.instance.GetItemPrefab(resource).GetComponent<ItemDrop>();
            // Per-spend cap: 50 Wood, 10 FineWood or BoneFragments, and 5 of anything else.
            int cap = resource == "Wood" ? 50 : resource == "FineWood" || resource == "BoneFragments" ? 10 : 5;
            int offer = Math.Min(cap, ChapterRules.Offer(required - delivered,
                Player.m_localPlayer.GetInventory().CountItems(prefab.m_itemData.m_shared.m_name)));
            if (offer <= 0)
            { Plugin.Say(Player.m_localPlayer, "No contribution is needed or you have no materials to offer."); return; }
            if (Spend("project:greenward_station", resource, offer))
            { GreenwardConstruction.Tick(this);
              Plugin.Say(Player.m_localPlayer, "Contributed " + offer + " " +
                  GreenwardConstruction.Label(resource) + " to the shared guild lodge."); }
        }
        /// <summary>
        /// Runs only under diagnostics testing. It allows one branch for the whole world, one
        /// choice per player, and only "preserve" (30 Wood) or "replant" (20 Wood).
        /// </summary>
        internal void ChooseGrove(string branch)
        {
            if (!Diagnostics.Testing) return;
            long owner = Player.m_localPlayer.GetPlayerID();
            if (!Active("rb_07_grove") || !StoryRules.Unlocked(State.Story, "rb_07_grove") ||
                State.Story.GroveBranch != null || State.Grove.ContainsKey(owner) ||
                (branch != "preserve" && branch != "replant")) return;
            Spend("grove:" + branch, "Wood", branch == "preserve" ? 30 : 20);
        }

        /// <summary>
        /// Checks the first treasury for room for a full daily wage before spending. The coins
        /// themselves are added later in Apply under the fund target.
        /// </summary>
        internal void FundTreasury()
        {
            if (!Active("rb_05_share_burden") &&
                !StoryRules.Done(State.Story, "rb_05_share_burden")) return;
            var worker = OwnedWoodcutters().FirstOrDefault();
            var treasuries = worker == null ? null : (List<Container>)Call(worker, "MyTreasury");
            if (treasuries == null || treasuries.Count == 0)
            { Plugin.Say(Player.m_localPlayer,
                "Assign your woodcutter to a settlement with a treasury first."); return; }
            var coinPrefab = ObjectDB.instance.GetItemPrefab("Coins");
            if (!treasuries[0].GetInventory().CanAddItem(coinPrefab.GetComponent<ItemDrop>().m_itemData, WorkerWorkplace.DailyWage))
            { Plugin.Say(Player.m_localPlayer, "Make room in the treasury first."); return; }
            Spend("fund:treasury", "Coins", WorkerWorkplace.DailyWage);
        }
        /// <summary>
        /// Evaluated lazily, and each evaluation reads the local player's id, so it needs a local
        /// player.
        /// </summary>
        internal IEnumerable<ValheimNpc.VikingNpc> OwnedWoodcutters() =>
            ValheimNpc.VikingNpc.All.Where(n => n != null && n.NetView.IsValid() && n.IsHired() &&
                n.GetOwnerId() == Player.m_localPlayer.GetPlayerID() &&
                n.HasJob(ValheimNpc.VikingJob.Woodcutting) && !n.IsTrader());
        /// <summary>
        /// Returns the message for the first failing check, in order: settlement, axe, bed,
        /// shelter, fire, wage funding, treasury coins. It returns null when all pass.
        /// </summary>
        internal string WorkerReadiness(ValheimNpc.VikingNpc npc)
        {
            if (npc.GetSettlementId().IsNone()) return "Assign the woodcutter to a settlement.";
            // An item counts as an axe when it has chop damage, uses the woodcutting or axes
            // skill, and either ignores durability or has some left. Both the character's
            // inventory and its backpack are searched.
            bool axe = npc.Character.GetInventory().GetAllItems()
                .Concat(Bag(npc).GetAllItems()).Any(i =>
                    i.m_shared.m_damages.m_chop > 0f && (i.m_shared.m_skillType ==
                    Skills.SkillType.WoodCutting || i.m_shared.m_skillType == Skills.SkillType.Axes) &&
                    (!i.m_shared.m_useDurability || i.m_durability > 0f));
            if (!axe) return "Give the woodcutter a usable axe. Repair or replace a broken one.";
            var bedId = (ZDOID)Call(npc, "GetBedId");
            var bedObject = ZNetScene.instance.FindInstance(bedId);
            var bed = bedObject == null ? null : bedObject.GetComponent<Bed>();
            if (bed == null) return "Assign a separate bed to the woodcutter.";
            // Samples cover half a metre above the bed. It needs a roof and at least half
            // coverage.
            Cover.GetCoverForPoint(bed.transform.position + Vector3.up * 0.5f,
                out float coverage, out bool roofed, 0.5f);
            if (!roofed || coverage < 0.5f) return "The assigned bed needs a sheltered roof and walls.";
            var fires = UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None);
            if (!fires.Any(f => f.IsBurning() && Vector3.Distance(f.transform.position, bed.transform.position) < 10f))
                return "Keep a fire burning near the assigned bed.";
            // The owner's total funding recorded in the ledger must reach one daily wage. Coins
            // actually held in the treasury are checked separately below.
            State.TreasuryFunding.TryGetValue(npc.GetOwnerId(), out var funding);
            if (funding < WorkerWorkplace.DailyWage)
                return "Contribute at least " + WorkerWorkplace.DailyWage + " Coins to wages through Town.";
            var treasury = (List<Container>)Call(npc, "MyTreasury");
            if (treasury.Sum(c => c.GetInventory().CountItems("$item_coins")) < WorkerWorkplace.DailyWage)
                return "The treasury needs enough Coins for the next payable day.";
            return null;
        }

        /// <summary>
        /// Once the story has migrated, StoryService answers. Otherwise each quest uses its own
        /// legacy check, and unknown quests return false.
        /// </summary>
        internal bool Objective(string quest)
        {
            if (State?.Story?.Migrated == true)
                return StoryService.Objective(TravBridge.Context(), quest);
            long owner = Player.m_localPlayer.GetPlayerID();
            if (quest == "rb_02_roof") return BunkhouseConstruction.Objective(State);
            if (quest == "rb_03_charter")
                return UnityEngine.Object.FindObjectsByType<TravsServerNPCs.Npc.NpcComponent>(
                    FindObjectsSortMode.None).Any(n =>
                    n.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile") == "rb_yrsa" &&
                    Vector3.Distance(n.transform.position,
                        Player.m_localPlayer.transform.position) < 5f);
            // This check also marks the first ready woodcutter's record as qualified and saves, so
            // asking can change the ledger.
            if (quest == "rb_05_share_burden")
                foreach (var worker in OwnedWoodcutters())
                    if (WorkerReadiness(worker) == null)
                    { var evidence = Evidence(worker);
                      if (!evidence.Qualified) { evidence.Qualified = true; Save(); }
                      return true; }
            if (quest == "rb_06_marks") return State.ClearingCompleted.TryGetValue(owner, out var done) && done;
            if (quest == "rb_07_grove")
                return State.Grove.TryGetValue(owner, out var choice) && ChapterRules.GroveComplete(choice);
            // Needs the yard built and complete, plus a qualified record for this owner with at
            // least 10 Wood deposited and at least one paid day.
            if (quest == "rb_08_hearth")
                return State.YardBuilt && ChapterRules.Complete(State, "timber_yard") &&
                    State.Workers.Values.Any(w => w.Owner == owner && w.Qualified &&
                        w.DepositedWood >= 10 && w.PaidDays > 0);
            return false;
        }

        /// <summary>
        /// An unowned worker gets a new record that is never stored. Otherwise the worker's uid is
        /// ensured by reflection and the record is looked up by uid and owner.
        /// </summary>
        internal WorkerEvidence Evidence(ValheimNpc.VikingNpc worker)
        {
            if (worker.GetOwnerId() == 0L) return new WorkerEvidence();
            Call(worker, "EnsureUid");
            long uid = (long)AccessTools.Property(typeof(ValheimNpc.VikingNpc), "Uid").GetValue(worker);
            return ChapterRules.WorkerRecord(State, uid, worker.GetOwnerId());
        }
        internal string Summary(long owner = 0)
        {
            // Before setup it shows the load error first, then the landing status, then a default
            // line.
            if (!Ready) return Error ?? LandingMessage ?? "The chapter has not been placed yet.";
            if (owner == 0L) owner = Player.m_localPlayer?.GetPlayerID() ?? 0L;
            var npc = ValheimNpc.VikingNpc.All.FirstOrDefault(n =>
                n != null && n.NetView.IsValid() && n.IsHired() && n.GetOwnerId() == owner &&
                n.HasJob(ValheimNpc.VikingJob.Woodcutting) && !n.IsTrader());
            var workers = State.Workers.Values.Where(w => w.Owner == owner).ToArray();
            // Scores each record as min(10, wood) plus 10 if paid. For example, 7 Wood unpaid
            // scores 7 and 3 Wood paid scores 13, so the paid record is shown.
            var evidence = workers.Where(w => w.Qualified && w.WorkerUid != 0L)
                .OrderByDescending(w => Math.Min(10, w.DepositedWood) +
                    (w.PaidDays > 0 ? 10 : 0)).FirstOrDefault();
            string worker = npc == null
                ? (evidence == null ? "Recruit and assign a woodcutter." :
                    "Your qualified worker history is saved. Open Crew to see your current hires.")
                : WorkerReadiness(npc) ?? "Woodcutter ready.";
            if (evidence != null && evidence.ProducedBudget > 0 && evidence.DepositedWood < 10)
                worker += "\n" + evidence.ProducedBudget + " newly cut Wood awaiting deposit. Leave room in a reachable chest that accepts timber.";
            bool incomplete = workers.Any(ChapterRules.UnboundWork);
            string grove = State.Story.GroveBranch;
            return $"SHARED WORLD STORY: {StoryRules.CompletedCount(State.Story)} / 8\n\n" +
                BunkhouseConstruction.Summary(State) + "\n\n" +
                $"Timber yard: {Count("timber_yard:Wood")} / 60 Wood, {Count("timber_yard:Stone")} / 20 Stone\n\n" +
                "YOUR WORKFORCE\n" + worker + "\n" +
                $"Best individual work record: {Math.Min(10, evidence?.DepositedWood ?? 0)} / 10 new Wood delivered · Treasury wage {((evidence?.PaidDays ?? 0) > 0 ? "paid" : "pending")}" +
                (incomplete ? "\nLegacy worker history retained; identity review needed." : "") + "\n\n" +
                $"WATCH: " + (phase > 0 ? $"Wave {phase} / 2" :
                (StoryService.WorldObjective("rb_06_marks") ? "Clearing defended." : "Begin at the marked clearing.")) + "\n" +
                $"GROVE: " + (grove == null ? "Uncommitted." : grove == "preserve" ? "Protected." : $"Replanting {State.Story.GrovePlants.Count} / 3");
            int Count(string key) => State.Contributions.TryGetValue(key, out var value) ? value : 0;
        }
        /// <summary>
        /// Checks run in order: quest accepted and unlocked, not already defended, no watch
        /// running, cooldown passed, and the player within 15 m of the site.
        /// </summary>
        internal string StartWatch(object ctx)
        {
            if (!StoryService.Position(ctx, out var position, out _) ||
                !StoryService.Data(ctx).ActiveQuests.ContainsKey("rb_06_marks") ||
                !StoryRules.Unlocked(State.Story, "rb_06_marks"))
                return "Accept Marks Beneath the Bark from Yrsa before beginning the watch.";
            if (StoryRules.Done(State.Story, "rb_06_marks") ||
                StoryService.WorldObjective("rb_06_marks"))
                return "The clearing has been defended. Return to Yrsa.";
            if (phase > 0) return "The watch is already underway.";
            if (DateTime.UtcNow < retryAfter) return "The watch was interrupted. Wait one minute before trying again.";
            if (Vector3.Distance(position, Site) > 15f)
                return "Go within 15 m of the marked clearing before beginning the watch.";
            // phase and watchId are set before spawning because SpawnWave stamps the id onto each
            // enemy. On failure SpawnWave cancels, which resets phase; with nothing spawned, no
            // cooldown is set.
            phase = 1;
            watchId = Guid.NewGuid().ToString("N");
            if (!SpawnWave("Greyling", 2, ctx)) return "The clearing ground is still loading. Try again when the area settles.";
            return "The marks brighten. Two shapes move through the trees.";
        }
        /// <summary>
        /// Every anchor is checked for loaded ground before anything spawns, so a wave is never
        /// half placed because of terrain. The first anchor sits 6 m left and 7 m ahead of the
        /// site, later ones 6 m right, matching the approaches FindSite reserves.
        /// </summary>
        bool SpawnWave(string prefab, int count, object simulator)
        {
            var anchors = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                var a = Site + new Vector3(i == 0 ? -6f : 6f, 0f, 7f);
                if (!ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(a)) ||
                    !ZoneSystem.instance.GetGroundHeight(a, out float h)) { CancelEncounter(); return false; }
                a.y = h + 0.2f;
                anchors[i] = a;
            }
            try
            {
                foreach (var a in anchors)
                {
                    var beast = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), a,
                        Quaternion.identity).GetComponent<Character>();
                    var zdo = beast.GetComponent<ZNetView>().GetZDO();
                    // Non-persistent, so the enemy is not kept with the world save. The
                    // rb_clearing_enemy flag is what CancelEncounter and the schema-8 migration
                    // look for.
                    zdo.Persistent = false; encounter.Add(beast); encounterIds.Add(zdo.m_uid);
                    deaths[zdo.m_uid] = new WatchDeath();
                    zdo.Set("rb_clearing_enemy", true);
                    zdo.Set("rb_watch_run", watchId);
                    beast.SetLevel(1);
                    // Ownership goes to the peer that started or continues the watch, unless that
                    // peer is the server itself.
                    if (StoryService.Field<long>(simulator, "Peer") != ZNet.GetUID()) zdo.SetOwner(StoryService.Field<long>(simulator, "Peer"));
                    // Sends the new enemy at once to every ready peer whose character is within 32
                    // m of the anchor.
                    foreach (var peer in ZNet.instance.GetPeers())
                    {
                        var peerCharacter = peer.IsReady() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                        if (peerCharacter != null && Vector3.Distance(peerCharacter.GetPosition(), a) <= 32f)
                            ZDOMan.instance.ForceSendZDO(peer.m_uid, zdo.m_uid);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Instance.LogWarning("Could not spawn the clearing watch: " +
                    exception.GetBaseException().Message);
                CancelEncounter(); return false;
            }
        }
        /// <summary>
        /// Lists the current wave's enemies within 32 m of the observer, or nothing while idle.
        /// </summary>
        internal StoryRecruit[] VisibleWave(Vector3 observer)
        {
            if (phase == 0) return Array.Empty<StoryRecruit>();
            return encounterIds.Select(id => ZDOMan.instance.GetZDO(id)).Where(z => z != null &&
                    Vector3.Distance(observer, z.GetPosition()) <= 32f)
                .Select(z => new StoryRecruit { ZdoUser = z.m_uid.UserID, ZdoId = z.m_uid.ID,
                    X = z.GetPosition().x, Y = z.GetPosition().y, Z = z.GetPosition().z }).ToArray();
        }
        /// <summary>
        /// Participants are players with the marks quest active within 50 m of the site. With none
        /// left, the watch is cancelled.
        /// </summary>
        void TickEncounter()
        {
            var participants = new List<object>();
            foreach (var player in StoryService.Players)
                if (player.Value.ActiveQuests.ContainsKey("rb_06_marks"))
                {
                    object ctx = StoryService.Context(player.Key, player.Value);
                    if (StoryService.Position(ctx, out var position, out _) &&
                        Vector3.Distance(position, Site) <= 50f) participants.Add(ctx);
                }
            if (participants.Count == 0) { CancelEncounter(); return; }
            // A confirmed death counts as defeated. A vanished ZDO starts its missing timer only
            // once, since a negative MissingSince means not yet started.
            foreach (var id in encounterIds)
                if (!defeated.Contains(id))
                {
                    var death = deaths[id];
                    if (death.Confirmed) defeated.Add(id);
                    else if (ZDOMan.instance.GetZDO(id) == null && death.MissingSince < 0)
                        death.MissingSince = Time.unscaledTime;
                }
            // Any enemy missing for more than 12 seconds without being defeated aborts the whole
            // watch and sets the one-minute cooldown.
            if (deaths.Any(p => !defeated.Contains(p.Key) && p.Value.MissingSince >= 0 &&
                    Time.unscaledTime - p.Value.MissingSince > 12f))
            {
                CancelEncounter();
                foreach (var ctx in participants)
                    ClearingWatchNetwork.Notify(ctx, "The watch was interrupted. Return to the marker to try again.");
                return;
            }
            if (!encounterIds.SetEquals(defeated)) return;
            // After the first wave, the tracking sets are emptied and one Greydwarf spawns,
            // simulated by the first participant.
            if (phase == 1)
            {
                encounter.Clear(); encounterIds.Clear(); defeated.Clear(); deaths.Clear();
                phase = 2;
                string message = SpawnWave("Greydwarf", 1, participants[0]) ?
                    "A larger shape moves beyond the grove." : "The watch was interrupted while loading the clearing.";
                foreach (var ctx in participants)
                    ClearingWatchNetwork.Notify(ctx, message);
                return;
            }
            // After the second wave, every participant still nearby gets the quest credit, and
            // those whose position resolves are marked as having completed the clearing.
            foreach (var ctx in participants)
            {
                if (StoryService.Position(ctx, out _, out var owner)) State.ClearingCompleted[owner] = true;
                StoryRules.Credit(State.Story, "rb_06_marks", StoryService.Key(ctx));
            }
            Save();
            encounter.Clear(); encounterIds.Clear(); defeated.Clear(); deaths.Clear(); phase = 0;
            foreach (var ctx in participants)
                ClearingWatchNetwork.Notify(ctx, "The clearing falls quiet. Return to Yrsa with what you found.");
        }
        /// <summary>
        /// Only the server despawns. It takes ownership, then destroys the live instance or,
        /// failing that, the bare ZDO. Tracking is always cleared.
        /// </summary>
        void CancelEncounter()
        {
            if (ZDOMan.instance != null && ZNet.instance != null && ZNet.instance.IsServer())
                foreach (var id in encounterIds)
                {
                    var zdo = ZDOMan.instance.GetZDO(id);
                    if (zdo != null && zdo.GetBool("rb_clearing_enemy"))
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        var instance = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
                        if (instance != null) ZNetScene.instance.Destroy(instance);
                        else ZDOMan.instance.DestroyZDO(zdo);
                    }
                }
            if (encounterIds.Count > 0) retryAfter = DateTime.UtcNow.AddSeconds(60);
            encounter.Clear(); encounterIds.Clear(); defeated.Clear(); deaths.Clear(); phase = 0;
        }
        internal void RecordDeath(ZDOID id)
        { if (phase > 0 && encounterIds.Contains(id)) defeated.Add(id); }
        /// <summary>
        /// Remembers who owned the enemy when it was removed, so a later ReportDeath can still
        /// check ownership after the ZDO is gone.
        /// </summary>
        internal void RecordRemoved(ZDOID id)
        {
            if (phase == 0 || !deaths.TryGetValue(id, out var death)) return;
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && zdo.GetString("rb_watch_run") == watchId)
                death.RemovedOwner = zdo.GetOwner();
        }
        /// <summary>
        /// Accepts a report only for the current run and a tracked enemy, from a non-zero peer that
        /// owned that enemy.
        /// </summary>
        internal void ReportDeath(long peer, string attempt, ZDOID id)
        {
            if (phase == 0 || attempt != watchId || !deaths.TryGetValue(id, out var death)) return;
            var zdo = ZDOMan.instance.GetZDO(id);
            long owner = zdo == null ? death.RemovedOwner : zdo.GetOwner();
            if (peer != 0 && owner == peer) death.ReportedOwner = peer;
        }

        /// <summary>
        /// Runs only for the replant branch with fewer than three saplings, while the grove task is
        /// unlocked and not done.
        /// </summary>
        void ObserveGrove()
        {
            var story = State.Story;
            if (story.GroveBranch != "replant" || story.GrovePlants.Count >= 3 ||
                !StoryRules.Unlocked(story, "rb_07_grove") || StoryRules.Done(story, "rb_07_grove")) return;
            // Makes sure an order id and a decision time exist before any sapling is recorded, and
            // saves them.
            if (string.IsNullOrEmpty(story.GroveOrder))
            {
                story.GroveOrder = Guid.NewGuid().ToString("N");
                if (story.GroveDecisionTicks <= 0) story.GroveDecisionTicks = ZNet.instance.GetTime().Ticks;
                Save();
            }
            // Maps each player's owner id to their story key, for players on the grove quest
            // within 50 m of the site.
            var watchers = new Dictionary<long, string>();
            foreach (var player in StoryService.Players)
                if (player.Value.ActiveQuests.ContainsKey("rb_07_grove") &&
                    StoryService.Position(StoryService.Context(player.Key, player.Value), out var position, out var owner) &&
                    Vector3.Distance(position, Site) <= 50f) watchers[owner] = player.Key;
            if (watchers.Count == 0) return;
            var planted = new List<ZDO>();
            // Scans the sector objects of the site's zone for beech saplings within 15 m whose
            // creator is a watcher.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Site), new SimulationDistance(1, 0, false), planted);
            int prefab = "Beech_Sapling".GetStableHashCode();
            bool changed = false;
            foreach (var plant in planted)
            {
                if (plant.GetPrefab() != prefab || Vector3.Distance(plant.GetPosition(), Site) > 15f) continue;
                long owner = plant.GetLong(ZDOVars.s_creator);
                if (!watchers.TryGetValue(owner, out var key)) continue;
                long time = plant.GetLong(ZDOVars.s_plantTime);
                int seed = plant.GetInt(ZDOVars.s_seed);
                // Only saplings that RecordSapling accepts earn credit, and scanning stops at
                // three. The ledger is saved only when something was recorded.
                if (!StoryRules.RecordSapling(story, plant.GetString("rb_grove_plant_order"),
                        owner, time, seed)) continue;
                StoryRules.Credit(story, "rb_07_grove", key);
                changed = true;
                if (story.GrovePlants.Count >= 3) break;
            }
            if (changed) Save();
        }
        /// <summary>
        /// The iterative call returns true once the cursor has passed every ZDO of that prefab.
        /// </summary>
        static List<ZDO> AllZdos(string prefab)
        {
            var list = new List<ZDO>(); int cursor = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref cursor)) { }
            return list;
        }
        static GameObject PlacePiece(string prefab, Vector3 at, float rotation, string id,
            string text = null)
        {
            // Skips placement and returns null when a piece with this rb_piece id already exists,
            // so repeated builds never duplicate parts.
            if (AllZdos(prefab).Any(z => z.GetString("rb_piece") == id)) return null;
            var instance = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab) ??
                throw new InvalidOperationException("Missing project prefab: " + prefab), at,
                Quaternion.Euler(0f, rotation, 0f));
            instance.GetComponent<ZNetView>().GetZDO().Set("rb_piece", id);
            instance.GetComponent<Piece>()?.SetCreator(Player.m_localPlayer == null ? 0L :
                Player.m_localPlayer.GetPlayerID(), default(Splatform.PlatformUserID));
            var wear = instance.GetComponent<WearNTear>();
            // Calls WearNTear's OnPlaced by reflection, as if the piece had been placed by hand.
            if (wear != null) AccessTools.Method(typeof(WearNTear), "OnPlaced").Invoke(wear, null);
            if (text != null)
            {
                var sign = instance.GetComponent<Sign>();
                if (sign != null) sign.SetText(SignReadability.Default(text));
            }
            return instance;
        }
        /// <summary>
        /// Keeps the current yard plot if it passes the building-site rules. Otherwise, if the yard
        /// is unbuilt and a resurvey is allowed, it searches 16 m to 128 m from camp and saves the
        /// new plot.
        /// </summary>
        internal bool PrepareYard()
        {
            if (CampaignBuildingSite.Allowed(Yard, 3f, 3f)) return true;
            if (State.YardBuilt || !CampaignBuildingSite.CanResurvey(State, "timber_yard", null))
                return false;
            try
            {
                var prepared = FindSite(Camp, 16, 36, false);
                State.YardX = prepared.x; State.YardY = prepared.y; State.YardZ = prepared.z;
                Save(); return true;
            }
            catch (InvalidOperationException) { return false; }
        }

        void BuildYard()
        {
            // Needs a valid plot, someone within 60 m and loaded terrain. Otherwise it returns
            // quietly and the next tick tries again.
            if (!PrepareYard() || !SettlementPresence.Near(Yard, 60f) || !SettlementPresence.Loaded(Yard)) return;
            var anchor = Yard;
            // Any solid piece within 3 m whose rb_piece does not start with "yard_" blocks the
            // build. Existing yard pieces are allowed, so a partial build can be resumed.
            if (Physics.OverlapSphere(anchor + Vector3.up, 3f).Where(c => !c.isTrigger).Select(c =>
                    c.GetComponentInParent<Piece>()).Where(p => p != null).Distinct()
                .Any(p => p.GetComponent<ZNetView>()?.GetZDO()?.GetString("rb_piece", "")
                    ?.StartsWith("yard_", StringComparison.Ordinal) != true))
            { Plugin.Say(Player.m_localPlayer, "The timber-yard footprint is occupied. Clear it or contact the quartermaster; no pieces were overwritten."); return; }
            // Shifts each prefab by its lowest bound, so its base sits at the given height
            // relative to the anchor. For example, footings start 1.85 m below it.
            void Part(string prefab, float x, float bottom, float z, float rotation, string id)
            {
                var selected = ZNetScene.instance.GetPrefab(prefab);
                var bounds = (Bounds)TravBridge.Call(AccessTools.TypeByName(
                    "ValheimNpc.NpcModules"), "PieceBounds", selected);
                PlacePiece(prefab, anchor + new Vector3(x, bottom - bounds.min.y, z), rotation, id);
            }
            int n = 0;
            // Four footings and four floor tiles at ±1 m, four corner poles at ±2 m, four roof
            // pieces (two turned 180°), and two chests.
            foreach (var x in new[] { -1f, 1f })
                foreach (var z in new[] { -1f, 1f })
                { n++; Part("wood_pole2", x, -1.85f, z, 0f, "yard_footing_" + n);
                    Part("wood_floor", x, 0.15f, z, 0f, "yard_floor_" + n); }
            foreach (var x in new[] { -2f, 2f })
                foreach (var z in new[] { -2f, 2f })
                    Part("wood_pole2", x, 0.25f, z, 0f, "yard_pole_" + x + "_" + z);
            Part("wood_roof_45", -1f, 2.15f, 1f, 0f, "yard_roof_1");
            Part("wood_roof_45", 1f, 2.15f, 1f, 0f, "yard_roof_2");
            Part("wood_roof_45", -1f, 2.15f, -1f, 180f, "yard_roof_3");
            Part("wood_roof_45", 1f, 2.15f, -1f, 180f, "yard_roof_4");
            Part("piece_chest_wood", -1f, 0.25f, 0f, 0f, "yard_chest_1");
            Part("piece_chest_wood", 1f, 0.25f, 0f, 0f, "yard_chest_2");
            // YardBuilt becomes true only after the world save. If that save or the ledger save
            // fails, it stays false and BuildYard runs again on a later tick.
            try { if (!Diagnostics.Testing) ContributionNetwork.SaveWorld(); State.YardBuilt = true; Save(); }
            catch (Exception exception) { State.YardBuilt = false;
                Plugin.Instance.LogWarning("Timber yard completion is pending: " + exception.GetBaseException().Message); }
        }
        /// <summary>
        /// Rewrites only clearing signs in the site's zone that still carry the exact older text.
        /// </summary>
        void RefreshClearingSign()
        {
            var signs = new List<ZDO>(); ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Site),
                new SimulationDistance(1, 0, false), signs);
            int signPrefab = "sign".GetStableHashCode();
            const string OldText = "<color=white>Marks beneath the bark\nF8 > Town: Begin watch\nReplant beech nearby";
            foreach (var sign in signs) if (sign.GetPrefab() == signPrefab &&
                sign.GetString("rb_piece") == "clearing" && sign.GetString(ZDOVars.s_text) == OldText)
                { sign.SetOwner(ZDOMan.GetSessionID()); sign.Set(ZDOVars.s_text, MarkerText); }
        }
        /// <summary>
        /// Landing survey state, cleared by ResetLanding. nextLanding limits the survey. The cached
        /// setting and world name mean the landing setting is parsed again only when one of them
        /// changes.
        /// </summary>
        float nextLanding;
        string cachedSetting, cachedWorld;
        Vector3? configuredSite;
        internal string LandingMessage;
        void ResetLanding()
        {
            nextLanding = 0f; cachedSetting = null; cachedWorld = null;
            configuredSite = null; LandingMessage = null;
        }
        /// <summary>
        /// Returns false while nothing is loaded or Error is set. Once set up it returns the camp;
        /// before that, the configured landing point at height 32, or the camp once a landing
        /// journal exists.
        /// </summary>
        internal bool TryStreamingSite(out Vector3 point)
        {
            point = default;
            if (State == null || Error != null) return false;
            if (Ready) { point = Camp; return true; }
            string setting = Plugin.Instance.LandingSite.Value;
            string world = ZNet.instance.GetWorldName();
            if (cachedSetting != setting || cachedWorld != world)
            {
                cachedSetting = setting; cachedWorld = world; configuredSite = null;
                if (WorldPolicy.TryLanding(world, setting, out int x, out int z))
                    configuredSite = new Vector3(x, 32f, z);
            }
            if (configuredSite == null) return false;
            point = State.LandingPositions == null ? configuredSite.Value : Camp;
            return true;
        }
        /// <summary>
        /// Only a dedicated server surveys, at most every 5 seconds, and only with a visitor within
        /// 160 m and the terrain loaded. A failure backs off to 25 seconds and is logged only when
        /// its message changes.
        /// </summary>
        void TickLanding()
        {
            if (!ZNet.instance.IsDedicated() || Time.unscaledTime < nextLanding ||
                !TryStreamingSite(out var point)) return;
            nextLanding = Time.unscaledTime + 5f;
            if (!SettlementPresence.Near(point, 160f)) { LandingMessage = "Waiting for a visitor near the operator's landing site."; return; }
            if (!SettlementPresence.Loaded(point)) { LandingMessage = "Loading terrain around the landing site."; return; }
            try { Commission(point); }
            catch (Exception exception)
            {
                string reason = exception.GetBaseException().Message;
                if (reason != LandingMessage) Plugin.Instance.LogWarning("Landing survey: " + reason);
                LandingMessage = reason;
                nextLanding = Time.unscaledTime + 25f;
            }
        }
        /// <summary>
        /// Manual setup by the local host. Without a landing journal it anchors on the settlement
        /// banner nearest the player; otherwise it reuses the saved camp.
        /// </summary>
        internal void Setup()
        {
            if (!Host || TravBridge.Data() == null) throw new InvalidOperationException("Load the enabled world as its local host first.");
            if (State == null) Load(ZNet.instance.GetWorldUID());
            if (Error != null) throw new InvalidOperationException(Error);
            Vector3 fallback;
            if (!Ready && State.LandingPositions == null)
            {
                var settlement = UnityEngine.Object.FindObjectsByType<ValheimNpc.SettlementBanner>(
                    FindObjectsSortMode.None).OrderBy(b => Vector3.Distance(
                        b.transform.position, Player.m_localPlayer.transform.position)).FirstOrDefault();
                if (settlement == null) throw new InvalidOperationException("Build a settlement banner at the landing, then run setup beside it.");
                fallback = settlement.transform.position;
            }
            else fallback = Camp;
            Commission(fallback);
            Plugin.Say(Player.m_localPlayer, "Boughhaven is ready. Speak with Edda to meet the arrivals.");
        }
        /// <summary>
        /// All checks run before any change: server and loaded terrain, every cast profile present,
        /// both prefabs present, at most one saved actor per profile (Yrsa also matches
        /// rb_yrsa_hiring), and at most one clearing sign.
        /// </summary>
        void Commission(Vector3 anchor)
        {
            if (!Server || !SettlementPresence.Loaded(anchor)) throw new InvalidOperationException("Visit the landing and wait for its terrain to load.");
            object host = AccessTools.Property(TravBridge.Host, "Config").GetValue(null);
            object current = AccessTools.Property(host.GetType(), "Current").GetValue(host);
            var getProfile = AccessTools.Method(current.GetType(), "GetProfile");
            foreach (var id in Cast) if (getProfile.Invoke(current, new object[] { id }) == null)
                    throw new InvalidOperationException("Missing campaign NPC profile " + id + ". Check the installed content pack.");
            object registry = AccessTools.Property(TravBridge.Host, "Registry").GetValue(null);
            var scene = ZNetScene.instance;
            if (scene.GetPrefab("TSN_NPC") == null || scene.GetPrefab("sign") == null)
                throw new InvalidOperationException("Waiting for the native NPC and clearing sign prefabs.");
            var actors = AllZdos("TSN_NPC");
            var matches = Cast.ToDictionary(x => x, id => actors.Where(z =>
                z.GetString("tsn_profile") == id ||
                (id == "rb_yrsa" && z.GetString("tsn_profile") == "rb_yrsa_hiring")).ToArray());
            foreach (var pair in matches) if (pair.Value.Length > 1)
                    throw new InvalidOperationException("Multiple saved actors match " + pair.Key + ". Review the existing placements before commissioning.");
            var markers = AllZdos("sign").Where(z => z.GetString("rb_piece") == "clearing").ToArray();
            if (markers.Length > 1) throw new InvalidOperationException("Multiple marked clearings exist. Review the saved world.");
            // On first setup the camp, watch site, yard and cast positions are all computed before
            // any of them is written, so a failed survey leaves State unchanged.
            if (State.LandingPositions == null)
            {
                if (!Ready)
                {
                    if (!Ground(anchor, out var camp)) throw new InvalidOperationException("Select a dry, loaded landing site.");
                    var watchSite = FindSite(camp, 56, 80, true);
                    var yardSite = FindSite(camp, 16, 36, false);
                    var targets = PlanCast(camp, matches);
                    State.CampX = camp.x; State.CampY = camp.y; State.CampZ = camp.z;
                    State.YardX = yardSite.x; State.YardY = yardSite.y; State.YardZ = yardSite.z;
                    State.SiteX = watchSite.x; State.SiteY = watchSite.y; State.SiteZ = watchSite.z;
                    State.LandingPositions = targets;
                } else State.LandingPositions = PlanCast(Camp, matches);
            }
            // Saves the landing journal before creating actors, so a retry after a failure reuses
            // the same reserved positions.
            Save();
            foreach (var id in Cast)
            {
                var actor = matches[id].SingleOrDefault();
                if (actor == null)
                {
                    if (!State.LandingPositions.TryGetValue(id, out float[] target) ||
                        target == null || target.Length != 3)
                        throw new InvalidOperationException("Landing journal is missing " + id + ".");
                    var position = new Vector3(target[0], target[1], target[2]);
                    // The reserved spot must still be clear and within 0.5 m of its journaled
                    // height, otherwise commissioning stops.
                    if (!ClearFootprint(position, 1, out var observed) || Mathf.Abs(position.y - observed.y) > 0.5f)
                        throw new InvalidOperationException("Clear or restore the reserved ground for " + id + ".");
                    int prefab = "TSN_NPC".GetStableHashCode();
                    actor = ZDOMan.instance.CreateNewZDO(position, prefab);
                    actor.SetPrefab(prefab); actor.Persistent = true; actor.SetRotation(Quaternion.Euler(0f, 180f, 0f));
                    actor.Set("tsn_profile", id); actor.Set("tsn_name", ""); actor.Set("tsn_rev", 1);
                }
                else if (actor.GetString("tsn_profile") != id)
                { actor.SetOwner(ZDOMan.GetSessionID()); actor.Set("tsn_profile", id); actor.Set("tsn_rev", actor.GetInt("tsn_rev", 0) + 1); }
                AccessTools.Method(registry.GetType(), "Refresh").Invoke(registry, new object[] { actor });
            }
            var marker = markers.SingleOrDefault();
            if (marker == null)
            {
                if (!ClearFootprint(Site, 1, out var markerPosition))
                    throw new InvalidOperationException("The clearing marker's reserved ground is obstructed or still loading.");
                var sign = UnityEngine.Object.Instantiate(scene.GetPrefab("sign"), markerPosition, Quaternion.identity);
                marker = sign.GetComponent<ZNetView>().GetZDO(); marker.Set("rb_piece", "clearing");
                var wear = sign.GetComponent<WearNTear>(); if (wear != null) AccessTools.Method(typeof(WearNTear), "OnPlaced").Invoke(wear, null);
            }
            // The marker's text and author are always rewritten, whether the sign was found or
            // newly placed.
            marker.SetOwner(ZDOMan.GetSessionID());
            marker.Set(ZDOVars.s_text, MarkerText);
            marker.Set(ZDOVars.s_author, "host"); marker.Set(ZDOVars.s_authorDisplayName, "");
            TravBridge.Call(TravBridge.Host, "BroadcastNpcs");
            ContributionNetwork.SaveWorld();
            // Setup is turned on only after the world save, and it is put back if the ledger save
            // throws.
            bool originalSetup = State.Setup;
            State.Setup = true;
            try { Save(); }
            catch { State.Setup = originalSetup; throw; }
            LandingMessage = "Boughhaven is ready. Speak with Edda.";
        }
        /// <summary>
        /// Actors that already exist keep their positions. Every other profile takes the first ring
        /// point that is clear and at least 3 m from all actors and chosen points.
        /// </summary>
        static Dictionary<string, float[]> PlanCast(Vector3 camp, Dictionary<string, ZDO[]> matches)
        {
            var targets = new Dictionary<string, float[]>();
            var used = new List<Vector3>(matches.Values.SelectMany(a => a).Select(z => z.GetPosition()));
            foreach (var id in Cast)
            {
                var existing = matches[id].SingleOrDefault();
                if (existing != null) targets[id] = new[] { existing.GetPosition().x,
                    existing.GetPosition().y, existing.GetPosition().z };
                else
                {
                    Vector3? chosen = null;
                    foreach (var point in Ring(camp, 4, 12))
                        if (ClearFootprint(point, 1, out var ground) && !used.Any(p => Vector3.Distance(p, ground) < 3f))
                        { chosen = ground; break; }
                    if (chosen == null) throw new InvalidOperationException("The landing needs five dry, unobstructed speaking positions within 12 m.");
                    used.Add(chosen.Value);
                    targets[id] = new[] { chosen.Value.x, chosen.Value.y, chosen.Value.z };
                }
            }
            return targets;
        }
        /// <summary>
        /// Radii grow in steps of 4 m. Up to 12 m each ring has 24 points; beyond that, as many
        /// points as metres of radius. Points are rounded to whole metres with y 0: at radius 4,
        /// the seventh point is (0, 0, 4).
        /// </summary>
        static IEnumerable<Vector3> Ring(Vector3 centre, int first, int last)
        {
            for (int radius = first; radius <= last; radius += 4)
                for (int i = 0; i < (radius <= 12 ? 24 : radius); i++)
                {
                    float angle = i * 2f * Mathf.PI / (radius <= 12 ? 24 : radius);
                    yield return centre + new Vector3(Mathf.Round(Mathf.Cos(angle) * radius), 0f,
                        Mathf.Round(Mathf.Sin(angle) * radius));
                }
        }
        /// <summary>
        /// Needs a loaded zone, a ground height, and ground at 31 or above.
        /// </summary>
        static bool Ground(Vector3 point, out Vector3 at)
        {
            at = point; return ZoneSystem.instance.IsZoneLoaded(point) &&
                ZoneSystem.instance.GetGroundHeight(point, out at.y) && at.y >= 31f;
        }
        /// <summary>
        /// Checks a 3×3 grid spaced by the radius; callers pass 1, 2 or 3. Every sample must have
        /// ground within 0.7 m of the centre height and lie outside no-build locations, and the box
        /// above must contain no trees.
        /// </summary>
        static bool ClearFootprint(Vector3 point, int radius, out Vector3 at)
        {
            if (!Ground(point, out at)) return false;
            for (int x = -radius; x <= radius; x += radius)
                for (int z = -radius; z <= radius; z += radius)
                    if (!Ground(point + new Vector3(x, 0f, z), out var corner) ||
                        Mathf.Abs(corner.y - at.y) > 0.7f || Location.IsInsideNoBuildLocation(corner)) return false;
            return ConstructionClearing.Trees(at + Vector3.up * 1.3f,
                new Vector3(radius, 1.7f, radius), null, false) == 0;
        }
        /// <summary>
        /// A watch site searches 56 m to 80 m and also needs both wave anchors clear. A yard site
        /// must pass the building-site rules and searches out to at least 128 m.
        /// </summary>
        static Vector3 FindSite(Vector3 camp, int first, int last, bool clearing)
        {
            foreach (var candidate in Ring(camp, first, clearing ? last : Math.Max(last, 128)))
            {
                if (!clearing && !CampaignBuildingSite.Allowed(candidate, 3f, 3f)) continue;
                if (!ClearFootprint(candidate, clearing ? 2 : 3, out var ground)) continue;
                if (!clearing || (ClearFootprint(ground + new Vector3(-6f, 0f, 7f), 1, out _) &&
                    ClearFootprint(ground + new Vector3(6f, 0f, 7f), 1, out _))) return ground;
            }
            throw new InvalidOperationException(clearing ?
                "No clear, dry watch site with two wave approaches within 56 to 80 m." :
                "No dry timber-yard site outside the starting-stone reserve within 128 m of camp.");
        }
    }
}
