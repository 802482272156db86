/*
 * Checks the guild bridge's answers in a running host. It covers rb_guild status on the local test
 * world and on another world, and the file inbox that config switches on and that answers requests
 * written to disk.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("host")]
public class HostTests
{
    [Fact]
    public void StatusAnswersTheLocalHostAndRefusesOtherWorlds()
    {
        using var game = new TestGame();
        var host = game.Start();
        Assert.Empty(host.Errors);
        Assert.Contains(host.Log, l => l.Contains("Guild bridge loaded") && l.Contains("versions valid: True"));
        string status = host.Run("rb_guild status");
        var json = JObject.Parse(status);
        Assert.Equal("QaWanderer", (string)json["player"]);
        Assert.True((bool)json["versionsValid"]);
        Assert.Equal(0, (int)json["coins"]);
        Assert.Empty((JArray)json["recruits"]);
        // A bare rb_guild must give the same text as rb_guild status.
        Assert.Equal(status, host.Run("rb_guild"));

        host = game.Start("--world", "Elsewhere");
        Assert.Empty(host.Errors);
        // On any other world the command answers with a plain refusal string instead of JSON.
        Assert.Equal("Guild bridge: This operation requires the local RPGTest host.", host.Run("rb_guild status"));
    }

    [Fact]
    public void InboxAnswersEachRequestInTheResponseFile()
    {
        using var game = new TestGame();
        File.WriteAllText(game.Config("zalmevex.fenratro.cfg"), "[Development]\nEnableTestInbox = true\n");
        var host = game.Start();
        File.WriteAllText(game.Config("FenraTro", "request.json"), """{"id":"a1","action":"status"}""");
        // The inbox gets one second to pick up request.json and write response.json.
        host.Wait(1f);
        var response = JObject.Parse(File.ReadAllText(game.Config("FenraTro", "response.json")));
        Assert.Equal("a1", (string)response["id"]);
        Assert.True((bool)response["ok"]);
        Assert.Equal("QaWanderer", (string)response["result"]["player"]);

        File.WriteAllText(game.Config("FenraTro", "request.json"), """{"id":"a2","action":"no-such-action"}""");
        host.Wait(1f);
        response = JObject.Parse(File.ReadAllText(game.Config("FenraTro", "response.json")));
        Assert.Equal("a2", (string)response["id"]);
        Assert.False((bool)response["ok"]);
        // An unknown action still gets a response that carries the request's id, ok set to false
        // and an error listing the supported actions.
        Assert.Contains("Supported actions", (string)response["error"]);

        // The same request again is not answered a second time.
        File.Delete(game.Config("FenraTro", "response.json"));
        File.WriteAllText(game.Config("FenraTro", "request.json"), """{"id":"a2","action":"no-such-action"}""");
        host.Wait(1f);
        // Requests are told apart by id. Rewriting a2 after the response was deleted produces no
        // new response file.
        Assert.False(File.Exists(game.Config("FenraTro", "response.json")));
    }
}
