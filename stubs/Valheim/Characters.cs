// Stand-in for the game's own classes (assembly_valheim): characters, the player, hits,
// attacks and status effects, doing their plain work without the real game's world.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Characters register in a shared list on Awake. Humanoid.StartAttack clones the weapon's attack
/// and sends a hit straight through Damage and RPC_Damage to every other registered character. Each
/// Update ticks the SEMan, which drops expired effects. Player's Update then caps eitr to
/// m_foodEitr and regenerates eitr and stamina, scaled by the SE_Stats multipliers.
/// </summary>
public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    /// <summary>Resistances: every damage that arrives is multiplied by this.</summary>
    public float m_damageModifier = 1f;
    /// <summary>Armour: taken off the total of every hit that arrives.</summary>
    public float m_armor;
    public HitData m_lastHit;
    protected Rigidbody m_body;
    protected Vector3 m_moveDir;
    protected float m_health = 100f, m_maxHealth = 100f;
    readonly SEMan m_seman;

    public Character() { m_seman = new SEMan(this); }

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
    }

    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public void SetHealth(float health) => m_health = Mathf.Clamp(health, 0f, m_maxHealth);
    public void SetMaxHealth(float health) { m_maxHealth = health; m_health = Mathf.Min(m_health, health); }
    /// <summary>
    /// showText is ignored, and unlike the game, no heal number is shown.
    /// </summary>
    public void Heal(float hp, bool showText = true) => SetHealth(m_health + hp);
    public Vector3 GetMoveDir() => m_moveDir;
    public void ForceJump(Vector3 force) => m_body.linearVelocity = force;

    /// <summary>A hit starts here and is handed on as the game's damage call.</summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    /// <summary>Applies resistances and armour, then lowers health.</summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        hit.m_damage.Modify(m_damageModifier);
        float total = hit.m_damage.GetTotalDamage();
        // Armour is a plain subtraction spread over all types through one factor. For example, a
        // total of 40 against armour 10 scales every type by 0.75, leaving 30, whereas the game
        // puts the total through its own armour curve.
        if (total > 0f) hit.m_damage.Modify(Mathf.Max(0f, total - m_armor) / total);
        m_lastHit = hit;
        m_health -= hit.m_damage.GetTotalDamage();
    }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public Attack m_currentAttack;
    protected ItemDrop.ItemData m_rightItem;
    protected Inventory m_inventory = new Inventory();
    float m_attackTimer;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedWeapon?.m_itemData;
    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
    public bool InAttack() => m_currentAttack != null;

    /// <summary>Starts the current weapon's attack from its shared data; the swing lasts one
    /// second and hits every other character. While a chained swing runs, this is its next hit.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() && m_currentAttack.m_attackChainLevels <= 1) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null) return false;
        attack.Start(this, weapon, m_currentAttack);
        m_currentAttack = attack;
        m_attackTimer = 1f;
        foreach (Character c in GetAllCharacters().Where(c => c != this))
        {
            var hit = new HitData { m_damage = weapon.GetDamage(), m_toolTier = weapon.m_shared.m_toolTier };
            hit.SetAttacker(this);
            c.Damage(hit);
        }
        return true;
    }

    protected override void Update()
    {
        base.Update();
        if (m_currentAttack != null && (m_attackTimer -= Time.deltaTime) <= 0f) m_currentAttack = null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_foodEitr;
    readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();
    float m_stamina = 100f, m_maxStamina = 100f, m_eitr, m_maxEitr;

    public string GetPlayerName() => m_name;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.TryGetValue(skill, out float v) ? v : 0f;
    public float GetSkillFactor(Skills.SkillType skill) => GetSkillLevel(skill) / 100f;
    /// <summary>Stand-in only: what raising a skill in game ends with.</summary>
    public void SetSkillLevel(Skills.SkillType skill, float level) => m_skills[skill] = level;

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    public void UseEitr(float v) => AddEitr(-v);

    /// <summary>The game sets the maximum every frame from food.</summary>
    public void SetMaxEitr(float newEitr, bool flashBar)
    {
        m_maxEitr = newEitr;
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    /// <summary>Eitr (2/s) and stamina (5/s) regenerate, times the status effects' multipliers.</summary>
    protected override void Update()
    {
        base.Update();
        SetMaxEitr(m_foodEitr, false);
        var stats = GetSEMan().GetStatusEffects().OfType<SE_Stats>().ToList();
        AddEitr(2f * Time.deltaTime * stats.Aggregate(1f, (m, s) => m * s.m_eitrRegenMultiplier));
        AddStamina(5f * Time.deltaTime * stats.Aggregate(1f, (m, s) => m * s.m_staminaRegenMultiplier));
    }

    /// <summary>
    /// The message only goes to the console, and type, amount and icon are ignored.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        System.Console.WriteLine("HUD: " + msg);
}

public class HitData
{
    public DamageTypes m_damage;
    public int m_toolTier;
    Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float m)
        {
            m_damage *= m; m_blunt *= m; m_slash *= m; m_pierce *= m; m_chop *= m; m_pickaxe *= m;
            m_fire *= m; m_frost *= m; m_lightning *= m; m_poison *= m; m_spirit *= m;
        }

        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalDamage() => m_damage + GetTotalBlockableDamage() + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
}

public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackAngle, m_attackHeight, m_attackHeightChar1, m_attackHeightChar2;
    public int m_currentChainLevel;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Following a swing with the same animation, this is the chain's next hit;
    /// anything else starts the chain again.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Attack previousAttack)
    {
        m_currentChainLevel = previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation
            ? (previousAttack.m_currentChainLevel + 1) % m_attackChainLevels : 0;
        return true;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    protected float m_time;
    protected Character m_character;

    public virtual void Setup(Character character) => m_character = character;
    public float GetRemaningTime() => m_ttl - m_time;
    public void ResetTime() => m_time = 0f;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
}

public class SEMan
{
    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (!m_statusEffects.Contains(statusEffect)) m_statusEffects.Add(statusEffect);
        statusEffect.Setup(m_character);
        statusEffect.ResetTime();
        return statusEffect;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }
}

public static class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows }
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}
