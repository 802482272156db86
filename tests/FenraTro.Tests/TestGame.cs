using System;
using System.IO;
using Host;
using Xunit;

// Tests that start the host share this collection: one game per process at a time, never in parallel.
[CollectionDefinition("host", DisableParallelization = true)]
public class HostCollection { }

// A host game in its own temporary game folder; Start again to restart on the same folder.
public sealed class TestGame : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "fenratro-test-" + Guid.NewGuid().ToString("N"));
    public GameHost Host { get; private set; }

    public GameHost Start(params string[] args)
    {
        Host?.Stop();
        return Host = GameHost.Start(["--game", Folder, .. args]);
    }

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
