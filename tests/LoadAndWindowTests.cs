/*
 * These tests read plugin start-up from the shared game log and check how settings are bound. They
 * also check that the plugin isn't loaded without NorseDemigods, and how the tree window opens,
 * closes and rebuilds. The missing-dependency test edits Chainloader's plugin table and restores
 * it afterwards, so later tests still see both plugins.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using PeltaLix.DemigodTree;
using Xunit;

namespace NorseDemigodsTree.Tests
{
    public class LoadAndWindowTests
    {
        [Fact]
        public void J1_LoadsAfterItsDependenciesBindsSettingsAndPatches()
        {
            string log = Game.Log;
            // Load order is checked by position in the log: Jotunn, then NorseDemigods 1.6.0, then
            // this plugin's own loaded line.
            Assert.True(log.IndexOf("Loading [Jotunn") < log.IndexOf("Loading [NorseDemigods 1.6.0]"));
            Assert.True(log.IndexOf("Loading [NorseDemigods 1.6.0]") < log.IndexOf("NorseDemigodsTree 0.8.0 loaded."));
            Assert.Matches(@"Patched \d+ groups\r?\n", log);
            Assert.Contains("[AutoScale]", log);
            Assert.Contains("[Halls] hooked Path of Valheiman", log);
            Assert.Contains("[Bridge] On:", log);

            // A server-synced setting carries the sync note in its description and an admin-only
            // ConfigurationManagerAttributes tag; a window setting stays local and has no tags.
            var server = Game.Setting("2 - Progression", "LevelsPerPoint").Description;
            Assert.EndsWith("[Synced with the server]", server.Description);
            Assert.True(server.Tags.OfType<ConfigurationManagerAttributes>().Single().IsAdminOnly);
            var window = Game.Setting("3 - Window", "Scale").Description;
            Assert.DoesNotContain("[Synced", window.Description);
            Assert.Empty(window.Tags);
        }

        [Fact]
        public void J1_IsNotLoadedWithoutNorseDemigods()
        {
            // Game.Host is read first so its setup has run before the plugin table is edited.
            _ = Game.Host;
            var saved = Chainloader.PluginInfos.ToList();
            Chainloader.PluginInfos.Remove("NorseDemigods");
            Chainloader.PluginInfos.Remove(Plugin.Guid);
            try
            {
                // Only Jotunn and this plugin's assembly go to the chainloader, so the
                // NorseDemigods dependency can't be met.
                Chainloader.Start(new[] { Assembly.Load("Jotunn"), typeof(Plugin).Assembly }, "config");
                Assert.False(Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
            }
            finally
            {
                // Every saved entry is put back, including the two removed above.
                foreach (var kv in saved) Chainloader.PluginInfos[kv.Key] = kv.Value;
            }
            Assert.Contains("Could not load [PeltaLix.NorseDemigodsTree] because it has a missing dependency", Game.Log);
        }

        [Fact]
        public void J2_ToggleKeyEscapeChatAndRebuild()
        {
            Game.Fresh();
            // Without a chosen demigod, the toggle key only shows a hint.
            Assert.Contains("Choose a demigod first (Demigod Runestone).", Game.Run("key K"));
            Assert.False(Game.IsOpen);

            Game.Run("god Brokkr", "key K");
            Assert.True(Game.IsOpen);
            Game.Run("key K");
            Assert.False(Game.IsOpen);

            // Escape closes the tree without also opening the game menu, which otherwise toggles
            // on Escape.
            Game.Run("key K", "key Escape");
            Assert.False(Game.IsOpen);
            Assert.False(Menu.IsVisible());

            // While the chat has focus, the toggle key is ignored; the flag is cleared in finally
            // so later tests aren't blocked.
            Chat.instance.m_focused = true;
            try { Game.Run("key K"); }
            finally { Chat.instance.m_focused = false; }
            Assert.False(Game.IsOpen);

            string shown = Game.Run("key K", "show");
            Assert.Contains("Demigod Tree — Brokkr", shown);
            Assert.Contains("Points: 0 available", shown);
            Assert.Contains("Left-click: add a rank", shown);

            var before = Game.Window;
            // Changing a layout setting rebuilds the open window: it stays open but is a new
            // object.
            Game.Run("set TreeSpacing 120");
            Assert.True(Game.IsOpen);
            Assert.NotSame(before, Game.Window);
        }
    }
}
