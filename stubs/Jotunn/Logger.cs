// Stand-in for Jotunn's static logger (Jotunn.Logger), writing through a BepInEx log source.
using BepInEx.Logging;

namespace Jotunn;

public static class Logger
{
    private static readonly ManualLogSource source = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
    public static void LogFatal(object data) => source.LogFatal(data);
    public static void LogError(object data) => source.LogError(data);
    public static void LogWarning(object data) => source.LogWarning(data);
    public static void LogMessage(object data) => source.LogMessage(data);
    public static void LogInfo(object data) => source.LogInfo(data);
    public static void LogDebug(object data) => source.LogDebug(data);
}
