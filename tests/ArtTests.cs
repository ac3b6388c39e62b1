/*
 * These tests write small image files beside the plugin assembly and start a Thor session. They
 * check where each icon comes from: a per-god file, a shared file, embedded art, or the ability's
 * own icon. They then check the open tree window's node icons, letter fallbacks, portrait and
 * custom background. The files are deleted in the finally block whatever the outcome.
 */
using System;
using System.IO;
using System.Linq;
using PeltaLix.DemigodTree;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NorseDemigodsTree.Tests
{
    public class ArtTests
    {
        /// <summary>
        /// Copies a fixed header into a 33-byte file, writes size at offsets 19 and 23 and leaves
        /// every other byte zero; the tests expect the loaded texture's width to equal size, so
        /// size must fit in one byte.
        /// </summary>
        static void Png(string path, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var bytes = new byte[33];
            new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(bytes, 0);
            bytes[19] = bytes[23] = (byte)size;
            File.WriteAllBytes(path, bytes);
        }

        [Fact]
        public void J20_IconsComeFromFilesEmbeddedArtTheUiModThenTheAbility()
        {
            string dir = Path.GetDirectoryName(typeof(Icons).Assembly.Location);
            Png(Path.Combine(dir, "Icons", "Dash_Freyja.png"), 22);
            Png(Path.Combine(dir, "Icons", "Dash.png"), 21);
            Png(Path.Combine(dir, "Restoration.png"), 23);
            Png(Path.Combine(dir, "Icons", "Backgrounds", "Eir.png"), 30);
            // A file that isn't an image must be rejected, so FromFolder gives null and Get falls
            // back to the ability's own icon.
            File.WriteAllText(Path.Combine(dir, "Icons", "LightningAura.png"), "not a png");
            try
            {
                Game.Fresh("Thor");
                // The per-god file wins for Freyja; any other god gets the shared Dash.png.
                Assert.Equal(22, Icons.Get("ability:AbilityDash", "Freyja").width);
                Assert.Equal(21, Icons.Get("ability:AbilityDash", "Hel").width);
                // A file at the top of the assembly folder is found as well.
                Assert.Equal(23, Icons.Get("ability:AbilityRestoration", "Njord").width);
                Assert.Null(Icons.FromFolder("LightningAura"));
                Assert.Equal("AbilityLightningAura", Icons.Get("ability:AbilityLightningAura", "Sif").name);
                // With no file on disk, the respec rune and its item use 32-pixel embedded art.
                Assert.Equal(32, Icons.FromFolder("RuneOfUnmaking").width);
                Assert.Equal(32, ObjectDB.instance.GetItemPrefab(RespecItem.Prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture.width);
                Assert.Equal((48, 40, 256), (Icons.Ring.width, Icons.Glow.width, Icons.Circle.texture.width));

                Game.Run("god Brokkr", "key K");
                Transform bomb = Game.Window.Find("Panel/Tree/Nodes/Node_b_bo");
                Assert.Equal(72, bomb.Find("Mask/Icon").GetComponent<RawImage>().texture.width);
                // A node that has an icon hides its letters; the next node has none and shows its
                // letters instead.
                Assert.False(bomb.Find("Mask/Letters").GetComponent<Text>().enabled);
                Transform thunder = Game.Window.Find("Panel/Tree/Nodes/Node_b_tf");
                Assert.Equal("TF", thunder.Find("Mask/Letters").GetComponent<Text>().text);
                Assert.True(thunder.Find("Mask/Letters").GetComponent<Text>().enabled);
                Assert.Equal("AbilityNanoCube", Game.Window.Find("Panel/Tree/Nodes/Node_b_nc/Mask/Icon").GetComponent<RawImage>().texture.name);
                Assert.Equal(96, Game.Window.Find("Panel/Tree/AspectPortrait/Art").GetComponent<RawImage>().texture.width);

                // The first key K closes the window, so the god switch happens before the window
                // is reopened.
                Game.Run("key K", "god Eir", "key K");
                Assert.Equal(30, Game.Window.Find("Panel/CustomBackground").GetComponent<RawImage>().texture.width);
            }
            finally
            {
                // The files sit beside the assembly, so they are removed here to keep other tests
                // from picking them up.
                foreach (string f in new[] { "Icons/Dash_Freyja.png", "Icons/Dash.png", "Restoration.png", "Icons/Backgrounds/Eir.png", "Icons/LightningAura.png" })
                    File.Delete(Path.Combine(dir, f));
            }
        }
    }
}
