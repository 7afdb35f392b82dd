// Stand-in for BepInEx (the plugin loader): plugin attributes, BaseUnityPlugin, Paths and logging.
// Written from what the Norvetec plugins call; log lines go to standard output.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] still builds here, named after its type, while
            // BepInEx's BaseUnityPlugin throws when the attribute is missing.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new Logging.ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new Configuration.ConfigFile(
                System.IO.Path.Combine(Paths.ConfigPath, (meta != null ? meta.GUID : GetType().FullName) + ".cfg"), true);
        }
    }

    public static partial class Paths
    {
        /// <summary>The game's folder; the host sets it from --root.</summary>
        public static string GameRootPath { get; private set; } = System.IO.Directory.GetCurrentDirectory();
        public static string BepInExRootPath => System.IO.Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => System.IO.Path.Combine(BepInExRootPath, "config");

        public static void SetGameRoot(string root)
        {
            GameRootPath = System.IO.Path.GetFullPath(root);
            System.IO.Directory.CreateDirectory(ConfigPath);
        }
    }
}

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        private static readonly object Gate = new object();
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        /// <summary>
        /// Every level is printed here, Debug included, while BepInEx passes messages to its log
        /// listeners, whose default console level leaves Debug out.
        /// </summary>
        private void Write(string level, object data)
        {
            lock (Gate) Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
