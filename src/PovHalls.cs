/*
 * Counts cleared runs from the hooked points method and turns them into tree and ascendancy point
 * totals. A Harmony prefix decides, before the original method runs, whether the run is new for
 * the local player. It passes that decision to the postfix through Harmony's state argument, and
 * the postfix credits the run only if the method reported points or every clear counts. Credited
 * runs and the clear count live in one custom-data string on the player, which Read parses and
 * Write rebuilds. Install must succeed before anything else applies, because Hooked gates every
 * setting here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaLix.DemigodTree
{
    // Integration with Path of Valheiman (PoV), treextr.pathofvalheiman.
    //
    // Hooks PoV's Halls points method (HallsPoints.Apply) to count Halls of Oaths clears. Each counted clear can grant
    // demigod points and demigod ascendancy points, as configured. Counted runs are kept on the player, and runs PoV
    // already applied are skipped, so one clear is never counted twice.
    //
    // If PoV is not installed, it all stays dormant. Nothing references PoV's assembly; everything is found by name.
    internal static class PovHalls
    {
        public const string PovGuid = "treextr.pathofvalheiman";
        /// <summary>
        /// Custom-data entry holding "clears=N;runs=id,id,...", parsed by Read and rebuilt by
        /// Write.
        /// </summary>
        const string Key     = "PeltaLix.NorseDemigodsTree.halls";
        /// <summary>
        /// Entry only read here: a comma list of run ids that PoV already applied; any run found in
        /// it is treated as known.
        /// </summary>
        const string PovApplied = "pt.halls.applied";
        /// <summary>
        /// Write keeps only the newest runs: with 61 ids stored, the oldest one is dropped and 60
        /// remain. The clears count is not reduced.
        /// </summary>
        const int    KeepRuns = 60;

        /// <summary>
        /// Null until first asked; the Chainloader lookup then runs once and its result is cached.
        /// </summary>
        static bool? installed;
        public static bool Installed =>
            installed ?? (bool) (installed = Chainloader.PluginInfos.ContainsKey(PovGuid));

        /// <summary>
        /// Set only after the patch is applied, so every point source and ascendancy cost stays off
        /// while PoV is absent or its method wasn't found.
        /// </summary>
        public static bool Hooked { get; private set; }

        // Is a PoV source turning on when this server says so?
        public static bool TreeFromHalls =>
            Hooked && Plugin.TreePointsFromHalls.Value;

        public static bool AnyAscendancy => Hooked && (
            Plugin.AbilitiesNeedAscendancy.Value || Plugin.UpgradesNeedAscendancy.Value ||
            Plugin.KeystonesNeedAscendancy.Value  || Plugin.ResourceNodesNeedAscendancy.Value ||
            Plugin.PassivesNeedAscendancy.Value);

        // Is rank `rank` of `n` bought with an ascendancy point?
        public static bool RankCostsAscendancy(NodeDef n, int rank)
        {
            // Free, unbuyable nodes never cost ascendancy, and nothing does until the hook is in
            // place.
            if (n == null || !n.Purchasable || !Hooked) return false;
            switch (n.Kind)
            {
                case NodeKind.Ability:  return Plugin.AbilitiesNeedAscendancy.Value;
                // With UpgradeAscendancyFromRank at 3, ranks 1 and 2 are paid from tree points and
                // rank 3 onward from ascendancy points.
                case NodeKind.Upgrade:  return Plugin.UpgradesNeedAscendancy.Value    && rank >= Plugin.UpgradeAscendancyFromRank.Value;
                case NodeKind.Keystone: return Plugin.KeystonesNeedAscendancy.Value;
                case NodeKind.Harvest:  return Plugin.ResourceNodesNeedAscendancy.Value && rank >= Plugin.ResourceAscendancyFromRank.Value;
                case NodeKind.Passive:  return Plugin.PassivesNeedAscendancy.Value      && rank >= Plugin.PassiveAscendancyFromRank.Value;
                default:                return false;
            }
        }

        /// <summary>
        /// Defaults to the local player when no player is given.
        /// </summary>
        public static int Clears(Player p = null)
        {
            int clears; List<string> runs;
            Read(p ?? Player.m_localPlayer, out clears, out runs);
            return clears;
        }

        /// <summary>
        /// A negative per-clear setting counts as 0, and a cap of 0 or less means no cap: 4 clears
        /// at 2 points each gives 8, and a cap of 5 cuts that to 5.
        /// </summary>
        public static int TreePoints() =>
            Mathf.Min(Clears() * Mathf.Max(0, Plugin.TreePointsPerClear.Value),
                      Plugin.MaxHallsTreePoints.Value is var cap && cap > 0 ? cap : int.MaxValue);

        /// <summary>
        /// The bonus is added after the cap, so it can push the total past MaxAscendancyPoints: 5
        /// clears at 1 point, cap 3, bonus 2 gives 3 + 2 = 5.
        /// </summary>
        public static int AscendancyPoints() =>
            Mathf.Min(Clears() * Mathf.Max(0, Plugin.AscendancyPointsPerClear.Value),
                      Plugin.MaxAscendancyPoints.Value is var cap && cap > 0 ? cap : int.MaxValue)
            + Plugin.BonusAscendancyPoints.Value;

        static void Read(Player p, out int clears, out List<string> runs)
        {
            clears = 0; runs = new List<string>();
            string v;
            // A missing player, missing data or empty entry reads as 0 clears and no runs.
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(Key, out v) || string.IsNullOrEmpty(v)) return;
            foreach (var part in v.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Parts with no '=' or an empty name are skipped.
                if (eq <= 0) continue;
                var name = part.Substring(0, eq);
                var body = part.Substring(eq + 1);
                // int.TryParse writes 0 on failure, so an unreadable count reads as 0 clears.
                if (name == "clears") int.TryParse(body, out clears);
                else if (name == "runs") runs = body.Split(',').Where(s => s.Length > 0).ToList();
            }
        }

        static void Write(Player p, int clears, List<string> runs)
        {
            // Creates the dictionary when the player has none yet, so the first credit can be
            // stored.
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            if (runs.Count > KeepRuns) runs = runs.Skip(runs.Count - KeepRuns).ToList();
            p.m_customData[Key] = "clears=" + clears + ";runs=" + string.Join(",", runs);
        }

        static bool Known(Player p, string run)
        {
            List<string> runs; int clears;
            Read(p, out clears, out runs);
            // A run already in the kept list is known. Runs trimmed away by KeepRuns are no longer
            // found here.
            if (runs.Contains(run)) return true;
            // When PoV already applied this run, skip ours so a player doesn't get two points from one floor.
            string applied;
            return p.m_customData != null && p.m_customData.TryGetValue(PovApplied, out applied)
                && !string.IsNullOrEmpty(applied) && applied.Split(',').Contains(run);
        }

        static void Credit(Player p, string run, int tier)
        {
            // Re-reads the stored state so the new run is appended to whatever is current before
            // the count is raised by one.
            int clears; List<string> runs;
            Read(p, out clears, out runs);
            runs.Add(run);
            Write(p, clears + 1, runs);
            Plugin.Log.LogInfo("[Halls] clear counted (run " + run + ", tier " + tier + "): " + (clears + 1) + " total");
            var parts = new List<string>();
            if (TreeFromHalls              && Plugin.TreePointsPerClear.Value       > 0) parts.Add("+" + Plugin.TreePointsPerClear.Value       + " demigod point");
            if (AnyAscendancy              && Plugin.AscendancyPointsPerClear.Value > 0) parts.Add("+" + Plugin.AscendancyPointsPerClear.Value + " demigod ascendancy point");
            // The message lists only the pools currently active with a positive per-clear amount,
            // and is not shown if neither applies.
            if (parts.Count > 0) Nd.Message("Demigod tree: " + string.Join(", ", parts));
            // Lets listeners on Progress.Changed recompute totals, since earned points changed
            // without any rank being bought.
            Progress.NotifyChanged();
        }

        public static void Install(Harmony harmony)
        {
            if (!Installed)
            {
                Plugin.Log.LogInfo("[Halls] Path of Valheiman not installed: points come from demigod levels.");
                return;
            }
            // Found by full type name and exact parameter list (Player, string, int). Any mismatch
            // leaves the plugin unhooked and points fall back to demigod levels.
            Type hallsPoints = AccessTools.TypeByName("PassiveTree.Encounters.Halls.HallsPoints");
            var apply = hallsPoints == null ? null
                : AccessTools.Method(hallsPoints, "Apply", new[] { typeof(Player), typeof(string), typeof(int) });
            if (apply == null)
            {
                Plugin.Log.LogWarning("[Halls] Path of Valheiman found, but its Halls points hook (HallsPoints.Apply) is missing. Halls clears can't be counted.");
                return;
            }
            harmony.Patch(apply,
                prefix:  new HarmonyMethod(typeof(PovHalls), nameof(ApplyPrefix)),
                postfix: new HarmonyMethod(typeof(PovHalls), nameof(ApplyPostfix)));
            Hooked = true;
            Plugin.Log.LogInfo("[Halls] hooked Path of Valheiman Halls of Oaths clears.");
        }

        // Prefix: note whether this run was already counted.
        static void ApplyPrefix(Player __0, string __1, int __2, out bool __state)
        {
            // Defaults to false so the postfix does nothing if the checks below bail out or throw.
            __state = false;
            try
            {
                // Only the local player's runs with a non-empty id and a tier of at least 1 are
                // considered.
                if (__0 == null || __0 != Player.m_localPlayer || string.IsNullOrEmpty(__1) || __2 < 1) return;
                // Checked before the original method runs, so this reflects the player's data as
                // it was before this call.
                __state = !Known(__0, __1);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Halls] " + e.Message); }
        }

        static void ApplyPostfix(Player __0, string __1, int __2, int __result, bool __state)
        {
            // A false state from the prefix means the run was already known or not eligible.
            if (!__state) return;
            try
            {
                // Unless every clear counts, only clears that gave PoV points are counted.
                if (!Plugin.CountEveryClear.Value && __result <= 0)
                {
                    Plugin.Debug("[Halls] run " + __1 + " gave no PoV points: not counted");
                    return;
                }
                Credit(__0, __1, __2);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Halls] " + e.Message); }
        }
    }
}
