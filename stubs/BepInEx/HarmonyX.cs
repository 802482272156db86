// Stand-in for the member that BepInEx's bundled Harmony fork adds to Harmony: UnpatchSelf.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
