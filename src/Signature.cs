using UnityEngine;

namespace PeltaLix.DemigodTree
{
    // One magnitude on every signature, with a per-effect unit.
    // Amount  eitr/heal/stamina back per cast, or % of the matching speed and regen for the after effects.
    // Seconds how long an after effect lasts.
    // Every magnitude is multiplied by Plugin.UpgradeFactor and by Plugin.SignatureStrength (0-300%).
    internal sealed class Signature
    {
        public string    Upgrade;
        public string    Keystone;
        public SigEffect Effect;
        public float     Amount;
        public float     Seconds;

        /// <summary>
        /// The strength is clamped to 0–300 percent, so 0 turns every signature off. Example:
        /// Amount 10, UpgradeFactor 1.5, strength 150 gives 22.5.
        /// </summary>
        public float ScaledAmount => Amount * Plugin.UpgradeFactor *
            Mathf.Clamp(Plugin.SignatureStrength.Value, 0f, 300f) / 100f;

        /// <summary>
        /// True for every effect except None.
        /// </summary>
        public bool OnCast => Effect != SigEffect.None;

        public string Describe(string ability)
        {
            // The percent sign depends on enum order: Haste and every member after it are shown as
            // percentages.
            string n = TreeDefs.Orange(ScaledAmount.ToString("0.#") + (Effect >= SigEffect.Haste ? "%" : ""));
            string s = TreeDefs.Orange(Seconds.ToString("0.#") + "s");
            // The cooldown shown is the one OnCast keeps between instant restores.
            string cool = " (at most once every " + Signatures.InstantCooldown.ToString("0.#") + "s)";
            switch (Effect)
            {
                case SigEffect.Eitr:    return "Casting " + ability + " gives back " + n + " eitr" + cool + ".";
                case SigEffect.Heal:    return "Casting " + ability + " heals you for " + n + cool + ".";
                case SigEffect.Stamina: return "Casting " + ability + " gives back " + n + " stamina" + cool + ".";
                case SigEffect.Haste:   return "After casting " + ability + " you move " + n + " faster for " + s + ".";
                case SigEffect.Regen:   return "After casting " + ability + " your health regenerates " + n + " faster for " + s + ".";
                case SigEffect.Vigor:   return "After casting " + ability + " your stamina regenerates " + n + " faster for " + s + ".";
                case SigEffect.Focus:   return "After casting " + ability + " your eitr regenerates " + n + " faster for " + s + ".";
            }
            // None and any effect not listed give empty text.
            return "";
        }
    }

    /// <summary>Below Haste the effects are instant; Haste and after are timed buffs.</summary>
    internal enum SigEffect { None, Eitr, Heal, Stamina, Haste, Regen, Vigor, Focus }
}
