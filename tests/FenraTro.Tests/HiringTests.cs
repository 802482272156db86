using System.Linq;
using FenraTro;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimNpc;
using Xunit;
using Object = UnityEngine.Object;
using Plugin = FenraTro.Plugin;

[Collection("host")]
public class HiringTests
{
    [Fact]
    public void SelfTestsPassAndLeaveThePlayerRecordAsItWas()
    {
        using var game = new TestGame();
        var host = game.Start();
        var selftest = JObject.Parse(host.Run("rb_guild selftest").Split('\n')[0]);
        Assert.Equal(11, ((JArray)selftest["passed"]).Count);
        string before = Newtonsoft.Json.JsonConvert.SerializeObject(TravBridge.Data());
        var commission = JObject.Parse(host.Run("rb_guild commission-selftest"));
        Assert.Equal(6, ((JArray)commission["passed"]).Count);
        Assert.Equal(before, Newtonsoft.Json.JsonConvert.SerializeObject(TravBridge.Data()));
        Assert.Empty(host.Errors);
    }

    // A world from the guild's hiring pilot (its banner, Yrsa and the pilot's Greenward Woodcutter at the landing);
    // the greenward trial through Yrsa's panel, then 500 more Coins: 820 in all.
    private static GameHost EarnTheTrial(TestGame game)
    {
        var host = game.Start("--pilot-world");
        foreach (string line in new[] { "goto vnpc_settlement_banner", "rb_guild setup", "goto rb_yrsa", "interact rb_yrsa", "press Continue", "press Accept",
            "spawnitem Wood 20", "take Wood", "interact rb_yrsa", "press Continue", "press In progress", "press Turn in", "spawnitem Coins 500", "take Coins" })
            host.Run(line);
        return host;
    }

    [Fact]
    public void UsingAFreeGuildWorkerHiresItOnceAsTheWoodcutter()
    {
        using var game = new TestGame();
        var host = EarnTheTrial(game);
        Assert.Equal(820, (int)JObject.Parse(host.Run("rb_guild status"))["coins"]);
        host.Run("goto Greenward Woodcutter");
        string hire = host.Run("interact Greenward Woodcutter") + host.Run("wait 2");
        Assert.Contains("HUD: Greenward woodcutter hired for 750 Coins.", hire);
        var status = JObject.Parse(host.Run("rb_guild status"));
        Assert.Equal(70, (int)status["coins"]);
        var recruit = (JObject)((JArray)status["recruits"]).Single();
        Assert.True((bool)recruit["hired"]);
        Assert.Equal(new[] { "Woodcutting" }, recruit["jobs"].Select(j => (string)j));
        host.Run("interact Greenward Woodcutter");
        Assert.Equal(70, (int)JObject.Parse(host.Run("rb_guild status"))["coins"]);
    }

    [Fact]
    public void HiresWithoutCoinsMiningAndAnotherPlayersRehireAreRefused()
    {
        using var game = new TestGame();
        var host = EarnTheTrial(game);
        Player me = Player.m_localPlayer;
        Plugin.SetCoins(me, 700);
        VikingNpc worker = VikingNpc.All.Single(Plugin.Tagged);
        host.Run("goto Greenward Woodcutter");
        Assert.Contains("HUD: Bring 750 Coins to hire.", host.Run("interact Greenward Woodcutter"));
        Assert.False(worker.IsHired());
        Plugin.SetCoins(me, 750);
        host.Run("interact Greenward Woodcutter");
        host.Run("wait 2");
        Assert.Equal(me.GetPlayerID(), worker.GetOwnerId());

        worker.SetJobs(me, [VikingJob.Mining]);
        Assert.Contains("HUD: Greenward specialists can woodcut or take a work break", host.Run("wait 0.1"));
        Assert.True(worker.HasJob(VikingJob.Woodcutting) && !worker.HasJob(VikingJob.Mining));

        Player other = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), worker.transform.position + Vector3.back, Quaternion.identity).GetComponent<Player>();
        Plugin.SetCoins(other, 800);
        other.SetLocalPlayer();
        Assert.Equal("VNPC_Viking: False", host.Run("interact Greenward Woodcutter"));
        worker.Hire(other, false);
        Assert.Contains("HUD: This worker has already been hired.", host.Run("wait 2"));
        me.SetLocalPlayer();
        Assert.Equal(me.GetPlayerID(), worker.GetOwnerId());
        Assert.Equal(800, other.GetInventory().CountItems("$item_coins"));
    }
}
