// Stand-in for the BepInEx plugin loader core: plugin base class, plugin attributes, plugin info and folder paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags; MinimumVersion = new Version();
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = Version.Parse(MinimumDependencyVersion);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; protected set; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) =>
            (BepInPlugin)pluginType.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());
        public static IEnumerable<BepInDependency> GetDependencies(Type plugin) =>
            plugin.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>();
        public static T[] GetAttributes<T>(Type pluginType) where T : Attribute =>
            pluginType.GetCustomAttributes(typeof(T), true).Cast<T>().ToArray();
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInProcess> Processes { get; set; } = Array.Empty<BepInProcess>();
        public IEnumerable<BepInDependency> Dependencies { get; set; } = Array.Empty<BepInDependency>();
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string TypeName { get; set; }
        // Reads a plugin type's attributes; the host uses it to fill Chainloader.PluginInfos.
        public static PluginInfo FromType(Type pluginType) => new PluginInfo
        {
            Metadata = MetadataHelper.GetMetadata(pluginType)
                ?? throw new ArgumentException(pluginType + " has no BepInPlugin attribute", nameof(pluginType)),
            Processes = MetadataHelper.GetAttributes<BepInProcess>(pluginType),
            Dependencies = MetadataHelper.GetDependencies(pluginType).ToArray(),
            Location = pluginType.Assembly.Location,
            TypeName = pluginType.FullName
        };
        public override string ToString() => Metadata?.Name + " " + Metadata?.Version;
    }

    public static class Paths
    {
        private static string gameRoot, root, config, plugins;
        public static string BepInExRootPath { get { Ensure(); return root; } }
        public static string ConfigPath { get { Ensure(); return config; } }

        // The host sets the game folder; everything else lies under <game>/BepInEx, and those folders are created.
        // Without a call the current directory is the game folder (nothing is created until a file is saved).
        public static void SetGameRoot(string gameRootPath)
        {
            Assign(gameRootPath);
            Directory.CreateDirectory(config);
            Directory.CreateDirectory(plugins);
        }
        private static void Assign(string gameRootPath)
        {
            gameRoot = Path.GetFullPath(gameRootPath);
            root = Path.Combine(gameRoot, "BepInEx");
            config = Path.Combine(root, "config");
            plugins = Path.Combine(root, "plugins");
        }
        /// <summary>
        /// This stub falls back to the current directory. In BepInEx the preloader sets these paths
        /// from the game's location before any plugin loads.
        /// </summary>
        private static void Ensure() { if (gameRoot == null) Assign(Directory.GetCurrentDirectory()); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = MetadataHelper.GetMetadata(this)
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no BepInPlugin attribute");
            // For a plugin the loader has not listed, this stub adds a new entry to
            // Chainloader.PluginInfos. BepInEx instead builds a standalone PluginInfo and leaves
            // the loader's table unchanged.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
                Chainloader.PluginInfos[metadata.GUID] = info = PluginInfo.FromType(GetType());
            if (info.Instance == null) info.Instance = this;
            Info = info;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
