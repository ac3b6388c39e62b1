// Stand-in for NorseDemigods' Brokkr kit: his passives and abilities, each class binding and
// reading its own settings.
using BepInEx.Configuration;
using UnityEngine;

namespace NorseDemigods.Attributes
{
    public class AttributeThunderForger : DemigodAttribute
    {
        public static ConfigEntry<float> BonusDamageSpecializedWeapons, BonusDamageMeleeWeapons, BaseEitr, AoeDamageFactor, BonusAttackSpeedTwoHanded, ReloadSpeedBonus;
        public static ConfigEntry<int> BonusEnergy;

        public static void SetupConfigs(ConfigFile config)
        {
            BonusDamageSpecializedWeapons = config.Bind("Brokkr", "BonusDamageSpecializedWeapons", 10f, "Lightning damage on axes and clubs, percent.");
            BonusDamageMeleeWeapons = config.Bind("Brokkr", "BonusDamageMeleeWeapons", 5f, "Lightning damage on other melee weapons, percent.");
            BaseEitr = config.Bind("Brokkr", "BaseEitr", 25f, "Base eitr.");
            BonusEnergy = config.Bind("Brokkr", "BonusEnergy", 1, "Extra energy.");
            AoeDamageFactor = config.Bind("Brokkr", "AoeDamageFactor", 35f, "Share of an axe or club hit spread as lightning, percent.");
            BonusAttackSpeedTwoHanded = config.Bind("Brokkr", "BonusAttackSpeedTwoHanded", 25f, "Two-handed attack speed, percent.");
            ReloadSpeedBonus = config.Bind("Brokkr", "ReloadSpeedBonus", 20f, "Crossbow reload speed, percent.");
        }

        public float GetBonusDamageFactorMeleeWeapons() => BonusDamageMeleeWeapons.Value / 100f;
        public float GetBonusDamageFactorSpecializedWeapons() => BonusDamageSpecializedWeapons.Value / 100f;
        public int GetBonusMaxEnergy() => BonusEnergy.Value;
        public float GetBonusMaxEitr() => BaseEitr.Value;
        public float GetReloadSpeedModifier() => 1f + ReloadSpeedBonus.Value / 100f;
        public float GetAttackSpeedIncreaseFactor() => BonusAttackSpeedTwoHanded.Value / 100f;

        /// <summary>Spreads a share of the hit to the victim as lightning.</summary>
        public void OnVictimDamage(Character victim, HitData hit)
        {
            var spread = new HitData();
            spread.m_damage.m_lightning = hit.GetTotalDamage() * AoeDamageFactor.Value / 100f;
            spread.SetAttacker(Owner);
            victim.Damage(spread);
        }

        public override string GetTooltip() =>
            $"melee +{GetBonusDamageFactorMeleeWeapons():0.###}, axes/clubs +{GetBonusDamageFactorSpecializedWeapons():0.###}, eitr +{GetBonusMaxEitr():0.#}, energy +{GetBonusMaxEnergy()}, reload x{GetReloadSpeedModifier():0.##}, two-handed speed +{GetAttackSpeedIncreaseFactor():0.##}";
    }

    public class AttributeTitanStrength : DemigodAttribute
    {
        public static ConfigEntry<float> BonusCarryWeightPerLevel, BonusChopDamage, BonusMineDamage, StaminaDrainModifierFromAttacking, MaxMovementPenaltyIgnored;

        public static void SetupConfigs(ConfigFile config)
        {
            BonusCarryWeightPerLevel = config.Bind("Brokkr", "BonusCarryWeightPerLevel", 3f, "Carry weight per demigod level.");
            BonusChopDamage = config.Bind("Brokkr", "BonusChopDamage", 75f, "Damage to trees, percent.");
            BonusMineDamage = config.Bind("Brokkr", "BonusMineDamage", 50f, "Damage to ores, percent.");
            StaminaDrainModifierFromAttacking = config.Bind("Brokkr", "StaminaDrainModifierFromAttacking", 70f, "Attack stamina drain, percent of normal.");
            MaxMovementPenaltyIgnored = config.Bind("Brokkr", "MaxMovementPenaltyIgnored", 30f, "Movement penalty ignored, percent.");
        }

        public float GetExtraCarryWeight(float level) => BonusCarryWeightPerLevel.Value * level;
        public float GetDamageToTreesFactor() => 1f + BonusChopDamage.Value / 100f;
        public float GetDamageToOresFactor() => 1f + BonusMineDamage.Value / 100f;
        public float GetStaminaDrainReductionFromAttacking() => (100f - StaminaDrainModifierFromAttacking.Value) / 100f;
        public float GetUpdatedMovementModifier(float modifier) => Mathf.Min(0f, modifier + MaxMovementPenaltyIgnored.Value / 100f);

        public override string GetTooltip() =>
            $"carry +{GetExtraCarryWeight(10f):0.#} at level 10, trees x{GetDamageToTreesFactor():0.###}, ores x{GetDamageToOresFactor():0.###}, attack drain -{GetStaminaDrainReductionFromAttacking():0.###}, heavy gear -0.3 -> {GetUpdatedMovementModifier(-0.3f):0.##}";
    }

    public class AttributeBlacksmith : DemigodAttribute
    {
        public static ConfigEntry<float> BonusBlockArmorTwoHanded;
        public static ConfigEntry<int> BonusCraftingStationLevel;

        public static void SetupConfigs(ConfigFile config)
        {
            BonusBlockArmorTwoHanded = config.Bind("Brokkr", "BonusBlockArmorTwoHanded", 50f, "Two-handed block armour, percent.");
            BonusCraftingStationLevel = config.Bind("Brokkr", "BonusCraftingStationLevel", 1, "Crafting station levels.");
        }

        public float GetBonusBlockArmor() => BonusBlockArmorTwoHanded.Value / 100f;
        public int GetBonusCraftingStationLevel() => BonusCraftingStationLevel.Value;
        public override string GetTooltip() => $"block +{GetBonusBlockArmor():0.###}, stations +{GetBonusCraftingStationLevel()}";
    }

    public class AttributeGourmand : DemigodAttribute
    {
        public static ConfigEntry<float> HealthRegenerationModifier;

        public static void SetupConfigs(ConfigFile config) =>
            HealthRegenerationModifier = config.Bind("Brokkr", "HealthRegenerationModifier", 200f, "Food health regeneration, percent of normal.");

        public float GetHealthRegenerationFactor() => HealthRegenerationModifier.Value / 100f;
        public override string GetTooltip() => $"health regen x{GetHealthRegenerationFactor():0.###}";
    }

    public class AttributeSturdyLegs : DemigodAttribute
    {
        public static ConfigEntry<float> BonusMovementSpeed, StaminaDrainModifierFromSprinting, BonusJumpForce, StaminaDrainModifierFromJumping;

        public static void SetupConfigs(ConfigFile config)
        {
            BonusMovementSpeed = config.Bind("Brokkr", "BonusMovementSpeed", 10f, "Movement speed, percent.");
            StaminaDrainModifierFromSprinting = config.Bind("Brokkr", "StaminaDrainModifierFromSprinting", 60f, "Sprint stamina drain, percent of normal.");
            BonusJumpForce = config.Bind("Brokkr", "BonusJumpForce", 20f, "Jump force, percent.");
            StaminaDrainModifierFromJumping = config.Bind("Brokkr", "StaminaDrainModifierFromJumping", 30f, "Jump stamina drain, percent of normal.");
        }

        public float GetMovementSpeedBonus() => BonusMovementSpeed.Value / 100f;
        public float GetStaminaDrainReductionFromSprinting() => (100f - StaminaDrainModifierFromSprinting.Value) / 100f;
        public float GetJumpForceFactor() => 1f + BonusJumpForce.Value / 100f;
        public float GetStaminaDrainReductionFromJumping() => (100f - StaminaDrainModifierFromJumping.Value) / 100f;

        public override string GetTooltip() =>
            $"speed +{GetMovementSpeedBonus():0.###}, sprint drain -{GetStaminaDrainReductionFromSprinting():0.###}, jump x{GetJumpForceFactor():0.##}, jump drain -{GetStaminaDrainReductionFromJumping():0.##}";
    }
}

namespace NorseDemigods.Abilities
{
    public class AbilityLightningTorpedo : DemigodAbility
    {
        public static ConfigEntry<float> Damage, AbilityCooldown;
        public static ConfigEntry<int> EitrCostConfig;

        public static void SetupConfigs(ConfigFile config)
        {
            Damage = config.Bind("Brokkr", "TorpedoDamage", 30f, "Lightning Torpedo damage.");
            AbilityCooldown = config.Bind("Brokkr", "TorpedoCooldown", 4f, "Lightning Torpedo cooldown.");
            EitrCostConfig = config.Bind("Brokkr", "TorpedoEitrCost", 20, "Lightning Torpedo eitr cost.");
        }

        protected override float CooldownSeconds => AbilityCooldown.Value;
        public int GetAbilityEitrCost() => EitrCostConfig.Value;
        public float GetDamage(float baseDamage) => baseDamage * Helper.GetDamageModifier(Owner);
        public override string GetTooltip() => $"Deals {GetDamage(Damage.Value):0.#} lightning damage for {GetAbilityEitrCost()} eitr.";

        /// <summary>The cost is never charged: this is the fault the plug-in makes up for.</summary>
        protected override void Act()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == Owner) continue;
                var hit = new HitData();
                hit.m_damage.m_lightning = GetDamage(Damage.Value);
                hit.SetAttacker(Owner);
                c.Damage(hit);
                OnProjectileHitEnemy(c);
            }
        }

        public void OnProjectileHitEnemy(Character enemy) => Demigod.DemigodStatusEffect.m_tooltip = "Last torpedo hit: " + enemy.m_name;
    }

    public class AbilityCombustion : DemigodAbility
    {
        public static ConfigEntry<float> Damage, LaunchForce, AbilityCooldown;

        public static void SetupConfigs(ConfigFile config)
        {
            Damage = config.Bind("Brokkr", "CombustionDamage", 25f, "Combustion damage.");
            LaunchForce = config.Bind("Brokkr", "CombustionLaunchForce", 12f, "Combustion launch force.");
            AbilityCooldown = config.Bind("Brokkr", "CombustionCooldown", 6f, "Combustion cooldown.");
        }

        protected override float CooldownSeconds => AbilityCooldown.Value;
        public override void Execute() => base.Execute();

        /// <summary>Launches the owner along its move direction and burns what is around.</summary>
        protected override void Act()
        {
            Vector3 dir = Owner.GetMoveDir();
            Owner.ForceJump(new Vector3(dir.x * LaunchForce.Value, 8f, dir.z * LaunchForce.Value));
            HitAround(new HitData { m_damage = { m_fire = Damage.Value * Helper.GetDamageModifier(Owner) } });
        }
    }

    public class AbilityBomb : DemigodAbility
    {
        public static ConfigEntry<float> Damage, ChopDamage, PickaxeDamage, AbilityCooldown;
        public static ConfigEntry<int> ToolTier, AoeRadius;

        public static void SetupConfigs(ConfigFile config)
        {
            Damage = config.Bind("Brokkr", "BombDamage", 50f, "Bomb fire damage.");
            ChopDamage = config.Bind("Brokkr", "BombChopDamage", 40f, "Bomb damage to trees.");
            PickaxeDamage = config.Bind("Brokkr", "BombPickaxeDamage", 40f, "Bomb damage to rocks and ores.");
            ToolTier = config.Bind("Brokkr", "BombToolTier", 2, "Bomb tool tier.");
            AoeRadius = config.Bind("Brokkr", "BombRadius", 4, "Bomb blast radius.");
            AbilityCooldown = config.Bind("Brokkr", "BombCooldown", 12f, "Bomb cooldown.");
        }

        protected override float CooldownSeconds => AbilityCooldown.Value;
        public float GetDamage(float baseDamage) => baseDamage * Helper.GetDamageModifier(Owner);
        public int GetAoeDamageRadius() => AoeRadius.Value;
        public override string GetTooltip() => $"Deals {GetDamage(Damage.Value):0.#} fire damage in a {GetAoeDamageRadius()} m radius.";

        protected override void Act()
        {
            var hit = new HitData();
            hit.m_damage.m_fire = GetDamage(Damage.Value);
            hit.m_damage.m_pickaxe = PickaxeDamage.Value;
            hit.m_damage.m_chop = ChopDamage.Value;
            hit.m_toolTier = ToolTier.Value;
            HitAround(hit);
        }
    }

    public class AbilityStoneShield : DemigodAbility
    {
        public static ConfigEntry<float> ShieldDuration, HealAmount, MovementSpeedModifier, AbilityCooldown;
        private float shieldTimer;

        public static void SetupConfigs(ConfigFile config)
        {
            ShieldDuration = config.Bind("Brokkr", "StoneShieldDuration", 8f, "Stone Shield duration.");
            HealAmount = config.Bind("Brokkr", "StoneShieldHeal", 20f, "Stone Shield healing.");
            MovementSpeedModifier = config.Bind("Brokkr", "StoneShieldSpeed", -0.1f, "Movement speed while the shield holds.");
            AbilityCooldown = config.Bind("Brokkr", "StoneShieldCooldown", 20f, "Stone Shield cooldown.");
        }

        protected override float CooldownSeconds => AbilityCooldown.Value;
        public float GetHealingAmount(float baseHeal) => baseHeal * Helper.GetHealingModifier(Owner);
        public float GetMovementSpeedBonus() => shieldTimer > 0f ? MovementSpeedModifier.Value : 0f;
        public override void Execute() => base.Execute();
        public override void Update(float dt) => shieldTimer = Mathf.Max(0f, shieldTimer - dt);

        protected override void Act()
        {
            shieldTimer = ShieldDuration.Value;
            Owner.Heal(GetHealingAmount(HealAmount.Value));
        }
    }

    public class AbilityElementalGolem : DemigodAbility
    {
        public static ConfigEntry<float> GolemHealth, GolemDamage, GolemDuration, AbilityCooldown;
        public Character StoneGolemCharacter;

        public static void SetupConfigs(ConfigFile config)
        {
            GolemHealth = config.Bind("Brokkr", "GolemHealth", 200f, "Stone golem health.");
            GolemDamage = config.Bind("Brokkr", "GolemDamage", 20f, "Stone golem damage.");
            GolemDuration = config.Bind("Brokkr", "GolemDuration", 60f, "Stone golem lifetime.");
            AbilityCooldown = config.Bind("Brokkr", "GolemCooldown", 60f, "Stone golem cooldown.");
        }

        protected override float CooldownSeconds => AbilityCooldown.Value;
        public override void Execute() => base.Execute();

        /// <summary>Summons the stone golem with its minion effect.</summary>
        protected override void Act()
        {
            StoneGolemCharacter = new GameObject("StoneGolem").AddComponent<Character>();
            StoneGolemCharacter.m_name = "Stone Golem";
            StoneGolemCharacter.SetMaxHealth(GolemHealth.Value);
            StoneGolemCharacter.SetHealth(GolemHealth.Value);
            var minion = ScriptableObject.CreateInstance<StatusEffects.SE_Minion>();
            minion.m_name = "Minion";
            minion.Ability = this;
            minion.MaxHealth = GolemHealth.Value;
            minion.Duration = GolemDuration.Value;
            minion.Damage = GolemDamage.Value * Helper.GetSummonDamageModifier(Owner);
            StoneGolemCharacter.GetSEMan().AddStatusEffect(minion);
        }
    }

    public class AbilityNanoCube : DemigodAbility
    {
        public static ConfigEntry<float> Damage, HealAmount, AbilityCooldown;

        public static void SetupConfigs(ConfigFile config)
        {
            Damage = config.Bind("Brokkr", "NanoCubeDamage", 15f, "Nano Cube damage.");
            HealAmount = config.Bind("Brokkr", "NanoCubeHeal", 10f, "Nano Cube healing.");
            AbilityCooldown = config.Bind("Brokkr", "NanoCubeCooldown", 20f, "Nano Cube cooldown.");
        }

        protected override float CooldownSeconds => AbilityCooldown.Value;

        protected override void Act()
        {
            HitAround(new HitData { m_damage = { m_lightning = Damage.Value * Helper.GetDamageModifier(Owner) } });
            Owner.Heal(HealAmount.Value * Helper.GetHealingModifier(Owner));
        }
    }
}
