// Stand-in for BepInEx, the plug-in loader: plug-in attributes, the chainloader that creates the
// plug-ins in dependency order, configuration files and log sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        static GameObject manager;

        /// <summary>Creates every plug-in found in the assemblies, each after the plug-ins it
        /// depends on; one whose hard dependency is missing is not loaded.</summary>
        public static void Start(IEnumerable<Assembly> assemblies, string configPath)
        {
            Paths.ConfigPath = configPath;
            var found = new Dictionary<string, Type>();
            foreach (Type t in assemblies.SelectMany(a => a.GetTypes()))
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() is BepInPlugin p)
                    found[p.GUID] = t;
            if (manager == null) manager = new GameObject("BepInEx_Manager");
            foreach (string guid in found.Keys.OrderBy(k => k)) Load(guid, found, new HashSet<string>());
        }

        static bool Load(string guid, Dictionary<string, Type> found, HashSet<string> visiting)
        {
            if (PluginInfos.ContainsKey(guid)) return true;
            if (!found.TryGetValue(guid, out Type type) || !visiting.Add(guid)) return false;
            foreach (var dep in type.GetCustomAttributes<BepInDependency>())
            {
                bool loaded = Load(dep.DependencyGUID, found, visiting);
                if (!loaded && dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                {
                    Log.LogError("Could not load [" + guid + "] because it has a missing dependency: " + dep.DependencyGUID);
                    found.Remove(guid);
                    return false;
                }
            }
            var meta = type.GetCustomAttribute<BepInPlugin>();
            Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            PluginInfos[guid] = ((BaseUnityPlugin)manager.AddComponent(type)).Info;
            return true;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        /// <summary>
        /// This stub writes straight to the console; in BepInEx a log source is registered and its
        /// messages go to every log listener, such as the console and the log file.
        /// </summary>
        void Log(string level, object data) => System.Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName.PadLeft(10) + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
