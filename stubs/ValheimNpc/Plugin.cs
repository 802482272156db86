// Stand-in for the hireable-workers mod's plugin (ValheimNpc): its BepInEx entry, config entries and module switches.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimNpc
{
    [BepInPlugin(Guid, "Vikings for Hire", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.valheimnpc.vikings";
        public const string Version = "1.6.7";
        public static ConfigEntry<int> MaxHiredPerPlayer;
        public static ConfigEntry<int> WageCoins;
        public static ConfigEntry<int> HireCoins;
        public static ConfigEntry<bool> SettlementModule;
        public static ConfigEntry<bool> HiringModule;
        internal static Plugin Instance;

        internal static int MaxHired => MaxHiredPerPlayer?.Value ?? 3;
        internal static int Wage => WageCoins?.Value ?? 10;
        internal static int HireCost => HireCoins?.Value ?? 300;

        private void Awake()
        {
            Instance = this;
            MaxHiredPerPlayer = Config.Bind("Hiring", "MaxHiredPerPlayer", 3, "How many Vikings one player may employ at once.");
            HireCoins = Config.Bind("Hiring", "HireCoins", 300, "Coins a Viking asks to be hired.");
            WageCoins = Config.Bind("Wages", "WageCoins", 10, "Coins a hired Viking takes from the treasury per game day.");
            SettlementModule = Config.Bind("Modules", "Settlement", true, "Settlements: banners, bases, beds, chests and guard posts.");
            HiringModule = Config.Bind("Modules", "Hiring", true, "Vikings can be hired.");
            Prefabs.Register();
        }

        private void Update() => Prefabs.Register();

        internal static void Log(string message)
        {
            if (Instance) Instance.Logger.LogWarning(message);
        }
    }

    // The module switches other mods read before offering settlement work.
    public static class VikingModules
    {
        public static bool Settlement => Plugin.SettlementModule?.Value ?? true;
        public static bool CanHire => Plugin.HiringModule?.Value ?? true;
    }
}
