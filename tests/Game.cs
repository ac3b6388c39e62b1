using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorseDemigodsTree.Tests
{
    /// <summary>The example, started once per test process (Harmony patches are global), with its
    /// output captured. Each test starts from a fresh character and default settings.</summary>
    internal static class Game
    {
        static Host host;
        static readonly StringWriter output = new StringWriter();

        public static Host Host
        {
            get
            {
                if (host != null) return host;
                System.Console.SetOut(TextWriter.Synchronized(output));
                string config = Path.Combine(AppContext.BaseDirectory, "config");
                Directory.CreateDirectory(config);
                File.WriteAllText(Path.Combine(config, "PeltaLix.NorseDemigodsTree.cfg"),
                    "[9 - Debug]\nBridgeLogHits = true\n\n[6 - PoV Bridge]\nEnabled = true\n");
                host = Host.Start(new[] { "--pov", "--ui" });
                return host;
            }
        }

        public static string Log { get { _ = Host; return output.ToString(); } }

        /// <summary>Runs the lines as typed into the example and returns what they printed.</summary>
        public static string Run(params string[] lines)
        {
            _ = Host;
            int mark = output.GetStringBuilder().Length;
            foreach (string line in lines) host.Run(line);
            return output.ToString().Substring(mark);
        }

        /// <summary>A new character with default settings, playing the god when one is named.</summary>
        public static Player Fresh(string god = null)
        {
            _ = Host;
            if (IsOpen) Run("key Escape");
            foreach (PluginInfo info in Chainloader.PluginInfos.Values.ToList())
                foreach (var kv in info.Instance.Config) kv.Value.BoxedValue = kv.Value.DefaultValue;
            Player p = host.Spawn(new Dictionary<string, string>());
            if (god != null) Run("god " + god);
            return p;
        }

        public static Transform Window => GUIManager.CustomGUIFront.transform.Find("NorseDemigodsTree");
        public static bool IsOpen => Window != null && Window.gameObject.activeSelf;

        public static ConfigEntryBase Setting(string section, string key) =>
            Chainloader.PluginInfos[PeltaLix.DemigodTree.Plugin.Guid].Instance.Config
                .First(kv => kv.Key.Section == section && kv.Key.Key == key).Value;
    }
}
