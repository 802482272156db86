/*
 * Runs a self-contained rules fixture against the loaded chapter and reports which rules held. It
 * first records the chapter state and error, the local player's record and position. It then swaps
 * in a deep copy or a fresh story and checks reward policy, native acceptance and turn-in, and
 * legacy migration through a chain of labelled checks. Private quest-service members are reached
 * through reflection. A finally block puts every recorded value back, removes the two fixture
 * keys, saves and rebroadcasts factions, whether the checks pass or throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using TravsServerNPCs.Npc;
using TravsServerNPCs.Server;
using TravsServerNPCs.Server.Services;
using TravsServerNPCs.Shared;
using UnityEngine;

namespace FenraTro {
internal static class StoryFixtures {
    /// <summary>
    /// Returns the labels of all passed checks in order. Throws InvalidOperationException when the
    /// precondition fails or at the first check that does not hold, and that check's label becomes
    /// the message.
    /// </summary>
    internal static object Run() {
        if (!StoryService.Ready) throw new InvalidOperationException("Load the shared RPGTest chapter first.");
        var chapter = ChapterRuntime.Current;
        // Held so the finally block can restore the exact original state object and error, not a
        // copy.
        var original = chapter.State; var originalError = chapter.Error;
        var data = StoryService.Players; var localContext = TravBridge.Context();
        // The real local record is kept so later steps can replace it with blank records and the
        // finally block can put it back.
        var localKey = StoryService.Key(localContext); var localData = data[localKey];
        var player = Player.m_localPlayer; var origin = player.transform.position;
        const string first = "rb-fixture-history-a", second = "rb-fixture-history-b";
        // Refused because the finally block removes both keys without condition and would delete
        // genuine entries with these names.
        if (data.ContainsKey(first) || data.ContainsKey(second)) throw new InvalidOperationException("Fixture keys already exist.");
        var passed = new List<string>();
        // A failing check throws with its label and stops the run; a passing one appends its label
        // to the returned list.
        void Check(bool ok, string label) { if (!ok) throw new InvalidOperationException(label); passed.Add(label); }
        // Stands the player two units along world forward from the first NPC whose ZDO profile
        // matches, so distance-sensitive talk and turn-in paths accept the request; First throws
        // when no NPC matches.
        void At(string profile) {
            var target = UnityEngine.Object.FindObjectsByType<NpcComponent>(FindObjectsSortMode.None)
                .First(n => n.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile", "") == profile);
            player.transform.position = target.transform.position + Vector3.forward * 2;
        }
        Diagnostics.Testing = true;
        try {
            // A JSON round trip yields a detached copy, so every later mutation leaves the
            // original untouched for restoration.
            chapter.State = JsonConvert.DeserializeObject<ChapterState>(JsonConvert.SerializeObject(original));
            chapter.State.Story = new WorldStory { Migrated = true };
            var story = chapter.State.Story;
            // Every mission is completed with both fixture identities joined but only the first
            // credited, modelling a finished world the second identity reached late.
            foreach (string id in StoryRules.Ids) { StoryRules.Mission(story, id).Joined.UnionWith(new [] { first, second }); StoryRules.Credit(story, id, first); StoryRules.Complete(story, id, DateTime.UtcNow); }
            // A context of the host's runtime type is built through its non-public constructor,
            // then filled by reflection with the second id, a blank record and this host's peer
            // id; the validity check expects it to be rejected.
            object tampered = Activator.CreateInstance(TravBridge.Context().GetType(), true);
            var record = new PlayerData();
            AccessTools.Field(tampered.GetType(), "PlayerId").SetValue(tampered, second);
            AccessTools.Field(tampered.GetType(), "Data").SetValue(tampered, record);
            AccessTools.Field(tampered.GetType(), "Peer").SetValue(tampered, ZNet.GetUID());
            Check(!StoryService.Valid(tampered), "invented identity cannot impersonate the authenticated host context");
            var lateQuest = StoryService.ForTurnIn(tampered, ChapterRuntime.GetQuest("rb_01_arrivals"));
            Check(lateQuest.Steps.Count == 0 && lateQuest.Rewards.Coins == 0, "late arrival recaps world arrival quest without replay or back pay");
            var lateHire = StoryService.ForTurnIn(tampered, ChapterRuntime.GetQuest("rb_04_honest_work"));
            Check(lateHire.Steps.Count == 0 && lateHire.Rewards.Coins == 0, "unchartered late arrival cannot obtain the employment grant");
            // With the Apprentice faction alone on the record, the same turn-in is expected to pay
            // 270 coins and one AxeFlint.
            record.Factions.Add("rb_greenward_apprentice");
            lateHire = StoryService.ForTurnIn(tampered, ChapterRuntime.GetQuest("rb_04_honest_work"));
            Check(lateHire.Rewards.Coins == 270 && lateHire.Rewards.Items.Single().Item == "AxeFlint", "chartered late arrival gets personal stake and axe without another world delivery payment");
            // The grant receipt is removed again so the next case tests the legacy hiring
            // completion on its own.
            story.EmploymentGrants.Add(second);
            lateHire = StoryService.ForTurnIn(tampered, ChapterRuntime.GetQuest("rb_04_honest_work"));
            Check(lateHire.Rewards.Coins == 0 && lateHire.Rewards.Items.Count == 0, "recorded employment stake cannot be granted again");
            story.EmploymentGrants.Remove(second);
            record.CompletedQuests["rb_hiring_greenward_trial"] = DateTime.UtcNow;
            lateHire = StoryService.ForTurnIn(tampered, ChapterRuntime.GetQuest("rb_04_honest_work"));
            Check(lateHire.Rewards.Coins == 0 && lateHire.Rewards.Items.Count == 0, "old hiring-pilot reward also prevents another personal stake");
            Check(!StoryService.Objective(tampered, "rb_08_hearth") && !record.Factions.Contains("rb_greenward_journeyman"), "shared finale and synthetic context do not grant another person's Journeyman rank");

            // The local player gets a blank record in both the data map and the context's Data
            // field, so native paths see no history.
            record = new PlayerData(); data[localKey] = record;
            AccessTools.Field(localContext.GetType(), "Data").SetValue(localContext, record);
            // Both types are resolved by name; their AcceptInternal and TurnInInternal methods are
            // invoked statically with a null target.
            var service = AccessTools.TypeByName("TravsServerNPCs.Server.Services.QuestService");
            var effects = AccessTools.TypeByName("TravsServerNPCs.Server.Services.Effects");
            List<ItemRecord> last = null;
            bool Accept(string quest) {
                // A fresh Effects instance is passed on each call, and the final argument is left
                // null.
                object[] args = { localContext, ChapterRuntime.GetQuest(quest), Activator.CreateInstance(effects, true), null };
                return (bool)AccessTools.Method(service, "AcceptInternal").Invoke(null, args);
            }
            // Moves to the quest's turn-in NPC, hands in an empty item list, then reads the
            // Effects Give list into last so checks can inspect what was paid.
            bool Turn(string quest) {
                At(ChapterRuntime.GetQuest(quest).TurnInProfile);
                var gift = Activator.CreateInstance(effects, true);
                object[] args = { localContext, ChapterRuntime.GetQuest(quest), new List<ItemRecord>(), gift, null };
                bool ok = (bool)AccessTools.Method(service, "TurnInInternal").Invoke(null, args);
                last = (List<ItemRecord>)AccessTools.Field(effects, "Give").GetValue(gift);
                return ok;
            }
            Check(Accept("rb_01_arrivals") && Turn("rb_01_arrivals") && last.Count == 0,
                "native late-arrival recap completes without witness replay or old gold");
            int woodBefore = player.GetInventory().CountItems("$item_wood");
            Check(Accept("rb_02_roof") && Turn("rb_02_roof") && last.Count == 0 &&
                player.GetInventory().CountItems("$item_wood") == woodBefore,
                "native late arrival never pays for the completed shared bunkhouse");
            Check(Accept("rb_03_charter") && Turn("rb_03_charter") && record.Factions.Contains("rb_greenward_apprentice"),
                "native recap requires personal Yrsa meeting and grants only this record Apprentice");
            // Coins are summed across all stacks, so a payout split over several stacks still
            // totals 270.
            Check(Accept("rb_04_honest_work") && Turn("rb_04_honest_work") && last.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 270 &&
                last.Any(i => i.Prefab == "AxeFlint"),
                "native late delivery recap issues only the personal stake and axe with no extra timber");
            Check(!Turn("rb_04_honest_work") && !Accept("rb_04_honest_work"),
                "native personal grant cannot be claimed or accepted twice");
            // Workers are cleared so the finale has no personal work to credit.
            chapter.State.Workers.Clear();
            Check(Accept("rb_08_hearth") && !Turn("rb_08_hearth") && !record.Factions.Contains("rb_greenward_journeyman"),
                "native world-finale recap refuses automatic Journeyman without personal work");
            // The completion count set up earlier must still be 8, and the arrivals mission's
            // eligible set must still be exactly the first identity.
            Check(StoryRules.CompletedCount(story) == 8 && StoryRules.Mission(story, "rb_01_arrivals").Eligible.SetEquals(new[] { first }),
                "late personal recaps never rewrite the completed world's contributor set");

            // A new migrated story plus emptied quest lists let the arrivals quest start from
            // scratch.
            chapter.State.Story = new WorldStory { Migrated = true };
            record.ActiveQuests.Clear(); record.CompletedQuests.Clear(); record.QuestCompletions.Clear();
            Check(Accept("rb_01_arrivals"), "fresh world briefing starts through native acceptance");
            // Placing the player 100 units above camp makes the talk report come from out of
            // range.
            player.transform.position = chapter.Camp + Vector3.up * 100;
            TravBridge.Call(service, "Event", localContext, new QuestEventRequest { Kind = "talk", Target = "rb_sigrid", Amount = 1 });
            Check(!chapter.State.Story.Witnesses.Contains("rb_sigrid") && record.ActiveQuests["rb_01_arrivals"].Progress.All(v => v == 0),
                "remote-distance talk report cannot fabricate shared witness evidence");
            foreach (string target in new[] { "rb_sigrid", "rb_torvald" }) {
                At(target);
                TravBridge.Call(service, "Event", localContext, new QuestEventRequest { Kind = "talk", Target = target, Amount = 1 });
            }
            // After both close-range talks, the turn-in is expected to pay 10 coins and complete
            // exactly one mission.
            Check(Turn("rb_01_arrivals") && last.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 10,
                "verified participant receives native arrival reward and advances the world once");
            Check(StoryRules.CompletedCount(chapter.State.Story) == 1 && !Turn("rb_01_arrivals"),
                "native repeated turn-in cannot advance or pay the world mission again");

            // The real record returns before the migration section, so only the two fixture keys
            // carry synthetic history.
            data[localKey] = localData; AccessTools.Field(localContext.GetType(), "Data").SetValue(localContext, localData);
            // Migrated stays at its default here so Initialize performs a migration; clearing
            // Grove avoids a choice conflict.
            chapter.State.Story = new WorldStory(); chapter.State.Grove.Clear();
            var historical = new PlayerData();
            // Completions at indexes 0, 1 and 3 leave index 2 as a gap, so only the first two form
            // the contiguous prefix the check expects.
            historical.CompletedQuests[StoryRules.Ids[0]] = DateTime.UtcNow;
            historical.CompletedQuests[StoryRules.Ids[1]] = DateTime.UtcNow;
            historical.CompletedQuests[StoryRules.Ids[3]] = DateTime.UtcNow; // sparse second slice
            historical.Factions.Add("rb_greenward_master");
            var lateStart = new PlayerData();
            // Arrivals progress {1, 0} is expected to become the witness rb_sigrid and a
            // contributor entry for the second identity.
            lateStart.ActiveQuests["rb_01_arrivals"] = new ActiveQuest { Id = "rb_01_arrivals", Progress = new List<int> { 1, 0 } };
            data.Add(first, historical); data.Add(second, lateStart);
            StoryService.Initialize();
            Check(StoryRules.CompletedCount(chapter.State.Story) == 2, "migration imports only a contiguous canonical completion prefix, never a rank");
            Check(StoryRules.Mission(chapter.State.Story, StoryRules.Ids[3]).Claims.Contains(first) &&
                chapter.State.Story.EmploymentGrants.Contains(first),
                "migration preserves out-of-order historical claim and employment receipts without advancing story");
            Check(historical.Factions.SequenceEqual(new[] { "rb_greenward_master" }) && data[second].Factions.Count == 0,
                "migration never copies personal ranks to other identities");
            // A second JSON round trip checks that schema, stage count and claims survive
            // serialization.
            var serialized = JsonConvert.DeserializeObject<ChapterState>(JsonConvert.SerializeObject(chapter.State));
            Check(serialized.Schema == original.Schema && StoryRules.CompletedCount(serialized.Story) == 2 &&
                StoryRules.Mission(serialized.Story, StoryRules.Ids[3]).Claims.Contains(first),
                "native JSON serializer retains world stage and personal receipts");
            Check(chapter.State.Story.Witnesses.Contains("rb_sigrid") && StoryRules.Mission(chapter.State.Story, "rb_01_arrivals").Contributors.Contains(second),
                "migration retains partial native witness evidence");
            // Completing the charter fills the gap, so reconciliation is expected to reach 4
            // (indexes 0–3) while leaving honest-work eligibility empty.
            StoryRules.Complete(chapter.State.Story, "rb_03_charter", DateTime.UtcNow);
            StoryService.ReconcileHistory();
            Check(StoryRules.CompletedCount(chapter.State.Story) == 4 && StoryRules.Mission(chapter.State.Story, "rb_04_honest_work").Eligible.Count == 0,
                "closing a historical gap preserves an already-paid later mission without issuing new rewards");
            // Two committed grove choices with different branches are expected to make Initialize
            // set an error and leave Migrated false.
            chapter.State.Story = new WorldStory(); chapter.State.Grove[1L] = new GroveChoice { Branch = "preserve" }; chapter.State.Grove[2L] = new GroveChoice { Branch = "replant" };
            StoryService.Initialize();
            Check(chapter.Error != null && !chapter.State.Story.Migrated, "conflicting committed legacy grove choices block migration without choosing for the world");
            return new { fixtureOnly = true, passed, liveMultiplayer = false, note = "Synthetic identity/reward policy and migration fixture; not a second connected client. Original ledger, players and inventory untouched." };
        } finally {
            // Restores the real record in the map and the context before removing the fixture
            // keys.
            data[localKey] = localData; AccessTools.Field(localContext.GetType(), "Data").SetValue(localContext, localData);
            player.transform.position = origin; data.Remove(first); data.Remove(second);
            // State and error are restored before saving, so the saved data is the original
            // chapter; factions are then rebroadcast.
            chapter.State = original; chapter.Error = originalError; Diagnostics.Testing = false; TravBridge.Save();
            TravBridge.Call(TravBridge.Host, "BroadcastFactions");
        }
    }
}
}
