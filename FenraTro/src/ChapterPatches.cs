/*
 * Runs the host quest service, supplier screens and world events through shared-story rules using
 * Harmony patches whose targets are looked up by type name at runtime. The accept and turn-in
 * prefixes reject a quest by filling why, forcing __result to false and returning false, which
 * skips the original method. Otherwise they let the original run, and the postfixes record joins
 * or completions, refresh progress and save only when __result is true. Clearing-enemy deaths and
 * ZDO removals are passed to ChapterRuntime.Current, or sent over the network when not on the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TravsServerNPCs.Shared;
using TravsServerNPCs.Server.Services;

namespace FenraTro
{
    [HarmonyPatch]
    static class ChapterTurnInPatch
    {
        /// <summary>
        /// Harmony calls TargetMethod because the attribute names no type, so the patched method is
        /// found by its string name.
        /// </summary>
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.Server.Services.QuestService"), "TurnInInternal");
        }
        /// <summary>
        /// q is passed by ref so the turn-in can go on with the definition StoryService.ForTurnIn
        /// returns instead of the one passed in.
        /// </summary>
        static bool Prefix(object ctx, List<ItemRecord> given, ref QuestDef q, ref string why, ref bool __result)
        {
            // The two building projects skip the story unlock checks. The trading post needs
            // rb_02_roof done and a turn-in near rpg_supply, while the lodge needs rb_03_charter
            // done and a turn-in near rb_yrsa. Both also need the quest active and its objective
            // met.
            if (q.Id == "rb_b03_trading_post" || q.Id == "rb_b05_greenward_station")
            {
                bool lodge = q.Id == "rb_b05_greenward_station";
                if (!StoryService.Valid(ctx) || !StoryRules.Done(StoryService.State, lodge ? "rb_03_charter" : "rb_02_roof") || !StoryService.Data(ctx).ActiveQuests.ContainsKey(q.Id) || !StoryService.Near(ctx, lodge ? "rb_yrsa" : "rpg_supply") || !StoryService.Objective(ctx, q.Id)) { why = lodge ? "Finish the shared lodge, then return to Yrsa at its charter counter." : "Finish the shared trading post, then return to Brokk at its counter."; __result = false; return false; }
                StoryService.UpdateProgress(ctx); return true;
            }
            // Any id that is neither a project nor a story mission runs the original unchanged.
            if (!StoryRules.IsStory(q.Id)) return true;
            ChapterRuntime runtime = ChapterRuntime.Current;
            if (!StoryService.Valid(ctx) || !StoryRules.Unlocked(StoryService.State, q.Id)) { why = "The shared story is not ready or has not unlocked this mission."; __result = false; return false; }
            // The mission must already be accepted, and the player must be near the quest's
            // TurnInProfile NPC.
            if (!StoryService.Data(ctx).ActiveQuests.ContainsKey(q.Id) || !StoryService.Near(ctx, q.TurnInProfile)) { why = "Accept this briefing and return to its NPC to claim or recap it."; __result = false; return false; }
            if (q.Id == "rb_04_honest_work" && !StoryRules.Done(StoryService.State, q.Id))
            {
                // Wood is summed over non-null entries with a positive stack, using long. Stacks
                // of 12 and 9 give 21 and pass, while 12 and 7 give 19 and are refused. A null
                // list is refused.
                if (given == null || given.Where(i => i != null && i.Prefab == "Wood" && i.Stack > 0).Sum(i => (long)i.Stack) < 20L) { why = "The world still needs a delivery of 20 Wood to Brokk."; __result = false; return false; }
                StoryService.Credit(q.Id, StoryService.Key(ctx));
            }
            else if (!StoryService.Objective(ctx, q.Id)) { why = q.Id == "rb_08_hearth" ? "The town story is shared; Journeyman still requires your own qualified woodcutter to deposit 10 new Wood and receive wages." : "The shared objective is not finished. Check Notebook > Campaign / Town."; __result = false; return false; }
            // The charter credits the player's key on every turn-in that reaches this point, with
            // no item check.
            if (q.Id == "rb_03_charter") StoryService.Credit(q.Id, StoryService.Key(ctx));
            Vector3 pos; long owner;
            // Personal credit is given only if the player's position resolves and the owner has
            // qualifying personal work.
            if (q.Id == "rb_08_hearth" && StoryService.Position(ctx, out pos, out owner) && StoryRules.PersonalWork(runtime.State.Workers.Values, owner)) StoryService.Credit(q.Id, StoryService.Key(ctx));
            // Progress is refreshed after any credit above, so the state already includes this
            // player's credit.
            StoryService.UpdateProgress(ctx);
            q = StoryService.ForTurnIn(ctx, q);
            return true;
        }
        static void Postfix(object ctx, QuestDef q, bool __result)
        {
            // The story check comes first, and project quests are only saved, with no completion
            // recorded.
            if (__result && StoryRules.IsStory(q.Id)) StoryService.Completed(ctx, q);
            else if (__result && (q.Id == "rb_b03_trading_post" || q.Id == "rb_b05_greenward_station")) StoryService.Save();
        }
    }
    [HarmonyPatch]
    static class CustomObjectiveEventPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.Server.Services.QuestService"), "Event");
        }
        static bool Prefix(object ctx, QuestEventRequest req)
        {
            // Events whose kind starts with rb_ or whose target starts with rb_verified_ are
            // dropped before the original runs, and Talk is not called for them.
            if (req != null && ((req.Kind ?? "").StartsWith("rb_", StringComparison.OrdinalIgnoreCase) || (req.Target ?? "").StartsWith("rb_verified_", StringComparison.OrdinalIgnoreCase))) return false;
            // When the story is not ready, the original still runs; Talk is only skipped.
            if (StoryService.Ready) StoryService.Talk(ctx, req); return true;
        }
        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original, so progress also
        /// refreshes after dropped rb_ events.
        /// </summary>
        static void Postfix(object ctx) { if (StoryService.Ready) StoryService.UpdateProgress(ctx); }
    }
    [HarmonyPatch]
    static class ChapterAcceptPatch
    {
        static MethodBase TargetMethod() { return AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.Server.Services.QuestService"), "AcceptInternal"); }
        static bool Prefix(object ctx, QuestDef q, ref string why, ref bool __result)
        {
            if (q.Id == "rb_b03_trading_post" || q.Id == "rb_b05_greenward_station")
            {
                bool lodge = q.Id == "rb_b05_greenward_station";
                if (StoryService.Valid(ctx) && StoryRules.Done(StoryService.State, lodge ? "rb_03_charter" : "rb_02_roof")) return true;
                why = lodge ? "Finish the shared Greenward charter before opening the lodge project." : "Finish the shared bunkhouse mission before opening the trading-post project."; __result = false; return false;
            }
            if (!StoryRules.IsStory(q.Id)) return true;
            // A player whose key is already in the mission's Claims cannot accept the mission
            // again.
            if (StoryService.Valid(ctx) && StoryRules.Mission(StoryService.State, q.Id).Claims.Contains(StoryService.Key(ctx))) { why = "Your personal claim or recap is already recorded."; __result = false; return false; }
            if (StoryService.Valid(ctx) && StoryRules.Unlocked(StoryService.State, q.Id)) return true;
            why = "The shared story is not ready or has not unlocked this mission."; __result = false; return false;
        }
        static void Postfix(object ctx, QuestDef q, bool __result)
        {
            if (__result && (q.Id == "rb_b03_trading_post" || q.Id == "rb_b05_greenward_station")) { StoryService.UpdateProgress(ctx); StoryService.Save(); return; }
            if (!__result || !StoryRules.IsStory(q.Id)) return;
            // The player's key is added to Joined before progress is updated and saved, so the
            // save includes the join.
            StoryRules.Mission(StoryService.State, q.Id).Joined.Add(StoryService.Key(ctx)); StoryService.UpdateProgress(ctx); StoryService.Save();
        }
    }

    [HarmonyPatch]
    static class SupplierQuestTabsPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.UI.Views"), "Tabs");
        }
        static void Postfix(NpcProfile p, ref string[] __result)
        {
            // The tab order matches SupplierQuestRowsPatch: index 2 shows available quests and
            // index 3 shows active ones.
            if (p.Id == "rpg_supply") __result = new string[] { "Buy", "Sell", "Quests", "In progress" };
        }
    }

    [HarmonyPatch]
    static class SupplierQuestRowsPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.UI.Views"), "Rows");
        }
        static bool Prefix(NpcProfile p, int tab, object rows)
        {
            // Tabs 0 and 1 (Buy and Sell) keep the original rows. Tab 2 maps to QuestsAvailable
            // and any higher tab maps to QuestsActive.
            if (p.Id != "rpg_supply" || tab < 2) return true;
            Type views = AccessTools.TypeByName("TravsServerNPCs.UI.Views");
            MethodInfo m = AccessTools.Method(views, tab == 2 ? "QuestsAvailable" : "QuestsActive");
            // The view method is invoked as static with a null instance, and it fills rows in
            // place.
            m.Invoke(null, new object[] { p, rows });
            return false;
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    static class WatchRemovalPatch
    {
        /// <summary>
        /// As a prefix, the removal is recorded before the original destroy handling runs.
        /// </summary>
        static void Prefix(ZDOID uid)
        {
            ChapterRuntime.Current?.RecordRemoved(uid);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class ClearingDeathPatch
    {
        static void Prefix(Character __instance)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            // Only the owning peer reports, only for ZDOs flagged rb_clearing_enemy, and only once
            // health is zero or below.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || !nv.GetZDO().GetBool("rb_clearing_enemy", false) || __instance.GetHealth() > 0f) return;
            // The server records the death directly, while other peers send the ZDO through
            // ClearingWatchNetwork.
            if (ChapterRuntime.Server) ChapterRuntime.Current?.RecordDeath(nv.GetZDO().m_uid);
            else ClearingWatchNetwork.SendDeath(nv.GetZDO());
        }
    }
}
