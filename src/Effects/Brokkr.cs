/*
 * Harmony patches that scale the NorseDemigods Brokkr passives and abilities by the ranks the
 * local player has allocated in the tree. Every patch first checks Mine, so any other character's
 * attribute or ability keeps the library's own value. Passive getters are postfixes that multiply
 * their result by Third or Half2, or replace it with a neutral value until a rank threshold is
 * reached. Ability patches multiply damage or healing by AbilityMult, or change state right after
 * Execute: the cooldown status effect, the owner's rigidbody velocity, the shield timer or the
 * golem's health. Ranks and factors are read on every call, so a changed rank or config value
 * applies from the next call on.
 */
using System;
using HarmonyLib;
using NorseDemigods;
using NorseDemigods.Abilities;
using NorseDemigods.Attributes;
using NorseDemigods.StatusEffects;
using UnityEngine;

namespace PeltaLix.DemigodTree.Effects
{
    /// <summary>Brokkr's tree. Foundation passives scale with their node's rank and
    /// higher ranks unlock the remaining bonuses; ability nodes raise damage, healing,
    /// durations and shorten cooldowns.</summary>
    internal static class Brokkr
    {
        /// <summary>
        /// Tree key passed to Progress.Local, so every R lookup reads this god's node ranks.
        /// </summary>
        public const string God = "Brokkr";

        /// <summary>
        /// Rank of a node for the local player; each helper below builds its scale from it.
        /// </summary>
        public static int R(string node) => Progress.Local(God, node);
        /// <summary>
        /// Read from Plugin on every access, so a new upgrade factor applies to the next call.
        /// </summary>
        public static float Up => Plugin.UpgradeFactor;

        /// <summary>
        /// Grows linearly to full strength at rank 3. With PassiveFactor 1, rank 0 gives 0 (the
        /// bonus is removed), rank 1 gives 0.333, rank 2 gives 0.667 and rank 3 gives 1.
        /// </summary>
        public static float Third(string node) => R(node) / 3f * Plugin.PassiveFactor;
        /// <summary>
        /// Rank is capped at 2. With PassiveFactor 1, rank 1 gives 0.5, and ranks 2 and 3 both give
        /// 1.
        /// </summary>
        public static float Half2(string node) => Mathf.Min(R(node), 2) / 2f * Plugin.PassiveFactor;      // upgrade caps at level 2 here
        /// <summary>+autoStep% per allocated node, multiplied by UpgradeFactor.</summary>
        public static float AbilityMult(string node) => 1f + Plugin.AutoUpgradeStep.Value / 100f * R(node) * Up;
        /// <summary>
        /// True only for a non-null attribute or ability whose Owner passes Nd.IsLocal; both
        /// overloads keep the null check so the patches can pass a pattern result straight in.
        /// </summary>
        public static bool Mine(DemigodAttribute a) => a != null && Nd.IsLocal(a.Owner);
        public static bool Mine(DemigodAbility a) => a != null && Nd.IsLocal(a.Owner);
    }

    /// <summary>
    /// Node b_tf: the damage factors scale with Third; below rank 2 the energy and eitr bonuses are
    /// zero; below rank 3 the reload modifier is forced to 1, the attack speed increase to 0, and
    /// the spread on victim damage is blocked.
    /// </summary>
    [HarmonyPatch]
    internal static class ThunderForger_Patches
    {
        [HarmonyPatch(typeof(AttributeThunderForger), nameof(AttributeThunderForger.GetBonusDamageFactorMeleeWeapons)), HarmonyPostfix]
        static void Melee(AttributeThunderForger __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result *= Brokkr.Third("b_tf"); }

        [HarmonyPatch(typeof(AttributeThunderForger), nameof(AttributeThunderForger.GetBonusDamageFactorSpecializedWeapons)), HarmonyPostfix]
        static void Specialized(AttributeThunderForger __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result *= Brokkr.Third("b_tf"); }

        [HarmonyPatch(typeof(AttributeThunderForger), nameof(AttributeThunderForger.GetBonusMaxEnergy)), HarmonyPostfix]
        static void Energy(AttributeThunderForger __instance, ref int __result) { if (Brokkr.Mine(__instance) && Brokkr.R("b_tf") < 2) __result = 0; }

        [HarmonyPatch(typeof(AttributeThunderForger), nameof(AttributeThunderForger.GetBonusMaxEitr)), HarmonyPostfix]
        static void Eitr(AttributeThunderForger __instance, ref float __result) { if (Brokkr.Mine(__instance) && Brokkr.R("b_tf") < 2) __result = 0; }

        [HarmonyPatch(typeof(AttributeThunderForger), nameof(AttributeThunderForger.GetReloadSpeedModifier)), HarmonyPostfix]
        static void Reload(AttributeThunderForger __instance, ref float __result) { if (Brokkr.Mine(__instance) && Brokkr.R("b_tf") < 3) __result = 1f; }

        [HarmonyPatch(typeof(AttributeThunderForger), nameof(AttributeThunderForger.GetAttackSpeedIncreaseFactor)), HarmonyPostfix]
        static void AttackSpeed(AttributeThunderForger __instance, ref float __result) { if (Brokkr.Mine(__instance) && Brokkr.R("b_tf") < 3) __result = 0; }

        /// <summary>
        /// Under Harmony a prefix that returns false skips the original method. For the local
        /// owner, OnVictimDamage therefore runs only from rank 3 on, and for every other owner it
        /// always runs.
        /// </summary>
        [HarmonyPatch(typeof(AttributeThunderForger), nameof(AttributeThunderForger.OnVictimDamage)), HarmonyPrefix]
        static bool AoeSpread(AttributeThunderForger __instance) => !Brokkr.Mine(__instance) || Brokkr.R("b_tf") >= 3;
    }

    [HarmonyPatch]
    internal static class TitanStrength_Patches
    {
        /// <summary>
        /// The scaled weight is floored. An original 100 gives 33 at rank 1 and 66 at rank 2, with
        /// PassiveFactor 1.
        /// </summary>
        [HarmonyPatch(typeof(AttributeTitanStrength), nameof(AttributeTitanStrength.GetExtraCarryWeight), new[] { typeof(float) }), HarmonyPostfix]
        static void Carry(AttributeTitanStrength __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result = Mathf.Floor(__result * Brokkr.Third("b_ts")); }

        /// <summary>
        /// Only the part above 1 is scaled, so rank 0 gives 1, never below. A factor of 1.5 becomes
        /// 1 + 0.5 × 0.333 = 1.1667 at rank 1.
        /// </summary>
        [HarmonyPatch(typeof(AttributeTitanStrength), nameof(AttributeTitanStrength.GetDamageToTreesFactor)), HarmonyPostfix]
        static void Trees(AttributeTitanStrength __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result = 1f + (__result - 1f) * Brokkr.Third("b_ts"); }

        [HarmonyPatch(typeof(AttributeTitanStrength), nameof(AttributeTitanStrength.GetDamageToOresFactor)), HarmonyPostfix]
        static void Ores(AttributeTitanStrength __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result = 1f + (__result - 1f) * Brokkr.Third("b_ts"); }

        /// <summary>
        /// Uses (rank − 1) / 2, floored at 0 before the division. Ranks 0 and 1 give 0, rank 2
        /// gives 0.5 and rank 3 gives 1, times PassiveFactor.
        /// </summary>
        [HarmonyPatch(typeof(AttributeTitanStrength), nameof(AttributeTitanStrength.GetStaminaDrainReductionFromAttacking)), HarmonyPostfix]
        static void AttackStamina(AttributeTitanStrength __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result *= Mathf.Max(0, Brokkr.R("b_ts") - 1) / 2f * Plugin.PassiveFactor; }

        [HarmonyPatch(typeof(AttributeTitanStrength), nameof(AttributeTitanStrength.GetUpdatedMovementModifier)), HarmonyPostfix]
        static void HeavyGear(AttributeTitanStrength __instance, float __0, ref float __result) { if (Brokkr.Mine(__instance) && Brokkr.R("b_ts") < 3) __result = __0; }
    }

    [HarmonyPatch]
    internal static class Blacksmith_Patches
    {
        [HarmonyPatch(typeof(AttributeBlacksmith), nameof(AttributeBlacksmith.GetBonusBlockArmor)), HarmonyPostfix]
        static void Block(AttributeBlacksmith __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result *= Brokkr.Half2("b_bs"); }

        [HarmonyPatch(typeof(AttributeBlacksmith), nameof(AttributeBlacksmith.GetBonusCraftingStationLevel)), HarmonyPostfix]
        static void Station(AttributeBlacksmith __instance, ref int __result) { if (Brokkr.Mine(__instance) && Brokkr.R("b_bs") < 3) __result = 0; }
    }

    [HarmonyPatch]
    internal static class Gourmand_Patches
    {
        /// <summary>
        /// Only the regeneration bonus above 1 is scaled, as with the tree and ore factors.
        /// </summary>
        [HarmonyPatch(typeof(AttributeGourmand), nameof(AttributeGourmand.GetHealthRegenerationFactor)), HarmonyPostfix]
        static void Regen(AttributeGourmand __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result = 1f + (__result - 1f) * Brokkr.Third("b_gm"); }
    }

    [HarmonyPatch]
    internal static class SturdyLegs_Patches
    {
        /// <summary>
        /// Speed and sprint stamina use Half2, so both reach full strength at rank 2.
        /// </summary>
        [HarmonyPatch(typeof(AttributeSturdyLegs), nameof(AttributeSturdyLegs.GetMovementSpeedBonus)), HarmonyPostfix]
        static void Speed(AttributeSturdyLegs __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result *= Brokkr.Half2("b_sl"); }

        [HarmonyPatch(typeof(AttributeSturdyLegs), nameof(AttributeSturdyLegs.GetStaminaDrainReductionFromSprinting)), HarmonyPostfix]
        static void Sprint(AttributeSturdyLegs __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result *= Brokkr.Half2("b_sl"); }

        /// <summary>
        /// Below rank 2 the jump force factor becomes 1; the jump stamina reduction below needs
        /// rank 3.
        /// </summary>
        [HarmonyPatch(typeof(AttributeSturdyLegs), nameof(AttributeSturdyLegs.GetJumpForceFactor)), HarmonyPostfix]
        static void Jump(AttributeSturdyLegs __instance, ref float __result) { if (Brokkr.Mine(__instance) && Brokkr.R("b_sl") < 2) __result = 1f; }

        [HarmonyPatch(typeof(AttributeSturdyLegs), nameof(AttributeSturdyLegs.GetStaminaDrainReductionFromJumping)), HarmonyPostfix]
        static void JumpStamina(AttributeSturdyLegs __instance, ref float __result) { if (Brokkr.Mine(__instance) && Brokkr.R("b_sl") < 3) __result = 0; }
    }

    [HarmonyPatch]
    internal static class LightningTorpedo_Patches
    {
        /// <summary>
        /// With AutoUpgradeStep 10, rank 3 and Up 1, AbilityMult is 1 + 0.1 × 3 = 1.3. At rank 0 it
        /// is exactly 1, so damage is unchanged.
        /// </summary>
        [HarmonyPatch(typeof(AbilityLightningTorpedo), nameof(AbilityLightningTorpedo.GetDamage), new[] { typeof(float) }), HarmonyPostfix]
        static void Damage(AbilityLightningTorpedo __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result *= Brokkr.AbilityMult("b_lt_up"); }

        [HarmonyPatch(typeof(AbilityLightningTorpedo), nameof(AbilityLightningTorpedo.OnProjectileHitEnemy)), HarmonyPostfix]
        static void StormBattery(AbilityLightningTorpedo __instance)
        {
            // Needs at least rank 1 of b_lt_key. Random.value lies in [0, 1], so energy is added
            // with a chance of about StormBatteryChance × Up, and every time once that product is
            // 1 or more.
            if (!Brokkr.Mine(__instance) || Brokkr.R("b_lt_key") <= 0 || UnityEngine.Random.value > TreeDefs.StormBatteryChance * Brokkr.Up) return;
            // With no Demigod or no status effect, the hit adds no energy.
            SE_Demigod se = __instance.Demigod != null ? __instance.Demigod.DemigodStatusEffect : null;
            if (se != null) se.AddEnergy(1);
        }
    }

    [HarmonyPatch(typeof(DemigodAbility), nameof(DemigodAbility.Execute))]
    internal static class Cooldown_Patch
    {
        /// <summary>
        /// Reads the private cooldown status effect by name. If the field is not found this is null
        /// and the postfix returns before using it.
        /// </summary>
        static readonly System.Reflection.FieldInfo cooldownSe =
            AccessTools.Field(typeof(DemigodAbility), "AbilityCooldownStatusEffect");

        static void Postfix(DemigodAbility __instance)
        {
            if (!Brokkr.Mine(__instance)) return;

            // Seconds to take off the cooldown. Abilities other than Combustion and Bomb keep 0
            // and return below.
            float shave = 0f;
            if (__instance is AbilityCombustion)
                shave = TreeDefs.AfterburnerCut * Brokkr.R("b_cb_up") * Brokkr.Up;          // progressive: 0.5/level
            else if (__instance is AbilityBomb)
                shave = Brokkr.R("b_bo_key") > 0 ? TreeDefs.ShortFuseCut * Brokkr.Up : 0f; // 1s, upgradable

            // The cooldown is read only after Execute, so it is changed only when the ability has
            // set one up.
            if (shave <= 0 || cooldownSe == null) return;

            var se = cooldownSe.GetValue(__instance) as StatusEffect;
            if (se != null && se.m_ttl > 0)
            {
                // The cooldown never drops below 1 second. A 10 s cooldown with a 1 s shave
                // becomes 9 s; a 1.5 s cooldown becomes 1 s.
                se.m_ttl = Mathf.Max(1f, se.m_ttl - shave);
                Plugin.Debug($"[Brokkr] {__instance.GetType().Name} cooldown -> {se.m_ttl:0.#}s");
            }
        }
    }

    [HarmonyPatch(typeof(AbilityCombustion), nameof(AbilityCombustion.Execute))]
    internal static class Combustion_Execute_Patch
    {
        /// <summary>
        /// References to private Character fields, used to read the owner's rigidbody and movement
        /// direction.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Rigidbody> body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        static readonly AccessTools.FieldRef<Character, Vector3> moveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");

        static void Postfix(AbilityCombustion __instance)
        {
            if (!Brokkr.Mine(__instance) || Brokkr.R("b_cb_key") <= 0) return;   // Blast Off
            var owner = __instance.Owner;
            var rb = body(owner);
            // Also returns when the owner has no rigidbody.
            if (rb == null || moveDir(owner) == Vector3.zero) return;            // only while moving
            var v = rb.linearVelocity;
            // Only the horizontal velocity is scaled, and vertical speed is kept. With
            // BlastOffBonus 0.5 and Up 1, s is 1.5 and (4, 2, 0) becomes (6, 2, 0).
            float s = 1f + TreeDefs.BlastOffBonus * Brokkr.Up;
            rb.linearVelocity = new Vector3(v.x * s, v.y, v.z * s);
            Plugin.Debug($"[Brokkr] Blast Off: {new Vector2(v.x, v.z).magnitude:0.#} -> {new Vector2(v.x, v.z).magnitude * s:0.#}");
        }
    }

    [HarmonyPatch]
    internal static class Bomb_Patches
    {
        [HarmonyPatch(typeof(AbilityBomb), nameof(AbilityBomb.GetDamage), new[] { typeof(float) }), HarmonyPostfix]
        static void Damage(AbilityBomb __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result *= Brokkr.AbilityMult("b_bo_up"); }

        /// <summary>
        /// From rank 3 of b_bo_up, a flat integer is added to the radius instead of a scale.
        /// </summary>
        [HarmonyPatch(typeof(AbilityBomb), nameof(AbilityBomb.GetAoeDamageRadius)), HarmonyPostfix]
        static void Radius(AbilityBomb __instance, ref int __result) { if (Brokkr.Mine(__instance) && Brokkr.R("b_bo_up") >= 3) __result += TreeDefs.BiggerBoomRadius; }
    }

    [HarmonyPatch]
    internal static class StoneShield_Patches
    {
        /// <summary>
        /// Reference to the ability's private timer, which the postfix extends after Execute has
        /// set it.
        /// </summary>
        static readonly AccessTools.FieldRef<AbilityStoneShield, float> shieldTimer = AccessTools.FieldRefAccess<AbilityStoneShield, float>("shieldTimer");

        [HarmonyPatch(typeof(AbilityStoneShield), nameof(AbilityStoneShield.GetHealingAmount), new[] { typeof(float) }), HarmonyPostfix]
        static void Heal(AbilityStoneShield __instance, ref float __result) { if (Brokkr.Mine(__instance)) __result *= Brokkr.AbilityMult("b_ss_up"); }

        [HarmonyPatch(typeof(AbilityStoneShield), nameof(AbilityStoneShield.Execute)), HarmonyPostfix]
        static void Duration(AbilityStoneShield __instance)
        {
            if (!Brokkr.Mine(__instance)) return;
            int s = Brokkr.R("b_ss_up");
            // Adds rank × Up seconds. Rank 2 with Up 1 adds 2 s to whatever Execute set.
            if (s > 0) shieldTimer(__instance) += s * Brokkr.Up;   // progressive: +1s/level
        }

        [HarmonyPatch(typeof(AbilityStoneShield), nameof(AbilityStoneShield.GetMovementSpeedBonus)), HarmonyPostfix]
        static void Stride(AbilityStoneShield __instance, ref float __result)
        {
            // Added to the bonus rather than multiplied, so it also applies when the base bonus is
            // 0.
            if (Brokkr.Mine(__instance) && Brokkr.R("b_ss_key") > 0)
                __result += TreeDefs.IronStrideBonus * Brokkr.Up;     // Iron Stride: +15% move speed
        }
    }

    [HarmonyPatch]
    internal static class StoneGolem_Patches
    {
        [HarmonyPatch(typeof(AbilityElementalGolem), nameof(AbilityElementalGolem.Execute)), HarmonyPostfix]
        static void Spawned(AbilityElementalGolem __instance)
        {
            if (!Brokkr.Mine(__instance)) return;
            // Nothing is changed when Execute produced no golem.
            var golem = __instance.StoneGolemCharacter;
            if (golem == null) return;
            int r = Brokkr.R("b_sg_up");
            bool key = Brokkr.R("b_sg_key") > 0;
            // Nothing to do when neither node has a rank.
            if (r <= 0 && !key) return;

            if (r > 0)
            {
                // +20% max health per rank times Up; rank 3 with Up 1 gives 1.6×. Health is then
                // set to the new maximum so the golem starts full.
                golem.SetMaxHealth(golem.GetMaxHealth() * (1f + 0.20f * r * Brokkr.Up));
                golem.SetHealth(golem.GetMaxHealth());
            }
            // The golem's SE_Minion effects are kept in step: their MaxHealth follows the raised
            // maximum, and Living Forge lengthens their Duration.
            foreach (var se in golem.GetSEMan().GetStatusEffects())
            {
                if (!(se is SE_Minion m)) continue;
                if (r > 0) m.MaxHealth = golem.GetMaxHealth();
                if (key) m.Duration += TreeDefs.LivingForgeSeconds * Brokkr.Up;
            }
        }

        // golem damage scales with the allocated upgrade nodes
        [HarmonyPatch(typeof(SE_Minion), nameof(SE_Minion.ModifyAttack)), HarmonyPostfix]
        static void GolemDamage(SE_Minion __instance, ref HitData __1)
        {
            // __1 is the HitData argument of ModifyAttack. Only a local golem's minion effect is
            // changed, and a null hit is left alone.
            if (!(__instance.Ability is AbilityElementalGolem a) || !Brokkr.Mine(a) || __1 == null) return;
            // Modify scales every damage type of the hit by the same AbilityMult.
            if (Brokkr.R("b_sg_up") > 0) __1.m_damage.Modify(Brokkr.AbilityMult("b_sg_up"));
        }
    }
}
