using System;
using System.IO;
using System.Linq;
using Host;
using Newtonsoft.Json.Linq;
using Xunit;

// Tests that start the host share this collection: one game per process at a time, never in parallel.
[CollectionDefinition("host", DisableParallelization = true)]
public class HostCollection { }

// A host game in its own temporary game folder; Start again to restart on the same folder.
public sealed class TestGame : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "fenratro-test-" + Guid.NewGuid().ToString("N"));
    public GameHost Host { get; private set; }

    // Banner 150 m from the stones, Those Who Came Through accepted at Edda, witnessed and turned in, then the roof quest accepted.
    public static readonly string[] RoofAccepted = { "goto 150 0", "place vnpc_settlement_banner", "rb_guild setup", "wait 4",
        "goto rpg_quartermaster", "interact rpg_quartermaster", "press Continue", "press Quests", "press Accept",
        "goto rb_sigrid", "interact rb_sigrid", "goto rb_torvald", "interact rb_torvald",
        "goto rpg_quartermaster", "interact rpg_quartermaster", "press Continue", "press In progress", "press Turn in", "wait 4",
        "press Quests", "press Accept", "press Close" };

    public GameHost Start(params string[] args)
    {
        Host?.Stop();
        return Host = GameHost.Start(["--game", Folder, .. args]);
    }

    // The lab's bunkhouse built by its fixture: the start, then 8 Wood, 7 Stone and 1 Coal contributions.
    public static readonly string[] LabBunkhouse = new[] { "rb_guild construction-test-start" }.Concat(Enumerable.Repeat("rb_guild construction-test-wood", 8))
        .Concat(Enumerable.Repeat("rb_guild construction-test-stone", 7)).Append("rb_guild construction-test-coal").ToArray();

    // The construction lab's world, an isolated copy as its marker file says (again on the same folder: a restart).
    public GameHost StartLab()
    {
        File.WriteAllText(Config("B04Prototype", "ISOLATED-COPY.txt"), "");
        return Start("--world", "RPGTestB04Construction", "-rb-b04-prototype");
    }

    // What an rb_guild console action answers: its first line, the JSON before any HUD messages.
    public static JObject Guild(GameHost host, string action) => JObject.Parse(host.Run("rb_guild " + action).Split('\n')[0]);

    // A path under the game's BepInEx/config folder, its folder created.
    public string Config(params string[] parts)
    {
        string path = Path.Combine([Folder, "BepInEx", "config", .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        return path;
    }

    public void Dispose()
    {
        Host?.Stop();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
