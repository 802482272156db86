// The host program: starts the game and reads typed lines from standard input like the game's console.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Host;

public static class Program
{
    public static int Main(string[] args)
    {
        GameHost host;
        try { host = GameHost.Start(args); }
        catch (Exception e) { System.Console.Error.WriteLine("The game failed to start: " + e); return 1; }
        host.Echo = System.Console.Error;
        foreach (string line in host.Errors) System.Console.Error.WriteLine(line);
        System.Console.Error.WriteLine(host.Running ? $"World {host.WorldName}, player {host.PlayerName}, game folder {host.GameFolder}. Type console commands or host lines (help); end input to quit." : "The game quit while starting.");
        // Lines are read on their own thread, so frames keep running in real time while nobody types.
        var lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = System.Console.In.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (host.Running)
        {
            if (lines.TryTake(out string line, (int)(GameHost.FrameTime * 1000)))
            {
                string printed = host.Run(line);
                if (printed.Length > 0) System.Console.WriteLine(printed);
            }
            else if (lines.IsCompleted) break;
            else host.Frame();
        }
        host.Stop();
        if (host.SaveReport != null) System.Console.Error.WriteLine(host.SaveReport);
        return 0;
    }
}
