// Stand-in for the NorseDemigods mod: its plug-in, the demigod a player becomes at the
// runestone, abilities and passive attributes, the damage helpers and its status effects.
// Only Brokkr's and Thor's kits are here; other gods have a name and no kit.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using NorseDemigods.Abilities;
using NorseDemigods.Attributes;
using NorseDemigods.StatusEffects;
using UnityEngine;

namespace NorseDemigods
{
    [BepInPlugin("NorseDemigods", "NorseDemigods", "1.6.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class NorseDemigods : BaseUnityPlugin
    {
        public static NorseDemigods Instance;
        public Skills.SkillType SkillDemigod = (Skills.SkillType)1000;

        internal static readonly Dictionary<string, Type[]> Kits = new Dictionary<string, Type[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Brokkr"] = new[] { typeof(AttributeThunderForger), typeof(AttributeTitanStrength), typeof(AttributeBlacksmith),
                typeof(AttributeGourmand), typeof(AttributeSturdyLegs), typeof(AbilityLightningTorpedo), typeof(AbilityCombustion),
                typeof(AbilityBomb), typeof(AbilityStoneShield), typeof(AbilityElementalGolem), typeof(AbilityNanoCube) },
            ["Thor"] = new[] { typeof(AttributeStaticBody), typeof(AttributeBearStrength), typeof(AttributeTitanLegs),
                typeof(AbilityLightningStrike), typeof(AbilityDash), typeof(AbilityLightningAura), typeof(AbilityLightningStorm),
                typeof(AbilityRestoration) },
        };

        /// <summary>Every kit class binds its own settings.</summary>
        void Awake()
        {
            Instance = this;
            foreach (Type t in Kits.Values.SelectMany(k => k).Distinct())
                t.GetMethod("SetupConfigs")?.Invoke(null, new object[] { Config });
        }
    }

    public static class Cache
    {
        public static Demigod MyDemigod;
    }

    public static class Helper
    {
        public static float GetDamageModifier(Player owner) => 1f + owner.GetSkillFactor(NorseDemigods.Instance.SkillDemigod);
        public static float GetHealingModifier(Player owner) => 1f + owner.GetSkillFactor(NorseDemigods.Instance.SkillDemigod);
        public static float GetSummonDamageModifier(Player owner) => 1f + owner.GetSkillFactor(NorseDemigods.Instance.SkillDemigod);
    }

    public static class DemigodRunestone
    {
        /// <summary>Makes the player the named demigod: its abilities, then its default passives.</summary>
        public static Demigod Interact(Player player, string god)
        {
            foreach (Demigod old in player.gameObject.GetComponents<Demigod>()) UnityEngine.Object.Destroy(old);
            var d = player.gameObject.AddComponent<Demigod>();
            d.Owner = player;
            d.DemigodName = NorseDemigods.Kits.Keys.FirstOrDefault(k => string.Equals(k, god, StringComparison.OrdinalIgnoreCase)) ?? god;
            NorseDemigods.Kits.TryGetValue(god, out Type[] kit);
            foreach (Type t in (kit ?? new Type[0]).Where(t => typeof(DemigodAbility).IsAssignableFrom(t)))
            {
                var a = (DemigodAbility)Activator.CreateInstance(t);
                a.Owner = player;
                a.Demigod = d;
                a.Icon = new Texture2D(64, 64) { name = t.Name };
                d.Abilities[t] = a;
            }
            d.DemigodStatusEffect = ScriptableObject.CreateInstance<SE_Demigod>();
            d.DemigodStatusEffect.m_name = d.DemigodName;
            player.GetSEMan().AddStatusEffect(d.DemigodStatusEffect);
            Cache.MyDemigod = d;
            Demigod.GiveDemigodDefaultAttributes(d);
            return d;
        }
    }

    public class Demigod : MonoBehaviour
    {
        public Player Owner;
        public string DemigodName;
        public Dictionary<Type, DemigodAbility> Abilities = new Dictionary<Type, DemigodAbility>();
        public Dictionary<Type, DemigodAttribute> DefaultAttributes = new Dictionary<Type, DemigodAttribute>();
        public SE_Demigod DemigodStatusEffect;

        /// <summary>Hands out the god's default passives, each woken as it is given.</summary>
        public static void GiveDemigodDefaultAttributes(Demigod demigod)
        {
            var given = new Dictionary<Type, DemigodAttribute>();
            NorseDemigods.Kits.TryGetValue(demigod.DemigodName, out Type[] kit);
            foreach (Type t in (kit ?? new Type[0]).Where(t => typeof(DemigodAttribute).IsAssignableFrom(t)))
            {
                var a = (DemigodAttribute)Activator.CreateInstance(t);
                a.Owner = demigod.Owner;
                a.Demigod = demigod;
                given[t] = a;
                a.Awake();
            }
            demigod.DefaultAttributes = given;
        }

        void Update()
        {
            foreach (DemigodAbility a in Abilities.Values) a.Update(Time.deltaTime);
        }
    }

    public abstract class DemigodAttribute
    {
        public Player Owner;
        public Demigod Demigod;
        public bool IsAwake { get; private set; }

        /// <summary>Switches the passive's effect on.</summary>
        public virtual void Awake() => IsAwake = true;
        /// <summary>Switches the passive's effect off.</summary>
        public virtual void OnDestroy() => IsAwake = false;
        public virtual string GetTooltip() => "";
    }

    public abstract class DemigodAbility
    {
        public Player Owner;
        public Demigod Demigod;
        public Texture2D Icon;
        public StatusEffect AbilityCooldownStatusEffect;

        protected virtual float CooldownSeconds => 0f;
        protected virtual float EitrCost => 0f;
        public virtual string GetTooltip() => "";

        public virtual bool CanExecute(bool showMessage)
        {
            StatusEffect cd = AbilityCooldownStatusEffect;
            string why = cd != null && Owner.GetSEMan().GetStatusEffects().Contains(cd)
                    ? $"{GetType().Name} is on cooldown ({cd.GetRemaningTime():0.#}s)."
                : Owner.GetEitr() < EitrCost ? "Not enough eitr." : null;
            if (why != null && showMessage) Owner.Message(MessageHud.MessageType.Center, why);
            return why == null;
        }

        /// <summary>Charges the eitr cost, starts the cooldown on the owner, then acts.</summary>
        public virtual void Execute()
        {
            if (EitrCost > 0f) Owner.UseEitr(EitrCost);
            if (CooldownSeconds > 0f)
            {
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = se.m_name = GetType().Name + " cooldown";
                se.m_ttl = CooldownSeconds;
                AbilityCooldownStatusEffect = se;
                Owner.GetSEMan().AddStatusEffect(se);
            }
            Act();
        }

        protected abstract void Act();
        public virtual void Update(float dt) { }

        /// <summary>Hands a copy of the hit to every character around, but the owner and minions.</summary>
        protected void HitAround(HitData hit)
        {
            hit.SetAttacker(Owner);
            foreach (Character c in Character.GetAllCharacters())
                if (c != Owner && !c.GetSEMan().GetStatusEffects().OfType<SE_Minion>().Any())
                    c.Damage(hit.Clone());
        }
    }
}

namespace NorseDemigods.StatusEffects
{
    public class SE_Demigod : StatusEffect
    {
        public int m_energy;
        public void AddEnergy(int amount) => m_energy += amount;
    }

    /// <summary>Keeps a summon alive for Duration and lets it strike every 2 s; each strike
    /// passes through the summon's status effects (ModifyAttack) first.</summary>
    public class SE_Minion : StatusEffect
    {
        public float MaxHealth, Duration, Damage;
        public DemigodAbility Ability;
        float attackTimer;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            m_ttl = Duration;
            if ((attackTimer -= dt) > 0f) return;
            attackTimer = 2f;
            var hit = new HitData();
            hit.m_damage.m_blunt = Damage;
            foreach (StatusEffect se in m_character.GetSEMan().GetStatusEffects()) se.ModifyAttack(Skills.SkillType.Unarmed, ref hit);
            hit.SetAttacker(m_character);
            foreach (Character c in Character.GetAllCharacters())
                if (c != m_character && c != Ability.Owner) c.Damage(hit.Clone());
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) => base.ModifyAttack(skill, ref hitData);
    }
}
