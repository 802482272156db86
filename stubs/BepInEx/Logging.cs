// Stand-in for BepInEx logging (BepInEx.Logging): log sources writing to the console.
using System;
using System.IO;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

public static class Logger
{
    // The host may point this elsewhere; null means the current Console.Out.
    public static TextWriter Output { get; set; }
    public static event Action<LogLevel, string, object> MessageLogged;
    public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

    internal static void Write(LogLevel level, string source, object data)
    {
        MessageLogged?.Invoke(level, source, data);
        var writer = Output ?? Console.Out;
        // This stub writes straight to one text writer. BepInEx instead passes each entry to its
        // registered log listeners, such as the console and the disk log.
        lock (writer) writer.WriteLine($"[{level,-7}:{source,10}] {data}");
    }
}

public class ManualLogSource : IDisposable
{
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
    public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
    public void Dispose() { }
}
