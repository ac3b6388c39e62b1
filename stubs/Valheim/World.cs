// Stand-in for the game's own classes (assembly_valheim): items, the inventory, the item
// database and the chat, console, text input and game menu.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_value;
            public int m_maxStackSize = 1;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public int m_toolTier;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds to an existing stack of the same item, or as a new one.</summary>
    public void AddItem(ItemDrop.ItemData item)
    {
        // Stacks merge by name alone here, with no m_maxStackSize limit and no quality check,
        // whereas the game's inventory only tops up a stack of the same quality that is still
        // below its maximum size.
        ItemDrop.ItemData same = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name);
        if (same != null) same.m_stack += item.m_stack;
        else m_inventory.Add(item);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) return;
        }
    }
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount, m_amountPerLevel;
        public bool m_recover;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    /// <summary>The crafting station's prefab name; empty crafts by hand.</summary>
    public string m_craftingStation = "";
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class Chat
{
    public static Chat instance;
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Menu : MonoBehaviour
{
    static Menu instance;
    bool m_visible;

    void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Escape opens and closes the game menu.</summary>
    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        m_visible = !m_visible;
        System.Console.WriteLine(m_visible ? "Game menu opened." : "Game menu closed.");
    }
}
