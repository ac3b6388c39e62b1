using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    // Bought ranks are stored per demigod on the player's custom data. Points earned are shared; what is spent
    // is counted per god.
    internal static class Progress
    {
        /// <summary>
        /// Saved ranks live under this custom-data key. Renaming it drops everyone's saved trees.
        /// </summary>
        const string Key = "PeltaLix.NorseDemigodsTree.v1";

        // How many points this god's bought ranks cost, split by which pool pays for each.
        internal static int Spent(string god)
        {
            int tree, asc;
            Count(god, out tree, out asc);
            return tree;
        }
        internal static int SpentAscendancy(string god)
        {
            int tree, asc;
            Count(god, out tree, out asc);
            return asc;
        }
        static void Count(string god, out int tree, out int asc)
        {
            tree = 0; asc = 0;
            var ranks = RanksFor(god, false);
            if (ranks == null) return;
            var t = TreeDefs.For(god);
            foreach (var kv in ranks)
            {
                // A node missing from the tree definition gives null, which counts as a normal
                // point.
                var n = t?.Get(kv.Key);
                for (int r = 1; r <= kv.Value; r++)
                    if (RankCostsAscendancy(n, r)) asc++; else tree++;
            }
        }

        internal static int Earned()
        {
            // Where the points come from: could be the demigod level, could be PoV clears.
            int fromSource = PovHalls.TreeFromHalls
                ? PovHalls.TreePoints()
                : Mathf.FloorToInt(Nd.DemigodSkillLevel(Player.m_localPlayer) / Mathf.Max(1, Plugin.LevelsPerPoint.Value));

            int earned = fromSource + Plugin.BonusPoints.Value;
            // Here the bonus is added before the cap, unlike ascendancy. A cap of 0 or less means
            // no cap. Example: 7 plus 3 is 10, capped at 8.
            return Plugin.MaxTreePoints.Value <= 0 ? earned : Mathf.Min(earned, Plugin.MaxTreePoints.Value);
        }
        internal static int EarnedAscendancy()
        {
            if (!PovHalls.AnyAscendancy) return 0;
            return PovHalls.AscendancyPoints();
        }

        /// <summary>
        /// Can go negative when earned drops below what was spent, because bought ranks are never
        /// removed for that.
        /// </summary>
        internal static int Available(string god) => Earned() - Spent(god);
        internal static int AvailableAscendancy(string god) => EarnedAscendancy() - SpentAscendancy(god);

        // When the next point lands. Guard against a level slider that somehow reads 0, which would otherwise
        // mean we're dividing by zero.
        internal static int NextPointLevel()
        {
            int step = Mathf.Max(1, Plugin.LevelsPerPoint.Value);
            // Example: level 37 or 35 with step 5 gives 40.
            return (Mathf.FloorToInt(Nd.DemigodSkillLevel(Player.m_localPlayer) / step) + 1) * step;
        }

        // What to tell the player when the next point will come from clearing halls instead.
        internal static string NextPointHint() =>
            PovHalls.TreeFromHalls
                ? "Clear a Halls of Oaths floor or hall map to earn more."
                : "Next point at demigod level " + NextPointLevel() + ".";

        internal static event Action Changed;

        /// <summary>
        /// Compared by reference. A different local player object reloads the cache from that
        /// player's data.
        /// </summary>
        static Player loadedFor;
        static readonly Dictionary<string, Dictionary<string, int>> data =
            new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);

        static void Ensure()
        {
            var p = Player.m_localPlayer;
            if (p == loadedFor) return;
            loadedFor = p;
            data.Clear();
            string raw;
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(Key, out raw) || string.IsNullOrEmpty(raw)) return;
            // format: god|id=rank,id=rank;god|...
            foreach (var part in raw.Split(';'))
            {
                int bar = part.IndexOf('|');
                if (bar <= 0) continue;
                var god = part.Substring(0, bar);
                var ranks = new Dictionary<string, int>();
                foreach (var pair in part.Substring(bar + 1).Split(','))
                {
                    int eq = pair.IndexOf('=');
                    int r;
                    // Ranks of 0 or less, or ones that don't parse, are dropped.
                    if (eq > 0 && int.TryParse(pair.Substring(eq + 1), out r) && r > 0)
                        ranks[pair.Substring(0, eq)] = r;
                }
                // If a god appears twice, the later section wins.
                data[god] = ranks;
            }
        }

        static void Save()
        {
            var p = Player.m_localPlayer;
            // With no player or custom data, changes stay in memory only.
            if (p == null || p.m_customData == null) return;
            var sb = new StringBuilder();
            foreach (var kv in data)
            {
                // Gods with no ranks are left out, so a reset god's section disappears from the
                // saved string.
                if (kv.Value.Count == 0) continue;
                if (sb.Length > 0) sb.Append(';');
                // Gods and node ids must not contain '|', ',', ';' or '=', or they won't parse
                // back.
                sb.Append(kv.Key).Append('|').Append(string.Join(",", kv.Value.Select(r => r.Key + "=" + r.Value)));
            }
            p.m_customData[Key] = sb.ToString();
        }

        static Dictionary<string, int> RanksFor(string god, bool create)
        {
            Ensure();
            if (god == null) return null;
            Dictionary<string, int> r;
            // With create false, a god with no entry returns null, which callers treat as no
            // ranks.
            if (!data.TryGetValue(god, out r) && create) data[god] = r = new Dictionary<string, int>();
            return r;
        }

        internal static int RankOf(string god, string nodeId)
        {
            var r = RanksFor(god, false);
            int rank;
            return r != null && nodeId != null && r.TryGetValue(nodeId, out rank) ? rank : 0;
        }

        // Rank for the god you're currently playing, 0 otherwise. Used by everything that reacts to a signature or an
        // unlock, so that switching gods without resetting leaves the old god's powers off.
        internal static int Local(string god, string nodeId) =>
            Nd.LocalGod() is string g && string.Equals(g, god, StringComparison.OrdinalIgnoreCase)
                ? RankOf(god, nodeId)
                : 0;

        // Is this rank of this node bought with an ascendancy point rather than a normal one?
        internal static bool RankCostsAscendancy(NodeDef n, int rank) => PovHalls.RankCostsAscendancy(n, rank);

        // How many of the node's ranks cost an ascendancy point.
        internal static int AscendancyCost(NodeDef n)
        {
            int c = 0;
            if (n != null)
                for (int r = 1; r <= n.MaxRank; r++) if (RankCostsAscendancy(n, r)) c++;
            return c;
        }

        // Order-independent signature of a god's current tree, used to notice changes that didn't come through Changed.
        internal static string Signature(string god)
        {
            var r = RanksFor(god, false);
            return r == null ? "" : string.Join(",", r.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value));
        }

        // Can this one rank be taken right now, and if not, why.
        internal static bool CanRankUp(GodTree tree, NodeDef n, out string reason)
        {
            reason = null;
            if (!n.Purchasable)
            {
                // Abilities give a null reason, so no message is shown for them.
                reason = n.Kind == NodeKind.Ability ? null : n.Name + " is unlocked from the start; upgrade it with the nodes next to it.";
                return false;
            }
            int rank = RankOf(tree.God, n.Id);
            if (rank >= n.MaxRank)
            {
                reason = "Maxed.";
                return false;
            }
            var parent = tree.Get(n.Parent);
            // Only a purchasable parent gates a child. A parent that is free from the start never
            // blocks.
            if (parent != null && parent.Purchasable && RankOf(tree.God, parent.Id) < n.ParentRank)
            {
                reason = parent.Kind == NodeKind.Ability ? "Unlock " + parent.Name + " first." : "Needs " + parent.Name + " rank " + n.ParentRank + ".";
                return false;
            }
            // The rank being bought decides which pool pays for it.
            if (RankCostsAscendancy(n, rank + 1))
            {
                // Points earned are shared, but spending is checked against this god's ranks only.
                if (AvailableAscendancy(tree.God) <= 0)
                {
                    reason = "No demigod ascendancy points left. Clear a Halls of Oaths floor or hall map to earn one.";
                    return false;
                }
            }
            else if (Available(tree.God) <= 0)
            {
                reason = "No points left. " + NextPointHint();
                return false;
            }
            return true;
        }

        // Can one rank be taken back, and if not, why. Refunding is by rank: a node with three ranks returns one rank at a time.
        internal static bool CanRankDown(GodTree tree, NodeDef n, out string reason)
        {
            reason = null;
            int rank = RankOf(tree.God, n.Id);
            if (rank <= 0) { reason = "Nothing to refund."; return false; }
            if (Plugin.Refunds.Value == RefundMode.Off) { reason = "Refunds are turned off on this server."; return false; }
            if (Plugin.Refunds.Value == RefundMode.RespecItem)
            {
                reason = "Single ranks can't be refunded. Use Reset tree with a " + RespecItem.DisplayName + ".";
                return false;
            }
            // Don't strand a node already invested in its prerequisite.
            foreach (var c in tree.Children(n.Id))
            {
                if (!c.Purchasable) continue;
                // Compared with the rank left after the refund. Example: a child needs rank 2 and
                // this node is at 2, so 1 is below 2 and the refund is blocked.
                if (RankOf(tree.God, c.Id) > 0 && rank - 1 < c.ParentRank)
                {
                    reason = "Refund " + c.Name + " first.";
                    return false;
                }
            }
            return true;
        }

        internal static bool RankUp(GodTree tree, NodeDef n, out string reason)
        {
            if (!CanRankUp(tree, n, out reason)) return false;
            var ranks = RanksFor(tree.God, true);
            ranks[n.Id] = RankOf(tree.God, n.Id) + 1;
            Save();
            Plugin.Debug("[Tree] " + tree.God + "." + n.Id + " -> " + ranks[n.Id]);
            Changed?.Invoke();
            return true;
        }

        internal static bool RankDown(GodTree tree, NodeDef n, out string reason)
        {
            if (!CanRankDown(tree, n, out reason)) return false;
            var ranks = RanksFor(tree.God, true);
            int left = RankOf(tree.God, n.Id) - 1;
            // Zero ranks are removed, which matches loading, where zero ranks are dropped.
            if (left <= 0) ranks.Remove(n.Id);
            else ranks[n.Id] = left;
            Save();
            Plugin.Debug("[Tree] " + tree.God + "." + n.Id + " -> " + left);
            Changed?.Invoke();
            return true;
        }

        // Can this god's tree be reset, and if not, why.
        internal static bool CanReset(GodTree tree, out string reason)
        {
            reason = null;
            var ranks = RanksFor(tree.God, false);
            if (ranks == null || ranks.Count == 0) { reason = "Nothing to refund."; return false; }
            if (Plugin.Refunds.Value == RefundMode.Off) { reason = "Refunds are turned off on this server."; return false; }
            // In respec-item mode the rune is needed only for a full reset. Other modes allowing
            // refunds need nothing.
            if (Plugin.Refunds.Value == RefundMode.RespecItem && RespecItem.Count() <= 0)
            {
                reason = "You need a " + RespecItem.DisplayName + " in your inventory.";
                return false;
            }
            return true;
        }

        // Wipes every purchased node in this god's tree and gives back every point. When refunds go through a respec
        // item, the item is taken first so the points only come back once the item is gone.
        internal static bool Reset(GodTree tree, out string reason)
        {
            if (!CanReset(tree, out reason)) return false;
            if (Plugin.Refunds.Value == RefundMode.RespecItem && !RespecItem.Consume())
            {
                reason = "You need a " + RespecItem.DisplayName + " in your inventory.";
                return false;
            }
            Plugin.Debug("[Tree] " + tree.God + " reset");
            ResetGod(tree.God);
            return true;
        }

        internal static void ResetGod(string god)
        {
            var ranks = RanksFor(god, false);
            // The god's entry stays but is empty, so Save leaves it out.
            if (ranks == null) return;
            ranks.Clear();
            Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// For changes made outside this class that move Earned, such as a counted Halls clear.
        /// </summary>
        internal static void NotifyChanged() => Changed?.Invoke();
    }
}
