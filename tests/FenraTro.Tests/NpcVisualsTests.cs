/*
 * Checks the accessory props fitted on two NPCs in the lab world through the JSON results of guild
 * actions: status lists, skeleton probes, camera reviews, rig exports, and switching the fixture
 * off, on, rebuilding it or blocking a hand. Every test starts the lab and waits two seconds so
 * the props are in place before the first query. Edda and Brokk count prop instances in one
 * visual-status result, which lists one NPC at top level and the other under "brokk".
 */
using System.IO;
using System.Linq;
using Host;
using Newtonsoft.Json.Linq;
using Xunit;
using static TestGame;

// J12: Edda's and Brokk's accessories in the B04 prototype world.
[Collection("host")]
public class NpcVisualsTests
{
    private static GameHost Start(TestGame game)
    {
        var host = game.StartLab();
        host.Wait(2f);
        return host;
    }

    private static int Edda(JObject status) => ((JArray)status["instances"]).Count;
    private static int Brokk(JObject status) => ((JArray)status["brokk"]["instances"]).Count;

    [Fact]
    public void StatusListsTheLoadedPropsOnEddaAndBrokk()
    {
        using var game = new TestGame();
        var status = Guild(Start(game), "visual-status");
        // Six props are loaded in all, and the coin scales are among them, although the per-NPC
        // checks below only cover the ledger, keys, tally and pouch.
        Assert.Equal(6, ((JArray)status["loaded"]).Count);
        Assert.Contains("RB_N02_CoinScales_v02", status["loaded"].Values<string>());
        var edda = status["instances"].Single();
        Assert.True((bool)edda["ledger"]["active"] && (bool)edda["keys"]["active"]);
        // This is an exact float comparison: the keys must sit at 0.23 on the third position axis.
        Assert.Equal(0.23f, (float)edda["keys"]["position"][2]);
        var brokk = status["brokk"]["instances"].Single();
        Assert.True((bool)brokk["tally"]["active"] && (bool)brokk["pouch"]["active"]);
    }

    [Fact]
    public void ProbesDescribeBothHumanBodies()
    {
        using var game = new TestGame();
        var host = Start(game);
        // The same checks run for both probe actions, each paired with the profile its NPC must
        // report.
        foreach (var (action, profile) in new[] { ("visual-probe", "rpg_quartermaster"), ("brokk-probe", "rpg_supply") })
        {
            var probe = Guild(host, action);
            Assert.Equal(profile, (string)probe["profile"]);
            var body = probe["renderers"].Single(r => (string)r["name"] == "body");
            Assert.True((bool)body["human"]);
            // Equal bone and bind counts mean every bone of the body renderer has a matching bind
            // entry.
            Assert.Equal((int)body["boneCount"], (int)body["bindCount"]);
            Assert.Contains(probe["bones"], b => ((string)b["path"]).EndsWith("/LeftHand"));
        }
    }

    [Fact]
    public void ReviewsFrameTheNpcAndResetRestoresTheCamera()
    {
        using var game = new TestGame();
        var host = Start(game);
        string edda = (string)Guild(host, "visual-review")["target"];
        Assert.Equal(edda, (string)Guild(host, "visual-review-side")["target"]);
        // The keys review reports its camera on the opposite side and leaves the game in free-fly,
        // which the reset action must end.
        Assert.True((bool)Guild(host, "visual-review-keys")["opposite"]);
        Assert.True(GameCamera.InFreeFly());
        Assert.Equal("\"Normal player camera restored.\"", host.Run("rb_guild visual-review-reset"));
        Assert.False(GameCamera.InFreeFly());
        // Brokk's review must frame a different target from Edda's.
        Assert.NotEqual(edda, (string)Guild(host, "brokk-review")["target"]);
        Assert.True((bool)Guild(host, "brokk-review-side")["side"]);
    }

    [Fact]
    public void ExportRigWritesBothReferencesIntoAFreshFolder()
    {
        using var game = new TestGame();
        var host = Start(game);
        // The config folder must not exist yet, so the exports have to create it themselves.
        Assert.False(Directory.Exists(Path.Combine(game.Folder, "BepInEx", "config", "FenraTro")));
        foreach (var (action, file) in new[] { ("visual-export-rig", "n01-rig-reference.json"), ("brokk-export-rig", "n02-rig-reference.json") })
        {
            var result = Guild(host, action);
            Assert.EndsWith(file, (string)result["file"]);
            var rig = JObject.Parse(File.ReadAllText((string)result["file"]));
            Assert.Equal((int)result["bones"], ((JArray)rig["bones"]).Count);
            // In each written file, the first bone carries sixteen boneBindToVisual values.
            Assert.Equal(16, ((JArray)rig["bones"][0]["boneBindToVisual"]).Count);
        }
    }

    [Fact]
    public void FixturesOffRemoveThePropsAndOnRestoresThem()
    {
        using var game = new TestGame();
        var host = Start(game);
        Assert.False((bool)Guild(host, "visual-fixture-off")["enabled"]);
        Assert.False((bool)Guild(host, "brokk-fixture-off")["brokk"]["enabled"]);
        var status = Guild(host, "visual-status");
        // Off must remove every instance on both NPCs rather than merely hide them.
        Assert.Equal((0, 0), (Edda(status), Brokk(status)));
        Guild(host, "visual-fixture-on");
        status = Guild(host, "brokk-fixture-on");
        Assert.Equal((1, 1), (Edda(status), Brokk(status)));
    }

    [Fact]
    public void FixtureRebuildRemovesTheMarkerAndTheNextTickRebuildsIt()
    {
        using var game = new TestGame();
        var host = Start(game);
        // There is no wait between these calls, so each count reads the state right after its
        // rebuild action.
        host.Run("rb_guild visual-fixture-rebuild");
        Assert.Equal(0, Edda(Guild(host, "visual-status")));
        host.Run("rb_guild brokk-fixture-rebuild");
        Assert.Equal(0, Brokk(Guild(host, "visual-status")));
        // A little over a second lets the next tick rebuild both fixtures.
        host.Wait(1.1f);
        var status = Guild(host, "visual-status");
        Assert.Equal((1, 1), (Edda(status), Brokk(status)));
    }

    [Fact]
    public void AnOccupiedHandHidesTheLedgerUntilCleared()
    {
        using var game = new TestGame();
        var host = Start(game);
        // Blocking the native hand socket hides the ledger, and a second attempt is refused
        // because the socket is no longer empty.
        host.Run("rb_guild visual-fixture-occupy-hand");
        Assert.False((bool)Guild(host, "visual-status")["instances"][0]["ledger"]["active"]);
        Assert.Contains("Expected an empty native hand socket", host.Run("rb_guild visual-fixture-occupy-hand"));
        host.Run("rb_guild visual-fixture-clear-hand");
        host.Frame(); // the fixture goes at the end of that frame; the marker shows the ledger in the next
        var edda = Guild(host, "visual-status")["instances"][0];
        Assert.True((bool)edda["ledger"]["active"] && (bool)edda["keys"]["active"]);
    }
}
