// The start: does the host's part and no more. It loads the plug-ins the way BepInEx does, sets
// up the game's side (item database, menu, chat, the local player and a training dummy), runs
// frames the way Unity does, and turns each typed line into what a player does in the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using NorseDemigods;
using NorseDemigods.StatusEffects;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class Host
{
    /// <summary>
    /// One frame at 60 per second. Every Frame call advances the engine by this much, and "wait"
    /// converts seconds into frames with it.
    /// </summary>
    public const float FrameSeconds = 1f / 60f;
    /// <summary>
    /// Created on the first Spawn and kept through later respawns. Run compares its health before
    /// and after each command to report hits.
    /// </summary>
    public Character Dummy;
    /// <summary>
    /// The node the simulated pointer is over. The "hover" command sends exit to it before entering
    /// a new one, so enter and exit events stay paired.
    /// </summary>
    GameObject hovered;

    public static void Main(string[] args)
    {
        // Each line read from standard input is one command. The loop ends when input runs out.
        Host host = Start(args);
        string line;
        while ((line = System.Console.ReadLine()) != null) host.Run(line);
    }

    /// <summary>Loads Jotunn, NorseDemigods and the plug-in (and the optional mods), then the
    /// game's items, menu and chat, and spawns the local player.</summary>
    public static Host Start(string[] args)
    {
        // The order of this list does not set the load order: Chainloader.Start creates plug-ins
        // by GUID order, each after its dependencies.
        var plugins = new List<Assembly> { Assembly.Load("Jotunn"), Assembly.Load("NorseDemigods"), Assembly.Load("NorseDemigodsTree") };
        if (args.Contains("--pov")) plugins.Add(Assembly.Load("PathOfValheiman"));
        // The assembly is loaded but not handed to Chainloader, so no plug-in class in it is
        // created here.
        if (args.Contains("--ui")) Assembly.Load("DemigodPanel");
        // Every plug-in's .cfg file is read from the config folder beside the program.
        Chainloader.Start(plugins, Path.Combine(AppContext.BaseDirectory, "config"));

        var host = new Host();
        // The world takes a couple of seconds to load before the game's items exist.
        for (int i = 0; i < 120; i++) host.Frame();
        // ObjectDB must exist before Item runs, because Item adds each prefab to
        // ObjectDB.instance.
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        Item("Ruby", "Ruby", Skills.SkillType.None, default);
        Item("Coins", "Coins", Skills.SkillType.None, default);
        Item("SurtlingCore", "Surtling core", Skills.SkillType.None, default);
        Item("GreydwarfEye", "Greydwarf eye", Skills.SkillType.None, default);
        Item("FistFenrirClaw", "Claws", Skills.SkillType.Unarmed, new HitData.DamageTypes { m_slash = 40f, m_blunt = 10f });
        Item("AxeBronze", "Bronze axe", Skills.SkillType.Axes, new HitData.DamageTypes { m_slash = 30f, m_chop = 30f });
        new GameObject("Menu").AddComponent<Menu>();
        Chat.instance = new Chat();
        // An empty dictionary spawns a character with no saved custom data.
        host.Spawn(new Dictionary<string, string>());
        return host;
    }

    /// <summary>
    /// Builds one item prefab. Items with SkillType.None get an empty attack animation and weapons
    /// get "swing". Every item shares chain 2, angle 45 and height 1, which the "attack" command
    /// prints so any change made by a mod shows up.
    /// </summary>
    static void Item(string prefab, string name, Skills.SkillType skill, HitData.DamageTypes damage)
    {
        var go = new GameObject(prefab);
        ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = go;
        ItemDrop.ItemData.SharedData shared = data.m_shared;
        shared.m_name = name;
        // Every item stacks to 50; the "spawn" command does not check this limit.
        shared.m_maxStackSize = 50;
        shared.m_skillType = skill;
        shared.m_damages = damage;
        shared.m_attack = new Attack { m_attackAnimation = skill == Skills.SkillType.None ? "" : "swing", m_attackChainLevels = 2, m_attackAngle = 45f, m_attackHeight = 1f };
        ObjectDB.instance.m_items.Add(go);
    }

    /// <summary>The local player spawns (with the custom data a saved character carries) and a
    /// training dummy stands beside it.</summary>
    public Player Spawn(Dictionary<string, string> customData)
    {
        // Only one local player exists at a time: the old one is destroyed before the new one
        // replaces Player.m_localPlayer.
        if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        var player = new GameObject("Player").AddComponent<Player>();
        player.m_name = "Player";
        // Base eitr from food, so the maximum read below is not zero.
        player.m_foodEitr = 100f;
        player.m_customData = customData;
        Player.m_localPlayer = player;
        // The dummy is created only once, so a respawn keeps its current health.
        if (Dummy == null)
        {
            Dummy = new GameObject("TrainingDummy").AddComponent<Character>();
            Dummy.m_name = "Training Dummy";
        }
        // One frame runs first so that anything running on it can set the maximum before eitr is
        // filled to that maximum.
        Frame();
        player.AddEitr(player.GetMaxEitr());
        return player;
    }

    public void Frame() => Engine.Frame(FrameSeconds);

    /// <summary>
    /// Strips rich-text tags, so "&lt;color=red&gt;Hit&lt;/color&gt;" prints as "Hit". Null prints
    /// an empty line.
    /// </summary>
    static void Print(string text) => System.Console.WriteLine(Regex.Replace(text ?? "", "<[^>]+>", ""));

    static Transform Window()
    {
        // A window that exists but is inactive counts as closed. Every UI command depends on this
        // null.
        Transform w = GUIManager.CustomGUIFront?.transform.Find("NorseDemigodsTree");
        return w != null && w.gameObject.activeSelf ? w : null;
    }

    /// <summary>A node of the open window, as Unity's event system would find it under the pointer.</summary>
    static GameObject Node(string id)
    {
        // Nodes are looked up as Panel/Tree/Nodes/Node_ plus the id. The message tells a closed
        // window apart from an unknown node.
        GameObject go = Window()?.Find("Panel/Tree/Nodes/Node_" + id)?.gameObject;
        if (go == null) Print(Window() == null ? "The tree window is closed." : "No node " + id + ".");
        return go;
    }

    /// <summary>One player action, then one frame.</summary>
    public void Run(string line)
    {
        // Quoted text stays one token with its quotes removed. For example, set General "Key Name"
        // 5 gives [set, General, Key Name, 5].
        List<string> a = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToList();
        if (a.Count == 0) return;
        Player player = Player.m_localPlayer;
        // Taken before the command so that the check after the frame can report any damage the
        // command caused.
        float dummyHealth = Dummy.GetHealth();
        // Commands given without an argument see an empty string.
        string arg = a.Count > 1 ? a[1] : "";
        switch (a[0])
        {
            case "god": Print("You are now " + DemigodRunestone.Interact(player, arg).DemigodName + "."); break;
            case "level": player.SetSkillLevel(NorseDemigods.NorseDemigods.Instance.SkillDemigod, float.Parse(arg)); break;
            // Key names are matched case-insensitively, so "k" gives KeyCode.K.
            case "key": Input.Press(Enum.Parse<KeyCode>(arg, true)); break;
            case "click":
            case "rclick":
                // "click" sends the left button and "rclick" the right. An unknown node stops at
                // the null check and sends nothing.
                Node(arg)?.GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData { button = a[0] == "click" ? PointerEventData.InputButton.Left : PointerEventData.InputButton.Right });
                break;
            case "hover":
                if (hovered != null) hovered.GetComponent<IPointerExitHandler>().OnPointerExit(new PointerEventData());
                // "hover -" only leaves the current node.
                hovered = arg == "-" ? null : Node(arg);
                if (hovered != null) hovered.GetComponent<IPointerEnterHandler>().OnPointerEnter(new PointerEventData());
                break;
            case "reset":
                if (Window() == null) Print("The tree window is closed.");
                else Window().Find("Panel/Reset").GetComponent<Button>().onClick.Invoke();
                break;
            case "cast": Cast(player, arg); break;
            case "spawn": Spawn(player, arg, a.Count > 2 ? int.Parse(a[2]) : 1); break;
            // With three arguments the first is the section; with two, the section is null and any
            // section matches. "set Tree Factor 2" and "set Factor 2" both set Factor.
            case "set": Set(a.Count > 3 ? a[1] : null, a[a.Count - 2], a[a.Count - 1]); break;
            case "wait":
                // The loop stops at i > 1, so it runs one frame fewer than the rounded count and
                // the Frame after the switch makes up the total. "wait 1" gives 60 frames (59 +
                // 1), and "wait 0" still runs one.
                for (int i = Mathf.RoundToInt(float.Parse(arg) / FrameSeconds); i > 1; i--) Frame();
                break;
            case "show": Show(); break;
            case "status": Status(player); break;
            case "equip":
                ItemDrop.ItemData item = NewItem(arg);
                player.EquipItem(item);
                Print(item == null ? "No item " + arg + "." : "Equipped " + item.m_shared.m_name + ".");
                break;
            case "attack":
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                // StartAttack returning false counts the same as having no weapon.
                if (weapon == null || !player.StartAttack(null, false)) { Print("No attack."); break; }
                Attack at = player.m_currentAttack;
                // Prints the running attack beside the weapon's shared attack, which shows whether
                // the running attack was changed apart from the shared one.
                Print($"Attack: {at.m_attackAnimation}, chain {at.m_attackChainLevels} (hit {at.m_currentChainLevel + 1}), angle {at.m_attackAngle}, height {at.m_attackHeight}; weapon back to {weapon.m_shared.m_attack.m_attackAnimation}.");
                break;
            case "clear":
            case "stat":
                // Both commands need the Path of Valheiman GUID among the loaded plug-ins. "clear"
                // takes the run and a tier. "stat" parses its value with the invariant culture, so
                // "0.5" works under any locale, and every token after that is a subject.
                if (!Chainloader.PluginInfos.ContainsKey("treextr.pathofvalheiman")) Print("Path of Valheiman is not installed (start with --pov).");
                else if (a[0] == "clear") Clear(player, arg, int.Parse(a[2]));
                else Allocate(arg, float.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture), a.Skip(3));
                break;
            default: Print("Unknown command: " + a[0]); break;
        }
        // A frame follows every command, including unknown and failed ones.
        Frame();
        // Only a health loss since before the command is reported, together with the dummy's last
        // hit.
        if (Dummy.GetHealth() < dummyHealth)
        {
            HitData.DamageTypes d = Dummy.m_lastHit.m_damage;
            Print($"Training Dummy: -{dummyHealth - Dummy.GetHealth():0.#} health (last hit {d.GetTotalDamage():0.#}, chop {d.m_chop:0.#}, pickaxe {d.m_pickaxe:0.#}, tool tier {Dummy.m_lastHit.m_toolTier}).");
        }
    }

    /// <summary>Claims a Halls of Oaths run at the altar.</summary>
    static void Clear(Player player, string run, int tier) =>
        Print("Halls run " + run + " (tier " + tier + ") claimed: " + PassiveTree.Encounters.Halls.HallsPoints.Apply(player, run, tier) + " PoV points.");

    /// <summary>Allocates a passive tree node giving that effect.</summary>
    static void Allocate(string stat, float value, IEnumerable<string> subjects)
    {
        // Stat and subject names are parsed case-insensitively. The effect is added directly to
        // the current stats, bypassing any node; with no subjects the array is empty and the
        // printed line has no "for".
        var effect = new PassiveTree.Effect
        {
            Stat = Enum.Parse<PassiveTree.Stat>(stat, true), Value = value,
            Subjects = subjects.Select(s => Enum.Parse<PassiveTree.Subject>(s, true)).ToArray(),
        };
        PassiveTree.Progress.Current.Stats.Effects.Add(effect);
        Print("Allocated " + effect.Stat + " " + value + (effect.Subjects.Length > 0 ? " for " + string.Join(", ", effect.Subjects) : "") + ".");
    }

    static void Cast(Player player, string name)
    {
        // Matches the ability's class name exactly, case included. A player without a Demigod
        // component gives null and "No ability".
        DemigodAbility ability = player.GetComponent<Demigod>()?.Abilities.Values.FirstOrDefault(x => x.GetType().Name == name);
        // When CanExecute fails, nothing is printed.
        if (ability == null) Print("No ability " + name + ".");
        else if (ability.CanExecute(true)) { ability.Execute(); Print("Cast " + name + "."); }
    }

    /// <summary>A new item of the prefab, or null when the item database has none.</summary>
    static ItemDrop.ItemData NewItem(string prefab) => ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>().m_itemData.Clone();

    static void Spawn(Player player, string prefab, int amount)
    {
        // NewItem clones the prefab's item data, so setting the stack below does not change the
        // prefab.
        ItemDrop.ItemData item = NewItem(prefab);
        if (item == null) { Print("No prefab " + prefab + "."); return; }
        // The amount is used as given, even above the 50 set as the maximum stack.
        item.m_stack = amount;
        player.GetInventory().AddItem(item);
        Print("Spawned " + amount + " x " + item.m_shared.m_name + ".");
    }

    /// <summary>As a configuration manager does; where several plug-ins have the key, the tree plug-in's wins.</summary>
    static void Set(string section, string key, string value)
    {
        // OrderBy puts false before true, so the tree plug-in's entries are searched first and the
        // first match wins. Keys match case-insensitively; sections match exactly.
        ConfigEntryBase entry = Chainloader.PluginInfos.Values.OrderBy(i => i.Metadata.GUID != PeltaLix.DemigodTree.Plugin.Guid).SelectMany(i => i.Instance.Config)
            .Where(kv => kv.Key.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && (section == null || kv.Key.Section == section))
            .Select(kv => kv.Value).FirstOrDefault();
        if (entry == null) { Print("No setting " + key + "."); return; }
        // The text is parsed to the entry's type, and a range or list then clamps it.
        entry.SetSerializedValue(value);
        // Prints the setting as Section.Key, followed by the value it holds after clamping.
        Print(entry.Definition + " = " + entry.BoxedValue);
    }

    static void Show()
    {
        Transform w = Window();
        if (w == null) { Print("The tree window is closed."); return; }
        // Only these texts are printed, in this order; missing or inactive ones are skipped.
        foreach (string path in new[] { "Panel/Title", "Panel/Points", "Panel/Tooltip/TipName", "Panel/Tooltip/TipBody", "Panel/Hint", "Panel/Reset/Text" })
        {
            Transform t = w.Find(path);
            if (t != null && t.gameObject.activeInHierarchy) Print(t.GetComponent<Text>().text);
        }
    }

    static void Status(Player p)
    {
        Print($"Health {p.GetHealth():0.#}/{p.GetMaxHealth():0.#}, stamina {p.GetStamina():0.#}/{p.GetMaxStamina():0.#}, eitr {p.GetEitr():0.#}/{p.GetMaxEitr():0.#}");
        foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
        {
            // The speed format shows an explicit sign and prints zero as plain 0.
            string stats = se is SE_Stats s ? $" (speed {s.m_speedModifier:+0.##;-0.##;0}, health regen x{s.m_healthRegenMultiplier:0.##}, stamina regen x{s.m_staminaRegenMultiplier:0.##}, eitr regen x{s.m_eitrRegenMultiplier:0.##})" : "";
            string energy = se is SE_Demigod g ? $" (energy {g.m_energy})" : "";
            // A ttl of 0 or below marks an effect without a time limit.
            Print($"Effect {se.m_name}: {(se.m_ttl > 0f ? se.GetRemaningTime().ToString("0.#") + "s left" : "no time limit")}{stats}{energy}");
        }
        Demigod d = p.GetComponent<Demigod>();
        // Passives that are not awake are marked "(asleep)".
        if (d != null)
            foreach (DemigodAttribute attr in d.DefaultAttributes.Values)
                Print($"Passive {attr.GetType().Name}{(attr.IsAwake ? "" : " (asleep)")}: {attr.GetTooltip()}");
        foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
            Print($"Item {i.m_shared.m_name} x{i.m_stack} (value {i.m_shared.m_value}, stack {i.m_shared.m_maxStackSize})");
    }
}
