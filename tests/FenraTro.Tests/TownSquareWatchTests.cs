using System;
using System.Linq;
using TravsServerNPCs.Server;
using TravsServerNPCs.Server.Services;
using UnityEngine;
using Host;
using Xunit;

[Collection("host")]
public class TownSquareWatchTests
{
    // The lines run in order; each returns what the game printed and showed.
    private static string Play(GameHost host, params string[] lines) => string.Join("\n", lines.Select(host.Run));

    // Banner 150 m from the stones, then Those Who Came Through through Edda, Sigrid and Torvald.
    private static void Arrivals(GameHost host) => Play(host, "goto 150 0", "place vnpc_settlement_banner", "rb_guild setup", "wait 3",
        "goto rpg_quartermaster", "interact rpg_quartermaster", "press Continue", "press Accept", "press Close",
        "goto rb_sigrid", "interact rb_sigrid", "goto rb_torvald", "interact rb_torvald",
        "goto rpg_quartermaster", "interact rpg_quartermaster", "press Continue", "press In progress", "press Turn in", "press Close");

    [Fact]
    public void TownTabOffersSurveysAndOpensTheSquare()
    {
        using var game = new TestGame();
        var host = game.Start();
        Arrivals(host);
        Assert.Contains("Edda: Clear us a square", Play(host, "rb_guild town", "press Town square", "press Ask Edda for the survey", "wait 4"));
        // One beech in the square, one in the far half of the cart lane (z 30 to 34).
        Assert.Contains("Clear 2 obstruction(s). First at 150, 31.", Play(host, "spawn Beech_small1 153 42", "spawn Beech_small1 150 31", "goto 150 40", "press Survey here", "wait 4"));
        Assert.Contains("Clear 2 obstruction(s). First at 150, 31.", host.Run("press Inspect and open"));
        Play(host, "goto 153 41", "strike Beech_small1", "wait 1", "goto 150 32", "strike Beech_small1", "wait 1", "goto 150 40");
        Assert.Contains("Boughhaven town square is open.", Play(host, "press Inspect and open", "wait 4"));
        var state = FenraTro.ChapterRuntime.Current.State;
        Assert.True(state.Square.Open);
        Assert.Equal(new[] { 150f, 44f }, state.LandingPositions["rpg_quartermaster"].Where((_, i) => i != 1));
        // The west bench replaced by the player is tagged for its builder.
        Assert.Contains("Recorded your replacement seating.", Play(host, "goto 147 43", "strike piece_bench01", "wait 1", "spawnitem Wood 20", "take Wood",
            "place piece_bench01 147 45 180", "goto 150 40", "press Record my replacement benches"));
        Assert.Empty(host.Errors);
    }

    // A client peer's square request travels as its 12-byte package; a package of another size is ignored.
    [Fact]
    public void ClientPeerSquareRequestTravelsAsItsPackage()
    {
        using var game = new TestGame();
        var host = game.Start();
        Arrivals(host);
        host.Run("join Ulla");
        Assert.EndsWith("replies: ", host.Run("peer Ulla RB_TownSquare_v1 world00"));
        Assert.Contains("Edda: Clear us a square", host.Run("peer Ulla RB_TownSquare_v1 world00000000"));
        Assert.True(FenraTro.ChapterRuntime.Current.State.Square.Offered);
        Assert.Empty(host.Errors);
    }

    // Quests 2 to 5 are marked done for both players and the world (their play belongs to other jobs). Ulla, a client
    // peer, begins the watch; the Greylings she owns are struck and her 53-byte death reports count each once.
    [Fact]
    public void ClientPeerWatchCountsEachReportedDeathOnce()
    {
        using var game = new TestGame();
        var host = game.Start();
        Arrivals(host);
        var chapter = FenraTro.ChapterRuntime.Current;
        var site = chapter.Site;
        host.Run(FormattableString.Invariant($"join Ulla {site.x + 3} {site.z}"));
        long ulla = ZNet.instance.GetPeers().Single().m_uid;
        foreach (var ctx in new[] { ServerHost.Resolve(ZNet.GetUID()), ServerHost.Resolve(ulla) })
            foreach (var id in FenraTro.StoryRules.Ids.Take(5)) ctx.Data.CompletedQuests[id] = DateTime.UtcNow;
        foreach (var id in FenraTro.StoryRules.Ids.Skip(1).Take(4)) FenraTro.StoryRules.Mission(chapter.State.Story, id).CompletedUtc = DateTime.UtcNow;
        Assert.True(QuestService.AcceptInternal(ServerHost.Resolve(ulla), FenraTro.ChapterRuntime.GetQuest("rb_06_marks"), null, out _));
        Assert.Contains("Go within 15 m of the marked clearing", Play(host, "wait 2", "goto rb_yrsa", "interact rb_yrsa", "press Continue", "press Accept", "press Close", "rb_guild town", "press Begin clearing watch"));
        Assert.EndsWith("replies: ", host.Run("peer Ulla RB_ClearingWatch_v1 world00"));
        Assert.EndsWith("The marks brighten. Two shapes move through the trees.", host.Run("peer Ulla RB_ClearingWatch_v1 world"));
        var wave = ZDOMan.instance.GetAllZDOs().Where(z => z.GetBool("rb_clearing_enemy")).ToList();
        Assert.All(wave, z => Assert.True(z.GetOwner() == ulla && Vector3.Distance(z.GetPosition(), site) < 10f));
        // World id, run id, object id: 8 + 33 + 12 bytes.
        var reports = wave.Select(z => "peer Ulla RB_WatchDeath_v1 world20" + Convert.ToHexString(System.Text.Encoding.ASCII.GetBytes(z.GetString("rb_watch_run")))
            + Convert.ToHexString(BitConverter.GetBytes(z.m_uid.UserID)) + Convert.ToHexString(BitConverter.GetBytes(z.m_uid.ID))).ToList();
        Play(host, "goto Greyling", "strike Greyling", "goto Greyling", "strike Greyling", reports[0] + "00", reports[1] + "00", reports[0], reports[0], "wait 2");
        Assert.DoesNotContain("Greydwarf", host.Run("where"));
        Assert.Contains("A larger shape moves beyond the grove.", Play(host, reports[1], "wait 2"));
        Assert.Contains("The clearing falls quiet.", Play(host, "goto Greydwarf", "strike Greydwarf", "wait 2"));
        Assert.True(FenraTro.StoryService.WorldObjective("rb_06_marks"));
        Assert.Empty(host.Errors);
    }
}
