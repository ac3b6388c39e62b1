/*
 * After each ability Execute for an owner passing Nd.IsLocal, OnExecuted records the owner's eitr
 * and the expected cost in a shared pending list. Tick must be called repeatedly for anything
 * further to happen. Half a second after an ability runs, Tick checks its entry and charges the
 * cost when less than half of it was spent. Cost lookup goes through a per-type reflection cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    /// <summary>
    /// Charges an ability's eitr cost when the ability ran but no eitr was spent.
    /// </summary>
    internal static class EitrCost
    {
        private struct Pending
        {
            public Player Player;
            public float Before;
            public float Need;
            public float CheckAt;
            public string Name;
        }

        private static readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Null results are cached too, so each ability type is searched only once.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> costMethod = new Dictionary<Type, MethodInfo>();

        public static int CostOf(DemigodAbility ability)
        {
            Type type = ability.GetType();
            if (!costMethod.TryGetValue(type, out MethodInfo method))
            {
                method = AccessTools.Method(type, "GetAbilityEitrCost", Type.EmptyTypes);
                // Only a parameterless method returning int counts; any other shape is treated as
                // having no cost.
                if (method != null && method.ReturnType != typeof(int)) method = null;
                costMethod[type] = method;
            }
            if (method == null) return 0;
            try { return (int)method.Invoke(ability, null); }
            catch { return 0; }
        }

        public static void OnExecuted(DemigodAbility ability)
        {
            Player player = ability.Owner;
            if (!Nd.IsLocal(player) || !Plugin.FixSpecialAttackEitr.Value) return;
            int cost = CostOf(ability);
            if (cost <= 0) return;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            float skill = weapon != null ? player.GetSkillFactor(weapon.m_shared.m_skillType) : 0f;
            // Higher weapon skill lowers the charge by up to 33%: a cost of 30 at skill factor 0.5
            // gives 30 × 0.835 = 25.05.
            float need = cost * (1f - 0.33f * skill);
            pending.Add(new Pending
            {
                Player = player, Before = player.GetEitr(), Need = need,
                CheckAt = Time.time + 0.5f, Name = ability.GetType().Name,
            });
        }

        public static void Tick()
        {
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending p = pending[i];
                if (p.Player == null) { pending.RemoveAt(i); continue; }
                if (Time.time < p.CheckAt) continue;
                pending.RemoveAt(i);
                // With Need 25, a drop of 12.5 or more counts as paid by the ability itself, and
                // nothing is charged.
                if (p.Before - p.Player.GetEitr() >= p.Need * 0.5f) continue;
                p.Player.UseEitr(p.Need);
                Plugin.Debug(string.Format("[Eitr] {0}: nothing was spent, charged {1:0.#} eitr", p.Name, p.Need));
            }
        }
    }

    [HarmonyPatch(typeof(DemigodAbility), "Execute")]
    internal static class DemigodAbility_Execute_EitrCost
    {
        private static void Postfix(DemigodAbility __instance)
        {
            // Errors are logged here so they do not propagate into the patched Execute.
            try { EitrCost.OnExecuted(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("[Eitr] " + e.Message); }
        }
    }
}
