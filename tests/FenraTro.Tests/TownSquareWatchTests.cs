using System.Linq;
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
        Assert.Contains("Clear 1 obstruction(s). First at 153, 42.", Play(host, "spawn Beech_small1 153 42", "goto 150 40", "press Survey here", "wait 4"));
        Assert.Contains("Clear 1 obstruction(s). First at 153, 42.", host.Run("press Inspect and open"));
        Play(host, "goto 153 41", "strike Beech_small1", "wait 1", "goto 150 40");
        Assert.Contains("Boughhaven town square is open.", Play(host, "press Inspect and open", "wait 4"));
        var state = FenraTro.ChapterRuntime.Current.State;
        Assert.True(state.Square.Open);
        Assert.Equal(new[] { 150f, 44f }, state.LandingPositions["rpg_quartermaster"].Where((_, i) => i != 1));
        // The west bench replaced by the player is tagged for its builder.
        Assert.Contains("Recorded your replacement seating.", Play(host, "goto 147 43", "strike piece_bench01", "wait 1", "spawnitem Wood 20", "take Wood",
            "place piece_bench01 147 45 180", "goto 150 40", "press Record my replacement benches"));
        Assert.Empty(host.Errors);
    }

    // The story to Marks Beneath the Bark was not reached here; this covers the watch requests of a client peer.
    [Fact]
    public void ClientPeerWatchRequestsTravelAsTheirPackages()
    {
        using var game = new TestGame();
        var host = game.Start();
        Arrivals(host);
        host.Run("join Ulla");
        Assert.EndsWith("replies: 76 bytes: Accept Marks Beneath the Bark from Yrsa before beginning the watch.", host.Run("peer Ulla RB_ClearingWatch_v1 world"));
        Assert.EndsWith("replies: ", host.Run("peer Ulla RB_ClearingWatch_v1 world00"));
        Assert.EndsWith("replies: ", host.Run("peer Ulla RB_TownSquare_v1 world00"));
        Assert.Contains("Edda: Clear us a square", host.Run("peer Ulla RB_TownSquare_v1 world00000000"));
        Assert.True(FenraTro.ChapterRuntime.Current.State.Square.Offered);
        Assert.Empty(host.Errors);
    }
}
