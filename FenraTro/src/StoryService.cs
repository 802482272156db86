/*
 * Keeps a single shared world story on the server, built on player records held by another mod's
 * host object, which is reached only through reflection on TravBridge.Host. Player contexts are
 * checked against the host's live Players dictionary before anything reads or changes story state.
 * Legacy per-player quest history is migrated once, and then drives objectives, step progress,
 * turn-in rewards and offer availability. Initialize must finish before Ready can turn true,
 * because Ready requires State.Migrated. StoryUi and the Harmony patches rescale and re-lay NPC
 * and dialogue panels for this mod's profiles, and TerrainPreparation decides when the bunkhouse
 * site is graded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using HarmonyLib;
using Newtonsoft.Json;
using TravsServerNPCs.Server;
using TravsServerNPCs.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace FenraTro
{
    internal static class StoryService
    {
        internal static WorldStory State
        {
            // Null when there is no current chapter runtime or it has no state, so callers gate on
            // Ready before dereferencing.
            get { return ChapterRuntime.Current?.State?.Story; }
        }

        internal static bool Ready
        {
            get
            {
                // All three must hold: running as server, chapter runtime ready, and the legacy
                // migration in Initialize completed; until then Credit, Valid and everything built
                // on Valid do nothing.
                return ChapterRuntime.Server && (ChapterRuntime.Current?.Ready ?? false) &&
                    (State?.Migrated ?? false);
            }
        }

        internal static T Field<T>(object value, string name)
        {
            // Reads a named instance field by reflection and casts it unchecked, so a wrong T
            // throws InvalidCastException.
            return (T)AccessTools.Field(value.GetType(), name).GetValue(value);
        }

        internal static Dictionary<string, PlayerData> Players
        {
            get
            {
                // Walks the host's static Store property, then its Data property, then the Players
                // field; the dictionary returned is the host's own instance, so reads and changes
                // are live.
                object store = AccessTools.Property(TravBridge.Host, "Store").GetValue(null, null);
                object data = AccessTools.Property(store.GetType(), "Data").GetValue(store, null);
                return Field<Dictionary<string, PlayerData>>(data, "Players");
            }
        }

        internal static string Key(object ctx)
        {
            return Field<string>(ctx, "PlayerId");
        }

        internal static PlayerData Data(object ctx)
        {
            return Field<PlayerData>(ctx, "Data");
        }

        internal static object Context(string key, PlayerData data)
        {
            // Builds a host context for a player key and record by invoking the host's ContextFor
            // method.
            return TravBridge.Call(TravBridge.Host, "ContextFor", key, data);
        }

        internal static bool Valid(object ctx)
        {
            // A context passes only if it is non-null and Ready holds, the Players entry for its
            // key is the very same PlayerData instance it carries, and its Peer resolves back to a
            // context with the same key and instance; a context kept past a reload or reconnect
            // therefore fails.
            if (!Ready || ctx == null) { return false; }
            string key = Key(ctx);
            PlayerData current;
            if (!Players.TryGetValue(key, out current) || !ReferenceEquals(current, Data(ctx))) { return false; }
            long peer = Field<long>(ctx, "Peer");
            object resolved = TravBridge.Call(TravBridge.Host, "Resolve", peer);
            return resolved != null && Key(resolved) == key && ReferenceEquals(Data(resolved), current);
        }

        internal static bool Position(object ctx, out Vector3 position, out long owner)
        {
            // Outputs are zeroed first so every false return leaves default values.
            position = default(Vector3); owner = 0L;
            if (!Valid(ctx)) { return false; }
            long peer = Field<long>(ctx, "Peer");
            // The local player is read from Player.m_localPlayer instead of a ZNetPeer lookup, and
            // a dead player counts as having no position.
            if (peer == ZNet.GetUID() && Player.m_localPlayer != null)
            {
                position = Player.m_localPlayer.transform.position;
                owner = Player.m_localPlayer.GetPlayerID();
                return !Player.m_localPlayer.IsDead() && Finite(position);
            }
            ZNetPeer netPeer = ZNet.instance.GetPeer(peer);
            if (netPeer == null || !netPeer.IsReady()) { return false; }
            // For remote players the character ZDO must be owned by that peer, not dead, and carry
            // a non-zero playerID before its position is used.
            ZDOID id = Field<ZDOID>(netPeer, "m_characterID");
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || zdo.GetOwner() != peer || zdo.GetBool(ZDOVars.s_dead, false)) { return false; }
            position = zdo.GetPosition(); owner = zdo.GetLong("playerID", 0L);
            return owner != 0L && Finite(position);
        }

        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
                !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        /// <summary>
        /// True when the player is within 6 m, measured in 3D, of any registered NPC with this
        /// profile id; for example, a player at (0,0,0) and an NPC at (3,4,0) are 5 m apart and
        /// count as near.
        /// </summary>
        internal static bool Near(object ctx, string profile)
        {
            Vector3 position; long owner;
            if (!Position(ctx, out position, out owner)) { return false; }
            object registry = AccessTools.Property(TravBridge.Host, "Registry").GetValue(null, null);
            return ((IEnumerable<NpcInfo>)AccessTools.Property(registry.GetType(), "All").GetValue(registry, null))
                .Any(n => n.ProfileId == profile &&
                    Vector3.Distance(position, new Vector3(n.X, n.Y, n.Z)) <= 6f);
        }

        internal static string LocalKey
        {
            // Null when there is no local context, which Credit then passes on as the key.
            get { object ctx = TravBridge.Context(); return ctx == null ? null : Key(ctx); }
        }

        internal static void Save()
        {
            // Under Diagnostics.Testing nothing is persisted, neither chapter nor host store.
            if (Diagnostics.Testing) { return; }
            // The chapter state is saved first, then the host store is flagged changed and written
            // through its own MarkChanged and Save methods.
            ChapterRuntime.Current.Save();
            object store = AccessTools.Property(TravBridge.Host, "Store").GetValue(null, null);
            AccessTools.Method(store.GetType(), "MarkChanged").Invoke(store, null);
            AccessTools.Method(store.GetType(), "Save").Invoke(store, null);
        }

        internal static void Initialize()
        {
            // Migration runs once; the Migrated flag makes later calls return immediately.
            if (State.Migrated) { return; }
            // shared is the length of the leading run of StoryRules.Ids that at least one player
            // completed; with Ids A, B, C where A and C were completed but B by nobody, shared is
            // 1 and C is not dated here.
            int shared = StoryRules.Ids.TakeWhile(id => Players.Values
                .Any(p => p.CompletedQuests.ContainsKey(id))).Count();
            // Gathers the distinct legacy grove branches, ignoring every value other than preserve
            // and replant.
            var choices = ChapterRuntime.Current.State.Grove.Values
                .Where(g => g.Branch == "preserve" || g.Branch == "replant")
                .Select(g => g.Branch).Distinct().ToArray();
            // Both branches present is a conflict: Error is set and Migrated stays false, so Ready
            // stays false and migration is retried on the next call.
            if (choices.Length > 1)
            {
                ChapterRuntime.Current.Error =
                    "Legacy grove resolutions conflict. Restore/review the matched town history before migrating the shared story.";
                return;
            }
            for (int i = 0; i < shared; i++)
            {
                string id = StoryRules.Ids[i];
                // Each mission in the shared prefix is dated to the earliest completion among the
                // players who finished it.
                StoryRules.Mission(State, id).CompletedUtc = Players.Values
                    .Where(p => p.CompletedQuests.ContainsKey(id))
                    .Min(p => p.CompletedQuests[id]);
            }
            foreach (KeyValuePair<string, PlayerData> entry in Players)
            {
                foreach (string id in StoryRules.Ids)
                {
                    StoryMission mission = StoryRules.Mission(State, id);
                    if (entry.Value.ActiveQuests.ContainsKey(id))
                    {
                        // Every player with the quest active joins the mission; for arrivals, each
                        // step with positive progress adds that step's NPC as a witness and the
                        // player as a contributor, looping only as far as both the progress and
                        // step lists reach.
                        mission.Joined.Add(entry.Key);
                        if (id == "rb_01_arrivals")
                        {
                            ActiveQuest q = entry.Value.ActiveQuests[id];
                            QuestDef def = ChapterRuntime.GetQuest(id);
                            for (int step = 0; step < Math.Min(q.Progress.Count, def.Steps.Count); step++)
                            {
                                if (q.Progress[step] <= 0) { continue; }
                                State.Witnesses.Add(def.Steps[step].Npc);
                                mission.Contributors.Add(entry.Key);
                            }
                        }
                    }
                    // Claims are recorded for every completer, whether or not the mission falls in
                    // the shared prefix.
                    if (entry.Value.CompletedQuests.ContainsKey(id)) { mission.Claims.Add(entry.Key); }
                }
                // Finishing either the honest-work quest or the greenward trial grants employment,
                // which later stops ForTurnIn from paying the greenward bonus again.
                if (entry.Value.CompletedQuests.ContainsKey("rb_04_honest_work") ||
                    entry.Value.CompletedQuests.ContainsKey("rb_hiring_greenward_trial"))
                { State.EmploymentGrants.Add(entry.Key); }
            }
            if (choices.Length == 1)
            {
                // A single legacy branch is adopted with author "legacy", and the plants of every
                // grove on that branch are merged.
                State.GroveBranch = choices[0]; State.GroveAuthor = "legacy";
                foreach (GroveChoice grove in ChapterRuntime.Current.State.Grove.Values.Where(
                    g => g.Branch == choices[0])) { State.GrovePlants.UnionWith(grove.Plants); }
            }
            // Migrated is set before Save so the saved state records it; under Testing the flag
            // changes only in memory.
            State.Migrated = true; Save();
        }

        internal static void Credit(string quest, string key)
        {
            // Only the chapter is saved, and only when StoryRules.Credit reports a change; the
            // host store is not written here.
            if (Ready && StoryRules.Credit(State, quest, key)) { ChapterRuntime.Current.Save(); }
        }

        internal static void CreditLocal(string quest) { Credit(quest, LocalKey); }

        internal static void Talk(object ctx, QuestEventRequest request)
        {
            // Talk events count only when the context is valid, the kind is "talk" and the player
            // stands near the target NPC.
            if (!Valid(ctx) || request?.Kind != "talk" || !Near(ctx, request.Target)) { return; }
            PlayerData data = Data(ctx); string key = Key(ctx);
            // Only Sigrid and Torvald matter, for players with arrivals active, while that mission
            // is unlocked and not yet done.
            if (data.ActiveQuests.ContainsKey("rb_01_arrivals") &&
                (request.Target == "rb_sigrid" || request.Target == "rb_torvald"))
            {
                if (StoryRules.Unlocked(State, "rb_01_arrivals") &&
                    !StoryRules.Done(State, "rb_01_arrivals"))
                {
                    // The witness is added before crediting, and the explicit save afterwards
                    // persists it even when Credit finds nothing new and skips its own save.
                    State.Witnesses.Add(request.Target);
                    Credit("rb_01_arrivals", key);
                    ChapterRuntime.Current.Save();
                }
            }
        }

        internal static bool WorldObjective(string id)
        {
            // World-level completion per mission, without any player check; charter is always
            // false here because Objective handles it per player, and unknown ids are false.
            ChapterState s = ChapterRuntime.Current.State;
            switch (id)
            {
                case "rb_01_arrivals": return State.Witnesses.Contains("rb_sigrid") &&
                    State.Witnesses.Contains("rb_torvald");
                case "rb_02_roof": return BunkhouseConstruction.Objective(s);
                case "rb_03_charter": return false;
                case "rb_05_share_burden": return s.Workers.Values.Any(w => w.Qualified);
                case "rb_06_marks": return s.ClearingCompleted.Values.Any(c => c);
                // Preserve is enough on its own; replant needs at least three plants, so replant
                // with 2 plants is false.
                case "rb_07_grove": return State.GroveBranch == "preserve" ||
                    (State.GroveBranch == "replant" && State.GrovePlants.Count >= 3);
                // Needs a built yard, a complete timber_yard, and at least one qualified worker
                // with 10 or more deposited wood and at least one paid day.
                case "rb_08_hearth": return s.YardBuilt && ChapterRules.Complete(s, "timber_yard") &&
                    s.Workers.Values.Any(w => w.Qualified && w.DepositedWood >= 10 && w.PaidDays > 0);
                default: return false;
            }
        }

        /// <summary>
        /// Per-player objective: the two building missions map to ChapterRules.Complete on their
        /// buildings, charter is nearness to rb_yrsa, hearth adds a personal check, and every other
        /// id is done or world-satisfied.
        /// </summary>
        internal static bool Objective(object ctx, string id)
        {
            if (!Valid(ctx)) { return false; }
            if (id == "rb_b03_trading_post")
            { return ChapterRules.Complete(ChapterRuntime.Current.State, "trading_post"); }
            if (id == "rb_b05_greenward_station")
            { return ChapterRules.Complete(ChapterRuntime.Current.State, "greenward_station"); }
            if (id == "rb_03_charter") { return Near(ctx, "rb_yrsa"); }
            if (id == "rb_08_hearth")
            {
                // Even when hearth is done or satisfied world-wide, each player still needs their
                // own qualifying work, matched by the player ID that Position returns.
                if (!StoryRules.Done(State, id) && !WorldObjective(id)) { return false; }
                long owner; Vector3 position;
                return Position(ctx, out position, out owner) &&
                    StoryRules.PersonalWork(ChapterRuntime.Current.State.Workers.Values, owner);
            }
            return StoryRules.Done(State, id) || WorldObjective(id);
        }

        internal static bool UpdateProgress(object ctx)
        {
            // Returns whether any progress value changed, so the caller knows whether to persist
            // or push.
            if (!Valid(ctx)) { return false; }
            bool changed = false;
            foreach (KeyValuePair<string, ActiveQuest> entry in Data(ctx).ActiveQuests)
            {
                // Only story quests and the two building quests are driven here; all other active
                // quests are left untouched.
                if (!StoryRules.IsStory(entry.Key) && entry.Key != "rb_b03_trading_post" &&
                    entry.Key != "rb_b05_greenward_station") { continue; }
                QuestDef def = ChapterRuntime.GetQuest(entry.Key); if (def == null) { continue; }
                for (int i = 0; i < def.Steps.Count; i++)
                {
                    // Arrivals steps get their full Amount once the mission is done or that step's
                    // NPC is witnessed, otherwise 0, after the Progress list is padded with zeros
                    // up to the step.
                    if (def.Id == "rb_01_arrivals")
                    {
                        while (entry.Value.Progress.Count <= i) { entry.Value.Progress.Add(0); }
                        int value = StoryRules.Done(State, def.Id) ||
                            State.Witnesses.Contains(def.Steps[i].Npc) ? def.Steps[i].Amount : 0;
                        if (entry.Value.Progress[i] != value)
                        { entry.Value.Progress[i] = value; changed = true; }
                        continue;
                    }
                    // Only steps whose Target starts with rb_verified_ are set, and all of them
                    // take the same value from Objective for the whole quest, so they fill
                    // together and can fall back to 0; charter drops again when the player leaves
                    // Yrsa.
                    if (!def.Steps[i].Target.StartsWith("rb_verified_", StringComparison.Ordinal)) { continue; }
                    while (entry.Value.Progress.Count <= i) { entry.Value.Progress.Add(0); }
                    int progress = Objective(ctx, def.Id) ? def.Steps[i].Amount : 0;
                    if (entry.Value.Progress[i] == progress) { continue; }
                    entry.Value.Progress[i] = progress; changed = true;
                }
            }
            return changed;
        }

        internal static QuestDef ForTurnIn(object ctx, QuestDef source)
        {
            // A JSON round trip makes a deep copy, so clearing items, changing coins or clearing
            // steps never alters the source definition.
            QuestDef q = JsonConvert.DeserializeObject<QuestDef>(JsonConvert.SerializeObject(source));
            string key = Key(ctx);
            // Coins are paid only when the story reports reward eligibility; items are always
            // removed.
            bool reward = StoryRules.RewardEligible(State, q.Id, key);
            int coins = reward ? q.Rewards.Coins : 0;
            q.Rewards.Items.Clear();
            if (q.Id == "rb_04_honest_work")
            {
                // Honest work pays a flat 30 when eligible; a player with no employment grant, no
                // greenward trial and any greenward rank also gets 270 coins and a flint axe
                // whatever the eligibility, so an eligible journeyman gets 300 and an ineligible
                // one 270.
                coins = reward ? 30 : 0;
                if (!State.EmploymentGrants.Contains(key) && !Data(ctx).CompletedQuests.ContainsKey("rb_hiring_greenward_trial"))
                {
                    if (Data(ctx).Factions.Any(f => f == "rb_greenward_apprentice" ||
                        f == "rb_greenward_journeyman" || f == "rb_greenward_master"))
                    {
                        coins += 270;
                        q.Rewards.Items.Add(new RewardItem { Item = "AxeFlint", Amount = 1, Quality = 1 });
                    }
                }
            }
            q.Rewards.Coins = coins;
            // Once the shared mission is done, steps are cleared so turning it in needs nothing
            // further.
            if (StoryRules.Done(State, q.Id)) { q.Steps.Clear(); }
            return q;
        }

        internal static void Completed(object ctx, QuestDef q)
        {
            string key = Key(ctx);
            // The mission is completed at the current UTC time and the player's claim is added.
            StoryRules.Complete(State, q.Id, DateTime.UtcNow);
            StoryRules.Mission(State, q.Id).Claims.Add(key);
            if (q.Id == "rb_04_honest_work")
            {
                // The axe in the rewards shows ForTurnIn paid the greenward bonus, so the grant
                // stops it being paid again.
                if (q.Rewards.Items.Any(i => i.Item == "AxeFlint")) { State.EmploymentGrants.Add(key); }
            }
            ReconcileHistory();
            Save();
            if (Diagnostics.Testing) { return; }
            // Iterating a copy of the entries keeps the loop going even if Players changes during
            // PushState; only players whose context still passes Valid receive the new state.
            foreach (KeyValuePair<string, PlayerData> entry in Players.ToArray())
            {
                object player = Context(entry.Key, entry.Value);
                if (Valid(player)) { TravBridge.Call(TravBridge.Host, "PushState", player); }
            }
        }

        internal static void ReconcileHistory()
        {
            // Fills in mission completions in order, up to 8, by reading the next id at the index
            // equal to the current completed count and dating it to the earliest player
            // completion; it stops at the first mission nobody has completed, so a count of 3 with
            // Ids[3] done at 09:00 and 10:00 is completed at 09:00 before moving on.
            while (StoryRules.CompletedCount(State) < 8)
            {
                string next = StoryRules.Ids[StoryRules.CompletedCount(State)];
                DateTime[] completions = Players.Values
                    .Where(p => p.CompletedQuests.ContainsKey(next))
                    .Select(p => p.CompletedQuests[next]).ToArray();
                if (completions.Length == 0) { return; }
                StoryRules.Complete(State, next, completions.Min());
            }
        }

        internal static string Availability(QuestDef q, PlayerStateView view)
        {
            // Returns null when the quest can be offered, otherwise the first blocking reason,
            // checked in order: already active, journal full, already done, then locked.
            if (view.IsActive(q.Id)) { return "Already in your journal."; }
            if (view.Active.Count >= view.MaxActive) { return "Your personal journal is full."; }
            if (view.IsDone(q.Id)) { return "Already claimed or recapped."; }
            // Non-story quests unlock only with the rb_contract_ prefix, and only after hearth is
            // done.
            bool unlocked = StoryRules.IsStory(q.Id) ? StoryRules.Unlocked(State, q.Id) :
                q.Id.StartsWith("rb_contract_", StringComparison.Ordinal) && StoryRules.Done(State, "rb_08_hearth");
            if (unlocked) { return null; }
            return "The world story has not reached this mission.";
        }
    }

    internal static class StoryUi
    {
        /// <summary>
        /// Profiles count as this mod's when their id starts with rb_ or is one of the two named
        /// quartermaster and supply profiles.
        /// </summary>
        internal static bool Ours(NpcProfile profile)
        {
            return profile != null && (profile.Id.StartsWith("rb_", StringComparison.Ordinal) ||
                profile.Id == "rpg_quartermaster" || profile.Id == "rpg_supply");
        }

        internal static void Scale(GameObject window)
        {
            if (window == null) { return; }
            // Divides by the canvas scale factor so the window ends at a 1920x1080 reference fit;
            // at 2560x1440 the fit is 1.333, and with scaleFactor 2 the local scale becomes 0.667.
            Canvas canvas = window.GetComponentInParent<Canvas>();
            if (canvas == null || canvas.scaleFactor <= 0f) { return; }
            float scale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            window.transform.localScale = Vector3.one * (scale / canvas.scaleFactor);
        }
    }

    [HarmonyPatch]
    internal static class StoryNpcLayoutPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.UI.NpcPanel"), "Refresh");
        }

        static void Postfix()
        {
            Type panel = AccessTools.TypeByName("TravsServerNPCs.UI.NpcPanel");
            NpcProfile profile = (NpcProfile)AccessTools.Property(panel, "Profile").GetValue(null, null);
            if (!StoryUi.Ours(profile)) { return; }
            StoryUi.Scale((GameObject)AccessTools.Field(panel, "_window").GetValue(null));
            // Only the supply profile's mode buttons are re-laid out.
            if (profile.Id != "rpg_supply") { return; }
            GameObject body = (GameObject)AccessTools.Field(panel, "_body").GetValue(null);
            if (body == null) { return; }
            string[] modes = { "Buy", "Sell", "Quests", "In progress" };
            foreach (Button button in body.GetComponentsInChildren<Button>())
            {
                RectTransform rect = (RectTransform)button.transform;
                // Mode buttons are recognised by sitting at y = -111 within 1 unit and by a label
                // that, trimmed of spaces and angle brackets, matches a mode name.
                if (Mathf.Abs(rect.anchoredPosition.y + 111f) > 1f) { continue; }
                Text label = button.GetComponentInChildren<Text>();
                if (label == null) { continue; }
                int index = Array.IndexOf(modes, label.text.Trim(' ', '>', '<'));
                if (index < 0) { continue; }
                rect.sizeDelta = new Vector2(120f, 34f);
                // Buttons are 120 wide on a 130 stride starting at x = 80, so "Quests" at index 2
                // lands at x = 340.
                rect.anchoredPosition = new Vector2(80f + 130f * index, -111f);
            }
        }
    }

    [HarmonyPatch]
    internal static class StoryRowHeightPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.UI.PanelBuilder"), "AddRow");
        }

        /// <summary>
        /// Acts only on the row just added to content inside this mod's NPC window, taking the last
        /// child when it is named "Row".
        /// </summary>
        static void Postfix(RectTransform content)
        {
            Type panel = AccessTools.TypeByName("TravsServerNPCs.UI.NpcPanel");
            NpcProfile profile = (NpcProfile)AccessTools.Property(panel, "Profile").GetValue(null, null);
            GameObject window = (GameObject)AccessTools.Field(panel, "_window").GetValue(null);
            if (!StoryUi.Ours(profile) || window == null || !content.IsChildOf(window.transform)) { return; }
            if (content.childCount == 0) { return; }
            RectTransform row = content.GetChild(content.childCount - 1) as RectTransform;
            if (row == null || row.name != "Row") { return; }

            Text label = null;
            foreach (Transform child in row)
            {
                label = child.GetComponent<Text>();
                if (label != null) { break; }
            }
            if (label == null) { return; }
            // The first Text child gets its display name and a fixed font at the best-fit maximum,
            // and the row grows to fit it.
            label.text = SettlementNames.Display(label.text);
            label.resizeTextForBestFit = false;
            label.fontSize = label.resizeTextMaxSize;
            // At least 40 high; a label with preferred height 50 gives a 62 row and a 54 label, 8
            // less than the row.
            float height = Mathf.Max(40f, label.preferredHeight + 12f);
            LayoutElement layout = row.GetComponent<LayoutElement>();
            if (layout != null) { layout.minHeight = height; layout.preferredHeight = height; }
            row.sizeDelta = new Vector2(row.sizeDelta.x, height);
            label.rectTransform.sizeDelta = new Vector2(label.rectTransform.sizeDelta.x, height - 8f);
        }
    }

    [HarmonyPatch]
    internal static class StoryDialogueLayoutPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.UI.DialoguePanel"), "Open");
        }

        static void Postfix(NpcProfile profile)
        {
            // Dialogue windows for this mod's profiles get the same reference-resolution scaling
            // as the NPC panel.
            if (!StoryUi.Ours(profile)) { return; }
            Type panel = AccessTools.TypeByName("TravsServerNPCs.UI.DialoguePanel");
            StoryUi.Scale((GameObject)AccessTools.Field(panel, "_window").GetValue(null));
        }
    }

    [HarmonyPatch(typeof(QuestRules), "Availability")]
    internal static class StoryPrerequisiteNamePatch
    {
        static void Postfix(QuestDef q, ref string __result)
        {
            // Only in the test world, an unavailability reason for an rb_ quest has each quoted
            // prerequisite id swapped for that quest's display name.
            if (__result == null || !q.Id.StartsWith("rb_", StringComparison.Ordinal) || !Plugin.TestWorld) { return; }
            foreach (string prereq in q.RequiresQuests)
            {
                QuestDef source = ChapterRuntime.GetQuest(prereq);
                if (source != null) { __result = __result.Replace("'" + prereq + "'", "'" + source.Name + "'"); }
            }
        }
    }

    [HarmonyPatch]
    internal static class LegacyRewardDisplayPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.UI.Views"), "RewardText");
        }

        /// <summary>
        /// Returning false skips the original and shows "30 coins"; that happens only on the host
        /// whose local player finished the greenward trial, only for the honest-work reward object
        /// itself (reference match), and only while the story view does not list honest work as
        /// done.
        /// </summary>
        static bool Prefix(QuestRewards rw, ref string __result)
        {
            StoryPage[] pages = StoryNetwork.View == null ? null : StoryNetwork.View.Pages;
            if (pages != null && Array.Exists(pages, p => p.Id == "rb_04_honest_work" && p.Done)) { return true; }
            if (!ChapterRuntime.Host || TravBridge.Data()?.CompletedQuests.ContainsKey("rb_hiring_greenward_trial") != true) { return true; }
            ConfigBundle bundle = (ConfigBundle)AccessTools.Property(AccessTools.TypeByName("TravsServerNPCs.Client.ClientState"), "Config").GetValue(null, null);
            if (bundle?.GetQuest("rb_04_honest_work")?.Rewards != rw) { return true; }
            __result = "30 coins";
            return false;
        }
    }

    internal static class TerrainPreparation
    {
        /// <summary>
        /// Offsets the anchor east on x and north on z, leaving y as it is.
        /// </summary>
        internal static Vector3 SamplePosition(Vector3 anchor, int index)
        {
            return anchor + new Vector3(TerrainPreparationRules.East(index), 0f,
                TerrainPreparationRules.North(index));
        }

        internal static bool Measure(Vector3 anchor, float[] heights)
        {
            // Stops at the first sample that is unloaded or not finite, leaving the later heights
            // unfilled.
            for (int i = 0; i < heights.Length; i++)
            {
                float height;
                if (!ZoneSystem.instance.GetGroundHeight(SamplePosition(anchor, i), out height) ||
                    float.IsNaN(height) || float.IsInfinity(height)) { return false; }
                heights[i] = height;
            }
            return true;
        }

        internal static bool Bunkhouse(ChapterRuntime chapter)
        {
            ConstructionState b = chapter.State.B04;
            // Returns true when no grading is needed; grading is refused while any piece is placed
            // or pending, since terrain work cannot move them.
            if (!b.NeedsGrading) { return true; }
            if (b.Placed.Count > 0 || b.Pending.Count > 0)
            {
                b.Problem = "The existing building needs review; ground preparation cannot move built pieces.";
                return false;
            }
            float[] heights = new float[TerrainPreparationRules.SampleCount];
            if (!Measure(BunkhouseConstruction.Anchor(b), heights))
            {
                b.Problem = "Wait for the marked ground-preparation area to load.";
                return false;
            }
            int ready = TerrainPreparationRules.Prepared(heights, b.GradeTarget);
            // The status text is refreshed on every call with the target height and how many
            // points are within 0.5 m.
            b.Problem = "Target ground: " + b.GradeTarget.ToString("0") + " m. " + ready.ToString() +
                " / " + heights.Length.ToString() + " points within 0.5 m. Equip a hoe or pickaxe at the bunkhouse. + raise, − lower, • level.";
            if (!TerrainPreparationRules.Ready(heights, b.GradeTarget)) { return false; }
            // On completion the building sits 0.15 m above the highest sample, so a maximum of
            // 33.4 gives Y 33.55, and the cleared flag is saved.
            b.Y = heights.Max() + 0.15f;
            b.NeedsGrading = false;
            b.Problem = null;
            chapter.Save();
            return true;
        }
    }
}
