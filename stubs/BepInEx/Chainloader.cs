// Stand-in for BepInEx's chainloader (BepInEx.Bootstrap): the table of loaded plugins that the host fills.
using System.Collections.Generic;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    public static List<string> DependencyErrors { get; } = new List<string>();
}
