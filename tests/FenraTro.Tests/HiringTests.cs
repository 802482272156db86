/*
 * Exercises guild hiring in a running host. It runs the built-in self-tests, then hires the pilot
 * world's free woodcutter after EarnTheTrial has played the trial and added coins. Refusals are
 * checked both from the local player's interact and from a second peer, Ulla. Her reserve request
 * is built by Reserve and sent on RB_Hiring_v1, and the server's answer text is matched.
 */
using System.Linq;
using FenraTro;
using Host;
using Newtonsoft.Json.Linq;
using ValheimNpc;
using Xunit;
using static TestGame;
using Plugin = FenraTro.Plugin;

[Collection("host")]
public class HiringTests
{
    [Fact]
    public void SelfTestsPassAndLeaveThePlayerRecordAsItWas()
    {
        using var game = new TestGame();
        var host = game.Start();
        var selftest = Guild(host, "selftest");
        Assert.Equal(11, ((JArray)selftest["passed"]).Count);
        // The player record is serialized before the commission self-test and compared afterwards,
        // so any field the self-test leaves changed fails the test.
        string before = Newtonsoft.Json.JsonConvert.SerializeObject(TravBridge.Data());
        var commission = Guild(host, "commission-selftest");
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
        // 820 coins means the trial paid 820 - 500 = 320. The 750 hire then leaves 820 - 750 = 70.
        Assert.Equal(820, (int)Guild(host, "status")["coins"]);
        host.Run("goto Greenward Woodcutter");
        string hire = host.Run("interact Greenward Woodcutter") + host.Run("wait 2");
        Assert.Contains("HUD: Greenward woodcutter hired for 750 Coins.", hire);
        var status = Guild(host, "status");
        Assert.Equal(70, (int)status["coins"]);
        var recruit = (JObject)((JArray)status["recruits"]).Single();
        Assert.True((bool)recruit["hired"]);
        Assert.Equal(new[] { "Woodcutting" }, recruit["jobs"].Select(j => (string)j));
        // Interacting with the hired worker again must not charge a second time, so the balance
        // stays 70.
        host.Run("interact Greenward Woodcutter");
        Assert.Equal(70, (int)Guild(host, "status")["coins"]);
    }

    [Fact]
    public void HiresWithoutCoinsMiningAndAnotherPlayersRehireAreRefused()
    {
        using var game = new TestGame();
        var host = EarnTheTrial(game);
        Player me = Player.m_localPlayer;
        // 700 is just under the 750 price, so the first interact is refused and the worker stays
        // unhired.
        Plugin.SetCoins(me, 700);
        VikingNpc worker = VikingNpc.All.Single(Plugin.Tagged);
        host.Run("goto Greenward Woodcutter");
        Assert.Contains("HUD: Bring 750 Coins to hire.", host.Run("interact Greenward Woodcutter"));
        Assert.False(worker.IsHired());
        // Ulla joins beside the worker. The server sees her bad standing, while her client's request claims none.
        host.Run("join Ulla");
        // Ulla is the only peer, so Single gives her uid. The next two lines set the server-side
        // record and the player's custom data separately.
        long ulla = ZNet.instance.GetPeers().Single().m_uid;
        TravsServerNPCs.Server.ServerHost.Resolve(ulla).Data.Factions.Add("rb_greenward_apprentice");
        Player.GetPlayer(ulla + 1).m_customData["vnpc_reputation"] = "-1";
        // The server's refusal arrives as the Message field of a JSON reply, which is matched here
        // with escaped quotes.
        Assert.Contains("\"Message\":\"Resolve your outstanding reputation problems before recruiting.\"", Reserve(host, worker));
        Plugin.SetCoins(me, 750);
        host.Run("interact Greenward Woodcutter");
        host.Run("wait 2");
        // With exactly 750 coins the hire goes through, and ownership moves to the local player's
        // ID.
        Assert.Equal(me.GetPlayerID(), worker.GetOwnerId());

        Assert.Contains("HUD: Greenward specialists can woodcut or take a work break", host.Run("jobs Greenward Woodcutter Mining") + host.Run("wait 0.1"));
        // The Mining request is refused, and the worker keeps Woodcutting as its only job.
        Assert.True(worker.HasJob(VikingJob.Woodcutting) && !worker.HasJob(VikingJob.Mining));

        // A reserve of a worker that is already owned is refused, and the owner stays the same.
        Assert.Contains("\"Message\":\"This worker has already been hired.\"", Reserve(host, worker));
        Assert.Equal(me.GetPlayerID(), worker.GetOwnerId());
    }

    // Ulla's client asks the server to reserve the worker (the request package of her hire).
    private static string Reserve(GameHost host, VikingNpc worker)
    {
        var request = new ZPackage();
        // Each request gets a fresh Guid in N format, 32 hex digits without hyphens, so no two
        // requests share an Id. World and Worker tie the request to this world and to the worker's
        // stored vnpc_uid.
        request.Write($"{{\"World\":{ZNet.instance.GetWorldUID()},\"Worker\":{worker.NetView.GetZDO().GetLong("vnpc_uid")},\"Id\":\"{System.Guid.NewGuid():N}\",\"Op\":\"reserve\"}}");
        // The package bytes are passed to the peer command as a single hex string argument.
        return host.Run("peer Ulla RB_Hiring_v1 " + System.Convert.ToHexString(request.GetArray()));
    }
}
