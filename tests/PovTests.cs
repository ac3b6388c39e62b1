/*
 * These tests cover the PoV side of the plugin: points and ascendancy points from Halls clears,
 * and ascendancy costs with confirmation. They also cover the bridge that multiplies the local
 * player's damage, healing and minion modifiers by PoV stats. The rest covers route parsing,
 * turning a stat sum into a factor, the stored halls record, claw weapon swings and hit logging.
 * Helpers reset PoV stat effects and wait out the bridge's cache before stats are read, and
 * private bridge methods are reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using NorseDemigods;
using PeltaLix.DemigodTree;
using Xunit;

namespace NorseDemigodsTree.Tests
{
    public class PovTests
    {
        static Player Fresh(string god = "Brokkr")
        {
            Player p = Game.Fresh(god);
            // Stat effects left by an earlier test are cleared before the wait, so every test
            // starts with no PoV stats.
            PassiveTree.Progress.Current.Stats.Effects.Clear();
            Thread.Sleep(250);   // the bridge keeps PoV's values for 200 ms of real time
            return p;
        }

        static float Cast(string ability)
        {
            Game.Run("cast " + ability);
            // The damage returned is the training dummy's last hit.
            return Game.Host.Dummy.m_lastHit.GetTotalDamage();
        }

        static void Stats(params string[] lines)
        {
            Game.Run(lines.Select(l => "stat " + l).ToArray());
            // Waits out the bridge's cached values so the new stats take effect on the next cast.
            Thread.Sleep(250);
        }

        [Fact]
        public void J15_HallsClearsGiveTreeAndAscendancyPointsOncePerRun()
        {
            Player p = Fresh();
            Game.Run("set TreePointsFromHallsOnly true", "set AbilitiesNeedAscendancyPoints true", "level 40");
            Assert.Equal(0, Progress.Earned());
            // With Halls-only points, level 40 earns nothing; the first clear of a run grants one
            // point of each kind.
            Assert.Contains("HUD: Demigod tree: +1 demigod point, +1 demigod ascendancy point", Game.Run("clear r1 1"));
            Game.Run("clear r1 1");
            // Marking r9 as already applied means its clear earns nothing, so only one clear is
            // counted.
            p.m_customData["pt.halls.applied"] += ",r9";
            Game.Run("clear r9 2");
            Assert.Equal(1, PovHalls.Clears());
            // Three clears at 2 points each would give 6 tree points, capped at 5; ascendancy is
            // min(6, 3) plus 1 bonus = 4.
            Game.Run("clear r2 1", "clear r3 2", "set TreePointsPerClear 2", "set MaxTreePointsFromHalls 5",
                     "set AscendancyPointsPerClear 2", "set MaxAscendancyPoints 3", "set BonusAscendancyPoints 1");
            Assert.Equal((5, 4), (Progress.Earned(), Progress.EarnedAscendancy()));
            // With CountEveryClear off, only one of the two new clears counts, taking the total
            // from 3 to 4.
            Game.Run("set CountEveryClear false", "clear r4 1", "clear r5 3");
            Assert.Equal(4, PovHalls.Clears());
            Assert.Contains("Halls cleared 4", Game.Run("key K", "show"));
        }

        [Fact]
        public void J16_ChosenRanksCostAscendancyPointsWithConfirmation()
        {
            Fresh();
            Game.Run("level 40", "clear r1 1", "clear r2 2", "set UpgradesNeedAscendancyPoints true", "key K", "click b_bo", "click b_bo_up");
            // The base node and the upgrade's first rank cost tree points, so 2 tree points and no
            // ascendancy points are spent.
            Assert.Equal((2, 0), (Progress.Spent("Brokkr"), Progress.SpentAscendancy("Brokkr")));
            Assert.Contains("Cost: 1 demigod ascendancy point (earned in the Halls of Oaths).", Game.Run("hover b_bo_up", "show"));
            // The first click on a rank that costs an ascendancy point only asks for confirmation,
            // and the rank stays at 1 until a second click.
            Assert.Contains("HUD: Click Bigger Boom again to spend a demigod ascendancy point.", Game.Run("click b_bo_up"));
            Assert.Equal(1, Progress.RankOf("Brokkr", "b_bo_up"));
            // Once confirmation is off, one click spends a point, so ranks 2 and 3 use 2
            // ascendancy points in all.
            Game.Run("click b_bo_up", "set ConfirmAscendancySpend false", "click b_bo_up");
            Assert.Equal((3, 2), (Progress.RankOf("Brokkr", "b_bo_up"), Progress.SpentAscendancy("Brokkr")));
            Assert.Contains("Cost: 1 tree point.", Game.Run("hover b_bo_harvest", "show"));
        }

        [Fact]
        public void J17_BridgeMultipliesTheLocalPlayersModifiersByPoVStats()
        {
            Player p = Fresh();
            Game.Run("set \"6 - PoV Bridge\" Enabled true", "set TorpedoCooldown 0");
            // The Fire stat never applies to this lightning projectile; the other bonuses combine
            // according to the scaling mode.
            Stats("DamagePct 0.5", "Dmg_Magical 0.2", "DamagePct 0.3 Fire", "DamagePct 0.4 Lightning Projectile",
                  "HealingEffectPct 0.5", "MinionDamagePct 0.4");
            // The expected factors fit these sums. The mode as first set gives 1 + 0.5 + 0.4 =
            // 1.9, StatNames gives 1 + 0.5 + 0.2 = 1.7, and ScopedPlusNamed gives 1 + 0.5 + 0.4 +
            // 0.2 = 2.1. MaxBonus 1 then caps the factor at 2.
            Assert.Equal(30f * 1.9f, Cast("AbilityLightningTorpedo"), 3);
            Game.Run("set ScalingMode StatNames");
            Assert.Equal(30f * 1.7f, Cast("AbilityLightningTorpedo"), 3);
            Game.Run("set ScalingMode ScopedPlusNamed");
            Assert.Equal(30f * 2.1f, Cast("AbilityLightningTorpedo"), 3);
            Game.Run("set MaxBonus 1");
            Assert.Equal(30f * 2f, Cast("AbilityLightningTorpedo"), 3);
            // Setting the torpedo's route to Off leaves its damage unscaled.
            Game.Run("set AbilityLightningTorpedo Off");
            Assert.Equal(30f, Cast("AbilityLightningTorpedo"), 3);
            Assert.Equal(1.5f, Helper.GetHealingModifier(p), 3);
            Assert.Equal(1.4f, Helper.GetSummonDamageModifier(p), 3);

            // A player other than the local one gets no bridge bonus.
            Player other = new UnityEngine.GameObject("Other").AddComponent<Player>();
            Assert.Equal(1f, Helper.GetDamageModifier(other));
            UnityEngine.Object.Destroy(other.gameObject);
        }

        [Fact]
        public void CritAddsItsExpectedValueInScopedModes()
        {
            Fresh();
            Game.Run("set \"6 - PoV Bridge\" Enabled true", "set CritMode ExpectedValue");
            Stats("CritChance 0.2", "CritDamagePct 0.5");
            // A 20% crit chance with +50% crit damage gives a factor of 1.2 in this mode.
            Assert.Equal(30f * 1.2f, Cast("AbilityLightningTorpedo"), 3);
        }

        /// <summary>
        /// ParseRoute and ToFactor are private static methods of PovBridge, so they are called by
        /// name through reflection; renaming either one breaks these helpers.
        /// </summary>
        static object Route(string text) => AccessTools.Method(typeof(Plugin).Assembly.GetType("PeltaLix.DemigodTree.PovBridge"), "ParseRoute").Invoke(null, new object[] { text });
        /// <summary>
        /// Reads a field of the parsed route by name, private ones included.
        /// </summary>
        static T Field<T>(object o, string name) => (T)AccessTools.Field(o.GetType(), name).GetValue(o);
        static float ToFactor(float sum) => (float)AccessTools.Method(typeof(Plugin).Assembly.GetType("PeltaLix.DemigodTree.PovBridge"), "ToFactor").Invoke(null, new object[] { sum });

        [Fact]
        public void RoutesSplitOnSeparatorsHonourOffAndWarnOnceForUnknownTokens()
        {
            Fresh();
            // Tokens are split on +, ; and commas. One spell token expands to several stats and
            // subjects, and naming Frost sets ExplicitElement.
            object r = Route("SpellElemental + Frost; Area,Staves");
            Assert.Equal(new[] { "Dmg_ElementalMagic", "Dmg_Magical", "Dmg_Scepters", "Dmg_Staves" }, Field<List<string>>(r, "Stats").OrderBy(s => s));
            Assert.True(Field<HashSet<string>>(r, "Subjects").SetEquals(new[] { "Magical", "Spell", "Cast", "ElementalMagic", "Elemental", "Staves", "Frost", "Area" }));
            Assert.True(Field<bool>(r, "ExplicitElement"));
            Assert.False(Field<bool>(r, "Off"));
            // An Off token marks the whole route as off.
            Assert.True(Field<bool>(Route("Spears, Off"), "Off"));
            // The misspelt token is parsed twice but warned about only once.
            Route("Spelll, Axes");
            Route("Spelll, Axes");
            Assert.Single(Regex.Matches(Game.Log, "Unknown route 'Spelll'"));
        }

        [Fact]
        public void ToFactorFollowsUnitFloorAndCap()
        {
            Fresh();
            // Negative sums floor at 0, and with the cap on, 2 gives 2.5 instead of 1 + 2 = 3.
            Assert.Equal(0f, ToFactor(-1.3f));
            Assert.Equal(2.5f, ToFactor(2f));
            Game.Run("set CapBonus false");
            Assert.Equal(3f, ToFactor(2f));
            // In Percent units the sum is divided by 100, so 12 gives 1.12.
            Game.Run("set StatUnit Percent");
            Assert.Equal(1.12f, ToFactor(12f), 4);
        }

        [Fact]
        public void HallsRecordReadsItsFormatAndKeepsTheNewestSixtyRuns()
        {
            Player p = Fresh();
            // The record is stored with sixty run ids and an entry that has no key, and reading it
            // gives 60 clears.
            p.m_customData["PeltaLix.NorseDemigodsTree.halls"] = "clears=60;=x;runs=" + string.Join(",", Enumerable.Range(0, 60).Select(i => "r" + i));
            Assert.Equal(60, PovHalls.Clears());
            // r5 is already in the record, so it adds nothing; r60 is new, making 61, and the
            // oldest id r0 is dropped to keep sixty.
            Game.Run("clear r5 1", "clear r60 1");
            Assert.Equal(61, PovHalls.Clears());
            string stored = p.m_customData["PeltaLix.NorseDemigodsTree.halls"];
            // The rewritten record no longer has the keyless entry.
            Assert.StartsWith("clears=61;runs=r1,r2,", stored);
            Assert.EndsWith(",r59,r60", stored);
        }

        [Fact]
        public void StandaloneBridgeKeepsTheBuiltInOneOff()
        {
            _ = Game.Host;
            // An empty PluginInfo under the standalone bridge's GUID is enough for Start to keep
            // the built-in bridge off; the entry is removed in finally.
            Chainloader.PluginInfos[PovBridge.Guid] = new PluginInfo();
            try { PovBridge.Start(); }
            finally { Chainloader.PluginInfos.Remove(PovBridge.Guid); }
            Assert.Contains("The standalone NorseDemigodsPovBridge mod is installed, so the built-in bridge stays off.", Game.Log);
        }

        [Fact]
        public void J18_ClawWeaponsSwingAsClawsAndGetTheirDataBack()
        {
            Player p = Fresh();
            Game.Run("set \"6 - PoV Bridge\" Enabled true", "equip FistFenrirClaw");
            // The weapon's shared data is kept to check that the claw swing hands back the very
            // same object after each attack.
            ItemDrop.ItemData.SharedData own = p.GetCurrentWeapon().m_shared;
            Game.Run("attack");
            // A claw attack uses the dual-axe animation, four chain levels, a 90° arc and a height
            // of 0.6.
            Assert.Equal(("dualaxes", 4, 90f, 0.6f), (p.m_currentAttack.m_attackAnimation, p.m_currentAttack.m_attackChainLevels, p.m_currentAttack.m_attackAngle, p.m_currentAttack.m_attackHeight));
            Assert.Same(own, p.GetCurrentWeapon().m_shared);
            Game.Run("attack");     // queued while the first swing runs: the chain's second hit
            Assert.Equal(("dualaxes", 1), (p.m_currentAttack.m_attackAnimation, p.m_currentAttack.m_currentChainLevel));
            Assert.Same(own, p.GetCurrentWeapon().m_shared);

            var harmony = new Harmony("tests.throwing-attack");
            // A Harmony prefix makes Attack.Start throw, so StartAttack fails, yet the shared data
            // must still come back afterwards.
            harmony.Patch(AccessTools.Method(typeof(Attack), "Start"), prefix: new HarmonyMethod(typeof(PovTests), nameof(Throw)));
            try
            {
                // The wait lets the earlier swings end so that a new attack starts.
                Game.Run("wait 1");
                Assert.Throws<InvalidOperationException>(() => p.StartAttack(null, false));
            }
            finally { harmony.UnpatchAll("tests.throwing-attack"); }
            Assert.Same(own, p.GetCurrentWeapon().m_shared);

            // With ClawSwipe off, or with a weapon that isn't a claw, the normal swing animation
            // is used.
            Game.Run("set ClawSwipe false", "wait 1", "attack");
            Assert.Equal("swing", p.m_currentAttack.m_attackAnimation);
            Game.Run("set ClawSwipe true", "equip AxeBronze", "wait 1", "attack");
            Assert.Equal("swing", p.m_currentAttack.m_attackAnimation);
        }

        /// <summary>
        /// Declared as returning bool to fit Harmony's prefix form, but it always throws.
        /// </summary>
        static bool Throw() => throw new InvalidOperationException("attack failed");

        [Fact]
        public void J19_HitsOfTheLocalPlayerAreLoggedAtThreeStages()
        {
            Fresh();
            string log = Game.Run("equip AxeBronze", "wait 1", "attack");
            // Each stage of the local player's hit is logged with its damage types and total: when
            // launched, on arrival, and after resistances and armour.
            Assert.Contains("[Bridge] Hit 1 launched -> Training Dummy: slash 30, chop 30 | total 30", log);
            Assert.Contains("[Bridge] Hit 2 arriving -> Training Dummy: slash 30, chop 30 | total 30", log);
            Assert.Contains("[Bridge] Hit 3 after resist+armor -> Training Dummy: slash 30, chop 30 | total 30", log);
        }
    }
}
