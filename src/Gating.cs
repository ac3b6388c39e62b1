/*
 * Keeps a Pool per demigod holding every default attribute seen and the filtered subset last
 * written back. Refresh keeps only the attributes whose tree node is learned according to
 * Progress.RankOf, swaps that subset into DefaultAttributes, calls Awake on newly learned
 * attributes and calls OnDestroy on newly dropped ones. The work is skipped when the progress
 * signature has not changed, unless forced. The postfix on GiveDemigodDefaultAttributes always
 * forces it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using NorseDemigods;

namespace PeltaLix.DemigodTree
{
    /// <summary>
    /// Keeps only the passives whose tree node has been learned in the
    /// demigod's active attribute set.
    /// </summary>
    internal static class Gating
    {
        private sealed class Pool
        {
            public Dictionary<Type, DemigodAttribute> All;
            public Dictionary<Type, DemigodAttribute> Applied;
            public string Signature;
        }

        /// <summary>
        /// Weak keys let a pool go away together with its Demigod.
        /// </summary>
        private static readonly ConditionalWeakTable<Demigod, Pool> pools = new ConditionalWeakTable<Demigod, Pool>();

        /// <summary>
        /// Searches the full pool first, so locked passives are still found by class name; then
        /// falls back to the live dictionary, and returns null if neither has a match.
        /// </summary>
        public static DemigodAttribute FindAttribute(Demigod d, string cls)
        {
            if (d == null) return null;
            if (pools.TryGetValue(d, out Pool pool))
                foreach (var kv in pool.All)
                    if (kv.Key.Name == cls) return kv.Value;
            if (d.DefaultAttributes != null)
                foreach (var kv in d.DefaultAttributes)
                    if (kv.Key.Name == cls) return kv.Value;
            return null;
        }

        public static void RefreshLocal(bool force)
        {
            Demigod d = Nd.LocalDemigod();
            if (d != null) Refresh(d, force);
        }

        public static void Refresh(Demigod d, bool force)
        {
            if (d == null || !Nd.IsLocal(d.Owner)) return;
            GodTree tree = TreeDefs.For(d.DemigodName);
            if (tree == null) return;
            Dictionary<Type, DemigodAttribute> current = d.DefaultAttributes;
            if (current == null) return;

            // A dictionary other than the one last assigned means it was replaced, so the pool is
            // rebuilt from it and a refresh is forced.
            if (!pools.TryGetValue(d, out Pool pool) || !ReferenceEquals(current, pool.Applied))
            {
                pools.Remove(d);
                // Copied, so a later reassignment of DefaultAttributes does not change the pool.
                pool = new Pool { All = new Dictionary<Type, DemigodAttribute>(current) };
                pools.Add(d, pool);
                force = true;
            }

            string signature = Progress.Signature(tree.God);
            if (!force && signature == pool.Signature) return;

            var active = new Dictionary<Type, DemigodAttribute>();
            foreach (var kv in pool.All)
            {
                NodeDef node = tree.ForAttribute(kv.Key.Name);
                // Attributes with no tree node always stay active.
                bool learned = node == null || Progress.RankOf(tree.God, node.Id) > 0;
                // On a fresh pool Applied is null, so everything counts as already active: learned
                // attributes get no Awake call and unlearned ones get OnDestroy.
                bool wasActive = pool.Applied == null || pool.Applied.ContainsKey(kv.Key);
                if (learned)
                {
                    active[kv.Key] = kv.Value;
                    if (!wasActive) SafeCall(() => kv.Value.Awake(), kv.Key.Name + ".Awake");
                }
                else if (wasActive)
                {
                    SafeCall(() => kv.Value.OnDestroy(), kv.Key.Name + ".OnDestroy");
                }
            }

            // Storing this same reference in pool.Applied is what lets the reference check above
            // detect a replacement.
            d.DefaultAttributes = active;
            pool.Applied = active;
            pool.Signature = signature;
            Plugin.Debug(string.Format("[Gating] {0}: {1}/{2} passives active ({3})",
                                       tree.God, active.Count, pool.All.Count, signature));
        }

        private static void SafeCall(Action action, string what)
        {
            // A failing attribute only logs a warning, so the remaining attributes are still
            // processed.
            try { action(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Gating] " + what + " failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Demigod), "GiveDemigodDefaultAttributes")]
    internal static class Demigod_GiveDemigodDefaultAttributes_Patch
    {
        private static void Postfix(Demigod __0)
        {
            try { Gating.Refresh(__0, true); }
            catch (Exception e) { Plugin.Log.LogWarning(string.Format("[Gating] {0}", e)); }
        }
    }
}
