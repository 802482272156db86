/*
 * Gives admin entry points that prepare a settlement's guild hiring station and run self-tests of
 * paid hiring and of the commission quest. Setup only adds what is missing: it looks for existing
 * world objects by profile or tag before placing the hiring NPC through the admin service or
 * spawning a tagged specialist. Both self-tests set Testing, change temporary state, stop at the
 * first failed Check, and undo their changes in a finally block, then save and write an audit
 * entry. Visit finds a loaded story NPC by profile and either talks to it or moves the player
 * beside it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TravsServerNPCs.Server;
using UnityEngine;

namespace FenraTro;

internal static class Diagnostics
{
    /// <summary>
    /// Set true only while SelfTest or CommissionSelfTest runs, and reset to false in their finally
    /// blocks, so other code can tell fixture activity from normal play.
    /// </summary>
    internal static bool Testing;

    internal static ValheimNpc.VikingNpc Spawn(Vector3 position)
    {
        return GuildRecruitment.Spawn(position);
    }

    private static void Tag(ValheimNpc.VikingNpc npc)
    {
        GuildRecruitment.Tag(npc);
    }

    /// <summary>
    /// Repeated calls create nothing new once both NPCs exist, because each is first looked up
    /// among the world's ZDOs and is placed or spawned only if absent.
    /// </summary>
    internal static object Setup()
    {
        if (!Plugin.VersionsValid || TravBridge.Context() == null)
            throw new InvalidOperationException("Wait until Trav's world services have started with the pinned versions.");
        var player = Player.m_localPlayer;
        // The banner type is resolved by name at runtime, and the banner nearest the local player
        // is taken as the settlement centre.
        var banner = UnityEngine.Object.FindObjectsByType(AccessTools.TypeByName("ValheimNpc.SettlementBanner"), FindObjectsSortMode.None)
            .OfType<Component>().OrderBy(b => Vector3.Distance(b.transform.position, player.transform.position)).FirstOrDefault();
        if (banner == null)
            throw new InvalidOperationException("Load the existing settlement before setting up its guild hiring station.");
        var center = banner.transform.position;
        var npcs = new List<ZDO>(); var i = 0;
        // The iterative call returns false until the scan is finished, and i carries progress
        // between calls, so this loop blocks until every matching ZDO has been collected.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("TSN_NPC", npcs, ref i)) { }
        var hiringExists = npcs.Any(z => z.GetString("tsn_profile") == "rb_yrsa_hiring");
        if (!hiringExists)
        {
            // Places the NPC 6 units left of the banner and snaps it to ground height when that
            // lookup succeeds; otherwise it keeps the banner's height.
            var pos = center + Vector3.left * 6f;
            if (ZoneSystem.instance.GetGroundHeight(pos, out var ground)) pos.y = ground;
            var request = new TravsServerNPCs.Shared.AdminPlaceRequest
            {
                ProfileId = "rb_yrsa_hiring", Name = "Yrsa Greenhand",
                X = pos.x, Y = pos.y, Z = pos.z, RotY = 90f
            };
            // The admin service and its response are reached through reflection, so Ok and Message
            // are read by field name. A refusal throws with the service's message.
            var response = TravBridge.Call(AccessTools.TypeByName("TravsServerNPCs.Server.Services.AdminService"), "Place",
                TravBridge.Context(), request);
            var ok = (bool)AccessTools.Field(response.GetType(), "Ok").GetValue(response);
            if (!ok) throw new InvalidOperationException("Yrsa placement was refused: " +
                AccessTools.Field(response.GetType(), "Message").GetValue(response));
        }
        // i is reset because the previous scan left it at that scan's end position.
        var vikings = new List<ZDO>(); i = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VNPC_Viking", vikings, ref i)) { }
        var specialistExists = vikings.Any(z => z.GetString("rb_specialist_guild") == "greenward");
        // The specialist goes 6 units right, on the side of the banner opposite the hiring NPC.
        if (!specialistExists) Tag(Spawn(center + Vector3.right * 6f));
        Plugin.Audit("setup", new { yrsaCreated = !hiringExists, recruitCreated = !specialistExists, centre = center.ToString() });
        return new
        {
            yrsaCreated = !hiringExists,
            recruitCreated = !specialistExists,
            instruction = "Visit Yrsa near the settlement banner. Complete Greenward's First Commission, then hire the Greenward Woodcutter for 750 Coins."
        };
    }

    /// <summary>
    /// The checks run in a fixed order, and each relies on state left by the one before. For
    /// example, the rank added for the funds check stays in place for every later hire attempt.
    /// </summary>
    internal static object SelfTest()
    {
        var player = Player.m_localPlayer;
        // The faction list and coin count are taken before anything changes so the finally block
        // can put both back exactly.
        var data = TravBridge.Data() ?? throw new InvalidOperationException("Trav's world services are not ready.");
        var factions = data.Factions.ToList();
        var coins = player.GetInventory().CountItems("$item_coins");
        ValheimNpc.VikingNpc npc = null;
        Testing = true;
        var passed = new List<string>();
        // Check throws on the first failure, so passed holds only the checks that succeeded before
        // it. The finally cleanup runs either way.
        void Check(bool condition, string label)
        {
            if (!condition) throw new InvalidOperationException("SELFTEST FAILED: " + label);
            passed.Add(label);
        }
        try
        {
            npc = Spawn(player.transform.position + player.transform.forward * 2f);
            Tag(npc);
            // Removes every greenward rank so the first hire attempt fails for lack of rank and
            // not for lack of coins.
            data.Factions.RemoveAll(f => f.StartsWith("rb_greenward_", StringComparison.Ordinal));
            // Gives at least the hire price so the funds check cannot be the cause of this denial.
            Plugin.SetCoins(player, Math.Max(coins, HiringPolicy.Price));
            var beforeMissingRank = player.GetInventory().CountItems("$item_coins");
            Check(!Plugin.TryHire(npc, player, false, out _) && !npc.IsHired() &&
                player.GetInventory().CountItems("$item_coins") == beforeMissingRank, "missing rank denies before charge");
            data.Factions.Add("rb_greenward_apprentice");
            Plugin.SetCoins(player, 0);
            Check(!Plugin.TryHire(npc, player, false, out _) && !npc.IsHired() &&
                player.GetInventory().CountItems("$item_coins") == 0, "insufficient funds deny without ownership change");
            // The later balance check expects 10 coins left, so this stage assumes a 750-coin fee:
            // 760 - 750 = 10.
            Plugin.SetCoins(player, 760);
            Check(!Plugin.TryHire(npc, player, true, out _) &&
                player.GetInventory().CountItems("$item_coins") == 760, "promise hire is rejected without debit");
            // Calls the hire RPC directly, going around TryHire, to show that without a permit the
            // NPC stays unhired.
            var rpcHire = AccessTools.Method(typeof(ValheimNpc.VikingNpc), "RPC_Hire");
            rpcHire.Invoke(npc, new object[] { ZDOMan.GetSessionID(), player.GetPlayerID(), player.GetPlayerName(), 0, 0L });
            Check(!npc.IsHired(), "direct owner RPC cannot bypass paid-hire permit");
            var worldPosition = npc.transform.position;
            // The NPC is moved 20 units to the player's right for the range check, then put back
            // before the hire that is expected to succeed.
            npc.transform.position = player.transform.position + Vector3.right * 20f;
            Check(!Plugin.TryHire(npc, player, false, out _) &&
                player.GetInventory().CountItems("$item_coins") == 760, "out-of-range hire denies before charge");
            npc.transform.position = worldPosition;
            Check(Plugin.TryHire(npc, player, false, out _) && npc.IsHired() && npc.GetOwnerId() == player.GetPlayerID(),
                "qualified local host receives ownership");
            Check(player.GetInventory().CountItems("$item_coins") == 10 &&
                npc.HasJob(ValheimNpc.VikingJob.Woodcutting), "one exact fee and woodcutter assignment");
            Check(!Plugin.TryHire(npc, player, false, out _) && player.GetInventory().CountItems("$item_coins") == 10,
                "repeated hire cannot charge twice");
            var rpcJobs = AccessTools.Method(typeof(ValheimNpc.VikingNpc), "RPC_SetJobs");
            // Asks for a job change through the RPC. The check expects woodcutting to remain and
            // mining not to be added.
            rpcJobs.Invoke(npc, new object[] { ZDOMan.GetSessionID(), player.GetPlayerID(), "2" });
            Check(npc.HasJob(ValheimNpc.VikingJob.Woodcutting) && !npc.HasJob(ValheimNpc.VikingJob.Mining), "specialist cannot be reassigned to mining");
            // A session id one above the local one acts as a different sender, whose job change
            // must be ignored.
            rpcJobs.Invoke(npc, new object[] { ZDOMan.GetSessionID() + 1, player.GetPlayerID(), "" });
            Check(npc.HasJob(ValheimNpc.VikingJob.Woodcutting), "foreign sender cannot change specialist jobs");
            Check(Plugin.Permits.Count == 0, "hire permit is cleared after the transaction");
            return new { fixtureOnly = true, passed, normalPlayTest = false,
                note = "Fixture NPC, temporary Coins and temporary rank are restored in finally; this is not earned quest/production evidence." };
        }
        finally
        {
            // Cleanup order: clear permits, destroy the fixture NPC while its network view is
            // still valid, restore coins, replace factions with the snapshot, clear Testing, save,
            // and audit whether coins and ranks match.
            Plugin.Permits.Clear();
            if (npc != null && npc.NetView.IsValid()) ZNetScene.instance.Destroy(npc.gameObject);
            Plugin.SetCoins(player, coins);
            // Clear followed by AddRange restores the original order, which the audit's
            // SequenceEqual compares.
            data.Factions.Clear();
            data.Factions.AddRange(factions);
            Testing = false;
            TravBridge.Save();
            Plugin.Audit("selftest-cleanup", new {
                coinsRestored = player.GetInventory().CountItems("$item_coins") == coins,
                rankRestored = data.Factions.SequenceEqual(factions),
                passed
            });
        }
    }

    /// <summary>
    /// Takes the first loaded NPC whose profile matches. With open set, it interacts only within 5
    /// units. Otherwise it teleports the player 2 units along +z from the NPC, facing back toward
    /// it.
    /// </summary>
    internal static object Visit(bool open, string profile = "rb_yrsa")
    {
        var player = Player.m_localPlayer;
        var npc = UnityEngine.Object.FindObjectsByType<TravsServerNPCs.Npc.NpcComponent>(FindObjectsSortMode.None)
            .FirstOrDefault(n => n.GetComponent<ZNetView>().GetZDO().GetString("tsn_profile") == profile);
        if (npc == null) throw new InvalidOperationException("The requested story NPC is not loaded; approach the settlement first.");
        if (open)
        {
            if (Vector3.Distance(player.transform.position, npc.transform.position) > 5f)
                throw new InvalidOperationException("Approach Yrsa before talking.");
            return npc.Interact(player, false, false);
        }
        var pos = npc.transform.position + Vector3.forward * 2f;
        player.TeleportTo(pos, Quaternion.LookRotation(-Vector3.forward), true);
        return "Moved beside the story NPC for the interface check; no quest completion or rewards granted.";
    }

    /// <summary>
    /// Runs the quest service's accept and turn-in on a deep copy of the player's server data,
    /// swapped into both the store and the context, so rewards are only inspected and never
    /// delivered. The original entry is put back in finally.
    /// </summary>
    internal static object CommissionSelfTest()
    {
        var context = TravBridge.Context() ?? throw new InvalidOperationException("Trav services not ready.");
        var playerId = (string)AccessTools.Field(context.GetType(), "PlayerId").GetValue(context);
        var store = AccessTools.Property(TravBridge.Host, "Store").GetValue(null, null);
        var data = AccessTools.Property(store.GetType(), "Data").GetValue(store, null);
        var allPlayers = (System.Collections.IDictionary)AccessTools.Field(data.GetType(), "Players").GetValue(data);
        var original = (PlayerData)allPlayers[playerId];
        // A JSON round trip makes an independent copy, so removals on the clone never reach the
        // stored original.
        var clone = global::Newtonsoft.Json.JsonConvert.DeserializeObject<PlayerData>(
            global::Newtonsoft.Json.JsonConvert.SerializeObject(original));
        // Clears this quest's progress and the greenward ranks on the copy so acceptance starts
        // from a fresh state.
        clone.CompletedQuests.Remove("rb_hiring_greenward_trial");
        clone.ActiveQuests.Remove("rb_hiring_greenward_trial");
        clone.QuestCompletions.Remove("rb_hiring_greenward_trial");
        clone.Factions.RemoveAll(f => f.StartsWith("rb_greenward_", StringComparison.Ordinal));
        var config = AccessTools.Property(TravBridge.Host, "Config").GetValue(null, null);
        var snapshot = AccessTools.Property(config.GetType(), "Current").GetValue(config, null);
        var quest = (TravsServerNPCs.Shared.QuestDef)AccessTools.Method(snapshot.GetType(), "GetQuest")
            .Invoke(snapshot, new object[] { "rb_hiring_greenward_trial" });
        if (quest == null) throw new InvalidOperationException("Pilot commission not loaded.");
        var questService = AccessTools.TypeByName("TravsServerNPCs.Server.Services.QuestService");
        var effectsType = AccessTools.TypeByName("TravsServerNPCs.Server.Services.Effects");
        var passed = new List<string>();
        void Check(bool value, string label) { if (!value) throw new InvalidOperationException(label); passed.Add(label); }
        Testing = true;
        try
        {
            allPlayers[playerId] = clone;
            // The context carries its own Data reference, so it is pointed at the clone as well as
            // the store entry.
            AccessTools.Field(context.GetType(), "Data").SetValue(context, clone);
            var fx = Activator.CreateInstance(effectsType, true);
            object[] args = { context, quest, fx, null };
            Check((bool)AccessTools.Method(questService, "AcceptInternal").Invoke(null, args), "native commission accepted");
            // The exact delivery of 20 wood is expected to complete, so 19 is one short and must
            // leave membership ungranted.
            var shortDelivery = new List<TravsServerNPCs.Shared.ItemRecord> { TravsServerNPCs.Shared.ItemRecord.Plain("Wood", 19) };
            args = new object[] { context, quest, shortDelivery, fx, null };
            Check(!(bool)AccessTools.Method(questService, "TurnInInternal").Invoke(null, args) && !clone.Factions.Contains("rb_greenward_apprentice"),
                "short delivery cannot grant membership");
            var exactDelivery = new List<TravsServerNPCs.Shared.ItemRecord> { TravsServerNPCs.Shared.ItemRecord.Plain("Wood", 20) };
            // A new effects instance ensures the rewards inspected below come only from the
            // successful turn-in.
            fx = Activator.CreateInstance(effectsType, true);
            args = new object[] { context, quest, exactDelivery, fx, null };
            Check((bool)AccessTools.Method(questService, "TurnInInternal").Invoke(null, args), "native commission completes with the exact delivery");
            Check(clone.Factions.Contains("rb_greenward_apprentice"), "native onComplete grants authoritative Apprentice membership");
            var rewards = (List<TravsServerNPCs.Shared.ItemRecord>)AccessTools.Field(effectsType, "Give").GetValue(fx);
            // The Coins stacks in the recorded rewards must add up to exactly 320, and an AxeFlint
            // must be among them.
            Check(rewards.Where(i => i.Prefab == "Coins").Sum(i => i.Stack) == 320 && rewards.Any(i => i.Prefab == "AxeFlint"),
                "native rewards contain the 320-Coin grant and axe");
            // A second full delivery, with fresh effects, must be refused once the quest has
            // completed.
            var fx2 = Activator.CreateInstance(effectsType, true);
            args = new object[] { context, quest, new List<TravsServerNPCs.Shared.ItemRecord> { TravsServerNPCs.Shared.ItemRecord.Plain("Wood", 20) }, fx2, null };
            Check(!(bool)AccessTools.Method(questService, "TurnInInternal").Invoke(null, args), "commission cannot pay twice");
            return new { fixtureOnly = true, passed,
                note = "Used a temporary server player-state copy and synthetic delivery records. Reward effects were inspected, never delivered; no player inventory was changed. This is not a survival playthrough." };
        }
        finally
        {
            allPlayers[playerId] = original;
            Testing = false;
            TravBridge.Save();
            Plugin.Audit("commission-selftest-cleanup", new { fixtureOnly = true, passed });
        }
    }
}
