/*
 * Two Harmony patches act only when Nd.IsLocal passes. After DemigodAbility.Execute, the cooldown
 * status effect that just started is shortened by AutoScale.CooldownFactor for the ability's class
 * name. Before Player.SetMaxEitr, the configured base eitr is added to the requested maximum.
 */
using System.Reflection;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    /// <summary>Shortens the cooldown an ability just started by its tree factor.</summary>
    [HarmonyPatch(typeof(DemigodAbility), "Execute")]
    internal static class AutoCooldown_Patch
    {
        /// <summary>
        /// Looked up by reflection once; if the field is not found this stays null and the postfix
        /// does nothing.
        /// </summary>
        private static readonly FieldInfo cooldownSe =
            AccessTools.Field(typeof(DemigodAbility), "AbilityCooldownStatusEffect");

        private static void Postfix(DemigodAbility __instance)
        {
            if (__instance is null || !Nd.IsLocal(__instance.Owner) || cooldownSe == null) return;
            float factor = AutoScale.CooldownFactor(__instance.GetType().Name);
            // Factors of 1 or more are ignored, so the patch can only shorten a cooldown.
            if (factor >= 1f) return;
            // Example: a ttl of 30 with factor 0.6 becomes 18, while a ttl of 1.5 with factor 0.5
            // gives 0.75, which is raised to the 1 second floor.
            if (cooldownSe.GetValue(__instance) is StatusEffect se && se.m_ttl > 0f)
                se.m_ttl = Mathf.Max(1f, se.m_ttl * factor);
        }
    }

    /// <summary>Adds the configured base eitr to the local demigod's maximum.</summary>
    [HarmonyPatch(typeof(Player), "SetMaxEitr")]
    internal static class Player_SetMaxEitr_BaseEitr
    {
        private static void Prefix(Player __instance, ref float __0)
        {
            if (!Nd.IsLocal(__instance) || Plugin.BaseEitr.Value <= 0f) return;
            Demigod d = Nd.LocalDemigod();
            if (d == null || d.Owner != __instance) return;
            // __0 is the new maximum passed in, so raising it before the original runs makes the
            // game store the larger value.
            __0 += Plugin.BaseEitr.Value;
        }
    }
}
