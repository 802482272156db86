// Stand-in for Unity's log (UnityEngine.Debug): writes to the console; the host may redirect it.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        // Host hook (not a Unity API): receives every logged line with its level.
        public static Action<string, string> Sink = (level, line) => (level == "Log" ? Console.Out : Console.Error).WriteLine(line);
        public static void Log(object message) => Sink("Log", message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Sink("Warning", message?.ToString() ?? "Null");
        public static void LogError(object message) => Sink("Error", message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Sink("Exception", exception?.ToString() ?? "Null");
    }
}
