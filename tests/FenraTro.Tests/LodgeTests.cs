/*
 * Builds two projects from contributions in a running host. The Greenward lodge is built through
 * lab b05 actions, across a forced restart, up to its finish, access and recruit checks. The
 * bunkhouse is built through the town notebook, and four workers then claim its bunks through
 * ChapterRuntime calls. Every step reads JSON from Guild, so the assertions track the placed,
 * pending and paid counts and the finish step's passed checks.
 */
using System.IO;
using System.Linq;
using FenraTro;
using Host;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimNpc;
using Xunit;
using static TestGame;

// The Greenward lodge (B05) and the chapter's bunkhouse (B04), built from contributions (J8).
[Collection("host")]
public class LodgeTests
{
    /// <summary>
    /// Suffixes of the b05 contribution actions. One pass over all eight is one round of giving.
    /// </summary>
    private static readonly string[] Gifts = { "wood", "finewood", "bones", "bronze", "leather", "berries", "resin", "coal" };


    [Fact]
    public void LodgeRisesFromContributionsSurvivesARestartAndFinishes()
    {
        using var game = new TestGame();
        var host = game.StartLab();
        foreach (string line in new[] { "goto 150 0", "place vnpc_settlement_banner", "rb_guild setup" }) host.Run(line);
        var anchor = (JArray)Guild(host, "b05-start")["anchor"];
        Assert.True((bool)Guild(host, "b05-survey")["found"]);
        // A tree in the plot, then no Coal to give: both refused before anything is paid.
        host.Run($"spawn Beech1 {(float)anchor[0] - 1} {(float)anchor[2]}");
        Assert.Contains("HUD: Clear the trees, stumps or stones inside the Greenward lodge plot before contributing. No materials spent.", host.Run("rb_guild b05-wood"));
        for (int i = 0; i < 3; i++) { host.Run("rb_guild b05-clear-fixture"); host.Wait(2f); }
        // Removing the three Coal makes the Coal gift fail for lack of materials. The same three
        // are given back before the block check.
        Player.m_localPlayer.GetInventory().RemoveItem("$item_coal", 3);
        Assert.Contains("HUD: No contribution is needed or you have no materials to offer.", host.Run("rb_guild b05-coal"));
        host.Run("spawnitem Coal 3"); host.Run("take Coal 3");
        Assert.True((bool)Guild(host, "b05-block")["occupiedPlotRejectedBeforeDebit"]);
        foreach (string gift in Gifts) host.Run("rb_guild b05-" + gift);
        int placed = (int)Guild(host, "b05-status")["placed"];
        var cut = Guild(host, "b05-interrupt");
        // The interrupt leaves one piece standing in the world but not yet recorded, so native is
        // placed while placed is one less.
        Assert.Equal((placed - 1, placed), ((int)cut["placed"], (int)cut["native"]));
        Assert.False(host.Running);

        host = game.StartLab();
        var status = Guild(host, "b05-status");
        // The piece cut off mid-build is found standing again: nothing is lost, spawned twice or paid twice.
        Assert.Equal((placed, placed, 50), ((int)status["pieces"], (int)status["placed"] + (int)status["pending"], (int)status["paid"]["Wood"]));
        // Runs up to ten rounds of all eight gifts. Completion is checked only between rounds,
        // using the status returned by the last gift.
        for (int round = 0; round < 10 && !(bool)status["completed"]; round++) foreach (string gift in Gifts) status = Guild(host, "b05-" + gift);
        Assert.Equal(200, (int)status["pieces"]);
        // An earlier cycle's restored receipt is still on disk.
        File.WriteAllText(game.Config("B04Prototype", "b05-original-inventory.json.restored"), "{}");
        // Even with a leftover restored file already present, the finish step must pass 16 checks
        // and remove the original inventory file.
        Assert.Equal(16, ((JArray)Guild(host, "b05-finish")["passed"]).Count);
        Assert.False(File.Exists(game.Config("B04Prototype", "b05-original-inventory.json")));
        Guild(host, "b05-access"); host.Wait(4f);
        Assert.True((bool)Guild(host, "b05-access-status")["ok"]);
        Assert.True((bool)Guild(host, "b05-recruit")["reviewed"]);
        Assert.Empty(host.Errors);
    }

    [Fact]
    public void BunkhouseBuiltThroughTownGivesFourClaimableBunks()
    {
        using var game = new TestGame();
        var host = game.Start();
        // The amounts handed over, 385 Wood, 63 Stone and 1 Coal, are exactly the bunkhouse bill,
        // so the three presses complete it.
        foreach (string line in TestGame.RoofAccepted.Concat(new[] { "spawnitem Wood 385", "take Wood", "spawnitem Stone 63", "take Stone", "spawnitem Coal", "take Coal",
            "rb_guild town", "press Bunkhouse: give Wood (up to 500)", "wait 3", "press Bunkhouse: give Stone (up to 250)", "wait 3", "press Bunkhouse: give Coal (1)", "wait 3" }))
            host.Run(line);
        Assert.Contains("COMMUNAL BUNKHOUSE · Complete — supply firewood and assign beds.", host.Run("rb_guild chapter-status"));
        // Each bunk is claimed by its own worker (three free ones and one more).
        host.Run("spawn VNPC_Viking");
        var bunks = BunkhouseConstruction.Existing().Where(p => p.Key.StartsWith("bed_")).Select(p => p.Value).ToArray();
        // Where(n => n) relies on Unity's bool conversion to drop destroyed workers before four
        // are taken.
        var workers = VikingNpc.All.Where(n => n).Take(4).ToArray();
        Assert.Equal((4, 4), (bunks.Length, workers.Length));
        var me = Player.m_localPlayer;
        for (int i = 0; i < 4; i++)
        {
            // Each worker is hired, then given one bunk by its uid, position and rotation. The
            // bunk it reports as claimed must be that same object.
            ChapterRuntime.Call(workers[i], "RPC_Hire", ZDOMan.GetSessionID(), me.GetPlayerID(), me.GetPlayerName(), 0, 0L);
            ChapterRuntime.Call(workers[i], "RPC_SetBed", ZDOMan.GetSessionID(), me.GetPlayerID(), bunks[i].m_uid, bunks[i].GetPosition(), bunks[i].GetRotation());
            Assert.Same(bunks[i], BunkhouseBedRoute.ClaimedBunk(workers[i]));
        }
        Assert.Empty(host.Errors);
    }
}
