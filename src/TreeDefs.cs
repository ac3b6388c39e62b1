/*
 * Builds one skill tree per god and places every node on concentric rings for drawing. The static
 * constructor registers a hand-written Brokkr tree, then one generated tree per entry of
 * GodData.All, in a case-insensitive dictionary keyed by god name. If GodData.All also holds a
 * Brokkr, its generated tree replaces the hand-written one. LayoutAll then runs last and
 * overwrites each node's Ring, Radius and Angle from the node kinds and parent links. Tooltip text
 * is never stored: each NodeDef holds a RankText delegate that builds the text from current config
 * values whenever it is called with a rank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using NorseDemigods.Abilities;
using NorseDemigods.Attributes;

namespace PeltaLix.DemigodTree
{
    /// <summary>
    /// Skill trees: a hand-written one for Brokkr and generated ones for every
    /// god in <see cref="GodData.All"/>. Passives and abilities sit on the
    /// inner rings, each ability's upgrade above it, and the keystone and
    /// harvest nodes on the outer ring. See <see cref="LayoutAll"/>.
    /// </summary>
    internal static class TreeDefs
    {
        // Ring layout.
        private const float PassiveArc = 150f;
        /// <summary>
        /// Half-width of the ability fan in degrees, so abilities span from -74° to +74°.
        /// </summary>
        private const float AbilitySpread = 74f;

        /// <summary>
        /// Minimum distance between adjacent node centres on a ring, before
        /// the spacing setting is applied.
        /// </summary>
        private const float NodeGap = 146f;
        /// <summary>
        /// Lower bounds for the two inner radii; Layout multiplies them by the spacing scale, so a
        /// sparse tree still keeps these sizes.
        /// </summary>
        private const float MinPassiveRing = 300f;
        private const float MinAbilityRing = 350f;

        /// <summary>
        /// Radial distance from the ability ring out to the upgrade ring, scaled by the spacing
        /// setting.
        /// </summary>
        private const float UpgradeStep = 190f;
        /// <summary>
        /// Radial distance from the upgrade ring out to the tip ring that holds keystones and
        /// harvest nodes.
        /// </summary>
        private const float TipStep = 185f;

        /// <summary>Gap between the two keystone/harvest branches, flat on screen.</summary>
        private const float TipGap = 124f;

        /// <summary>
        /// Vertical squash of the rings on screen. The ring radii are sized
        /// so that node spacing still holds after it.
        /// </summary>
        public const float YSquash = 0.85f;

        /// <summary>
        /// Filled once by the static constructor. Lookups ignore case, so "brokkr" finds the Brokkr
        /// tree.
        /// </summary>
        public static readonly Dictionary<string, GodTree> Trees;

        /// <summary>
        /// Effect constants shown in the Brokkr texts. Apart from the per-rank ones, each is
        /// multiplied by Up (Plugin.UpgradeFactor) when the text is built.
        /// </summary>
        public const float GolemHealthStep = 20f;
        public const float StormBatteryChance = 0.3f;
        public const float AfterburnerCut = 0.5f;
        public const float ShortFuseCut = 1f;
        public const float BlastOffBonus = 0.25f;
        public const float IronStrideBonus = 0.15f;
        public const float LivingForgeSeconds = 30f;
        public const float ExpandingFieldBonus = 0.25f;

        public static string SplitName(string id)
        {
            // Inserts a space only where a lowercase letter meets an uppercase one: "StoneShield"
            // becomes "Stone Shield", while "AOEBlast" stays unchanged because no lowercase letter
            // comes before the B.
            return Regex.Replace(id, "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>
        /// Node ids come from prefixes plus the raw key: p_ for passives, a_ for abilities, u_ for
        /// upgrades, k_ for keystones and h_ for harvest nodes. If a key repeats, ById keeps the
        /// later node but Nodes holds both.
        /// </summary>
        private static GodTree AutoTree(GodData g)
        {
            // Generated tree: the god's attributes, its abilities and the
            // signature upgrades for the abilities that have one.
            var t = new GodTree { God = g.Name };
            t.Add(new NodeDef { Id = "root", Name = g.Name, Kind = NodeKind.Root, Ring = 0,
                                Icon = "god:" + g.Name, Summary = g.Aspect });

            foreach (string attr in g.Attributes)
            {
                string cls = "Attribute" + attr;
                string name = SplitName(attr);
                var passive = new NodeDef
                {
                    Id = "p_" + attr, Name = name, Kind = NodeKind.Passive, MaxRank = 3,
                    Ring = 1, Icon = "attr:" + cls, AttributeClass = cls, Auto = true,
                    Summary = "Passive"
                };
                // The closure reads passive.MaxRank each time it runs. With MaxRank 3 it takes the
                // percent branch: rank 2 at a PassiveFactor of 1 gives 2*100/3 = 66.7, shown as
                // 67%.
                passive.RankText = r => (passive.MaxRank == 1
                    ? "Unlocks " + Orange(name) + "."
                    : Orange(Mathf.RoundToInt(r * 100f / passive.MaxRank * Plugin.PassiveFactor) + "%")
                        + " of " + name + "'s full strength.")
                    + "\n\n" + AutoScale.PreviewAttribute(g.Name, cls, r);
                t.Add(passive);
            }

            // Each ability entry unpacks to its key, whether it is a starting ability, and whether
            // it gets a harvest node.
            foreach (var (k, starter, harvest) in g.Abilities)
            {
                string cls = "Ability" + k;
                string name = SplitName(k);
                // sig can be null. The ?? fallbacks "Empower" and "Mastery" and the null check in
                // the keystone text all cover that case.
                Signature sig = Signatures.For(g.Name, k);

                // Starting abilities get MaxRank 0, so they are not Purchasable and add nothing to
                // MaxPoints. The preview is built with rank -1.
                var ability = new NodeDef
                {
                    Id = "a_" + k, Name = name, Kind = NodeKind.Ability,
                    MaxRank = starter ? 0 : 1, Starter = starter, Ring = 1,
                    Icon = "ability:" + cls, AbilityClass = cls, Auto = true,
                    Summary = starter ? "Starting ability" : "Ability",
                    RankText = r => "Unlocks " + Orange(name)
                        + ". Its upgrades open up once it's unlocked.\n\n"
                        + AutoScale.PreviewAbility(cls, -1)
                };
                t.Add(ability);

                // The upgrade hangs off the ability through Parent and keeps the default
                // ParentRankNeeded of 1. Its Ring value is later overwritten by Layout.
                var up = new NodeDef
                {
                    Id = "u_" + k, Name = sig?.Upgrade ?? "Empower", Kind = NodeKind.Upgrade,
                    MaxRank = 3, Parent = ability.Id, Ring = 2, Icon = "ability:" + cls,
                    AbilityClass = cls, Auto = true, Summary = name, Sig = sig
                };
                up.RankText = r => AutoScale.UpgradeText(up, name, r)
                    + "\n\n" + AutoScale.PreviewAbility(cls, r);
                t.Add(up);

                // ParentRankNeeded is set here, but ParentRank takes the keystone requirement from
                // config instead. Layout also moves this node from ring 2 out to ring 3.
                var key = new NodeDef
                {
                    Id = "k_" + k, Name = sig?.Keystone ?? "Mastery", Kind = NodeKind.Keystone,
                    MaxRank = 1, Parent = up.Id, ParentRankNeeded = 1, Ring = 2,
                    Icon = "ability:" + cls, AbilityClass = cls, Auto = true, Summary = name, Sig = sig
                };
                // The branch is chosen each time the text is built: a signature that has OnCast
                // describes itself; otherwise, or when sig is null, AutoScale writes the text.
                key.RankText = r => sig != null && sig.OnCast
                    ? sig.Describe(name)
                    : AutoScale.KeystoneText(key, name);
                t.Add(key);

                if (harvest)
                {
                    // The harvest node is a second child of the upgrade, created only when the
                    // ability's harvest flag is set. Layout then splits it and the keystone to
                    // either side of the branch.
                    t.Add(HarvestNode("h_" + k, "Harvest", up.Id, cls, name));
                }
            }
            return t;
        }

        /// <summary>
        /// Unlike the generated nodes, this does not set Auto. ParentRankNeeded 2 is not the value
        /// in effect, because ParentRank reads the Harvest requirement from config.
        /// </summary>
        private static NodeDef HarvestNode(string id, string name, string parent,
                                           string cls, string abilityName)
        {
            return new NodeDef
            {
                Id = id, Name = name, Kind = NodeKind.Harvest, MaxRank = 3,
                Parent = parent, ParentRankNeeded = 2, Ring = 3,
                Icon = "ability:" + cls, AbilityClass = cls, Summary = abilityName,
                RankText = r => abilityName + " can damage " + Orange("trees, stone and ores")
                    + " at " + Orange(Mathf.RoundToInt(AutoScale.HarvestPercent(r)) + "%")
                    + " of its normal resource damage "
                    + string.Format("(max {0:0}% at rank 3). Without ranks here it only hurts creatures and buildings.",
                                    Plugin.HarvestMaxPercent.Value)
            };
        }

        /// <summary>
        /// Layout overwrites every Radius, Angle and Ring it assigns, so running this again with
        /// the same settings gives the same positions.
        /// </summary>
        public static void LayoutAll()
        {
            foreach (GodTree t in Trees.Values)
            {
                Layout(t);
            }
        }

        /// <summary>
        /// Passives share one arc and abilities another. Each upgrade sits straight outward from
        /// its ability, and the upgrade's children sit further out again.
        /// </summary>
        private static void Layout(GodTree t)
        {
            // Spacing setting in percent, clamped to 70-160.
            float z = Plugin.TreeSpacing != null
                ? Mathf.Clamp(Plugin.TreeSpacing.Value, 70f, 160f) / 100f
                : 1f;

            // Both lists keep insertion order, so the order nodes were added is the order they
            // appear around each ring.
            List<NodeDef> passives = t.Nodes.Where(n => n.Kind == NodeKind.Passive).ToList();
            List<NodeDef> abilities = t.Nodes.Where(n => n.Kind == NodeKind.Ability).ToList();
            int Np = passives.Count, Na = abilities.Count;

            // Passive ring sizing: Np = 5 at z = 1 needs 146*4 / (150*0.01745*0.85) ≈ 262, which
            // is below 300, so the ring stays at 300.
            float gap = NodeGap * z;

            // Grow each ring until its nodes, spread over their arc and
            // squashed on screen, stay at least gap apart.
            t.RingPassive = Mathf.Max(MinPassiveRing * z,
                                      Np > 1 ? gap * (Np - 1) / (PassiveArc * Mathf.Deg2Rad * YSquash) : 0);
            // Arc length is radius × angle in radians × YSquash, so the needed radius is (N-1)
            // gaps divided by that. For example, Na = 7 at z = 1 gives 876 / (148*0.01745*0.85) ≈
            // 399, above the 350 minimum; Na = 6 gives ≈ 332, so 350 is kept.
            t.RingAbility = Mathf.Max(MinAbilityRing * z,
                                      Na > 1 ? gap * (Na - 1) / (2f * AbilitySpread * Mathf.Deg2Rad * YSquash) : 0);

            // Upgrades sit radially above their ability, the tips above those.
            t.RingUpgrade = t.RingAbility + UpgradeStep * z;
            // With a 350 ability ring at z = 1, upgrades land at 540 and tips at 725.
            t.RingTip = t.RingUpgrade + TipStep * z;

            for (int i = 0; i < Np; i++)
            {
                passives[i].Ring = 1;
                passives[i].Radius = t.RingPassive;
                // Passives fan from 105° to 255° around 180°, on the far side from the abilities'
                // 0°. Np = 5 gives 105, 142.5, 180, 217.5 and 255; a single passive sits at 180°,
                // which also keeps Np - 1 = 0 out of the divisor.
                passives[i].Angle = Np == 1 ? 180f : 105f + PassiveArc * i / (Np - 1);
            }

            // Angle between neighbouring abilities, spread evenly over the
            // ability arc.
            float abilityStep = Na > 1 ? 2f * AbilitySpread / (Na - 1) : 0;

            // The angle whose squashed arc at RingTip is half of TipGap, so a keystone/harvest
            // pair ends up TipGap apart. At RingTip 725 and z = 1 this is 124 /
            // (2*725*0.01745*0.85) ≈ 5.76°.
            float tipOffset = TipGap * z / (2f * t.RingTip * Mathf.Deg2Rad * YSquash);

            // Cap the tip offset at 30% of the angle between neighbouring
            // abilities so each keystone/harvest pair stays under its own branch.
            if (Na > 1)
            {
                // With six abilities the step is 29.6°, so the cap is 8.88°, and 5.76° passes
                // unchanged. With a single ability there is no neighbour, so no cap applies.
                tipOffset = Mathf.Min(tipOffset, abilityStep * 0.30f);
            }

            for (int i = 0; i < Na; i++)
            {
                NodeDef a = abilities[i];
                a.Ring = 1;
                a.Radius = t.RingAbility;
                // Angles run from -74° to -74 + 148 = +74°. Six abilities get a 29.6° step: -74,
                // -44.4, -14.8, 14.8, 44.4, 74. A single ability sits at 0°, which also keeps
                // Na - 1 = 0 out of the divisor.
                a.Angle = Na == 1 ? 0f : -AbilitySpread + abilityStep * i;

                // Only Upgrade children move here. Other nodes with an ability as parent keep
                // their earlier positions.
                foreach (NodeDef u in t.Children(a.Id).Where(n => n.Kind == NodeKind.Upgrade))
                {
                    u.Ring = 2;
                    u.Radius = t.RingUpgrade;
                    u.Angle = a.Angle;

                    // Children scans the whole node list on every call, so nodes below an upgrade
                    // are found only through their Parent id.
                    List<NodeDef> deeper = t.Children(u.Id).ToList();
                    bool harvest = deeper.Any(c => c.Kind == NodeKind.Harvest);
                    foreach (NodeDef k in deeper)
                    {
                        k.Ring = 3;
                        k.Radius = t.RingTip;
                        if (k.Kind == NodeKind.Keystone)
                        {
                            // A keystone without a harvest sibling sits straight above its
                            // ability. With one, the keystone moves to +tipOffset and the harvest
                            // node to -tipOffset.
                            k.Angle = harvest ? a.Angle + tipOffset : a.Angle;
                        }
                        else if (k.Kind == NodeKind.Harvest)
                        {
                            k.Angle = a.Angle - tipOffset;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on first use of TreeDefs. The dictionary must exist before Register runs, and
        /// LayoutAll must come last because ring sizes depend on how many nodes each tree ends up
        /// with.
        /// </summary>
        static TreeDefs()
        {
            Trees = new Dictionary<string, GodTree>(StringComparer.OrdinalIgnoreCase);
            Register(Brokkr());

            foreach (GodData g in GodData.All)
            {
                Register(AutoTree(g));
            }
            LayoutAll();
        }

        private static void Register(GodTree t)
        {
            // A second tree whose god name matches ignoring case replaces the first, without any
            // error.
            Trees[t.God] = t;
        }

        public static GodTree For(string god)
        {
            GodTree t;
            // A null name returns null before the dictionary lookup, since Dictionary throws on a
            // null key.
            return god != null && Trees.TryGetValue(god, out t) ? t : null;
        }

        private static string Pct(float v)
        {
            // At most one decimal, in the current culture: 6.667 becomes "6.7%" and 10 becomes
            // "10%".
            return string.Format("{0:0.#}%", v);
        }

        private static string Num(float v)
        {
            // Up to two decimals with no trailing zeros: 0.5 becomes "0.5" and 3 becomes "3".
            return string.Format("{0:0.##}", v);
        }

        /// <summary>
        /// Unity rich-text colour tag. The caller's string goes inside it unescaped.
        /// </summary>
        internal static string Orange(string s) => "<color=#F0AA3C>" + s + "</color>";

        /// <summary>
        /// Hand-written passives always have three ranks. The caller's rank function supplies all
        /// of the text.
        /// </summary>
        private static NodeDef Passive(string id, string name, string attributeClass,
                                       string summary, Func<int, string> rank)
        {
            return new NodeDef
            {
                Id = id, Name = name, Kind = NodeKind.Passive, MaxRank = 3,
                Ring = 1, Icon = "attr:" + attributeClass, AttributeClass = attributeClass,
                Summary = summary, RankText = rank
            };
        }

        /// <summary>
        /// The summary is lower-cased inside the text, and that happens only when RankText is
        /// called, not when the node is built.
        /// </summary>
        private static NodeDef Ability(string id, string name, string abilityClass,
                                       string summary, bool starter)
        {
            return new NodeDef
            {
                Id = id, Name = name, Kind = NodeKind.Ability, MaxRank = starter ? 0 : 1,
                Starter = starter, Ring = 1, Icon = "ability:" + abilityClass,
                AbilityClass = abilityClass, Summary = summary,
                RankText = r => "Unlocks " + Orange(name) + " (" + summary.ToLowerInvariant()
                    + "). Its upgrades open up once it's unlocked."
            };
        }

        private static NodeDef Upgrade(string id, string name, string parent, string abilityClass,
                                       string summary, Func<int, string> rank)
        {
            return new NodeDef
            {
                Id = id, Name = name, Kind = NodeKind.Upgrade, MaxRank = 3, Parent = parent,
                Ring = 2, Icon = "ability:" + abilityClass, AbilityClass = abilityClass,
                Summary = summary, RankText = rank
            };
        }

        /// <summary>
        /// The effect function ignores rank, because a keystone has a single rank.
        /// </summary>
        private static NodeDef Keystone(string id, string name, string parent, string abilityClass,
                                        string summary, Func<string> effect)
        {
            return new NodeDef
            {
                Id = id, Name = name, Kind = NodeKind.Keystone, MaxRank = 1, Parent = parent,
                ParentRankNeeded = 1, Ring = 2, Icon = "ability:" + abilityClass,
                AbilityClass = abilityClass, Summary = summary, RankText = r => effect()
            };
        }

        /// <summary>Adds an ability with its upgrade and keystone.</summary>
        private static void Ability(GodTree t, string id, string name, string abilityClass,
                                    string summary, bool starter,
                                    string upId, string upName, string upSummary, Func<int, string> upRank,
                                    string keyId, string keyName, string keySummary, Func<string> keyEffect)
        {
            // Order matters only for display order. The upgrade's parent is the ability id and the
            // keystone's parent is upId, which is the chain Layout follows.
            t.Add(Ability(id, name, abilityClass, summary, starter));
            t.Add(Upgrade(upId, upName, id, abilityClass, upSummary, upRank));
            t.Add(Keystone(keyId, keyName, upId, abilityClass, keySummary, keyEffect));
        }

        /// <summary>Extra blast radius shown at rank 3 of Bigger Boom.</summary>
        public static int BiggerBoomRadius => Mathf.RoundToInt(Plugin.UpgradeFactor);
        /// <summary>
        /// Read on each access, so texts built later reflect the config value at that moment.
        /// </summary>
        private static float Up => Plugin.UpgradeFactor;

        /// <summary>One upgrade's worth of ability power, as a fraction.</summary>
        private static float AbilityStep => Plugin.AutoUpgradeStep.Value * Up;

        /// <summary>The share of a passive's total effect reached at <paramref name="rank"/>.</summary>
        private static float PassiveShare(int rank, int ranks) =>
            Math.Min(rank, ranks) / (float)ranks * Plugin.PassiveFactor;

        // ---------------------------------------------------------------
        //  Brokkr
        // ---------------------------------------------------------------
        private static GodTree Brokkr()
        {
            // Brokkr's root takes its summary from GodData.Brokkr, while the ids use a b_ prefix
            // instead of the generated prefixes.
            var t = new GodTree { God = "Brokkr" };
            t.Add(new NodeDef { Id = "root", Name = "Brokkr", Kind = NodeKind.Root, Ring = 0,
                                Icon = "god:Brokkr", Summary = GodData.Brokkr.Aspect });

            // ---- Attributes (passive branch) --------------------------
            var tf = typeof(AttributeThunderForger);
            // Each type's Name becomes the AttributeClass and icon key of its passive, and the
            // type is also passed into each config lookup.
            var ts = typeof(AttributeTitanStrength);
            var bs = typeof(AttributeBlacksmith);
            var gm = typeof(AttributeGourmand);
            var sl = typeof(AttributeSturdyLegs);

            t.Add(Passive("b_tf", "Thunder Forger", tf.Name, "Lightning from your forged weapons",
                r =>
                {
                    // The base value is scaled by PassiveShare(r, 3). A looked-up 10 at rank 2
                    // with a factor of 1 shows as +6.7%.
                    float a = Nd.Cfg(tf, "BonusDamageSpecializedWeapons", 10f) * PassiveShare(r, 3);
                    float m = Nd.Cfg(tf, "BonusDamageMeleeWeapons", 5f) * PassiveShare(r, 3);
                    string s = "Axes and clubs deal " + Orange("+" + Pct(a))
                        + " lightning damage, other melee weapons " + Orange("+" + Pct(m)) + ".";
                    // Effects added from rank 2 and rank 3 onward are shown at full value, not
                    // scaled by rank.
                    if (r >= 2)
                    {
                        s += " Gain " + Orange("+" + Num(Nd.Cfg(tf, "BaseEitr", 25f)))
                            + " base eitr and " + Orange("+" + Num(Nd.Cfg(tf, "BonusEnergy", 1f)))
                            + " energy.";
                    }
                    if (r >= 3)
                    {
                        s += " Axe and club hits spread " + Orange(Pct(Nd.Cfg(tf, "AoeDamageFactor", 35f)))
                            + " of their damage as lightning; two-handed attack speed "
                            + Orange("+" + Pct(Nd.Cfg(tf, "BonusAttackSpeedTwoHanded", 25f)))
                            + "; faster crossbow reload.";
                    }
                    return s;
                }));

            t.Add(Passive("b_ts", "Titan Strength", ts.Name, "Carry more, chop and mine harder",
                r =>
                {
                    string s = "Carry " + Orange("+" + Num(Nd.Cfg(ts, "BonusCarryWeightPerLevel", 3f)
                        * PassiveShare(r, 3))) + " weight per demigod level; "
                        + Orange("+" + Pct(Nd.Cfg(ts, "BonusChopDamage", 75f) * PassiveShare(r, 3)))
                        + " damage to trees, "
                        + Orange("+" + Pct(Nd.Cfg(ts, "BonusMineDamage", 50f) * PassiveShare(r, 3)))
                        + " to ores.";
                    if (r >= 2)
                    {
                        // This reduction grows over ranks 2 and 3 only, through PassiveShare(r -
                        // 1, 2). With a modifier of 70, the 30 it leaves shows as 15% at rank 2
                        // and 30% at rank 3.
                        s += " Attacks drain " + Orange(Pct((100f - Nd.Cfg(ts, "StaminaDrainModifierFromAttacking", 70f))
                            * PassiveShare(r - 1, 2))) + " less stamina.";
                    }
                    if (r >= 3)
                    {
                        s += " Ignore up to " + Orange(Pct(Nd.Cfg(ts, "MaxMovementPenaltyIgnored", 30f)))
                            + " of the movement penalty from heavy gear.";
                    }
                    return s;
                }));

            t.Add(Passive("b_bs", "Blacksmith", bs.Name, "Master forger",
                r =>
                {
                    // The share is spread over two ranks while the passive has three. Math.Min
                    // caps ranks 2 and 3 at the full value, so 50 shows as 25%, 50% and 50%.
                    float shield = Nd.Cfg(bs, "BonusBlockArmorTwoHanded", 50f) * PassiveShare(r, 2);
                    string s = "Two-handed weapons block " + Orange("+" + Pct(shield)) + " more damage.";
                    if (r >= 3)
                    {
                        s += " Every crafting station counts as "
                            + Orange("+" + Num(Nd.Cfg(bs, "BonusCraftingStationLevel", 1f)))
                            + " level higher.";
                    }
                    return s;
                }));

            t.Add(Passive("b_gm", "Gourmand", gm.Name, "Feast like a dwarf",
                r =>
                {
                    // Only the part of the modifier above 100 counts as bonus. A value of 200
                    // gives 100% at full share and 33.3% at rank 1.
                    float warm = (Nd.Cfg(gm, "HealthRegenerationModifier", 200f) - 100f) * PassiveShare(r, 3);
                    return "Health regeneration from food out of combat " + Orange("+" + Pct(warm))
                        + ". You don't feel the cold at night while this passive is active.";
                }));

            t.Add(Passive("b_sl", "Sturdy Legs", sl.Name, "Sure-footed",
                r =>
                {
                    // The same capped two-rank share scales both speed and sprint stamina, so rank
                    // 2 already reaches their full values.
                    float share = PassiveShare(r, 2);
                    string s = "Move " + Orange("+" + Pct(Nd.Cfg(sl, "BonusMovementSpeed", 10f) * share))
                        + " faster; sprinting drains "
                        + Orange(Pct((100f - Nd.Cfg(sl, "StaminaDrainModifierFromSprinting", 60f)) * share))
                        + " less stamina.";
                    if (r >= 2)
                    {
                        s += " Jump with " + Orange("+" + Pct(Nd.Cfg(sl, "BonusJumpForce", 20f)))
                            + " more force.";
                    }
                    if (r >= 3)
                    {
                        // Shown only at rank 3, at full value.
                        s += " Jumping drains " + Orange(Pct(100f - Nd.Cfg(sl, "StaminaDrainModifierFromJumping", 30f)))
                            + " less stamina.";
                    }
                    return s;
                }));

            // ---- Lightning Torpedo branch -----------------------------
            Ability(t, "b_lt", "Lightning Torpedo", typeof(AbilityLightningTorpedo).Name,
                    "Special attack (unarmed)", true,
                    "b_lt_up", "Overcharge", "Torpedo damage",
                    r => "Lightning Torpedo deals " + Orange("+" + Pct(AbilityStep * r)) + " damage.",
                    "b_lt_key", "Storm Battery", "Energy on hit",
                    () => "Each torpedo hit has an extra " + Orange(Pct(StormBatteryChance * 100f * Up))
                        + " chance to give you 1 energy.");

            // ---- Combustion branch ------------------------------------
            Ability(t, "b_cb", "Combustion", typeof(AbilityCombustion).Name,
                    "Special attack (airborne)", false,
                    "b_cb_up", "Afterburner", "Combustion cooldown",
                    r => "Combustion cooldown " + Orange("-" + Num(AfterburnerCut * r * Up) + "s")
                        + " (never below 1s).",
                    "b_cb_key", "Blast Off", "Launch force",
                    () => "Combustion launches you " + Orange(Pct(BlastOffBonus * 100f * Up))
                        + " farther forward.");

            // ---- Bomb branch ------------------------------------------
            Ability(t, "b_bo", "Bomb", typeof(AbilityBomb).Name,
                    "Ability slot 1", false,
                    "b_bo_up", "Bigger Boom", "Bomb damage and size",
                    r => "Bomb deals " + Orange("+" + Pct(AbilityStep * r)) + " damage."
                        + (r >= 3 && BiggerBoomRadius > 0 ? " Blast radius " + Orange("+" + BiggerBoomRadius) + "." : ""),
                    "b_bo_key", "Short Fuse", "Bomb cooldown",
                    () => "Bomb cooldown " + Orange("-" + Num(ShortFuseCut * Up) + "s") + " (never below 1s).");
            // Bomb is the only Brokkr branch with a harvest node, so Layout splits only the Bomb
            // keystone and Demolitions apart. Every other Brokkr keystone sits straight above its
            // ability.
            t.Add(HarvestNode("b_bo_harvest", "Demolitions", "b_bo_up",
                              typeof(AbilityBomb).Name, "Bomb"));

            // ---- Stone Shield branch ----------------------------------
            Ability(t, "b_ss", "Stone Shield", typeof(AbilityStoneShield).Name,
                    "Ability slot 2", false,
                    "b_ss_up", "Bedrock", "Shield duration and healing",
                    r => "Stone Shield lasts " + Orange("+" + Num(r * Up) + "s") + " and heals "
                        + Orange("+" + Pct(AbilityStep * r)) + " more.",
                    "b_ss_key", "Iron Stride", "Shield speed",
                    () => "Move an extra " + Orange("+" + Pct(IronStrideBonus * 100f * Up))
                        + " faster while Stone Shield is active.");

            // ---- Stone Golem branch -----------------------------------
            Ability(t, "b_sg", "Stone Golem", typeof(AbilityElementalGolem).Name,
                    "Ability slot 3", false,
                    "b_sg_up", "Hardened Core", "Golem damage and health",
                    r => "Your stone golem deals " + Orange("+" + Pct(AbilityStep * r))
                        + " damage and has " + Orange("+" + Pct(GolemHealthStep * r * Up)) + " health.",
                    "b_sg_key", "Living Forge", "Golem lifetime",
                    () => "Your stone golem stays " + Orange(Num(LivingForgeSeconds * Up) + "s")
                        + " longer.");

            // ---- Nano Cube branch -------------------------------------
            Ability(t, "b_nc", "Nano Cube", typeof(AbilityNanoCube).Name,
                    "Ability slot 4", false,
                    "b_nc_up", "Overclock", "Cube damage and healing",
                    r => "Nano Cube deals " + Orange("+" + Pct(AbilityStep * r))
                        + " damage and heals " + Orange("+" + Pct(AbilityStep * r)) + " more.",
                    "b_nc_key", "Expanding Field", "Cube size",
                    () => "Nano Cube is " + Orange(Pct(ExpandingFieldBonus * 100f * Up))
                        + " bigger (stacks with infusion).");

            // Six ability branches: Lightning Torpedo is the starter, and the other five are
            // bought.
            return t;
        }
    }

    /// <summary>One point in a tree.</summary>
    internal sealed class NodeDef
    {
        public string Id;
        public string Name;
        public NodeKind Kind;
        /// <summary>0 for starting abilities, which can't be bought.</summary>
        public int MaxRank;
        public string Parent; // null for the root, attribute passives and abilities
        /// <summary>
        /// In degrees, assigned by Layout.
        /// </summary>
        public float Angle;
        /// <summary>
        /// Distance from the centre, copied from the tree's ring radius for this node's kind.
        /// </summary>
        public float Radius;
        /// <summary>
        /// The values set when a node is built are overwritten by Layout: 1 for passives and
        /// abilities, 2 for upgrades and 3 for nodes below an upgrade. The root keeps 0.
        /// </summary>
        public int Ring;

        public string Icon;
        public string AttributeClass;
        public string AbilityClass;
        public bool Starter;
        public string Summary;
        /// <summary>
        /// Takes the rank to describe. The text is built on each call, so it follows config
        /// changes.
        /// </summary>
        public Func<int, string> RankText;

        /// <summary>Generated by <see cref="TreeDefs.AutoTree"/>.</summary>
        public bool Auto;
        public BoostMode Mode;
        /// <summary>Handwritten per-ability hooks, when the ability has any.</summary>
        public Signature Sig;

        /// <summary>
        /// False for the root and for starting abilities, since both have MaxRank 0.
        /// </summary>
        public bool Purchasable => MaxRank > 0;

        /// <summary>
        /// Minimum current rank in the parent needed to buy this node. Keystones
        /// and harvest nodes take theirs from the config.
        /// </summary>
        public int ParentRank => Kind == NodeKind.Keystone ? Plugin.KeystoneNeedsUpgradeRank.Value
            : Kind == NodeKind.Harvest ? Plugin.ResourceNeedsUpgradeRank.Value
            : ParentRankNeeded;
        /// <summary>
        /// Only used for kinds other than Keystone and Harvest, whose requirement comes from
        /// config.
        /// </summary>
        public int ParentRankNeeded = 1;
    }

    /// <summary>A god's constellation: a root wheel of radial spokes.</summary>
    internal sealed class GodTree
    {
        public string God;
        public readonly List<NodeDef> Nodes = new List<NodeDef>();
        /// <summary>
        /// Indexed by Id. On a duplicate id the later node wins here, while Nodes keeps both.
        /// </summary>
        public readonly Dictionary<string, NodeDef> ById = new Dictionary<string, NodeDef>();
        /// <summary>
        /// These four radii stay 0 until Layout runs.
        /// </summary>
        public float RingPassive;
        public float RingAbility;
        public float RingUpgrade;
        public float RingTip;

        /// <summary>
        /// In Brokkr's tree: 5 passives × 3, 5 bought abilities × 1, 6 upgrades × 3, 6 keystones ×
        /// 1 and 1 harvest node × 3, for 47 in total.
        /// </summary>
        public int MaxPoints => Nodes.Sum(n => n.MaxRank);

        /// <summary>
        /// Returns the tree so calls can be chained.
        /// </summary>
        public GodTree Add(NodeDef n)
        {
            Nodes.Add(n);
            ById[n.Id] = n;
            return this;
        }

        public NodeDef Get(string id)
        {
            NodeDef n;
            // A null id returns null instead of reaching the dictionary.
            return id != null && ById.TryGetValue(id, out n) ? n : null;
        }

        public IEnumerable<NodeDef> Children(string id)
        {
            // A null id returns every node without a parent, which includes the root, the passives
            // and the abilities.
            return Nodes.Where(n => n.Parent == id);
        }

        public NodeDef ForAttribute(string attributeClass)
        {
            // Returns the first match in insertion order. A null argument matches the root,
            // because the root has no attribute class.
            for (int i = 0; i < Nodes.Count; i++)
            {
                if (Nodes[i].AttributeClass == attributeClass)
                {
                    return Nodes[i];
                }
            }
            return null;
        }

        public NodeDef ForAbility(string abilityClass)
        {
            return Find(NodeKind.Ability, abilityClass);
        }

        /// <summary>
        /// Returns the first node of that kind in insertion order. With Kind Upgrade or Keystone
        /// this finds an ability's own upgrade or keystone by the shared class.
        /// </summary>
        public NodeDef Find(NodeKind kind, string abilityClass)
        {
            for (int i = 0; i < Nodes.Count; i++)
            {
                NodeDef n = Nodes[i];
                if (n.Kind == kind && n.AbilityClass == abilityClass)
                {
                    return n;
                }
            }
            return null;
        }
    }

    internal enum NodeKind { Root, Passive, Ability, Upgrade, Keystone, Harvest, KeyPassive }

    /// <summary>What an automatic upgrade or keystone raises.</summary>
    internal enum BoostMode { None, Power, Duration, Cooldown }
}
