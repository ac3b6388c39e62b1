/*
 * These tests make a fresh local player with Game.Fresh and drive it with scripted Game.Run
 * commands such as level, key, click, cast and wait. They then read the demigod's abilities, its
 * passives and the training dummy's last hit. They cover locked casts and their throttled HUD
 * hint, buying and refunding passives, rank-based scaling of settings, cooldown cuts and floors,
 * bomb harvest damage, eitr cost charging, signature keystones and Brokkr's tree. Expected numbers
 * are written as their factors so each one traces back to the settings and ranks bought in that
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using NorseDemigods;
using NorseDemigods.Abilities;
using NorseDemigods.Attributes;
using NorseDemigods.StatusEffects;
using PeltaLix.DemigodTree;
using UnityEngine;
using Xunit;

namespace NorseDemigodsTree.Tests
{
    public class AbilityTests
    {
        /// <summary>
        /// Looked up on every use, so each test sees the component of whichever player Game.Fresh
        /// made last.
        /// </summary>
        static Demigod Demigod => Player.m_localPlayer.GetComponent<Demigod>();
        /// <summary>
        /// Indexes the demigod's ability table by type; the cast assumes the stored entry is of
        /// type T.
        /// </summary>
        static T Ability<T>() where T : DemigodAbility => (T)Demigod.Abilities[typeof(T)];
        static T Passive<T>() where T : DemigodAttribute => (T)Gating.FindAttribute(Demigod, typeof(T).Name);
        /// <summary>
        /// The cooldown is read from the cooldown status effect's time to live, so tests call this
        /// right after a cast.
        /// </summary>
        static float Cooldown<T>() where T : DemigodAbility => Ability<T>().AbilityCooldownStatusEffect.m_ttl;
        /// <summary>
        /// Damage, tool tier and attacker checks read the training dummy's most recent hit, so each
        /// cast replaces what the previous one left.
        /// </summary>
        static HitData LastHit => Game.Host.Dummy.m_lastHit;

        [Fact]
        public void J7_LockedAbilitiesDoNotRunAndSayWhyAtMostEveryOneAndAHalfSeconds()
        {
            Game.Fresh("Brokkr");
            Game.Run("wait 1.6");
            Assert.Contains("Cast AbilityLightningTorpedo.", Game.Run("cast AbilityLightningTorpedo"));
            string locked = Game.Run("cast AbilityBomb");
            Assert.Contains("HUD: Bomb is locked. Unlock it in the demigod tree (K).", locked);
            Assert.DoesNotContain("Cast AbilityBomb", locked);
            // Tried again at once, the locked cast stays silent because the hint was shown less
            // than 1.5 s ago.
            Assert.DoesNotContain("locked", Game.Run("cast AbilityBomb"));
            // After another 1.5 s the hint is allowed again.
            Assert.Contains("HUD: Bomb is locked.", Game.Run("wait 1.5", "cast AbilityBomb"));
        }

        [Fact]
        public void J8_OnlyBoughtPassivesStayActiveAndSwitchAwakeOrAsleep()
        {
            Game.Fresh("Thor");
            Assert.Empty(Demigod.DefaultAttributes);
            Assert.False(Passive<AttributeStaticBody>().IsAwake);
            // Free refunds are set so that the right-click below can take the rank back.
            Game.Run("level 40", "set Refunds Free", "key K", "click p_StaticBody");
            // Buying the node puts only that passive into DefaultAttributes and wakes it; the
            // right-click below undoes both.
            Assert.Equal(new[] { typeof(AttributeStaticBody) }, Demigod.DefaultAttributes.Keys);
            Assert.True(Passive<AttributeStaticBody>().IsAwake);
            Game.Run("rclick p_StaticBody");
            Assert.Empty(Demigod.DefaultAttributes);
            Assert.False(Passive<AttributeStaticBody>().IsAwake);
        }

        [Fact]
        public void GatingRebuildsItsPoolWhenTheDictionaryIsReplaced()
        {
            Game.Fresh("Thor");
            Game.Run("level 40", "key K", "click p_StaticBody");
            var fresh = new Dictionary<Type, DemigodAttribute>
            {
                [typeof(AttributeStaticBody)] = new AttributeStaticBody(),
                [typeof(AttributeTitanLegs)] = new AttributeTitanLegs(),
            };
            // Each replacement attribute gets its owner and Awake before the swap, as a live
            // attribute would.
            foreach (var a in fresh.Values) { a.Owner = Player.m_localPlayer; a.Awake(); }
            Demigod.DefaultAttributes = fresh;
            // Refresh has to notice that DefaultAttributes is a new dictionary. It keeps only the
            // bought StaticBody in it, puts TitanLegs to sleep, and finds attributes among the new
            // instances rather than the old ones.
            Gating.Refresh(Demigod, false);
            Assert.Equal(new[] { typeof(AttributeStaticBody) }, Demigod.DefaultAttributes.Keys);
            Assert.False(fresh[typeof(AttributeTitanLegs)].IsAwake);
            Assert.Same(fresh[typeof(AttributeTitanLegs)], Gating.FindAttribute(Demigod, "AttributeTitanLegs"));
        }

        [Fact]
        public void J9_GeneratedGodsSettingsScaleWithRank()
        {
            Game.Fresh("Thor");
            Game.Run("level 100", "key K", "click p_StaticBody");
            // One rank out of three gives a third of full strength: 0.1 here, and rank two reaches
            // 0.2, as the tooltip's next-rank line says.
            Assert.Equal(0.1f, Passive<AttributeStaticBody>().GetBonusLightningDamageFactor(), 4);
            string tip = Game.Run("hover p_StaticBody", "show");
            Assert.Contains("Now: 33% of Static Body's full strength.\n\n+10% lightning damage.", tip);
            Assert.Contains("Next rank: 67% of Static Body's full strength.\n\n+20% lightning damage.", tip);
            Assert.Equal(1, TreeDefs.For("Thor").Get("p_TitanLegs").MaxRank);

            Game.Run("click a_LightningStorm", "click u_LightningStorm", "cast AbilityLightningStorm");
            // Once its node and upgrade are bought, the storm's hit is expected at 60 × 2 × 1.15 =
            // 138.
            Assert.Equal(60f * 2f * 1.15f, LastHit.GetTotalDamage(), 3);
            Game.Run("click a_LightningAura", "click u_LightningAura", "cast AbilityLightningAura");
            // After the same node-and-upgrade pair, the aura's status effect is expected to last
            // 11.5 s.
            Assert.Equal(11.5f, Player.m_localPlayer.GetSEMan().GetStatusEffects().Single(s => s.m_name == "Lightning Aura").m_ttl, 3);
        }

        [Fact]
        public void ScaleKeepsNeutralValuesAndBumpsRoundedInts()
        {
            Game.Fresh("Thor");
            // With no rank bought, values fall back to neutral: the int bonus becomes 0, and the
            // modifier drops from 150 to the neutral 100.
            Assert.Equal(0, AutoScale.ScaleI(1, "AttributeBearStrength.BonusCarryWeight"));
            Assert.Equal(100f, AutoScale.ScaleF(150f, "AttributeBearStrength.StaminaRegenerationModifier"), 3);
            Game.Run("level 40", "key K", "click p_BearStrength");
            // At one rank of three, 1 × 1/3 would round to 0, but a nonzero input is bumped to at
            // least 1; 100 gives 33.
            Assert.Equal(1, AutoScale.ScaleI(1, "AttributeBearStrength.BonusCarryWeight"));
            Assert.Equal(33, AutoScale.ScaleI(100, "AttributeBearStrength.BonusCarryWeight"));
            // Only the distance from neutral is scaled: 100 + (150 − 100) / 3 ≈ 116.67.
            Assert.Equal(100f + 50f / 3f, AutoScale.ScaleF(150f, "AttributeBearStrength.StaminaRegenerationModifier"), 3);
            // A key the scaler doesn't know gets its value back unchanged.
            Assert.Equal(7f, AutoScale.ScaleF(7f, "AttributeBearStrength.Unknown"));
        }

        [Fact]
        public void J10_CooldownsAreCutAndBaseEitrIsAdded()
        {
            Player p = Game.Fresh("Thor");
            Game.Run("level 100", "key K", "click a_Dash", "click u_Dash", "click u_Dash", "click a_LightningStorm",
                     "click u_LightningStorm", "click k_LightningStorm", "cast AbilityDash", "cast AbilityLightningStorm");
            // Two dash upgrades leave an 8 s cooldown, and the storm's upgrade plus keystone leave
            // 16 s.
            Assert.Equal(8f, Cooldown<AbilityDash>(), 3);
            Assert.Equal(16f, Cooldown<AbilityLightningStorm>(), 3);
            Assert.Equal(120f, p.GetMaxEitr());
            // Raising BaseEitr to 50 lifts max eitr from 120 to 150, so the setting is added into
            // the total rather than replacing it.
            Game.Run("set BaseEitr 50");
            Assert.Equal(150f, p.GetMaxEitr());
        }

        [Fact]
        public void CooldownFactorKeepsATenthAndCooldownsNeverDropBelowOneSecond()
        {
            Game.Fresh("Thor");
            // These settings make the cut from three upgrades bigger than the whole cooldown, so
            // the factor stops at its floor of 0.1. Then 5 s × 0.1 = 0.5 s, which the one-second
            // minimum raises to 1 s.
            Game.Run("set UpgradeStrength 200", "set UpgradeCooldownCutPerRank 30", "set DashCooldown 5", "level 100", "key K", "click a_Dash",
                     "click u_Dash", "click u_Dash", "click u_Dash", "cast AbilityDash");
            Assert.Equal(0.1f, AutoScale.CooldownFactor("AbilityDash"), 4);
            Assert.Equal(1f, Cooldown<AbilityDash>());
        }

        [Fact]
        public void J11_HarvestRanksGateResourceDamageAndToolTier()
        {
            Game.Fresh("Brokkr");
            Game.Run("set BombCooldown 0", "level 100", "key K", "click b_bo", "cast AbilityBomb");
            // Without the harvest node the bomb does no chop or pickaxe damage, and its tool tier
            // is −1.
            Assert.Equal((0f, 0f, -1), (LastHit.m_damage.m_chop, LastHit.m_damage.m_pickaxe, LastHit.m_toolTier));
            Game.Run("click b_bo_up", "click b_bo_up", "click b_bo_harvest", "cast AbilityBomb");
            // After two upgrades and the harvest node, chop damage is 40 × 50/3 / 100 ≈ 6.67,
            // pickaxe matches it, and the tool tier is 2.
            Assert.Equal(40f * 50f / 3f / 100f, LastHit.m_damage.m_chop, 3);
            Assert.Equal(LastHit.m_damage.m_chop, LastHit.m_damage.m_pickaxe, 3);
            Assert.Equal(2, LastHit.m_toolTier);
            // Zeroing BombPickaxeDamage still leaves pickaxe equal to chop while
            // HarvestBothResources is on; turning that setting off leaves pickaxe at 0.
            Game.Run("set BombPickaxeDamage 0", "cast AbilityBomb");
            Assert.Equal(LastHit.m_damage.m_chop, LastHit.m_damage.m_pickaxe, 3);
            Game.Run("set HarvestBothResources false", "cast AbilityBomb");
            Assert.Equal(0f, LastHit.m_damage.m_pickaxe);
        }

        [Fact]
        public void J12_ForgottenEitrCostIsChargedOnce()
        {
            Player p = Game.Fresh("Brokkr");
            float before = p.GetEitr();
            Game.Run("cast AbilityLightningTorpedo", "wait 1");
            // One second after the cast, eitr sits about 18 below where it started, which shows
            // the cost was taken.
            Assert.InRange(p.GetEitr(), before - 19f, before - 17f);
            Game.Run("wait 2");
            // Two seconds later eitr is closer to the start, so it regenerated and the cost was
            // not taken a second time.
            Assert.InRange(p.GetEitr(), before - 15f, before - 13f);
        }

        [Fact]
        public void EitrCostCountsAsPaidWhenHalfWasSpent()
        {
            Player p = Game.Fresh("Brokkr");
            Game.Run("set TorpedoCooldown 0");
            float before = p.GetEitr();
            Game.Run("cast AbilityLightningTorpedo");
            // Spending 11 eitr right after the cast counts as the cast having paid, so only about
            // 9 is missing a second later (the 11 less regeneration).
            p.UseEitr(11f);
            Game.Run("wait 1");
            Assert.InRange(p.GetEitr(), before - 10f, before - 8f);
            before = p.GetEitr();
            Game.Run("cast AbilityLightningTorpedo");
            // Spending only 8 doesn't count as paid, so the ability's own cost is charged on top
            // and about 26 is missing after a second.
            p.UseEitr(8f);
            Game.Run("wait 1");
            Assert.InRange(p.GetEitr(), before - 27f, before - 25f);
        }

        [Fact]
        public void J13_SignatureKeystonesGiveBackAndBuff()
        {
            Player p = Game.Fresh("Thor");
            string status = Game.Run("level 100", "key K", "click a_Dash", "click u_Dash", "click k_Dash", "cast AbilityDash", "status");
            // The dash keystone applies Thunder Road for 5 s with a speed bonus of 0.2.
            Assert.Contains("Effect Thunder Road: 5s left (speed +0.2,", status);
            Game.Run("click u_LightningStrike", "click k_LightningStrike", "wait 3.1");
            // Stamina is drained first so the +10 give-back isn't lost to the stamina cap.
            p.AddStamina(-80f);
            float stamina = p.GetStamina();
            Signatures.OnCast("AbilityLightningStrike");
            Assert.Equal(stamina + 10f, p.GetStamina(), 3);
            // A second cast straight away gives nothing more, because the give-back has a wait
            // between uses; the wait 3.1 below lets it fire again.
            Signatures.OnCast("AbilityLightningStrike");
            Assert.Equal(stamina + 10f, p.GetStamina(), 3);
            Game.Run("wait 3.1");
            stamina = p.GetStamina();
            Signatures.OnCast("AbilityLightningStrike");
            Assert.Equal(stamina + 10f, p.GetStamina(), 3);
        }

        [Fact]
        public void J14_BrokkrsTreeActs()
        {
            Player p = Game.Fresh("Brokkr");
            Game.Run("level 100", "key K", "click b_tf", "click b_sl");
            var tf = Passive<AttributeThunderForger>();
            // One rank of the first node gives a third of 0.05 as the melee damage factor and no
            // max eitr; the second click on that node adds the rank that gives 25 max eitr.
            Assert.Equal(0.05f / 3f, tf.GetBonusDamageFactorMeleeWeapons(), 5);
            Assert.Equal(0f, tf.GetBonusMaxEitr());
            Assert.Equal(0.05f, Passive<AttributeSturdyLegs>().GetMovementSpeedBonus(), 5);
            // A jump factor of 1 leaves jumping unchanged at this rank.
            Assert.Equal(1f, Passive<AttributeSturdyLegs>().GetJumpForceFactor());
            Game.Run("click b_tf");
            Assert.Equal(25f, tf.GetBonusMaxEitr());

            Game.Run("click b_lt_up", "click b_lt_key");
            // The upgrade and keystone turn 30 base damage into 30 × 2 × 1.15 = 69.
            Assert.Equal(30f * 2f * 1.15f, Ability<AbilityLightningTorpedo>().GetDamage(30f), 3);
            // Unity's random generator gets a fixed seed so the 20 hits give the same energy on
            // every run; the range 1–19 checks that some hits give energy, but not all of them.
            UnityEngine.Random.InitState(7);
            for (int i = 0; i < 20; i++) Ability<AbilityLightningTorpedo>().OnProjectileHitEnemy(Game.Host.Dummy);
            Assert.InRange(Demigod.DemigodStatusEffect.m_energy, 1, 19);

            Game.Run("click b_bo", "click b_bo_up", "click b_bo_up", "click b_bo_up", "click b_bo_key", "cast AbilityBomb");
            Assert.Equal(5, Ability<AbilityBomb>().GetAoeDamageRadius());
            // Three upgrades and the keystone give the bomb a radius of 5, damage of 50 × 2 × 1.45
            // = 145 and an 11 s cooldown.
            Assert.Equal(50f * 2f * 1.45f, Ability<AbilityBomb>().GetDamage(50f), 3);
            Assert.Equal(11f, Cooldown<AbilityBomb>());

            // A move direction along x is set through reflection before the cast, and the body's x
            // speed is then expected at 12 × 1.25 = 15.
            AccessTools.Field(typeof(Character), "m_moveDir").SetValue(p, new Vector3(1f, 0f, 0f));
            Game.Run("click b_cb", "click b_cb_up", "click b_cb_up", "click b_cb_key", "cast AbilityCombustion");
            Assert.Equal(5f, Cooldown<AbilityCombustion>());
            Assert.Equal(12f * 1.25f, ((Rigidbody)AccessTools.Field(typeof(Character), "m_body").GetValue(p)).linearVelocity.x, 3);

            // Health is lowered first so the shield's heal of 20 × 2 × 1.15 = 46 shows in full,
            // giving 96.
            p.SetHealth(50f);
            Game.Run("click b_ss", "click b_ss_up", "click b_ss_key", "cast AbilityStoneShield");
            Assert.Equal(50f + 20f * 2f * 1.15f, p.GetHealth(), 3);
            // The timer is private, so it is read through reflection just after the cast.
            Assert.InRange((float)AccessTools.Field(typeof(AbilityStoneShield), "shieldTimer").GetValue(Ability<AbilityStoneShield>()), 8.9f, 9f);
            Assert.Equal(0.05f, Ability<AbilityStoneShield>().GetMovementSpeedBonus(), 4);

            Game.Run("click b_sg", "click b_sg_up", "click b_sg_key", "cast AbilityElementalGolem");
            Character golem = Ability<AbilityElementalGolem>().StoneGolemCharacter;
            // The golem gets 240 max health and a 90 s minion effect, and its hit of 20 × 2 × 1.15
            // = 46 on the dummy names it as the attacker.
            Assert.Equal(240f, golem.GetMaxHealth(), 3);
            Assert.Equal(90f, golem.GetSEMan().GetStatusEffects().OfType<SE_Minion>().Single().Duration);
            Assert.Equal(20f * 2f * 1.15f, LastHit.GetTotalDamage(), 3);
            Assert.Same(golem, LastHit.GetAttacker());
        }
    }
}
