/*
 * Grants a bonus to the local player when they cast an ability whose keystone node they have
 * ranked. The bonus is either an instant restore or a short timed stat buff. A Harmony postfix on
 * DemigodAbility.Execute passes the ability's class name to OnCast. OnCast resolves the local
 * god's keystone for that ability, checks its rank, and then either applies an instant effect
 * under a per-keystone cooldown or applies a cached SE_Stats buff. Signature data per god and
 * ability lives in a static nested table that For reads.
 */
using System.Collections.Generic;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    internal static class Signatures
    {
        /// <summary>
        /// Minimum gap in seconds, measured against Time.time, between two instant effects from the
        /// same keystone.
        /// </summary>
        public const float InstantCooldown = 3f;

        /// <summary>
        /// Builds a name-only signature: Effect, Amount and Seconds keep their defaults.
        /// </summary>
        private static Signature S(string upgrade, string keystone)
        { return new Signature { Upgrade = upgrade, Keystone = keystone }; }

        /// <summary>
        /// Seconds defaults to 0 because instant effects such as Eitr, Heal and Stamina ignore it.
        /// </summary>
        private static Signature S(string upgrade, string keystone, SigEffect effect, float amount, float seconds = 0f)
        { return new Signature { Upgrade = upgrade, Keystone = keystone, Effect = effect, Amount = amount, Seconds = seconds }; }

        /// <summary>
        /// Two-level lookup by god, then ability id, with the default case-sensitive string keys; a
        /// miss at either level yields null.
        /// </summary>
        public static Signature For(string god, string abilityId)
        {
            Dictionary<string, Signature> abilities;
            Signature sig;
            return table.TryGetValue(god, out abilities) && abilities.TryGetValue(abilityId, out sig) ? sig : null;
        }

        /// <summary>
        /// Runs after every local Execute, so each early return below silently skips the bonus
        /// rather than failing the cast.
        /// </summary>
        public static void OnCast(string abilityClass)
        {
            var p = Player.m_localPlayer;
            var def = TreeDefs.For(Nd.LocalGod());
            // A null def makes key and sig null, so the sig == null test on the next line also
            // keeps def.God from being dereferenced.
            var key = def?.Find(NodeKind.Keystone, abilityClass);
            var sig = key != null ? key.Sig : null;
            if (p == null || sig == null || !sig.OnCast || Progress.RankOf(def.God, key.Id) <= 0) return;
            // ScaledAmount is used instead of Amount; a non-positive result means nothing is
            // granted.
            var amt = sig.ScaledAmount;
            if (amt <= 0) return;

            // Effects below Haste are instant and the rest are timed buffs, so reordering or
            // inserting SigEffect members changes which branch an effect takes.
            if (sig.Effect < SigEffect.Haste)
            {
                // Cooldowns are tracked per god and keystone, so different keystones never block
                // each other.
                var cdKey = def.God + "." + key.Id;
                float last;
                // A blocked cast does not refresh the timestamp. For example, a grant at 10.0
                // blocks a cast at 12.0 and allows one at 13.5.
                if (lastInstant.TryGetValue(cdKey, out last) && Time.time - last < InstantCooldown) return;
                lastInstant[cdKey] = Time.time;
                switch (sig.Effect)
                {
                    case SigEffect.Eitr: p.AddEitr(amt); break;
                    case SigEffect.Heal: p.Heal(amt, true); break;
                    case SigEffect.Stamina: p.AddStamina(amt); break;
                }
                Plugin.Debug(string.Format("[Signature] {0}: {1} {2:0.#}", key.Name, sig.Effect, amt));
                return;
            }

            // Returns the same SE_Stats object on every cast, so each modifier below is rewritten
            // every time, and effects that don't use a modifier reset it to neutral (0 or 1).
            var buff = Buff(def.God, key, sig);
            // A Seconds of 0 still yields a one-second buff.
            buff.m_ttl = Mathf.Max(1f, sig.Seconds);
            // Haste stores a percent as a fraction, so 20 becomes 0.2.
            buff.m_speedModifier = sig.Effect == SigEffect.Haste ? amt / 100f : 0f;
            // Percent becomes a multiplier, so 100 becomes 2, doubling health regen for the buff's
            // duration.
            buff.m_healthRegenMultiplier = sig.Effect == SigEffect.Regen ? 1f + amt / 100f : 1f;
            buff.m_staminaRegenMultiplier = sig.Effect == SigEffect.Vigor ? 1f + amt / 100f : 1f;
            buff.m_eitrRegenMultiplier = sig.Effect == SigEffect.Focus ? 1f + amt / 100f : 1f;
            p.GetSEMan().AddStatusEffect(buff, true, 0, 0f, -1);
            Plugin.Debug(string.Format("[Signature] {0}: {1} {2:0.#}% for {3:0.#}s", key.Name, sig.Effect, amt, buff.m_ttl));
        }

        /// <summary>
        /// Caches one buff per god and keystone under the name DemigodTree_&lt;god&gt;_&lt;id&gt;.
        /// The name, tooltip and icon are fixed when the buff is created.
        /// </summary>
        private static SE_Stats Buff(string god, NodeDef key, Signature sig)
        {
            var name = "DemigodTree_" + god + "_" + key.Id;
            SE_Stats se;
            // Unity's overloaded null test also treats a destroyed cached instance as missing, so
            // it gets rebuilt.
            if (buffs.TryGetValue(name, out se) && se != null) return se;
            se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = key.Name;
            se.m_tooltip = sig.Describe(key.Summary);
            var tex = Icons.Get(key.Icon, god);
            if (tex != null)
                se.m_icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            buffs[name] = se;
            return se;
        }

        /// <summary>
        /// Keyed by god name, then ability id, with entries written as upgrade name, keystone name,
        /// effect, amount and seconds. Entries built with only two names carry no effect data.
        /// Timed entries give a duration, for example Hel's Sacrifice grants Haste 20 for 6 seconds
        /// before any scaling.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Signature>> table =
            new Dictionary<string, Dictionary<string, Signature>>
        {
            ["Eir"] = new Dictionary<string, Signature>
            {
                ["HolyStrike"] = S("Radiant Edge", "Dawnbringer", SigEffect.Heal, 10f),
                ["Stagger"] = S("Shield Breaker", "Valkyrie's Momentum", SigEffect.Stamina, 20f),
                ["HolySun"] = S("Solar Flare", "Second Dawn"),
                ["ElementalShield"] = S("Hallowed Ward", "Sanctuary", SigEffect.Regen, 100f, 8f),
                ["HolyHeal"] = S("Mending Light", "Overflowing Grace", SigEffect.Eitr, 15f),
                ["HolyConjuration"] = S("Blessed Host", "Eternal Vigil"),
            },
            ["Fenrir"] = new Dictionary<string, Signature>
            {
                ["Iceshards"] = S("Jagged Frost", "Winter's Bite"),
                ["Slash"] = S("Rending Claws", "Bloodscent", SigEffect.Haste, 10f, 4f),
                ["Enraged"] = S("Unchained", "Ragnarok's Howl", SigEffect.Vigor, 50f, 10f),
                ["FrostNova"] = S("Deep Freeze", "Permafrost"),
                ["Wolf"] = S("Pack Leader", "Alpha's Call"),
                ["HealOverTime"] = S("Lick Wounds", "Feral Recovery", SigEffect.Stamina, 30f),
            },
            ["Freyja"] = new Dictionary<string, Signature>
            {
                ["PoisonJavelin"] = S("Venom Tip", "Briar Heart", SigEffect.Heal, 8f),
                ["Stagger"] = S("Thorn Lash", "Wild Grace", SigEffect.Haste, 15f, 5f),
                ["Dash"] = S("Petal Step", "Falcon Cloak", SigEffect.Stamina, 20f),
                ["PoisonCloud"] = S("Blight Bloom", "Lingering Spores"),
                ["NatureWisp"] = S("Kindled Spirit", "Seidr Bond", SigEffect.Focus, 50f, 10f),
                ["HealOverTime"] = S("Spring's Touch", "Evergreen"),
            },
            ["Hel"] = new Dictionary<string, Signature>
            {
                ["AcidBolt"] = S("Corrosive Bile", "Soul Siphon", SigEffect.Eitr, 5f),
                ["Meteor"] = S("Grave Star", "Helfire"),
                ["DecayAura"] = S("Rotting Presence", "Pallor", SigEffect.Regen, 100f, 8f),
                ["Minions"] = S("Restless Dead", "Draugr Lord"),
                ["Sacrifice"] = S("Blood Price", "Death's Bargain", SigEffect.Haste, 20f, 6f),
            },
            ["Hraesvelgr"] = new Dictionary<string, Signature>
            {
                ["Cleave"] = S("Talon Sweep", "Updraft", SigEffect.Stamina, 10f),
                ["Whirlwind"] = S("Gale Force", "Eye of the Storm"),
                ["Soar"] = S("Thermal Rise", "Windborne", SigEffect.Haste, 20f, 6f),
                ["Telekinesis"] = S("Iron Grip", "Sky Tyrant", SigEffect.Eitr, 15f),
                ["Vortex"] = S("Howling Maw", "Corpse Swallower"),
                ["EnergyWisp"] = S("Charged Feather", "Stormcaller", SigEffect.Focus, 50f, 10f),
                ["WindShield"] = S("Tailwind", "Featherguard", SigEffect.Vigor, 50f, 10f),
            },
            ["Kvasir"] = new Dictionary<string, Signature>
            {
                ["BloodSlash"] = S("Crimson Edge", "Mead of Poetry", SigEffect.Eitr, 5f),
                ["Warp"] = S("Blood Step", "Fleeting Thought", SigEffect.Haste, 20f, 5f),
                ["DarkAura"] = S("Sanguine Veil", "Hunger", SigEffect.Regen, 100f, 8f),
                ["Charm"] = S("Honeyed Words", "Silver Tongue"),
                ["HealOverTime"] = S("Clotting", "Wise Blood", SigEffect.Focus, 50f, 10f),
            },
            ["Njord"] = new Dictionary<string, Signature>
            {
                ["LightningBolt"] = S("Forked Bolt", "Tidecaller", SigEffect.Eitr, 5f),
                ["Crush"] = S("Breaker Wave", "Undertow", SigEffect.Stamina, 20f),
                ["WaterSphere"] = S("Deep Pressure", "Maelstrom"),
                ["Tornado"] = S("Waterspout", "Squall Line"),
                ["Neck"] = S("Tide Pool", "Sea King's Host"),
                ["Restoration"] = S("Calm Waters", "Safe Harbor", SigEffect.Regen, 100f, 10f),
            },
            ["Surtr"] = new Dictionary<string, Signature>
            {
                ["Fireball"] = S("Searing Core", "Ember Feast", SigEffect.Eitr, 5f),
                ["Slash"] = S("Flame Brand", "Scorched Path", SigEffect.Haste, 15f, 5f),
                ["Crush"] = S("Magma Fist", "Aftershock", SigEffect.Stamina, 20f),
                ["BurningGround"] = S("Cinder Field", "World Burner"),
                ["ElementalShield"] = S("Obsidian Skin", "Molten Heart", SigEffect.Regen, 100f, 8f),
                ["Surtling"] = S("Kindling", "Muspel's Sons"),
                ["DrainBlood"] = S("Boiling Veins", "Ashen Thirst", SigEffect.Vigor, 50f, 10f),
            },
            ["Thor"] = new Dictionary<string, Signature>
            {
                ["LightningStrike"] = S("Thunderclap", "Belt of Strength", SigEffect.Stamina, 10f),
                ["Dash"] = S("Storm Stride", "Thunder Road", SigEffect.Haste, 20f, 5f),
                ["LightningAura"] = S("Static Field", "Living Storm", SigEffect.Focus, 50f, 10f),
                ["LightningStorm"] = S("Rolling Thunder", "Wrath of Asgard"),
                ["Restoration"] = S("Second Wind", "Iron Gauntlets", SigEffect.Vigor, 50f, 10f),
            },
            ["Ullr"] = new Dictionary<string, Signature>
            {
                ["InfusedArrow"] = S("Frost Fletching", "Hunter's Focus", SigEffect.Eitr, 5f),
                ["Blast"] = S("Shatter Shot", "Avalanche"),
                ["SenseCreatures"] = S("Keen Eyes", "Tracker's Pace", SigEffect.Haste, 15f, 10f),
                ["Wolf"] = S("Hunting Companion", "Winter Pack"),
                ["HealOverTime"] = S("Field Dressing", "Glory of Ullr", SigEffect.Stamina, 30f),
            },
        };

        /// <summary>
        /// Maps "god.keystoneId" to the Time.time of the last instant grant. It is never cleared.
        /// </summary>
        private static readonly Dictionary<string, float> lastInstant = new Dictionary<string, float>();
        /// <summary>
        /// Buff cache keyed by SE_Stats name, filled lazily by Buff.
        /// </summary>
        private static readonly Dictionary<string, SE_Stats> buffs = new Dictionary<string, SE_Stats>();
    }

    /// <summary>
    /// Postfix on DemigodAbility.Execute, so it runs only after the original method returns without
    /// throwing.
    /// </summary>
    [HarmonyPatch(typeof(DemigodAbility), "Execute")]
    internal static class SignatureCast_Patch
    {
        private static void Postfix(DemigodAbility __instance)
        {
            // Only casts by the local player's abilities trigger signatures.
            if (__instance == null || !Nd.IsLocal(__instance.Owner)) return;
            // Any exception from OnCast is logged and swallowed so it never escapes into the
            // ability's execution.
            try { Signatures.OnCast(__instance.GetType().Name); }
            catch (System.Exception ex) { Plugin.Debug("[Signature] " + ex.Message); }
        }
    }
}
