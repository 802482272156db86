using System;
using System.Linq;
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
}
