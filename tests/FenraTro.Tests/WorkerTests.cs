using System;
using System.Collections.Generic;
using System.Linq;
using TravsServerNPCs.Server;
using FenraTro;
using HarmonyLib;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimNpc;
using Xunit;
using static TestGame;
using Object = UnityEngine.Object;

[Collection("host")]
public class WorkerTests
{
    [Fact]
    public void AHiredWoodcutterFillsTheAssignmentChestDrawsWholeWagesAndRetriesAStuckRoute()
    {
        using var game = new TestGame();
        var host = game.Start("--pilot-world");
        foreach (string line in new[] { "goto vnpc_settlement_banner", "rb_guild setup", "goto rb_yrsa", "interact rb_yrsa", "press Continue", "press Accept",
            "spawnitem Wood 20", "take Wood", "interact rb_yrsa", "press Continue", "press In progress", "press Turn in", "spawnitem Coins 500", "take Coins",
            "goto Greenward Woodcutter", "interact Greenward Woodcutter", "wait 2", "give AxeFlint Greenward Woodcutter" })
            host.Run(line);
        VikingNpc worker = VikingNpc.All.Single(FenraTro.Plugin.Tagged);
        Vector3 b = Object.FindObjectsByType<SettlementBanner>(FindObjectsSortMode.None).Single().transform.position;
        // A roofed bed (two half-wall rows, a floor roof) by a campfire south of the banner, the treasury and the timber chest;
        // the employer bases the worker at the banner and gives it the bed.
        var lines = new List<string> { "spawnitem Wood 60", "take Wood", "spawnitem Resin 1", "take Resin", "spawnitem Stone 2", "take Stone",
            $"place bed {b.x} {b.z - 12}", $"place fire_pit {b.x + 4} {b.z - 12}" };
        foreach (int h in new[] { 0, 1 }) foreach (int d in new[] { -1, 1 }) foreach (int e in new[] { -1, 1 })
            lines.AddRange(new[] { $"place wood_wall_half {b.x + 2 * d} {b.z - 12 + e} 90 {h}", $"place wood_wall_half {b.x + e} {b.z - 12 + 2 * d} 0 {h}" });
        foreach (int x in new[] { -1, 1 }) foreach (int z in new[] { -13, -11 }) lines.Add($"place wood_floor {b.x + x} {b.z + z} 0 2");
        lines.AddRange(new[] { $"spawn RB_AssignmentChest {b.x + 3} {b.z - 3}", $"goto {b.x + 3} {b.z - 3}", "altinteract RB_AssignmentChest", "rule Jobs Woodcutting",
            $"spawn RB_AssignmentChest {b.x - 3} {b.z - 3}", $"goto {b.x - 3} {b.z - 3}", "altinteract RB_AssignmentChest", "rule Treasury",
            "goto Greenward Woodcutter", "base Greenward Woodcutter", "bed Greenward Woodcutter",
            "spawnitem FineWood 1", "take FineWood", "spawnitem Coal 1", "take Coal", $"place sign {b.x + 12} {b.z + 1}", $"goto {b.x + 12} {b.z}", "interact sign", "write Greenward\\nWoodlot" });
        foreach (string line in lines) Assert.DoesNotContain("Could not", host.Run(line));
        // The story has reached Share the Burden (its first four quests marked done); Yrsa's briefing taken, a day's wage funded
        // through Town, the runtime finds the worker ready and qualifies it; then a tree in the woodlot its sign marks, and one outside.
        var chapter = ChapterRuntime.Current;
        foreach (var id in StoryRules.Ids.Take(4)) { StoryRules.Mission(chapter.State.Story, id).CompletedUtc = DateTime.UtcNow; ServerHost.Resolve(ZNet.GetUID()).Data.CompletedQuests[id] = DateTime.UtcNow; }
        foreach (string line in new[] { "wait 3", "goto rb_yrsa", "interact rb_yrsa", "press Continue", "press Accept", "press Close", "rb_guild town", "press Fund wages: up to 100 Coins", "wait 2",
            $"spawn Beech1 {b.x + 12} {b.z + 4}", $"spawn Beech1 {b.x - 10} {b.z + 8}", "wait 120" })
            host.Run(line);
        WorkerEvidence evidence = chapter.Evidence(worker);
        Assert.True(evidence.Qualified);
        Container Chest(float x) => Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => Vector3.Distance(c.transform.position, new Vector3(b.x + x, c.transform.position.y, b.z - 3)) < 0.5f);
        // A tree felled, its log split and the Wood carried in: the order counts its first ten Wood once.
        Assert.True(Chest(3).GetInventory().CountItems("$item_wood") >= 10, "wood in the assignment chest");
        Assert.Equal(0, Chest(-3).GetInventory().CountItems("$item_wood"));
        Assert.Contains(Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None), t => Vector3.Distance(t.transform.position, new Vector3(b.x - 10, t.transform.position.y, b.z + 8)) < 0.5f);
        WorkOrder order = WorkerWorkplace.For(worker);
        var journal = JObject.Parse(worker.NetView.GetZDO().GetString("rb_work_journal", ""));
        Assert.Equal((10, 10, 10, 10, 0), (order.Harvested, order.Delivered, (int)journal["Delivered"], evidence.DepositedWood, evidence.ProducedBudget));

        // Five days later the worker is owed 50 Coins of a treasury holding 37: its wage update takes three whole days' pay.
        foreach (string line in new[] { $"goto {b.x - 3} {b.z - 3}", "take Coins", "store Coins 37", "skiptime 6000", "wait 11" })
            host.Run(line);
        Assert.Equal((7, 2), (Chest(-3).GetInventory().CountItems("$item_coins"), (int)ChapterRuntime.Call(worker, "WageArrears")));

        // Stuck over 5 s twenty metres short of its tree: the route is tried once more (path search backdated, stuck timer
        // restarted); stuck again on the same task, it is not.
        var task = new VikingNpc.WorkTask { Job = VikingJob.Woodcutting };
        Vector3 far = worker.transform.position + Vector3.forward * 20f;
        bool Stuck()
        {
            foreach (var (field, value) in new (string, object)[] { ("m_task", task), ("m_approachKey", task), ("m_approachStuck", 6f), ("m_approachBest", 20f), ("m_approachBestPos", worker.transform.position) })
                AccessTools.Field(typeof(VikingNpc), field).SetValue(worker, value);
            Assert.False((bool)ChapterRuntime.Call(worker, "Approach", far, far, 1.8f, 0.1f, task, 1.5f));
            return (float)AccessTools.Field(typeof(VikingNpc), "m_approachStuck").GetValue(worker) > 5f;
        }
        Assert.False(Stuck());
        Assert.Equal(Time.time - 6f, AccessTools.Field(typeof(BaseAI), "m_lastFindPathTime").GetValue(worker.GetComponent<BaseAI>()));
        Assert.True(Stuck());
        Assert.Empty(host.Errors);
    }

    [Fact]
    public void TheFixtureWorkerAndItsEvidenceOutliveARestartUntilCleanedUp()
    {
        using var game = new TestGame();
        var host = game.StartLab();
        Vector3 landing = host.SpawnPoint + GameHost.Landing;
        host.Run($"goto {landing.x} {landing.z}");
        host.Run("place vnpc_settlement_banner");
        host.Run("rb_guild setup");
        var started = Guild(host, "worker-persistence-start");
        Assert.Equal((10, 1, 2), ((int)started["DepositedWood"], (int)started["PaidDays"], (int)started["ProducedBudget"]));

        host = game.StartLab();
        Assert.Equal(started.ToString(), Guild(host, "worker-persistence-status").ToString());
        Assert.Contains("removedWorkerAndSyntheticEvidence", host.Run("rb_guild worker-persistence-cleanup"));
        host = game.StartLab();
        Assert.Equal("Guild bridge: Sequence contains no matching element", host.Run("rb_guild worker-persistence-status"));
        Assert.DoesNotContain(ChapterRuntime.Current.State.Workers.Keys, k => k == (string)started["key"]);
        Assert.Empty(host.Errors);
    }
}
