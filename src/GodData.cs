/*
 * Holds static display data for gods: name, aspect label, colour, attribute class names and
 * abilities as (id, start, harvest) tuples. For looks a god up by name, case-insensitively,
 * through a dictionary built on first use from Brokkr and All. Brokkr is reachable only through
 * For and is given no attribute or ability lists, so those fields are null for him.
 */
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    /// <summary>
    /// Display data for each god. Attribute and ability lists hold the class
    /// names that the tree uses as node ids.
    /// 
    /// Ability entries carry two extra flags:
    ///   Start   - the god begins with this ability.
    ///   Harvest - the ability is marked as a harvest ability.
    /// </summary>
    internal sealed class GodData
    {
        public string Name, Aspect;
        public Color Color;
        public string[] Attributes;
        /// <summary>
        /// start marks an ability the god begins with and harvest marks a harvest ability; the two
        /// flags are independent.
        /// </summary>
        public (string id, bool start, bool harvest)[] Abilities;

        /// <summary>
        /// A makes a plain entry, Start a starting entry that may also be harvest, and H a
        /// harvest-only entry: Start("Slash", harvest: true) gives ("Slash", true, true), and
        /// H("Slash") gives ("Slash", false, true).
        /// </summary>
        private static (string, bool, bool) A(string id) { return (id, false, false); }
        private static (string, bool, bool) Start(string id, bool harvest = false) { return (id, true, harvest); }
        private static (string, bool, bool) H(string id) { return (id, false, true); }

        public static readonly GodData Brokkr = new GodData
        {
            Name = "Brokkr", Aspect = "Forge & Lightning", Color = new Color(0.95f, 0.62f, 0.22f),
        };

        /// <summary>
        /// Example: For("thor") returns the Thor entry, For(null) returns null without touching the
        /// dictionary, and an unknown name returns null.
        /// </summary>
        public static GodData For(string god)
        {
            if (byName == null)
            {
                byName = new System.Collections.Generic.Dictionary<string, GodData>(System.StringComparer.OrdinalIgnoreCase)
                             { [Brokkr.Name] = Brokkr };
                // Entries from All are added after Brokkr, so a same-named entry in All would
                // replace him; the names here are all distinct.
                foreach (var g in All) byName[g.Name] = g;
            }
            return god != null && byName.TryGetValue(god, out var d) ? d : null;
        }

        /// <summary>
        /// The same id can appear under several gods with different flags: Slash is a harvest
        /// starting ability for Fenrir and a harvest-only one for Surtr. Each god here has exactly
        /// one Start entry, 3 to 8 attributes and 5 to 7 abilities.
        /// </summary>
        public static readonly GodData[] All =
        {
            new GodData { Name = "Eir", Aspect = "Healing & Valor", Color = new Color(1f, 0.86f, 0.5f),
                Attributes = new[] { "HolyBody", "EagleStrength", "Valkyrie", "Purity", "HareLegs", "DeerEndurance" },
                Abilities = new[] { Start("HolyStrike"), A("Stagger"), H("HolySun"), A("ElementalShield"), A("HolyHeal"), A("HolyConjuration") } },
            new GodData { Name = "Fenrir", Aspect = "Frost & Fury", Color = new Color(0.55f, 0.8f, 1f),
                Attributes = new[] { "TitanArms", "FrostBody", "BoilingBlood", "WolfSpeed", "HareLegs", "DeerEndurance" },
                Abilities = new[] { H("Iceshards"), Start("Slash", harvest: true), A("Enraged"), A("FrostNova"), A("Wolf"), A("HealOverTime") } },
            new GodData { Name = "Freyja", Aspect = "Nature & Love", Color = new Color(0.55f, 0.86f, 0.45f),
                Attributes = new[] { "ThornBody", "EagleStrength", "Valkyrie", "WolfSpeed", "HareLegs", "DeerEndurance" },
                Abilities = new[] { Start("PoisonJavelin", harvest: true), A("Stagger"), A("Dash"), A("PoisonCloud"), A("NatureWisp"), A("HealOverTime") } },
            new GodData { Name = "Hel", Aspect = "Death & Decay", Color = new Color(0.62f, 0.45f, 0.88f),
                Attributes = new[] { "CelestialBody", "PhantomShroud", "CursedHands", "SoulReaper", "ChildOfDarkness", "FoxLegs" },
                Abilities = new[] { Start("AcidBolt"), H("Meteor"), A("DecayAura"), A("Minions"), A("Sacrifice") } },
            new GodData { Name = "Hraesvelgr", Aspect = "Wind & Sky", Color = new Color(0.7f, 0.95f, 0.95f),
                Attributes = new[] { "EagleStrength", "EaglePrecision", "EagleAgility", "EagleEndurance", "EagleSense", "WindAura", "Glide", "HareLegs" },
                Abilities = new[] { Start("Cleave"), A("Whirlwind"), A("Soar"), A("Telekinesis"), H("Vortex"), H("EnergyWisp"), A("WindShield") } },
            new GodData { Name = "Kvasir", Aspect = "Blood & Wisdom", Color = new Color(0.88f, 0.22f, 0.28f),
                Attributes = new[] { "BloodyArcher", "PiercingInstincts", "RegenerativeFlesh", "Thirsty", "Corruption", "HareLegs", "DeerEndurance" },
                Abilities = new[] { Start("BloodSlash"), A("Warp"), A("DarkAura"), A("Charm"), A("HealOverTime") } },
            new GodData { Name = "Njord", Aspect = "Sea & Storm", Color = new Color(0.3f, 0.62f, 0.98f),
                Attributes = new[] { "AquaticBody", "WaterShield", "BearStrength", "Raider", "TitanLegs" },
                Abilities = new[] { Start("LightningBolt"), A("Crush"), A("WaterSphere"), A("Tornado"), A("Neck"), A("Restoration") } },
            new GodData { Name = "Surtr", Aspect = "Fire & Ruin", Color = new Color(1f, 0.42f, 0.16f),
                Attributes = new[] { "FlameBody", "ColdBlood", "BearStrength", "TitanLegs" },
                Abilities = new[] { Start("Fireball", harvest: true), H("Slash"), A("Crush"), A("BurningGround"), A("ElementalShield"), A("Surtling"), A("DrainBlood") } },
            new GodData { Name = "Thor", Aspect = "Thunder & Might", Color = new Color(0.45f, 0.66f, 1f),
                Attributes = new[] { "StaticBody", "BearStrength", "TitanLegs" },
                Abilities = new[] { Start("LightningStrike"), A("Dash"), A("LightningAura"), A("LightningStorm"), A("Restoration") } },
            new GodData { Name = "Ullr", Aspect = "Hunt & Winter", Color = new Color(0.62f, 0.9f, 0.8f),
                Attributes = new[] { "Hunter", "Sneaky", "Lumberjack", "WolfFur", "WolfSpeed", "HareLegs", "DeerEndurance" },
                Abilities = new[] { Start("InfusedArrow"), A("Blast"), A("SenseCreatures"), A("Wolf"), A("HealOverTime") } },
        };

        /// <summary>
        /// Filled lazily by For, so it stays null until the first lookup.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, GodData> byName;
    }
}
