/*
 * Drives a started game through the settlement notebook: after the banner is placed and the guild
 * set up, each tab is read as text, a note is typed and saved, and the book is reopened from an
 * inventory item to show that the note survived closing. The second test only checks that the
 * notebook self-test reports four passed checks and no host errors.
 */
using Newtonsoft.Json.Linq;
using Xunit;
using static TestGame;

[Collection("host")]
public class NotebookTests
{
    [Fact]
    public void TabsShowTheSettlementAfterSetupAndTheBookOpensFromTheInventory()
    {
        using var game = new TestGame();
        var host = game.Start();
        host.Run("place vnpc_settlement_banner");
        host.Run("rb_guild setup");
        // Setup gets three seconds of game time before the notebook is opened, and the tabs read
        // the settlement it creates.
        host.Wait(3f);
        Assert.Equal("\"Notebook opened\"", host.Run("rb_guild notebook"));
        Assert.Contains("Greenward Fellowship\nStanding: Not joined", host.Run("read"));
        host.Run("rb_guild town");
        Assert.Contains("0 / 385 Wood, 0 / 63 Stone, 0 / 1 Coal", host.Run("read"));
        // Tuple elements are evaluated left to right, so the page turn runs before the read; `>`
        // moves to the next project and `<` returns to the first one.
        Assert.Contains("Town projects 4 / 5", (host.Run("press >"), host.Run("read")).Item2);
        Assert.Contains("0 / 385 Wood, 0 / 63 Stone, 0 / 1 Coal", (host.Run("press <"), host.Run("read")).Item2);
        host.Run("rb_guild story");
        Assert.Contains("World story: 0 / 8 complete", host.Run("read"));
        Assert.Contains("No hired crew yet", (host.Run("rb_guild crew"), host.Run("read")).Item2);
        host.Run("rb_guild notes");
        host.Run("type Brokk owes me two Wood");
        host.Run("press Save notes");
        host.Run("press Close");
        // Close must leave the notebook shut, so the open state checked below can only come from
        // using the item.
        Assert.False((bool)Guild(host, "ui-status")["open"]);
        host.Run("spawnitem RB_SettlementNotebook");
        host.Run("take RB_SettlementNotebook");
        Assert.Equal("Used Settlement notebook", host.Run("use RB_SettlementNotebook"));
        var status = Guild(host, "ui-status");
        Assert.True((bool)status["open"] && (bool)status["book"]);
        Assert.Equal("No hired crew yet", (string)status["roster"]);
        host.Run("rb_guild notes");
        Assert.Contains("Brokk owes me two Wood", host.Run("read"));
        Assert.Empty(host.Errors);
    }

    [Fact]
    public void SelftestPassesEveryCheck()
    {
        using var game = new TestGame();
        var result = Guild(game.Start(), "notebook-selftest");
        Assert.Equal(4, ((JArray)result["passed"]).Count);
        Assert.Empty(game.Host.Errors);
    }
}
