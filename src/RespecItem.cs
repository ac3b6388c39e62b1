/*
 * Adds a craftable respec rune, cloned from the Ruby prefab, once the game's own prefabs are
 * available. Its recipe and crafting station are read from config when it is added. A recipe with
 * nothing readable falls back to coins. Count and Consume look the rune up in the local player's
 * inventory by its display name, for the tree reset to check and spend.
 */
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    // Created by the mod instead of shipping an asset bundle, cloned from Ruby.
    // Its ingredients and crafting station come from the server's RespecItemRecipe / RespecItemStation.
    internal static class RespecItem
    {
        public const string Prefab      = "DemigodTree_RuneOfUnmaking";
        public const string DisplayName = "Rune of Unmaking";

        const string BasePrefab = "Ruby";

        public static void Register()
        {
            // Add removes itself from this event on its first run, so the item is only added once.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
        }

        static void Add()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Add;
            try
            {
                var cfg = new ItemConfig
                {
                    Name = DisplayName,
                    Description = "A rune that unbinds a demigod's oaths. "
                                + "Open your demigod tree and press Reset tree to take back every point spent on your current god.",

                    CraftingStation = (Plugin.RespecStation.Value ?? "").Trim(),

                    Amount = 1,
                };

                // Free-form "Name:amount,Name:amount". Anything that doesn't look right is skipped and logged.
                int added = 0;
                // "Wood:5,Stone" adds Wood x5 and logs a warning for "Stone". Blank parts such as
                // a trailing comma are skipped without a warning.
                foreach (var part in (Plugin.RespecRecipe.Value ?? "").Split(','))
                {
                    var bits = part.Split(':');
                    int amount;
                    // Names are trimmed, and amounts must be whole numbers above 0.
                    if (bits.Length != 2 || bits[0].Trim().Length == 0 || !int.TryParse(bits[1].Trim(), out amount) || amount <= 0)
                    {
                        if (part.Trim().Length > 0)
                            Plugin.Log.LogWarning("[Respec] Can't read recipe part '" + part.Trim() + "' (expected Name:amount).");
                        continue;
                    }
                    cfg.AddRequirement(new RequirementConfig(bits[0].Trim(), amount, 0, true));
                    added++;
                }
                // Ensures the item always has at least one requirement.
                if (added == 0)
                {
                    Plugin.Log.LogWarning("[Respec] RespecItemRecipe has no usable ingredients: using 200 coins.");
                    cfg.AddRequirement(new RequirementConfig("Coins", 200, 0, true));
                }

                // If the rune icon is missing the item keeps Ruby's icon.
                try
                {
                    // Any failure loading the icon is only logged at debug level, and the item is
                    // still added.
                    var tex = Icons.FromFolder("RuneOfUnmaking");
                    if (tex != null)
                        cfg.Icons = new[] { Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) };
                }
                catch (Exception e) { Plugin.Debug("[Respec] no icon: " + e.Message); }

                var item = new CustomItem(Prefab, BasePrefab, cfg);
                var d = item.ItemDrop.m_itemData.m_shared;
                d.m_value        = 0;     // a quest-style token, not currency
                // Stacks of up to 10 runes, while Reset spends one at a time.
                d.m_maxStackSize = 10;
                ItemManager.Instance.AddItem(item);

                Plugin.Log.LogInfo("[Respec] " + DisplayName + " added (" + added + " ingredients, station '" + cfg.CraftingStation + "').");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Respec] Could not add the " + DisplayName + ": " + e);
            }
        }

        public static int Count()
        {
            var p = Player.m_localPlayer;
            var inv = p == null ? null : p.GetInventory();
            // Counts 0 when there is no local player or inventory.
            return inv == null ? 0 : inv.CountItems(DisplayName, -1, true);
        }

        public static bool Consume()
        {
            var p = Player.m_localPlayer;
            var inv = p == null ? null : p.GetInventory();
            // Returns false without touching the inventory when no rune is held, so Reset can
            // refuse before refunding anything.
            if (inv == null || inv.CountItems(DisplayName, -1, true) <= 0) return false;
            inv.RemoveItem(DisplayName, 1, -1, true);
            return true;
        }
    }
}
