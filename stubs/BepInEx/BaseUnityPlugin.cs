// Stand-in for the BepInEx 5 plug-in loader, written for this project from what the plug-in
// calls. It is not BepInEx's code.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Names a plug-in: the GUID names its .cfg file, the Name its log source.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    /// <summary>A loaded plug-in, as listed in Chainloader.PluginInfos.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    /// <summary>
    /// Base of every plug-in. Config and Logger are made in the constructor, so they are ready when
    /// Awake runs inside AddComponent. The plug-in also registers itself in Chainloader.PluginInfos.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
            Bootstrap.Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = this };
        }
    }

    /// <summary>
    /// Folders the loader uses. The host sets them before it adds a plug-in. Default root:
    /// ./BepInEx under the current directory; ConfigPath follows the root (root/config) unless
    /// it is set on its own.
    /// </summary>
    public static class Paths
    {
        private static string root, config;

        public static string BepInExRootPath
        {
            get => root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => root = value;
        }

        public static string ConfigPath
        {
            get => config ?? Path.Combine(BepInExRootPath, "config");
            set => config = value;
        }

        /// <summary>Sets the root folder; the config folder becomes root/config.</summary>
        public static void SetRoot(string bepInExRoot) { root = bepInExRoot; config = null; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loaded plug-ins by GUID. Plug-ins add themselves; a host may add or clear entries.</summary>
    public static class Chainloader
    {
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; }
            = new System.Collections.Generic.Dictionary<string, PluginInfo>();
    }
}
