// Stand-in for Jotunn, the modding library: its plug-in, custom items and their recipes, the
// moment the game's prefabs exist, and the GUI front with its input block and font.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        void Start()
        {
            GUIManager.Instance = new GUIManager { AveriaSerifBold = new Font { name = "AveriaSerifLibre-Bold" } };
            GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
        }

        /// <summary>Once the game's item database holds items, the vanilla prefabs are there.</summary>
        void Update()
        {
            if (!PrefabManager.fired && ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0)
                PrefabManager.Fire();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped in this stub, whereas Jotunn's attribute keeps them and
        /// Jotunn reads them to enforce the mod and its version when a client joins a server.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class ItemConfig
    {
        public string Name, Description;
        public string CraftingStation = "";
        public int Amount = 1;
        public Sprite[] Icons;
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();
        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        static readonly MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }

        /// <summary>Clones the base prefab from the game's item database and applies the config.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject basePrefab = ObjectDB.instance?.GetItemPrefab(basePrefabName)
                ?? throw new ArgumentException("No prefab " + basePrefabName + " to clone");
            Config = itemConfig;
            ItemPrefab = new GameObject(name);
            ItemDrop = ItemPrefab.AddComponent<ItemDrop>();
            ItemDrop.m_itemData = basePrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            var shared = (ItemDrop.ItemData.SharedData)clone.Invoke(ItemDrop.m_itemData.m_shared, null);
            ItemDrop.m_itemData.m_shared = shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.Icons != null) shared.m_icons = itemConfig.Icons;
        }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Puts the item and its recipe into the game's item database.</summary>
        public bool AddItem(CustomItem customItem)
        {
            // This stub writes the prefab and its recipe straight into the current
            // ObjectDB.instance and always returns true, whereas Jotunn keeps the item and adds it
            // to the item database each time the game sets that database up, and returns false for
            // an item it turns away, such as one added twice.
            ObjectDB db = ObjectDB.instance;
            db.m_items.Add(customItem.ItemPrefab);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + customItem.ItemPrefab.name;
            recipe.m_item = customItem.ItemDrop;
            recipe.m_amount = customItem.Config.Amount;
            recipe.m_craftingStation = customItem.Config.CraftingStation ?? "";
            recipe.m_resources = customItem.Config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = db.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover,
            }).ToArray();
            db.m_recipes.Add(recipe);
            return true;
        }
    }

    public static class PrefabManager
    {
        internal static bool fired;
        public static event Action OnVanillaPrefabsAvailable;

        internal static void Fire()
        {
            fired = true;
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; internal set; }
        public static GameObject CustomGUIFront { get; internal set; }
        /// <summary>Stand-in only: whether the player's input is blocked.</summary>
        public static bool InputBlocked { get; private set; }
        public Font AveriaSerifBold { get; internal set; }

        public static void BlockInput(bool state) => InputBlocked = state;
    }
}
