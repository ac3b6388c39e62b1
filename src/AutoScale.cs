/*
 * Rescales NorseDemigods gameplay values by skill-tree rank at play time. Install gathers the
 * passive, ability and Harvest classes named by the tree definitions. It then uses Harmony
 * transpilers to wrap matching static config reads, writes of chop or pickaxe damage, and writes
 * of a tool tier, each with a call back into this class; those calls read the local god's tree and
 * current ranks when they run. The entries dictionary must hold a class's fields before that
 * class's methods are patched, because the config transpiler only wraps registered keys. Install
 * then sets the BoostMode of automatic Upgrade and Keystone nodes, which BoostFactor,
 * CooldownFactor and the tooltip texts read later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    /// <summary>
    /// Automatic scaling: the ND config values read by the passives used in
    /// the tree are adjusted at runtime by the passive's rank, ability power,
    /// duration or cooldown by its Upgrade node and its Keystone, and resource
    /// damage and tool tier of harvesting abilities by the Harvest nodes.
    /// No ND file is modified.
    /// </summary>
    internal static class AutoScale
    {
        /// <summary>
        /// Scaled config fields keyed "Class.Field". PatchConfigReads fills it, the transpilers
        /// read it at patch time to decide what to wrap, and ScaleF/ScaleI read it at runtime.
        /// </summary>
        static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Ability classes with at least one Power entry; Install uses this set to give their
        /// Upgrade node the Power mode.
        /// </summary>
        static readonly HashSet<string> powerClasses = new HashSet<string>();
        /// <summary>
        /// Ability classes with at least one Duration entry; they get the Duration mode when they
        /// have no Power entry.
        /// </summary>
        static readonly HashSet<string> durationClasses = new HashSet<string>();
        /// <summary>
        /// AbilityCooldown value of each ability class, captured once during Install and returned
        /// by Cooldown.
        /// </summary>
        static readonly Dictionary<string, float> cooldowns = new Dictionary<string, float>();

        // What a scaled config value stands for.
        enum Kind { Passive, Power, Duration }

        /// <summary>
        /// Per-field scaling record. Class names the tree node whose rank drives it, and Kind picks
        /// between the passive rank fraction and the Upgrade/Keystone boost.
        /// </summary>
        sealed class Entry
        {
            public string Class;
            public Kind Kind;
            public float Neutral;   // passive: tree-less ND value for this field
            /// <summary>
            /// Chooses ScaleI over ScaleF in ConfigTranspiler so the inserted call matches the type
            /// on the stack.
            /// </summary>
            public bool IsInt;
        }

        // Passive value fields of the node itself: durations, ranges, chances,
        // prefab and sprite names, protocol flags and the like are not strengths.
        static readonly Regex PassiveSkip = new Regex("Cooldown|Interval|Delay|Period|WarmUp|Time|Threshold|Trigger|Radius|Range|Distance|Penalty|Divisor|List|Prefab|CustomData|DataVersion|BUFF_|FIRE_|Forbid|Prevent|Display|Replace|Enable|Play|BoltSpeed|Seek", RegexOptions.Compiled);
        /// <summary>
        /// A field counts as Power only if it matches PowerMatch and not PowerSkip. The lookbehind
        /// in PowerSkip lets the Range inside TeleportRangeAt through, while other names containing
        /// Range are still skipped.
        /// </summary>
        static readonly Regex PowerMatch = new Regex("Damage|Heal|HealthAt|HealthRestored|HealthRegeneration|HealthPointsPer|^Bonus|StaminaRegeneration|CultivatingSpeed|TeleportRangeAt", RegexOptions.Compiled);
        /// <summary>
        /// Duration is listed here, so no field can be both Power and Duration; such names fall
        /// through to the duration check.
        /// </summary>
        static readonly Regex PowerSkip = new Regex("Delay|Radius|(?<!Teleport)Range|Interval|Start|End|Time|Peak|Threshold|Resource|Trees|Ores|Mine|Taken|Trigger|Velocity|Chance|Fraction|Ratio|Cap|Reset|Coefficient|Capsule|Infused|Loss|Limit|MinHealth|PerStar|Fed|Reflect|Duration", RegexOptions.Compiled);
        static readonly Regex DurationMatch = new Regex("Duration", RegexOptions.Compiled);
        /// <summary>
        /// Filters out Duration-named fields that should not be lengthened by the boost.
        /// </summary>
        static readonly Regex DurationSkip = new Regex("Fx|Attack|Rest|Min|Max|Phase|Pull|Peak|Infused", RegexOptions.Compiled);

        /// <summary>
        /// Order matters: config reads are registered and patched first, then unscaled passives are
        /// capped, then modes are assigned from the sets filled while patching.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            Assembly nd = typeof(Demigod).Assembly;
            var passives = new HashSet<string>();
            var abilities = new HashSet<string>();
            var harvests = new HashSet<string>();
            foreach (var god in TreeDefs.Trees.Values)
                foreach (var n in god.Nodes)
                {
                    // Passive and Ability nodes take part only when Auto; Harvest nodes always do.
                    if (n.Auto && n.Kind == NodeKind.Passive) passives.Add(n.AttributeClass);
                    if (n.Auto && n.Kind == NodeKind.Ability) abilities.Add(n.AbilityClass);
                    if (n.Kind == NodeKind.Harvest) harvests.Add(n.AbilityClass);
                }

            // These counts feed only the summary log line.
            int configPatched = 0, harvestPatched = 0, gatePatched = 0;
            foreach (string cls in passives)
                configPatched += PatchConfigReads(harmony, nd.GetType("NorseDemigods.Attributes." + cls), cls, false);
            foreach (string cls in abilities)
                configPatched += PatchConfigReads(harmony, nd.GetType("NorseDemigods.Abilities." + cls), cls, true);
            foreach (string cls in harvests)
                harvestPatched += PatchHarvest(harmony, nd.GetType("NorseDemigods.Abilities." + cls), cls);
            // Tool tier depends on the Harvest node.
            foreach (string cls in abilities.Concat(harvests).Distinct())
                gatePatched += PatchToolTier(harmony, nd.GetType("NorseDemigods.Abilities." + cls));

            // Classes that got at least one Passive entry. An Auto passive missing from this set
            // has nothing that ranks could change, so its MaxRank drops to 1.
            var scaled = new HashSet<string>(entries.Values.Where(e => e.Kind == Kind.Passive).Select(e => e.Class));
            foreach (var god in TreeDefs.Trees.Values)
                foreach (var n in god.Nodes.Where(x => x.Auto && x.Kind == NodeKind.Passive && !scaled.Contains(x.AttributeClass)))
                    n.MaxRank = 1;

            foreach (var god in TreeDefs.Trees.Values)
                foreach (var up in god.Nodes.Where(x => x.Auto && (x.Kind == NodeKind.Upgrade || x.Kind == NodeKind.Keystone)))
                {
                    // Keystones with a cast signature get no automatic boost.
                    if (up.Kind == NodeKind.Keystone && up.Sig != null && up.Sig.OnCast) { up.Mode = BoostMode.None; continue; }
                    bool hasPower = powerClasses.Contains(up.AbilityClass);
                    bool hasDuration = durationClasses.Contains(up.AbilityClass);
                    bool hasCooldown = Cooldown(up.AbilityClass) > 0;
                    // The priority is Power, then Duration, then Cooldown. An ability with no
                    // power, duration or cooldown field still falls to Cooldown.
                    BoostMode preferred = hasPower ? BoostMode.Power : hasDuration ? BoostMode.Duration : BoostMode.Cooldown;
                    // Example: an ability with a Damage field and AbilityCooldown 30 gets Power on
                    // its Upgrade and Cooldown on its Keystone; with no cooldown, both get Power.
                    if (up.Kind == NodeKind.Upgrade) up.Mode = preferred;
                    // Keystones cut the cooldown wherever the ability has one.
                    else up.Mode = hasCooldown && preferred != BoostMode.Cooldown ? BoostMode.Cooldown : preferred;
                }
            Plugin.Log.LogInfo(string.Format("[AutoScale] {0} ND values ranked across {1} passives and {2} abilities ({3} methods); resource damage gated in {4} methods; tool tier gated in {5}.", entries.Count, passives.Count, abilities.Count, configPatched, harvestPatched, gatePatched));
        }

        // ---------------------------------------------------------------------
        // 1. Config reads: every cast (or tick) reads the live ND config object,
        //    so rewriting those static reads with ScaleF/ScaleI applies the
        //    current ranks.
        // ---------------------------------------------------------------------
        static int PatchConfigReads(Harmony harmony, Type type, string cls, bool isAbility)
        {
            // A missing class is reported but does not stop Install.
            if (type == null) { Plugin.Log.LogWarning("[AutoScale] " + cls + " not found in NorseDemigods"); return 0; }

            // DeclaredOnly limits the scan to fields defined on this class itself; inherited
            // config fields are not registered.
            foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Only ConfigEntry<float> and ConfigEntry<int> fields can be scaled; other entry
                // types are ignored.
                if (!f.FieldType.IsGenericType || f.FieldType.GetGenericTypeDefinition() != typeof(ConfigEntry<>)) continue;
                Type vt = f.FieldType.GetGenericArguments()[0];
                if (vt != typeof(float) && vt != typeof(int)) continue;
                string name = f.Name;
                string key = cls + "." + name;
                if (isAbility)
                {
                    // AbilityCooldown never becomes an entry, so its reads stay unwrapped. Only
                    // its value is stored, and a conversion failure leaves it unset for the
                    // fallback further down.
                    if (name == "AbilityCooldown")
                    {
                        try { cooldowns[cls] = Convert.ToSingle(((ConfigEntryBase)f.GetValue(null)).BoxedValue); } catch { }
                    }
                    else if (PowerMatch.IsMatch(name) && !PowerSkip.IsMatch(name))
                    {
                        // Power entries get no Neutral value, because they are multiplied by
                        // BoostFactor rather than blended towards a neutral.
                        entries[key] = new Entry { Class = cls, Kind = Kind.Power, IsInt = vt == typeof(int) };
                        powerClasses.Add(cls);
                    }
                    else if (DurationMatch.IsMatch(name) && !DurationSkip.IsMatch(name))
                    {
                        entries[key] = new Entry { Class = cls, Kind = Kind.Duration, IsInt = vt == typeof(int) };
                        durationClasses.Add(cls);
                    }
                }
                else if (!PassiveSkip.IsMatch(name))
                {
                    // If the value cannot be read or converted, 0 is used; NeutralFor only looks
                    // at its size for Modifier and Multiplier fields.
                    float neutral = 0f;
                    try { neutral = Convert.ToSingle(((ConfigEntryBase)f.GetValue(null)).BoxedValue); } catch { }
                    entries[key] = new Entry { Class = cls, Kind = Kind.Passive, Neutral = NeutralFor(name, neutral), IsInt = vt == typeof(int) };
                }
            }
            // Fallback when no AbilityCooldown value was captured above, with 0 as the default.
            if (isAbility && !cooldowns.ContainsKey(cls))
                cooldowns[cls] = Nd.Cfg(type, "AbilityCooldown", 0f);

            int patched = 0;
            var transpiler = new HarmonyMethod(typeof(AutoScale), nameof(ConfigTranspiler));
            foreach (var m in AllMethods(type))
            {
                // SetupConfigs is never patched, so config reads inside it stay unscaled.
                if (m.Name == "SetupConfigs") continue;
                // Only methods containing an ldsfld of a registered field are patched, which keeps
                // unrelated methods untouched.
                if (!ReadsOurConfig(m)) continue;
                // A failed patch is logged and skipped; the other methods of the class are still
                // patched.
                try { harmony.Patch(m, transpiler: transpiler); patched++; }
                catch (Exception e) { Plugin.Log.LogWarning("[AutoScale] " + type.Name + "." + m.Name + ": " + e.Message); }
            }
            return patched;
        }

        // ---------------------------------------------------------------------
        // 2. Neutral value of a passive field, the value rank 0 scales towards:
        //    bonuses are additive (0), modifiers and multipliers are 1 or 100.
        // ---------------------------------------------------------------------
        static float NeutralFor(string field, float value)
        {
            // Bonus is tested first, so a name containing both Bonus and Multiplier gets neutral
            // 0.
            if (field.Contains("Bonus")) return 0f;
            if (field.Contains("Modifier") || field.Contains("Multiplier"))
                return Mathf.Abs(value) >= 10f ? 100f : 1f;   // percent-style vs factor-style
            return 0f;
        }

        // ---------------------------------------------------------------------
        // 3. Harvest: resource damage (chop/pickaxe output) of the wood and
        //    pickaxe casts is the rank fraction of the max percent.
        // ---------------------------------------------------------------------
        static int PatchHarvest(Harmony harmony, Type type, string cls)
        {
            // Unlike PatchConfigReads, a missing class is skipped without a warning.
            if (type == null) return 0;
            int patched = 0;
            var transpiler = new HarmonyMethod(typeof(AutoScale), nameof(HarvestTranspiler));
            foreach (var m in AllMethods(type))
            {
                // Only methods that store into m_chop or m_pickaxe are patched.
                if (!WritesResourceDamage(m)) continue;
                try { harmony.Patch(m, transpiler: transpiler); patched++; }
                catch (Exception e) { Plugin.Log.LogWarning("[AutoScale] harvest " + type.Name + "." + m.Name + ": " + e.Message); }
            }
            return patched;
        }

        // ---------------------------------------------------------------------
        // 4. Tool tier: abilities handed out by the tree need their Harvest
        //    node at rank >= 1, otherwise the tier is -1. Abilities without any
        //    nodes keep their original tiers.
        // ---------------------------------------------------------------------
        static int PatchToolTier(Harmony harmony, Type type)
        {
            if (type == null) return 0;
            int patched = 0;
            var transpiler = new HarmonyMethod(typeof(AutoScale), nameof(ToolTierTranspiler));
            foreach (var m in AllMethods(type))
            {
                // Matches a store into either HitData.m_toolTier or the item's shared m_toolTier.
                bool found = Body(m).Any(i => i.Key == OpCodes.Stfld && i.Value is FieldInfo f && (f == hitTier || f == sharedTier));
                if (!found) continue;
                try { harmony.Patch(m, transpiler: transpiler); patched++; }
                catch (Exception e) { Plugin.Log.LogWarning("[AutoScale] tool tier " + type.Name + "." + m.Name + ": " + e.Message); }
            }
            return patched;
        }

        /// <summary>
        /// Returns the non-abstract, non-generic methods declared on the class and on its directly
        /// nested types, one level deep; constructors are not included.
        /// </summary>
        static IEnumerable<MethodBase> AllMethods(Type type)
        {
            foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (!m.IsAbstract && !m.ContainsGenericParameters) yield return m;
            foreach (var nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                foreach (var m in nested.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (!m.IsAbstract && !m.ContainsGenericParameters) yield return m;
        }

        static IEnumerable<KeyValuePair<OpCode, object>> Body(MethodBase m)
        {
            // An unreadable body yields an empty sequence, so the method simply matches none of
            // the scans.
            try { return PatchProcessor.ReadMethodBody(m).ToList(); }
            catch { return Enumerable.Empty<KeyValuePair<OpCode, object>>(); }
        }

        static bool ReadsOurConfig(MethodBase m)
        {
            return Body(m).Any(i => i.Key == OpCodes.Ldsfld && i.Value is FieldInfo f && entries.ContainsKey(KeyOf(f)));
        }
        static bool WritesResourceDamage(MethodBase m)
        {
            return Body(m).Any(i => i.Key == OpCodes.Stfld && i.Value is FieldInfo f && (f == chop || f == pickaxe));
        }

        /// <summary>
        /// Walks out of nested types whose names start with "&lt;", so a field declared in one of
        /// them maps to the outer class key. A null type gives ".Field", which matches no entry.
        /// </summary>
        static string KeyOf(FieldInfo f)
        {
            Type t = f.DeclaringType;
            while (t != null && t.DeclaringType != null && t.Name.StartsWith("<")) t = t.DeclaringType;
            return (t != null ? t.Name : null) + "." + f.Name;
        }

        // Rewrite:  ldsfld ConfigEntry; callvirt/call get_Value
        //       ->  ldsfld ConfigEntry; callvirt/call get_Value; ldstr key; call ScaleF/ScaleI
        static IEnumerable<CodeInstruction> ConfigTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var scaleF = AccessTools.Method(typeof(AutoScale), nameof(ScaleF));
            var scaleI = AccessTools.Method(typeof(AutoScale), nameof(ScaleI));
            // The loop stops one short of the end because each match inspects the following
            // instruction.
            for (int i = 0; i < list.Count - 1; i++)
            {
                if (list[i].opcode != OpCodes.Ldsfld || !(list[i].operand is FieldInfo f)) continue;
                string key = KeyOf(f);
                if (!entries.TryGetValue(key, out Entry entry)) continue;
                var getter = list[i + 1];
                // The scaling call is inserted only when get_Value directly follows the ldsfld;
                // any other pattern is left as is.
                if (getter.opcode != OpCodes.Callvirt && getter.opcode != OpCodes.Call) continue;
                if (!(getter.operand is MethodInfo gm) || gm.Name != "get_Value") continue;
                // The value from get_Value stays on the stack; pushing the key and calling
                // ScaleF(v, key) or ScaleI(v, key) replaces it with the scaled value.
                list.Insert(i + 2, new CodeInstruction(OpCodes.Ldstr, key));
                list.Insert(i + 3, new CodeInstruction(OpCodes.Call, entry.IsInt ? scaleI : scaleF));
                // Skips the getter and both inserted instructions so the same read is not wrapped
                // twice.
                i += 3;
            }
            return list;
        }

        // Rewrite:  stfld HitData.DamageTypes::m_chop|m_pickaxe
        //       ->  ldstr "<harvesting ability>"; call AutoScale.Harvest; call AutoScale.SetChop|SetPickaxe
        static IEnumerable<CodeInstruction> HarvestTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var list = instructions.ToList();
            Type t = original.DeclaringType;
            while (t != null && t.DeclaringType != null && t.Name.StartsWith("<")) t = t.DeclaringType;
            // The outer class name is the key Harvest uses to find the Harvest node.
            string cls = t != null ? t.Name : "";
            var harvest = AccessTools.Method(typeof(AutoScale), nameof(Harvest));
            var setChop = AccessTools.Method(typeof(AutoScale), nameof(SetChop));
            var setPick = AccessTools.Method(typeof(AutoScale), nameof(SetPickaxe));
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Stfld || !(list[i].operand is FieldInfo f)) continue;
                if (f != chop && f != pickaxe) continue;
                // The stfld is reused in place rather than removed, so any labels or blocks
                // attached to it stay valid. The DamageTypes address and the value it would have
                // consumed remain on the stack for SetChop or SetPickaxe's ref parameter.
                list[i].opcode = OpCodes.Ldstr;
                list[i].operand = cls;
                list.Insert(i + 1, new CodeInstruction(OpCodes.Call, harvest));
                list.Insert(i + 2, new CodeInstruction(OpCodes.Call, f == chop ? setChop : setPick));
                // Skips the two inserted calls.
                i += 2;
            }
            return list;
        }

        public static float ScaleF(float v, string key)
        {
            if (!entries.TryGetValue(key, out Entry e)) return v;
            if (e.Kind == Kind.Passive)
            {
                float fraction = PassiveFraction(e.Class);
                // Blends linearly from the neutral value to the ND value. Example: a Bonus of 30
                // at fraction 1/3 gives 0 + 30 × 1/3 = 10; a Modifier of 1.3 at 2/3 gives 1 + 0.3
                // × 2/3 = 1.2. A fraction of 1 or more returns the ND value unchanged, so it is
                // never exceeded.
                return fraction >= 1f ? v : e.Neutral + (v - e.Neutral) * fraction;
            }
            // Power and Duration entries are multiplied by the boost from the Upgrade and Keystone
            // nodes.
            return v * BoostFactor(e.Class, e.Kind == Kind.Power ? BoostMode.Power : BoostMode.Duration);
        }

        public static int ScaleI(int v, string key)
        {
            if (!entries.TryGetValue(key, out Entry e)) return v;
            if (e.Kind == Kind.Passive)
            {
                // Ints (durations, counts) round: keep at least one step when
                // the fraction is above zero and the real value differs.
                float fraction = PassiveFraction(e.Class);
                if (fraction >= 1f) return v;
                int neutral = Mathf.RoundToInt(e.Neutral);
                int scaled = Mathf.RoundToInt(neutral + (v - neutral) * fraction);
                // Example: v = 2, neutral 0, fraction 0.2 rounds to 0, so it is bumped to 1. For v
                // = -1 the bump goes to -1, always one step towards v.
                if (fraction > 0f && scaled == neutral && v != neutral) scaled = neutral + Math.Sign(v - neutral);
                return scaled;
            }
            // The boosted int is rounded. Example: 7 × 1.3 = 9.1 gives 9.
            return Mathf.RoundToInt(v * BoostFactor(e.Class, e.Kind == Kind.Power ? BoostMode.Power : BoostMode.Duration));
        }

        // Preview state: while a slot is being described, that slot's class and
        // rank are read from here instead of from Progress.
        static string previewClass;
        /// <summary>
        /// A value of -1 means no preview. WithPreview sets these two fields together and resets
        /// them in finally.
        /// </summary>
        static int previewRank = -1;

        // ---------------- damage of harvesting ----------------

        static float lastHarvestLog;

        public static float Harvest(float v, string cls)
        {
            // Zero or negative damage passes through untouched and is not logged.
            if (v <= 0f) return v;
            GodTree god = TreeDefs.For(Nd.LocalGod());
            NodeDef n = god?.Find(NodeKind.Harvest, cls);
            // An ability without a Harvest node in the local god's tree keeps its full resource
            // damage.
            if (n == null) return v;
            int r = previewClass == cls && previewRank >= 0 ? previewRank : Progress.RankOf(god.God, n.Id);
            // Example: with a max percent of 60 and rank 2, HarvestPercent is 40, so 50 resource
            // damage becomes 20.
            float scaled = v * HarvestPercent(r) / 100f;
            // Logging is throttled to one line every half second and is skipped while a tooltip
            // preview is running.
            if (previewClass == null && Time.time - lastHarvestLog > 0.5f)
            {
                lastHarvestLog = Time.time;
                Plugin.Debug($"[Harvest] {cls}: resource damage {v:0.#} -> {scaled:0.#} ({n.Name} rank {r}/3)");
            }
            return scaled;
        }

        public static void SetChop(ref HitData.DamageTypes d, float v)
        {
            d.m_chop = v;
            // With HarvestBothResources on, the other resource damage is raised to at least v but
            // never lowered. Example: chop 20 and pickaxe 5 becomes pickaxe 20.
            if (Plugin.HarvestBothResources.Value && v > d.m_pickaxe) d.m_pickaxe = v;
        }
        public static void SetPickaxe(ref HitData.DamageTypes d, float v)
        {
            d.m_pickaxe = v;
            if (Plugin.HarvestBothResources.Value && v > d.m_chop) d.m_chop = v;
        }

        /// <summary>
        /// These handles are compared by reference in the scanners and transpilers to recognise the
        /// stores to rewrite.
        /// </summary>
        static readonly FieldInfo hitTier = AccessTools.Field(typeof(HitData), "m_toolTier");
        static readonly FieldInfo sharedTier = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_toolTier");
        static readonly FieldInfo chop = AccessTools.Field(typeof(HitData.DamageTypes), "m_chop");
        static readonly FieldInfo pickaxe = AccessTools.Field(typeof(HitData.DamageTypes), "m_pickaxe");

        // Tool tier: abilities handed out by the tree only work with the
        // Harvest node at rank >= 1, otherwise the tier is -1. Abilities
        // without any nodes keep their original tiers.
        static IEnumerable<CodeInstruction> ToolTierTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var list = instructions.ToList();
            Type t = original.DeclaringType;
            while (t != null && t.DeclaringType != null && t.Name.StartsWith("<")) t = t.DeclaringType;
            string cls = t != null ? t.Name : "";
            var tierFn = AccessTools.Method(typeof(AutoScale), nameof(ToolTier));
            for (int i = 0; i < list.Count; i++)
            {
                // stfld m_toolTier -> ldstr cls; call ToolTier; stfld m_toolTier
                if (list[i].opcode != OpCodes.Stfld || !(list[i].operand is FieldInfo f)) continue;
                if (f != hitTier && f != sharedTier) continue;
                // As in HarvestTranspiler, the stfld is turned into ldstr so its labels survive.
                // The target object and the tier stay on the stack, ToolTier replaces the tier,
                // and the new stfld performs the store.
                list[i].opcode = OpCodes.Ldstr;
                list[i].operand = cls;
                list.Insert(i + 1, new CodeInstruction(OpCodes.Call, tierFn));
                list.Insert(i + 2, new CodeInstruction(OpCodes.Stfld, f));
                i += 2;
            }
            return list;
        }

        public static int ToolTier(int v, string cls)
        {
            GodTree god = TreeDefs.For(Nd.LocalGod());
            // Returning the tier unchanged here is what lets abilities outside the local tree keep
            // their own tiers.
            if (god == null || god.ForAbility(cls) == null) return v;
            NodeDef n = god.Find(NodeKind.Harvest, cls);
            // Example: an ability in the tree with its Harvest node at rank 0, or with no Harvest
            // node at all, gets tier -1.
            if (n == null || Progress.RankOf(god.God, n.Id) <= 0) return -1;
            return v;
        }

        // Resource damage percent at a rank: <harvestMax> * (rank / 3).
        public static float HarvestPercent(int rank) =>
            Mathf.Clamp(Plugin.HarvestMaxPercent.Value, 0f, 100f) * Mathf.Clamp(rank, 0, 3) / 3f;

        // Fraction of a passive's full ND effect at its current (or previewed)
        // rank, times the passive factor; passives outside the tree keep it all.
        static float PassiveFraction(string cls)
        {
            GodTree god = TreeDefs.For(Nd.LocalGod());
            NodeDef n = god?.ForAttribute(cls);
            // Falls back to a max rank of 3 when the node is missing or its MaxRank is not
            // positive.
            int maxRank = n != null && n.MaxRank > 0 ? n.MaxRank : 3;
            if (previewClass == cls && previewRank >= 0)
                return Mathf.Clamp01((float)previewRank / maxRank) * Plugin.PassiveFactor;
            if (n == null || !n.Auto) return 1f;
            int rank = Mathf.Clamp(Progress.RankOf(god.God, n.Id), 0, maxRank);
            // Example: rank 2 of 3 with PassiveFactor 0.9 gives 0.6. Results at or above 1 leave
            // the value unscaled in ScaleF and ScaleI.
            return (float)rank / maxRank * Plugin.PassiveFactor;
        }

        /// <summary>
        /// These are the config percentages times UpgradeFactor; callers divide by 100 where a
        /// ratio is needed.
        /// </summary>
        static float UpgradeStep => Plugin.AutoUpgradeStep.Value * Plugin.UpgradeFactor;
        static float UpgradeCooldownCut => Plugin.AutoUpgradeCooldownCut.Value * Plugin.UpgradeFactor;
        static float KeystoneBonus => Plugin.AutoKeystoneBonus.Value * Plugin.UpgradeFactor;
        static float KeystoneCooldownCut => Plugin.AutoKeystoneCooldownCut.Value * Plugin.UpgradeFactor;

        // Multiplier on an ability's power (damage, healing, summons, bonuses)
        // or duration for the class's Upgrade node and keystone.
        static float BoostFactor(string cls, BoostMode mode)
        {
            GodTree god = TreeDefs.For(Nd.LocalGod());
            NodeDef up = god?.Find(NodeKind.Upgrade, cls);
            if (up == null || !up.Auto) return 1f;
            NodeDef ke = god.Find(NodeKind.Keystone, cls);
            // A preview rank replaces only the Upgrade rank; the Keystone always counts with its
            // real rank.
            int r = previewClass == cls && previewRank >= 0 ? previewRank : Progress.RankOf(god.God, up.Id);
            float factor = 1f;
            if (up.Mode == mode) factor += UpgradeStep * r / 100f;
            if (ke != null && ke.Mode == mode && Progress.RankOf(god.God, ke.Id) > 0)
                factor += KeystoneBonus / 100f;
            return factor;
        }

        /// <summary>
        /// Returns 0 for classes not captured during Install, which Install treats as having no
        /// cooldown.
        /// </summary>
        public static float Cooldown(string cls) => cooldowns.TryGetValue(cls, out float v) ? v : 0f;

        // Cooldown multiplier (lower = faster) for the class's Upgrade node and
        // keystone, each counted only when its mode is Cooldown.
        public static float CooldownFactor(string cls)
        {
            GodTree god = TreeDefs.For(Nd.LocalGod());
            NodeDef up = god?.Find(NodeKind.Upgrade, cls);
            if (up == null || !up.Auto) return 1f;
            NodeDef ke = god.Find(NodeKind.Keystone, cls);
            float cut = 0f;
            if (up.Mode == BoostMode.Cooldown) cut += UpgradeCooldownCut * Progress.RankOf(god.God, up.Id) / 100f;
            if (ke != null && ke.Mode == BoostMode.Cooldown && Progress.RankOf(god.God, ke.Id) > 0) cut += KeystoneCooldownCut / 100f;
            // Clamped so a cooldown never drops below 10% of its base value. Example: a cut of 8
            // at rank 3 plus a Keystone cut of 20 gives 1 - 0.44 = 0.56.
            return Mathf.Clamp(1f - cut, 0.1f, 1f);
        }

        // Tooltip line of an Upgrade node at rank r.
        public static string UpgradeText(NodeDef up, string name, int r)
        {
            float step = UpgradeStep;
            switch (up.Mode)
            {
                case BoostMode.Power:
                    return string.Format("{0} is <color=#F0AA3C>+{1:0.#}%</color> stronger (its damage, healing, summon health or bonuses).", name, step * r);
                case BoostMode.Duration:
                    return string.Format("{0} lasts <color=#F0AA3C>+{1:0.#}%</color> longer.", name, step * r);
                // This branch covers both Cooldown and None modes.
                default:
                    return string.Format("{0} cooldown <color=#F0AA3C>-{1:0.#}%</color>.", name, UpgradeCooldownCut * r);
            }
        }

        // Tooltip line of a Keystone node.
        public static string KeystoneText(NodeDef key, string name)
        {
            switch (key.Mode)
            {
                case BoostMode.Duration:
                    return string.Format("{0} lasts an extra <color=#F0AA3C>+{1:0.#}%</color>.", name, KeystoneBonus);
                case BoostMode.Cooldown:
                    return string.Format("{0} cooldown <color=#F0AA3C>-{1:0.#}%</color> (never below 1s).", name, KeystoneCooldownCut);
                // This branch covers both Power and None modes.
                default:
                    return string.Format("{0} gets an extra <color=#F0AA3C>+{1:0.#}%</color> strength (damage, healing or bonuses).", name, KeystoneBonus);
            }
        }

        // Effects of one class at a given rank instead of its equipped one.
        public static string PreviewAttribute(string god, string cls, int rank)
        {
            Demigod dg = Nd.LocalDemigod();
            DemigodAttribute attr = dg == null ? null : Gating.FindAttribute(dg, cls);
            // Returns an empty string when there is no local demigod or the attribute cannot be
            // found.
            if (attr == null) return "";
            return WithPreview(cls, rank, () => attr.GetTooltip());
        }

        public static string PreviewAbility(string cls, int rank)
        {
            Demigod dg = Nd.LocalDemigod();
            if (dg?.Abilities == null) return "";
            // Matches the ability by the runtime type name, the same name used as the tree class.
            DemigodAbility ability = dg.Abilities.Values.FirstOrDefault(a => a != null && a.GetType().Name == cls);
            if (ability == null) return "";
            return WithPreview(cls, rank, () => ability.GetTooltip());
        }

        static string WithPreview(string cls, int rank, Func<string> get)
        {
            // A negative rank disables the override, so the tooltip shows the live ranks.
            previewClass = rank >= 0 ? cls : null;
            previewRank = rank;
            // Any exception from the tooltip yields an empty string, and finally clears the
            // preview so later gameplay reads use the stored ranks again.
            try { return "<color=#A69A85>" + get() + "</color>"; }
            catch { return ""; }
            finally { previewClass = null; previewRank = -1; }
        }
    }
}
