// Stand-in for NorseDemigods' Thor kit, the god whose tree the plug-in generates: passives and
// abilities that read their own settings where they act.
using BepInEx.Configuration;
using UnityEngine;

namespace NorseDemigods.Attributes
{
    /// <summary>
    /// Each class keeps static ConfigEntry fields that its SetupConfigs binds under the "Thor"
    /// section and reads through .Value at use time, so tooltips and Act see edited settings at
    /// once. SetupConfigs must run before any tooltip or Act, or the unbound fields throw.
    /// Abilities route damage and healing through Helper modifiers on Owner.
    /// </summary>
    public class AttributeStaticBody : DemigodAttribute
    {
        public static ConfigEntry<float> BonusLightningDamage;

        public static void SetupConfigs(ConfigFile config) =>
            BonusLightningDamage = config.Bind("Thor", "BonusLightningDamage", 30f, "Lightning damage, percent.");

        public float GetBonusLightningDamageFactor() => BonusLightningDamage.Value / 100f;
        public override string GetTooltip() => $"+{BonusLightningDamage.Value:0.#}% lightning damage.";
    }

    public class AttributeBearStrength : DemigodAttribute
    {
        public static ConfigEntry<int> BonusCarryWeight;
        public static ConfigEntry<float> StaminaRegenerationModifier;

        public static void SetupConfigs(ConfigFile config)
        {
            BonusCarryWeight = config.Bind("Thor", "BonusCarryWeight", 100, "Carry weight.");
            StaminaRegenerationModifier = config.Bind("Thor", "StaminaRegenerationModifier", 150f, "Stamina regeneration, percent of normal.");
        }

        public override string GetTooltip() => $"+{BonusCarryWeight.Value} carry weight, stamina regeneration {StaminaRegenerationModifier.Value:0.#}%.";
    }

    public class AttributeTitanLegs : DemigodAttribute
    {
        public static ConfigEntry<float> FallDamageThreshold;

        public static void SetupConfigs(ConfigFile config) =>
            FallDamageThreshold = config.Bind("Thor", "FallDamageThreshold", 10f, "Falls below this height do no damage.");

        public override string GetTooltip() => $"No fall damage below {FallDamageThreshold.Value:0.#} m.";
    }
}

namespace NorseDemigods.Abilities
{
    public class AbilityLightningStrike : DemigodAbility
    {
        public static ConfigEntry<float> LightningDamage, AbilityCooldown, AbilityEitrCost;

        public static void SetupConfigs(ConfigFile config)
        {
            LightningDamage = config.Bind("Thor", "LightningStrikeDamage", 40f, "Lightning Strike damage.");
            AbilityCooldown = config.Bind("Thor", "LightningStrikeCooldown", 8f, "Lightning Strike cooldown.");
            AbilityEitrCost = config.Bind("Thor", "LightningStrikeEitrCost", 10f, "Lightning Strike eitr cost.");
        }

        protected override float CooldownSeconds => AbilityCooldown.Value;
        protected override float EitrCost => AbilityEitrCost.Value;
        public override string GetTooltip() => $"Strikes for {LightningDamage.Value:0.#} lightning damage.";

        protected override void Act()
        {
            HitAround(new HitData { m_damage = { m_lightning = LightningDamage.Value * Helper.GetDamageModifier(Owner) } });
        }
    }

    public class AbilityDash : DemigodAbility
    {
        public static ConfigEntry<float> AbilityCooldown;

        public static void SetupConfigs(ConfigFile config) =>
            AbilityCooldown = config.Bind("Thor", "DashCooldown", 10f, "Dash cooldown.");

        protected override float CooldownSeconds => AbilityCooldown.Value;
        public override string GetTooltip() => $"Dash forward. Cooldown {AbilityCooldown.Value:0.#}s.";
        protected override void Act() => Owner.ForceJump(new Vector3(0f, 2f, 15f));
    }

    public class AbilityLightningAura : DemigodAbility
    {
        public static ConfigEntry<float> AuraDuration, AbilityCooldown;

        public static void SetupConfigs(ConfigFile config)
        {
            AuraDuration = config.Bind("Thor", "LightningAuraDuration", 10f, "Lightning Aura duration.");
            AbilityCooldown = config.Bind("Thor", "LightningAuraCooldown", 30f, "Lightning Aura cooldown.");
        }

        protected override float CooldownSeconds => AbilityCooldown.Value;
        public override string GetTooltip() => $"A crackling aura for {AuraDuration.Value:0.#}s.";

        protected override void Act()
        {
            var aura = ScriptableObject.CreateInstance<SE_Stats>();
            aura.name = aura.m_name = "Lightning Aura";
            aura.m_ttl = AuraDuration.Value;
            Owner.GetSEMan().AddStatusEffect(aura);
        }
    }

    public class AbilityLightningStorm : DemigodAbility
    {
        public static ConfigEntry<float> StormDamage, AbilityCooldown;

        public static void SetupConfigs(ConfigFile config)
        {
            StormDamage = config.Bind("Thor", "LightningStormDamage", 60f, "Lightning Storm damage.");
            AbilityCooldown = config.Bind("Thor", "LightningStormCooldown", 20f, "Lightning Storm cooldown.");
        }

        protected override float CooldownSeconds => AbilityCooldown.Value;
        public override string GetTooltip() => $"Calls a storm for {StormDamage.Value:0.#} lightning damage.";

        protected override void Act()
        {
            HitAround(new HitData { m_damage = { m_lightning = StormDamage.Value * Helper.GetDamageModifier(Owner) } });
        }
    }

    public class AbilityRestoration : DemigodAbility
    {
        public static ConfigEntry<float> HealAmount, AbilityCooldown;

        public static void SetupConfigs(ConfigFile config)
        {
            HealAmount = config.Bind("Thor", "RestorationHeal", 30f, "Restoration healing.");
            AbilityCooldown = config.Bind("Thor", "RestorationCooldown", 15f, "Restoration cooldown.");
        }

        protected override float CooldownSeconds => AbilityCooldown.Value;
        public override string GetTooltip() => $"Heals {HealAmount.Value:0.#} health.";
        protected override void Act() => Owner.Heal(HealAmount.Value * Helper.GetHealingModifier(Owner));
    }
}
