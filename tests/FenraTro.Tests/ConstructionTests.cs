/*
 * Drives the bunkhouse build two ways in a running host: lab actions that contribute, interrupt,
 * restart, finish, fuel and reset the project, and the town notebook's give button. The first test
 * restarts the same TestGame in the middle, and its saved world carries the project's counters
 * from the first host to the second.
 */
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using static TestGame;

// J6: contributions to the bunkhouse, through the construction lab and the notebook's town tab.
[Collection("host")]
public class ConstructionTests
{


    [Fact]
    public void BunkhouseLabBuildsAllPiecesSurvivesAnInterruptAndPaysOnce()
    {
        using var game = new TestGame();
        var host = game.StartLab();
        foreach (string line in new[] { "place vnpc_settlement_banner 150 0", "rb_guild setup" }) host.Run(line);
        // Setup leaves the player holding 385 Wood, the whole Wood bill, so the single 50 Wood
        // debit shows up after the restart as 385 - 50 = 335.
        Assert.Equal(385, (int)Guild(host, "construction-test-start")["inventory"]["Wood"]);
        Assert.True((bool)Guild(host, "construction-test-block")["occupiedPlotRejectedBeforeDebit"]);
        Assert.Contains("HUD: Contributed 50 Wood to the town project.", host.Run("rb_guild construction-test-wood"));
        var interrupt = Guild(host, "construction-test-interrupt");
        // The interrupt action stops the host in the middle of the build, and a second host is
        // started on the same game only after that.
        Assert.False(host.Running);

        host = game.StartLab();
        host.Wait(2f);
        var status = Guild(host, "construction-status");
        // After the restart, the piece that was in flight counts as placed and nothing is pending.
        // Paid and held Wood are still 50 and 335, so nothing was lost or paid for twice.
        Assert.Equal(((int)interrupt["placed"] + 1, 0, 50, 335), ((int)status["placed"], (int)status["pending"], (int)status["paid"]["Wood"], (int)status["inventory"]["Wood"]));
        for (int i = 0; i < 7; i++) host.Run("rb_guild construction-test-wood");
        for (int i = 0; i < 7; i++) host.Run("rb_guild construction-test-stone");
        Assert.Contains("HUD: Contributed 1 Coal to the town project.", host.Run("rb_guild construction-test-coal"));
        status = Guild(host, "construction-status");
        Assert.Equal((200, 200, true), ((int)status["placed"], (int)status["nativePieces"], (bool)status["completed"]));
        // However many Wood and Stone runs are made, the paid totals must match the bill exactly:
        // 385 Wood, 63 Stone and 1 Coal.
        Assert.Equal((385, 63, 1), ((int)status["paid"]["Wood"], (int)status["paid"]["Stone"], (int)status["paid"]["Coal"]));
        var turnin = Guild(host, "construction-test-turnin");
        Assert.Equal((10, false, true), ((int)turnin["coins"], (bool)turnin["repeated"], (bool)turnin["worldDone"]));
        Assert.Equal(3, (int)Guild(host, "construction-test-fuel")["fixtureFirewoodConsumed"]);
        Assert.True((bool)Guild(host, "construction-status")["burning"]);
        Assert.Equal(200, (int)Guild(host, "construction-test-reset")["removed"]);
        Assert.Equal(0, (int)Guild(host, "construction-status")["nativePieces"]);
        Assert.Empty(host.Errors);
    }

    [Fact]
    public void NotebookContributionIsTakenOnceAndRefusedWhenFullOrEmptyHanded()
    {
        using var game = new TestGame();
        var host = game.Start();
        foreach (string line in TestGame.RoofAccepted.Concat(new[] { "rb_guild town" }))
            host.Run(line);
        const string give = "press Bunkhouse: give Wood (up to 500)";
        int Wood() => Player.m_localPlayer.GetInventory().CountItems("$item_wood");
        Assert.Contains("HUD: You do not have the required materials.", host.Run(give));
        host.Run("spawnitem Wood 400"); host.Run("take Wood");
        // Out of 400 Wood, a give of up to 500 takes only what is still needed, 385, which leaves
        // 400 - 385 = 15.
        Assert.Contains("HUD: Contributed 385 Wood to the shared project.", host.Run(give) + host.Run("wait 3"));
        Assert.Equal(15, Wood());
        // A press after the Wood is supplied is refused without a debit.
        Assert.Contains("HUD: The remaining materials are already supplied or reserved by another settler.", host.Run(give) + host.Run("wait 4"));
        Assert.Equal(15, Wood());
        Assert.Contains("385 / 385 Wood", host.Run("read"));
        Assert.Empty(host.Errors);
    }
}
