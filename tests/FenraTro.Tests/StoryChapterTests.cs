using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static TestGame;

// Story chapters (J4): setup, the status views, the story fixture and rb_01 played through Edda's panel.
[Collection("host")]
public class StoryChapterTests
{
    // A placed chapter whose story snapshot has reached the host's own view (polled every 3 s).
    private static Host.GameHost Placed(TestGame game)
    {
        var host = game.Start();
        host.Run("place vnpc_settlement_banner");
        Assert.Contains("SHARED WORLD STORY: 0 / 8", host.Run("rb_guild setup"));
        host.Wait(4f);
        return host;
    }

    // Opens Edda's panel on one tab.
    private static void OpenEdda(Host.GameHost host, string tab)
    {
        host.Run("goto rpg_quartermaster");
        host.Run("interact rpg_quartermaster");
        host.Run("press Continue");
        host.Run("press " + tab);
    }

    [Fact]
    public void ChapterSetupThenStatusPrintsTheSummary()
    {
        using var game = new TestGame();
        var host = Placed(game);
        string status = host.Run("rb_guild chapter-status");
        Assert.Contains("COMMUNAL BUNKHOUSE · 0 / 200 pieces built", status);
        Assert.Contains("0 / 385 Wood, 0 / 63 Stone, 0 / 1 Coal", status);
        Assert.Empty(host.Errors);
    }

    [Fact]
    public void StoryStatusPrintsTheSnapshot()
    {
        using var game = new TestGame();
        var snapshot = Guild(Placed(game), "story-status");
        Assert.Equal(0, (int)snapshot["Completed"]);
        Assert.Equal(8, ((JArray)snapshot["Pages"]).Count);
        Assert.Contains("0 / 130 pieces built", (string)snapshot["TradingPost"]);
    }

    [Fact]
    public void StorySelftestPassesEveryCheck()
    {
        using var game = new TestGame();
        var result = Guild(Placed(game), "story-selftest");
        Assert.Equal(25, ((JArray)result["passed"]).Count);
    }

    [Fact]
    public void ArrivalsAcceptedWitnessedAndTurnedInUnlocksTheRoof()
    {
        using var game = new TestGame();
        var host = Placed(game);
        OpenEdda(host, "Quests");
        Assert.Contains("HUD: Quest accepted.", host.Run("press Accept"));
        foreach (string witness in new[] { "rb_sigrid", "rb_torvald" }) { host.Run("goto " + witness); host.Run("interact " + witness); }
        OpenEdda(host, "In progress");
        Assert.Contains("(1/1)", host.Run("panel"));
        Assert.Contains("HUD: Quest completed.", host.Run("press Turn in"));
        Assert.Contains("HUD: Those Who Came Through is complete. World story: 1 / 8.", host.Run("wait 4"));
        Assert.Equal(10, (int)Guild(host, "status")["coins"]);
        Assert.Equal(1, (int)Guild(host, "story-status")["Completed"]);
        host.Run("press Quests");
        string offers = host.Run("panel");
        Assert.DoesNotContain("Those Who Came Through", offers);
        Assert.Contains("A Roof Before Rain\nBuild the shared bunkhouse through Town, then return to Edda.\nReward: 10 Coins\nAccept", offers);
    }

    [Fact]
    public void TurnInBeforeTheWitnessesIsRefused()
    {
        using var game = new TestGame();
        var host = Placed(game);
        OpenEdda(host, "Quests");
        host.Run("press Accept");
        host.Run("press In progress");
        Assert.Contains("HUD: The shared objective is not finished. Check Notebook > Campaign / Town.", host.Run("press Turn in"));
        Assert.Equal(0, (int)Guild(host, "status")["coins"]);
        Assert.Contains("Those Who Came Through", host.Run("panel"));
    }
    // A player's world at the landing (150 m from the stones) on day 2: a treasury chest by the banner and a roofed bed
    // (walls of two half-wall rows, a floor roof) beside a campfire; then the whole chapter fixture passes.
    [Fact]
    public void ChapterSelftestPassesEveryCheck()
    {
        using var game = new TestGame();
        var host = game.Start();
        var lines = new List<string> { "goto 150 0", "place vnpc_settlement_banner", "rb_guild setup", "wait 3", "skiptime 3000",
            "spawnitem Wood 60", "take Wood", "spawnitem Resin 1", "take Resin", "spawnitem Stone 2", "take Stone",
            "place RB_CommunalReserveChest 153 -2", "goto 153 -4", "altinteract RB_CommunalReserveChest", "rule Treasury", "place bed 140 -20", "place fire_pit 144 -20" };
        foreach (int h in new[] { 0, 1 }) foreach (int d in new[] { -1, 1 }) foreach (int e in new[] { -1, 1 })
            lines.AddRange(new[] { $"place wood_wall_half {140 + 2 * d} {-20 + e} 90 {h}", $"place wood_wall_half {140 + e} {-20 + 2 * d} 0 {h}" });
        foreach (int x in new[] { 139, 141 }) foreach (int z in new[] { -21, -19 }) lines.Add($"place wood_floor {x} {z} 0 2");
        foreach (string line in lines) Assert.DoesNotContain("Could not", host.Run(line));
        var result = Guild(host, "chapter-selftest");
        Assert.Equal(52, ((JArray)result["passed"]).Count);
        Assert.Empty(host.Errors);
    }

    // The construction copy with the bunkhouse built and its hearth lit (the construction lab's lines), a treasury by the
    // banner on day 2: the continuation plays the rest of Chapter I on a real B04 bunk.
    [Fact]
    public void ChapterContinuationSelftestPassesEveryCheck()
    {
        using var game = new TestGame();
        var host = game.StartLab();
        var lines = new List<string> { "goto 150 0", "place vnpc_settlement_banner", "rb_guild setup" };
        lines.AddRange(TestGame.LabBunkhouse);
        lines.AddRange(new[] { "rb_guild construction-test-fuel", "skiptime 3000", "spawnitem Wood 20", "take Wood",
            "spawnitem Resin 1", "take Resin", "place RB_CommunalReserveChest 153 -2", "goto 153 -4", "altinteract RB_CommunalReserveChest", "rule Treasury" });
        foreach (string line in lines) Assert.DoesNotContain("Could not", host.Run(line));
        var result = Guild(host, "chapter-continuation-selftest");
        Assert.Equal((true, 52), ((bool)result["continuation"], ((JArray)result["passed"]).Count));
        Assert.Empty(host.Errors);
    }
}
