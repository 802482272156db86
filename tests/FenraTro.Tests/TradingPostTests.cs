/*
 * Follows a trading post build across a forced quit. The lab starts with 250 wood and a saved copy
 * of the original inventory, pieces are placed in batches, and an interrupt makes the host request
 * a quit. A new lab then resumes from the saved progress to finish the build, place the scales and
 * pass the trade self-test. Run waits three seconds after each action before the next query.
 */
using System.IO;
using System.Linq;
using Host;
using Newtonsoft.Json.Linq;
using Xunit;
using static TestGame;

// J7: Brokk's trading post (B03) built from contributions in the B04 prototype world, through a quit and restart, to the scales.
[Collection("host")]
public class TradingPostTests
{
    private static JObject Run(GameHost host, string action) { var json = Guild(host, action); host.Wait(3f); return json; }

    [Fact]
    public void ContributionsBuildThePostMoveBrokkAndPutTheScalesOnTheCounter()
    {
        using var game = new TestGame();
        var host = game.StartLab();
        foreach (string line in new[] { "goto 150 0", "place vnpc_settlement_banner", "rb_guild setup", "wait 2" }) host.Run(line);
        Assert.Equal(250, (int)Run(host, "b03-start")["inventory"]["wood"]);
        Assert.True(File.Exists(game.Config("B04Prototype", "b03-original-inventory.json")));
        Assert.Equal(24, (int)Run(host, "b03-wood")["placed"]);
        // The interrupt reports 23 placed, yet after the restart 24 are placed and none are
        // pending.
        Assert.Equal(23, (int)Run(host, "b03-interrupt")["placed"]);
        Assert.True(host.QuitRequested);

        host = game.StartLab();
        host.Wait(3f);
        var resumed = Run(host, "b03-status");
        Assert.Equal((24, 0), ((int)resumed["placed"], (int)resumed["pending"]));
        // Four more wood batches and the coal batch complete the post with 130 pieces and use up
        // all the wood and coal.
        for (int i = 0; i < 4; i++) Run(host, "b03-wood");
        var done = Run(host, "b03-coal");
        Assert.True((bool)done["completed"] && (bool)done["moved"]);
        Assert.Equal((130, 0, 0), ((int)done["pieces"], (int)done["inventory"]["wood"], (int)done["inventory"]["coal"]));
        Assert.Empty((JArray)done["unsupported"]);
        var scales = ((JArray)Run(host, "scales-status")["instances"]).Single();
        Assert.Equal(0.11f, (float)scales["position"][1], 0.001f);
        var trade = Run(host, "brokk-trade-selftest");
        Assert.Equal(11, ((JArray)trade["passed"]).Count);
        // An earlier cycle's restored receipt is still on disk; this Finish restores and sets its receipt aside as well.
        string receipt = game.Config("B04Prototype", "b03-original-inventory.json");
        // A .restored file is written first, so Finish must handle an existing one and still
        // remove the receipt.
        File.WriteAllText(receipt + ".restored", "{}");
        Assert.True((bool)Run(host, "b03-finish")["originalLabInventoryRestored"]);
        Assert.False(File.Exists(receipt));
        Assert.Empty(host.Errors);
    }
}
