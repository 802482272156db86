/*
 * Reads the quest client's config, player state and condition context by reflection, and decides
 * which campaign quests the world has unlocked. WorldAllows gates each story id on completion of
 * the id before it in StoryRules.Ids, with fixed prerequisites for two side quests. A Harmony
 * transpiler reroutes the available-quests view's availability checks through Offer, which adds
 * that world gate in test worlds. NotebookPages uses the same gate to choose which story pages to
 * list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TravsServerNPCs.Shared;

namespace FenraTro;

/// <summary>Small reflection adapter that keeps campaign rules testable without Jotunn.</summary>
internal static class CampaignOffers
{
    private static readonly PropertyInfo Config = AccessTools.Property(
        AccessTools.TypeByName("TravsServerNPCs.Client.ClientState"), "Config");
    internal static PlayerStateView Player => (PlayerStateView)PlayerState.GetValue(null, null);
    internal static bool Active(string id) => Player?.IsActive(id) == true;
    internal static bool Done(StorySnapshot view, string id) => Array.Exists(view?.Pages ?? [], p => p.Id == id && p.Done);
    internal static bool WorldAllows(StorySnapshot view, string id)
    {
        // Story ids unlock in sequence: index 0 needs only a snapshot, while index 2 needs
        // StoryRules.Ids[1] done. Ids outside the sequence and not named below are allowed, even
        // with a null view.
        int i = Array.IndexOf(StoryRules.Ids, id);
        if (i >= 0) return view != null && (i == 0 || Done(view, StoryRules.Ids[i - 1]));
        if (id == "rb_b03_trading_post") return Done(view, "rb_02_roof");
        return id != "rb_b05_greenward_station" || Done(view, "rb_03_charter");
    }

    /// <summary>Side quests ship in-world but remain excluded until their settlement exists.</summary>
    [HarmonyPatch]
    private static class AvailableList
    {
        private static MethodBase TargetMethod() =>
            AccessTools.Method(AccessTools.TypeByName("TravsServerNPCs.UI.Views"), "QuestsAvailable");

        /// <summary>
        /// Each call to QuestRules.Availability is swapped for Offer, whose parameters and return
        /// type match, so the arguments already on the stack still line up.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo original = AccessTools.Method(typeof(QuestRules), "Availability");
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(original))
                    instruction.operand = AccessTools.Method(typeof(AvailableList), nameof(Offer));
                yield return instruction;
            }
        }

        private static string Offer(QuestDef q, PlayerStateView player, Func<string, bool> hasKey, DateTime now)
        {
            string reason = QuestRules.Availability(q, player, hasKey, now);
            // For "rb_" quests in a test world, a stock reason and a world lock both become one
            // message. Other quests keep the stock reason, where null means available.
            return Plugin.TestWorld && q.Id.StartsWith("rb_", StringComparison.Ordinal)
                ? reason != null || !WorldAllows(StoryNetwork.View, q.Id) ? "Not unlocked yet." : null
                : reason;
        }
    }

    internal static int[] NotebookPages(StorySnapshot view)
    {
        // Reflection belongs to this adapter; TravsShared rules stay Jotunn-free.
        if (view?.Pages == null) return Array.Empty<int>();
        ConfigBundle configValue = (ConfigBundle)Config.GetValue(null, null);
        PlayerStateView player = Player;
        // Without config or player state, no pages are listed.
        if (configValue == null || player == null) return Array.Empty<int>();
        ConditionContext conditions = (ConditionContext)Conditions.Invoke(null, null);
        var indices = new List<int>();
        for (int i = 0; i < view.Pages.Length; i++)
        {
            StoryPage page = view.Pages[i];
            QuestDef def = configValue.GetQuest(page.Id);
            // Active or finished pages are always listed. Others need a quest definition, the
            // world gate and no availability reason, since && binds tighter than ||.
            if (player.IsActive(page.Id) || player.IsDone(page.Id)
                || def != null && WorldAllows(view, page.Id)
                && QuestRules.Availability(def, player, conditions.HasKey, DateTime.UtcNow) == null)
                indices.Add(i);
        }
        return indices.ToArray();
    }

    // The public client already owns these reflection-backed views; Campaign
    // reuses the same properties.
    private static readonly MethodInfo Conditions = AccessTools.Method(
        AccessTools.TypeByName("TravsServerNPCs.Client.QuestClient"), "Conditions");
    private static readonly PropertyInfo PlayerState = AccessTools.Property(
        AccessTools.TypeByName("TravsServerNPCs.Client.QuestClient"), "State");
}
