using System;
using System.Linq;
using FenraTro;
using Host;
using UnityEngine;
using ValheimNpc;
using Xunit;

[Collection("host")]
public class WorkerDefenseTests
{
    // A hired worker woken by a monster's blow fights it in RPGTest (until the monster is gone, then back to bed,
    // or until hurt below a quarter, then it flees); elsewhere it flees at once, as the worker mod has it.
    [Theory]
    [InlineData("RPGTest", true)]
    [InlineData("Elsewhere", false)]
    public void SleepingWorkerHitByMonsterDefendsOnlyInTheTestWorld(string world, bool defends)
    {
        using var game = new TestGame();
        var host = game.Start("--world", world);
        Assert.Empty(host.Errors);
        Assert.Contains(host.Log, l => l.EndsWith("zalmevex.fenratro.workerdefense: 15 methods patched"));
        // The three free Vikings are hired on promise, so no free one joins the fight.
        foreach (var viking in VikingNpc.All.ToList())
        {
            host.Run(FormattableString.Invariant($"goto {viking.transform.position.x} {viking.transform.position.z}"));
            Assert.Contains("is now in your service", host.Run("altinteract VNPC_Viking"));
        }
        host.Run("wait 800");
        Assert.All(VikingNpc.All, v => Assert.True(v.IsSleeping()));
        Vector3 at = VikingNpc.All[0].transform.position + Vector3.right * 2f;
        host.Run(FormattableString.Invariant($"goto {at.x} {at.z}"));
        Assert.StartsWith("Spawned Greyling", host.Run("spawnnear Greyling VNPC_Viking"));
        var greyling = Character.GetAllCharacters().Single(c => c.name.StartsWith("Greyling"));
        host.Run("wait 2");
        var worker = VikingNpc.All.Single(v => v.Character.GetHealth() < v.Character.GetMaxHealth());
        Assert.Contains(defends ? "Worker, fighting" : "Worker, fleeing", worker.GetHoverText());
        Assert.Equal(defends, host.Log.Any(l => l.Contains("defending against Greyling")));
        Assert.Equal(defends, greyling.GetHealth() < greyling.GetMaxHealth());
        if (!defends) return;
        host.Run("wait 10");
        Assert.True(!greyling ? worker.IsSleeping() : worker.IsFleeing() && worker.Character.GetHealthPercentage() <= 0.25f);
    }

    // Hires the three free Vikings (on promise), gives the first the jobs, waits for the night and sets a Greyling on it.
    private static (GameHost host, VikingNpc worker, Character greyling) NightAttack(TestGame game, params VikingJob[] jobs)
    {
        var host = game.Start("--world", "RPGTest");
        foreach (var viking in VikingNpc.All.ToList())
        {
            host.Run(FormattableString.Invariant($"goto {viking.transform.position.x} {viking.transform.position.z}"));
            host.Run("altinteract VNPC_Viking");
        }
        var worker = VikingNpc.All[0];
        worker.SetJobs(Player.m_localPlayer, jobs.ToList());
        host.Run("wait 800");
        Vector3 at = worker.transform.position + (worker.transform.position - VikingNpc.All[1].transform.position).normalized * 2f;
        host.Run(FormattableString.Invariant($"goto {at.x} {at.z}"));
        host.Run("spawnnear Greyling VNPC_Viking");
        host.Run("wait 2");
        return (host, worker, Character.GetAllCharacters().Single(c => c.name.StartsWith("Greyling")));
    }

    // A guard is left to the worker mod: no response, so it keeps fighting below a quarter of its health instead of fleeing.
    [Fact]
    public void SleepingGuardFightsOnAsTheWorkerModHasIt()
    {
        using var game = new TestGame();
        var (host, guard, _) = NightAttack(game, VikingJob.Guard);
        Assert.Contains("Worker (Guard), fighting", guard.GetHoverText());
        host.Run("wait 2");
        Assert.True(guard.Character.GetHealthPercentage() <= 0.25f && !guard.IsFleeing());
        Assert.DoesNotContain(host.Log, l => l.Contains("defending against"));
    }

    // Once the attacker is gone the response ends and the defender (a timid worker again) goes back to sleep.
    [Fact]
    public void DefenderGoesBackToSleepOnceTheAttackerIsGone()
    {
        using var game = new TestGame();
        var (host, worker, greyling) = NightAttack(game, VikingJob.Medic);
        Assert.Contains("Worker (Medic), fighting", worker.GetHoverText());
        Assert.Contains(host.Log, l => l.Contains("defending against Greyling"));
        host.Run("strike Greyling");
        host.Run("wait 3");
        Assert.False(greyling);
        Assert.True(worker.IsSleeping() && !worker.IsFleeing());
        Assert.Null(worker.GetComponent<MonsterAI>().GetTargetCreature());
    }

    // A Viking hired on a promise and handed a Club, left unpaid, turns on its employer; armed and going for a worker 10 m off, with a guard just
    // in its way, it makes the worker call the guards.
    [Fact]
    public void WorkerCallsAGuardAgainstAHostileViking()
    {
        using var game = new TestGame();
        var host = game.Start("--world", "RPGTest");
        // The worker is hired for its fee, led 7 m off (as a companion) and made a worker again; the free Viking farthest from it
        // is hired on a promise.
        foreach (string line in new[] { "spawnitem Coins 300", "take Coins", "goto -10 -2", "interact VNPC_Viking", "altinteract VNPC_Viking", "goto -10 -10", "wait 4", "altinteract VNPC_Viking" }) host.Run(line);
        var worker = VikingNpc.All.Single(v => v.IsHired());
        var (guard, hostile) = VikingNpc.All.Where(v => !v.IsHired()).ToArray() is [var a, var b] ? (a, b) : default;
        Vector3 me = Player.m_localPlayer.transform.position;
        host.Run(FormattableString.Invariant($"goto {hostile.transform.position.x} {hostile.transform.position.z}"));
        Assert.Contains("pay 300 Coins within the hour", host.Run("altinteract VNPC_Viking"));
        foreach (string line in new[] { "spawnitem Club", "take Club", "give Club VNPC_Viking" }) host.Run(line);
        // The two stand in a line from the worker: the guard-to-be 5 m off, the promised one 10 m; its hour passes.
        host.Run(FormattableString.Invariant($"goto {me.x} {me.z}"));
        Vector3 away = (worker.transform.position - me).normalized;
        guard.transform.position = worker.transform.position + away * 5f;
        hostile.transform.position = worker.transform.position + away * 10f;
        host.Run("skiptime 3600");
        host.Run("wait 0.1");
        Assert.True(!hostile.IsHired() && hostile.IsHostile());
        Assert.Same(worker.Character, hostile.GetComponent<MonsterAI>().GetTargetCreature());
        // The other free Viking, hired as a guard, stands between them.
        host.Run(FormattableString.Invariant($"goto {guard.transform.position.x} {guard.transform.position.z}"));
        foreach (string line in new[] { "altinteract VNPC_Viking", "jobs VNPC_Viking Guard", "wait 0.2" }) host.Run(line);
        Assert.Same(hostile.Character, guard.GetComponent<MonsterAI>().GetTargetCreature());
        Assert.Contains(host.Log, l => l.EndsWith(worker.GetDisplayName() + " calls the guards against " + hostile.Character.GetHoverName() + "."));
    }

    // A raid near its settlement: a posted guard ignores a raider far beyond its post in RPGTest; elsewhere it goes after it, as the worker mod has it.
    [Theory]
    [InlineData("RPGTest", false)]
    [InlineData("Elsewhere", true)]
    public void PostedGuardHoldsItsLineInARaid(string world, bool chases)
    {
        using var game = new TestGame();
        var host = game.Start("--world", world);
        foreach (string line in new[] { "place vnpc_settlement_banner -10 -8", "place vnpc_guard_post_plain -10 -5", "goto -10 -2", "altinteract VNPC_Viking", "jobs VNPC_Viking Guard", "base VNPC_Viking" }) host.Run(line);
        var guard = VikingNpc.All.Single(v => v.IsHired());
        foreach (string line in new[] { "goto -10 -4", "interact vnpc_guard_post_plain", "wait 3", "goto -10 -30", "event army_eikthyr", "spawn Greyling -10 -32", "goto 5 10", "wait 2" }) host.Run(line);
        Assert.True(guard.IsDefending());
        Assert.Equal(chases, guard.GetComponent<MonsterAI>().GetTargetCreature() is { } target && target.name.StartsWith("Greyling"));
        Assert.Equal(chases, Vector3.Distance(guard.transform.position, UnityEngine.Object.FindObjectsByType<GuardMarker>(FindObjectsSortMode.None).Single().transform.position) > 3f);
    }

    // A raid by day near the settlement: a worker with a bunk in the built bunkhouse (B04) walks back to it and sleeps beside it
    // when the settlement's raid policy, set at the banner, asks for it.
    [Theory]
    [InlineData(1, true)]
    [InlineData(0, false)]
    public void WorkerSheltersInItsBunkDuringARaid(int policy, bool shelters)
    {
        using var game = new TestGame();
        var host = game.StartLab();
        foreach (string line in new[] { "place vnpc_settlement_banner 150 0", "rb_guild setup" }.Concat(TestGame.LabBunkhouse)) host.Run(line);
        // Hired, led as a companion to a bunk, given it and the settlement as a worker, then led 30 m off and left there as a worker.
        foreach (string line in new[] { "goto VNPC_Viking", "altinteract VNPC_Viking", "altinteract VNPC_Viking", "goto bed", "wait 60",
            "altinteract VNPC_Viking", "bed VNPC_Viking", "base VNPC_Viking", "altinteract VNPC_Viking", "goto 150 -10", "wait 20", "altinteract VNPC_Viking" })
            host.Run(line);
        var worker = VikingNpc.All.Single(v => v.IsHired());
        if (policy == 1) Assert.Contains("In a raid, workers shelter in their bunks.", (host.Run("goto vnpc_settlement_banner"), host.Run("altinteract vnpc_settlement_banner")).Item2);
        host.Run("event army_eikthyr");
        host.Run("wait 30");
        Assert.Equal(shelters, worker.IsSleeping());
        Assert.Equal(shelters, Vector3.Distance(worker.transform.position, BunkhouseBedRoute.ClaimedBunk(worker).GetPosition()) < 2f);
    }
}
