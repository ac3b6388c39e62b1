using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    /// <summary>Lookups against NorseDemigods' public API.</summary>
    internal static class Nd
    {
        /// <summary>The local player's Demigod, from NorseDemigods' cache when it
        /// belongs to the local player, otherwise from the player itself.</summary>
        public static Demigod LocalDemigod()
        {
            Player local = Player.m_localPlayer;
            if (local == null) return null;
            // The cache is used only when it belongs to the local player. Otherwise the component
            // is read directly, which can be null when the player has no demigod.
            Demigod cached = Cache.MyDemigod;
            if (cached != null && cached.Owner == local) return cached;
            return local.GetComponent<Demigod>();
        }

        public static string LocalGod()
        {
            var d = LocalDemigod();
            return d != null ? d.DemigodName : null;
        }

        public static bool IsLocal(Player p)
        {
            return p != null && p == Player.m_localPlayer;
        }

        public static float DemigodSkillLevel(Player p)
        {
            // Returns 0 while NorseDemigods has no instance yet.
            if (p == null || NorseDemigods.NorseDemigods.Instance == null) return 0f;
            return p.GetSkillLevel(NorseDemigods.NorseDemigods.Instance.SkillDemigod);
        }

        /// <summary>
        /// Missing fields are cached as null, so the reflection lookup runs once per field and
        /// later calls return the fallback.
        /// </summary>
        static readonly Dictionary<string, ConfigEntryBase> cfgCache =
            new Dictionary<string, ConfigEntryBase>();

        /// <summary>Current value of a config entry, read from a static field by name
        /// and converted to a float; the fallback when it is missing or not a number.</summary>
        public static float Cfg(Type owner, string field, float fallback = 0f)
        {
            string key = owner.FullName + "." + field;
            ConfigEntryBase entry;
            if (!cfgCache.TryGetValue(key, out entry))
            {
                entry = AccessTools.Field(owner, field)?.GetValue(null) as ConfigEntryBase;
                cfgCache[key] = entry;
            }
            if (entry == null) return fallback;
            // Numbers convert directly and a bool gives 1 or 0. Non-numeric values such as a
            // KeyboardShortcut throw and return the fallback.
            try { return Convert.ToSingle(entry.BoxedValue); }
            catch { return fallback; }
        }

        /// <summary>Icon of the local demigod's ability whose class has this name.
        /// Null when there is no such ability.</summary>
        public static Texture2D AbilityIcon(string abilityClassName)
        {
            Demigod d = LocalDemigod();
            if (d == null || d.Abilities == null) return null;
            // Matches on the simple class name only, so the first entry with that name wins.
            foreach (KeyValuePair<Type, DemigodAbility> pair in d.Abilities)
            {
                if (pair.Key.Name == abilityClassName && pair.Value != null)
                    return pair.Value.Icon;
            }
            return null;
        }

        public static void Message(string text)
        {
            Player p = Player.m_localPlayer;
            if (p != null)
                p.Message(MessageHud.MessageType.Center, text);
        }
    }
}
