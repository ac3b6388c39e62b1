// Stand-in for the Path of Valheiman mod: its plug-in, the passive tree's stats and scopes, the
// public stats API and the Halls of Oaths points. The tree plug-in finds all of it by name only.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "PathOfValheiman", "5.3.6")]
    public class PathOfValheimanPlugin : BaseUnityPlugin
    {
        void Awake() => Progress.Current = new Progress();
    }

    public enum Stat
    {
        DamagePct, MinionDamagePct, HealingEffectPct, CritChance, CritDamagePct, AttrSpirit,
        Dmg_Magical, Dmg_ElementalMagic, Dmg_BloodMagic, Dmg_Staves, Dmg_Scepters, Dmg_Swords, Dmg_Knives, Dmg_Clubs,
        Dmg_Polearms, Dmg_Spears, Dmg_Axes, Dmg_Unarmed, Dmg_Bows, Dmg_Crossbows, Dmg_Shooting,
    }

    public enum Subject
    {
        Magical, Spell, Cast, ElementalMagic, Elemental, BloodMagic, Staves, Scepters, Attack, Melee, Physical,
        Swords, Knives, Clubs, Polearms, Spears, Axes, Fists, Ranged, Shooting, Projectile, Bows, Arrow, Crossbows, Bolt,
        Fire, Frost, Lightning, Poison, Spirit, Area, Minion, Healing,
    }

    /// <summary>A scope: the subjects a hit or effect is about.</summary>
    public sealed class Subjects
    {
        public readonly HashSet<Subject> Set;
        Subjects(IEnumerable<Subject> s) { Set = new HashSet<Subject>(s); }
        public static Subjects Of(params Subject[] subjects) => new Subjects(subjects);
    }

    /// <summary>What one allocated node gives: an increase, or a "more" multiplier.</summary>
    public sealed class Effect
    {
        public Stat Stat;
        public float Value;
        public bool More;
        public Subject[] Subjects = new Subject[0];
    }

    public sealed class StatSet
    {
        public readonly List<Effect> Effects = new List<Effect>();

        IEnumerable<Effect> InScope(Stat stat, Subjects scope, bool more) =>
            Effects.Where(e => e.Stat == stat && e.More == more && e.Subjects.All(scope.Set.Contains));

        /// <summary>Sums the effects of the stat whose own subjects all lie in the scope (an
        /// effect with no subjects counts everywhere).</summary>
        public float Get(Stat stat, Subjects scope) => InScope(stat, scope, false).Sum(e => e.Value);

        public float MulOf(Stat stat, Subjects scope) => InScope(stat, scope, true).Aggregate(1f, (m, e) => m * (1f + e.Value));
    }

    public sealed class Progress
    {
        public static Progress Current { get; set; }
        public StatSet Stats = new StatSet();
    }
}

namespace Valheiman.Api
{
    public static class Stats
    {
        /// <summary>A stat's unscoped total: the effects that name no subject.</summary>
        public static float Get(string name) =>
            Enum.TryParse(name, true, out PassiveTree.Stat stat) && PassiveTree.Progress.Current != null
                ? PassiveTree.Progress.Current.Stats.Get(stat, PassiveTree.Subjects.Of()) : 0f;

        public static IEnumerable<string> Names => Enum.GetNames(typeof(PassiveTree.Stat));
    }
}

namespace PassiveTree.Encounters.Halls
{
    public static class HallsPoints
    {
        const string Applied = "pt.halls.applied", Tiers = "pt.halls.tiers";

        static List<string> List(Player p, string key) =>
            p.m_customData.TryGetValue(key, out string v) ? v.Split(',').Where(s => s.Length > 0).ToList() : new List<string>();

        /// <summary>PoV's own points for a run claimed at the altar: 1 for the first clear of each
        /// tier, 0 after that. The run is recorded as applied.</summary>
        public static int Apply(Player player, string run, int tier)
        {
            List<string> runs = List(player, Applied), tiers = List(player, Tiers);
            if (runs.Contains(run)) return 0;
            runs.Add(run);
            player.m_customData[Applied] = string.Join(",", runs);
            if (tiers.Contains(tier.ToString())) return 0;
            tiers.Add(tier.ToString());
            player.m_customData[Tiers] = string.Join(",", tiers);
            return 1;
        }
    }
}
