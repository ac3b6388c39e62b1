/*
 * Scales NorseDemigods' damage, healing and summon modifiers by stats read from Path of
 * Valheiman's passive tree, lets claw weapons swing with the claw animation for any demigod, and
 * can log each hit the local player lands. Bind registers every config entry and parses the stat
 * rules. Start then patches the claw and hit-log hooks, binds PoV's Stats.Get through reflection,
 * and puts postfixes on NorseDemigods.Helper's three modifier methods. On each damage call the
 * postfix finds the calling ability on the stack, looks up its route, and multiplies the result by
 * a factor. That factor comes from PoV's scoped StatSet lookup or from a sum of named stats. PoV
 * reads are held for a short time in a shared cache, routes and scopes are cached by text or
 * sorted key, and every change applies only to the local player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    /// <summary>
    /// Built-in bridge between NorseDemigods and Path of Valheiman's passive tree.
    /// It multiplies NorseDemigods' own damage, healing and summon modifiers by whatever
    /// PoV's API reports.
    ///
    /// Three ways to read PoV (ScalingMode): "Scoped" asks PoV for DamagePct as it would apply
    /// to that one ability (spell / staff / scepter / weapon / bow and element rules count),
    /// "StatNames" adds up named stats, "ScopedPlusNamed" does both.
    ///
    /// Which stats and scope each ability uses comes from "Per-ability routes": use them
    /// to give, for example, an ability the Frost/Area tags so Frost nodes boost it, or to
    /// switch off an ability you do not want scaled.
    ///
    /// Claw swipe: NorseDemigods gives the dual-axe claw swing to Fenrir only. When this is on,
    /// swinging a claw weapon (Unarmed-skill weapon that deals mostly slash) plays the claw
    /// animation, chain and wide arc, while the damage stays what the weapon says. It only
    /// changes your own attacks and only for the duration of the swing.
    ///
    /// An optional hit log shows the numbers of every hit you land at three stages.
    /// </summary>
    internal static class PovBridge
    {
        /// <summary>
        /// Also used as the base id for the three Harmony instances in Start (plain, ".claws",
        /// ".hitlog"), and as the plugin key Start looks up in Chainloader to detect the standalone
        /// bridge, so both uses depend on this exact string.
        /// </summary>
        public const string Guid = "PeltaLix.DemigodsPovBridge";

        const string SecMain = "6 - PoV Bridge";
        const string SecRoutes = "7 - PoV Bridge Routes";
        const string SecDebug = "9 - Debug";

        /// <summary>
        /// Wraps Plugin.Log and prefixes every message with "[Bridge]". It is a static readonly
        /// field, so it is set before any static method here runs, including ParseRoute called from
        /// Bind.
        /// </summary>
        static readonly BridgeLog Log = new BridgeLog();

        static ConfigEntry<bool> cfgEnabled, cfgCapEnabled, cfgLogChanges, cfgLogAllStats, cfgLogHits;
        static ConfigEntry<bool> cfgLogRouting, cfgLogScoped, cfgLogValues, cfgClaws;
        static ConfigEntry<string> cfgUnit, cfgAlwaysStats, cfgHealingStats, cfgSummonStats;
        /// <summary>
        /// cfgMode and cfgCritMode are compared elsewhere as exact strings ("StatNames",
        /// "ScopedPlusNamed", "ExpectedValue"), so the accepted values declared in Bind must keep
        /// these spellings.
        /// </summary>
        static ConfigEntry<string> cfgAttributeRoute, cfgUnknownRoute, cfgMode, cfgCritMode, cfgExtraClaws;
        /// <summary>
        /// One route entry per ability name. It is filled in Bind for KnownAbilities and lazily by
        /// BindAbilityRoute for any other ability met at runtime, so the same name always yields
        /// the same entry.
        /// </summary>
        static readonly Dictionary<string, ConfigEntry<string>> abilityRoutes
            = new Dictionary<string, ConfigEntry<string>>(StringComparer.Ordinal);

        /// <summary>
        /// Rebuilt as new lists by ParseAll whenever DamageStats, HealingStats or SummonStats
        /// change; readers take the current list reference on each call.
        /// </summary>
        static List<Rule> alwaysRules = new List<Rule>(), healingRules = new List<Rule>(), summonRules = new List<Rule>();
        static ConfigEntry<float> cfgMaxBonus;

        static Func<string, float> povGet;            // Valheiman.Api.Stats.Get(string)
        /// <summary>
        /// Filled by ResolvePovApi from Stats.Names with case-insensitive lookup. When it stays
        /// null, WarnUnknownStats skips all checks; knownList keeps the order PoV gives, for the
        /// active-stats log in Tick.
        /// </summary>
        static HashSet<string> knownStats;
        static List<string> knownList;
        /// <summary>
        /// Set by Start only when at least one of the three NorseDemigods modifiers was hooked;
        /// Active, LogSkipped, ParseAll and Tick all check it.
        /// </summary>
        static bool ready;

        // Cached PoV reads (refreshed every CacheMs).
        static readonly Dictionary<string, KeyValuePair<int, float>> cache
            = new Dictionary<string, KeyValuePair<int, float>>();
        /// <summary>
        /// Window in milliseconds measured with Environment.TickCount: a stat read at tick 1000 is
        /// served from cache until tick 1199 and read again from PoV at tick 1200 or later.
        /// </summary>
        const int CacheMs = 200;

        /// <summary>
        /// Keyed by the exact route text with ordinal comparison, so "Frost, Area" and "Area,
        /// Frost" are parsed and stored separately. The cached Route objects are shared between
        /// calls and are not changed after parsing.
        /// </summary>
        static readonly Dictionary<string, Route> routeCache
            = new Dictionary<string, Route>(StringComparer.Ordinal);

        /// <summary>
        /// Shared description text appended to every route entry, including the ones
        /// BindAbilityRoute creates at runtime.
        /// </summary>
        const string RouteHelp =
            "Route(s) deciding which Path of Valheiman stats boost this ability. Combine several with commas (e.g. SpellElemental, Spears).\n"
            + "SpellElemental / SpellBlood = Magical + Elemental (or Blood) magic + Staves + Scepters damage. Staves / Scepters = Magical + only that group.\n"
            + "EquippedWeapon = the weapon you hold. Swords, Knives, Clubs, Polearms, Spears, Axes, Unarmed, Bows, Crossbows = that weapon's damage.\n"
            + "NoCategory = only the 'always' stats (Damage > Stats). Off = leave this ability exactly as NorseDemigods made it.\n"
            + "Scoped modes also accept element/delivery tags: Fire, Frost, Lightning, Poison, Spirit, Physical, Projectile, Area, Minion (e.g. 'SpellElemental, Frost, Area'). If no element tag is given, a best guess from the ability's name is used.";

        // ----------------------------------------------------------------- bind

        public static void Bind()
        {
            // Read on every modifier call and every claw swing, so switching it takes effect at
            // once. PatchHitLog reads it only during Start.
            cfgEnabled = Plugin.Sync(SecMain, "Enabled", false,
                "Built-in NorseDemigods + Path of Valheiman bridge: demigod abilities scale with "
                + "your PoV passive tree (damage, healing, summons), and claw weapons get the claw " +
                "swipe on every demigod. Needs Path of Valheiman. Stays off while the standalone " +
                "NorseDemigodsPovBridge mod is installed. Takes effect right away.");
            // Only ToFactor reads this: with Percent, a summed 12 becomes 0.12 before the floor
            // and cap are applied.
            cfgUnit = Plugin.Sync(SecMain, "StatUnit", "Fraction",
                new ConfigDescription(
                    "How Path of Valheiman reports its stat totals. 'Fraction' means 0.12 = +12% "
                    + "(confirmed for PoV 5.3.6). 'Percent' means 12 = +12%.",
                    new AcceptableValueList<string>("Fraction", "Percent")));

            // Scoped() reads this on each call, and StatNames is also used whenever the scoped
            // lookup could not be bound, whatever this says.
            cfgMode = Plugin.Sync(SecMain, "ScalingMode", "Scoped",
                new ConfigDescription(
                    "How the damage bonus is read from Path of Valheiman.\n"
                    + "Scoped = ask PoV for DamagePct as it would apply to that ability (spell/weapon/element-specific nodes count only where they fit). Route stat names other than DamagePct are not added on top. Falls back to StatNames if PoV's internals can't be reached.\n"
                    + "StatNames = add up the named stats of the ability's route (the original method; per-element bonuses are invisible to it).\n"
                    + "ScopedPlusNamed = Scoped, plus the route's named stats (use only if the log shows Scoped is missing weapon/spell-group nodes).\n"
                    + "Tip: with Diagnostics > LogScopedCompare on, the log shows both values per ability so you can compare.",
                    new AcceptableValueList<string>("StatNames", "Scoped", "ScopedPlusNamed")));
            // CritFactor honours this only in Scoped modes, because the StatNames path in
            // RoutedFactor never computes a crit factor.
            cfgCritMode = Plugin.Sync(SecMain, "CritMode", "Off",
                new ConfigDescription(
                    "Whether Path of Valheiman's crit stats raise ability damage (only in Scoped modes).\n"
                    + "Off = ignore crit. ExpectedValue = multiply damage by the average effect of crits, "
                    + "as PoV's own tooltips count it: 1 + CritChance x (1.5 + CritDamagePct - 1). It is "
                    + "a steady average, not random crits, and is applied after the cap.\n"
                    + "Leave it Off if PoV already rolls real crits on NorseDemigods hits (they would be "
                    + "counted twice).",
                    new AcceptableValueList<string>("Off", "ExpectedValue")));
            cfgCapEnabled = Plugin.Sync(SecMain, "CapBonus", true,
                "Cap the bonus this bridge adds to one ability. Keeps specialist builds from running away.");
            // ToFactor treats a negative value as 0; the range attached here already limits it to
            // 0..10.
            cfgMaxBonus = Plugin.Sync(SecMain, "MaxBonus", 1.5f,
                new ConfigDescription(
                    "Largest bonus the bridge may add when the cap is on (1.5 = +150%, i.e. at most x2.5 damage).",
                    new AcceptableValueRange<float>(0f, 10f)));
            // ParseAll turns this into alwaysRules. In Scoped modes only the DamagePct entry is
            // read through the scope, and every other name is read as a plain stat.
            cfgAlwaysStats = Plugin.Sync(SecMain, "DamageStats", "DamagePct:1",
                "Stats (name:weight, comma separated) added to EVERY routed ability, on top of its route's stats. Use for general damage.\nValid names include: DamagePct, MinionDamagePct, AttrSpirit, Dmg_Magical, Dmg_ElementalMagic, Dmg_BloodMagic, Dmg_Staves, Dmg_Scepters, Dmg_Swords, Dmg_Bows ...\nPer-element bonuses (fire/frost/lightning/poison/spirit damage) are NOT readable by name through Path of Valheiman's API.\nSet it empty to add nothing. If PoV already applies DamagePct to your demigod hits, remove DamagePct here to avoid counting it twice.");
            cfgHealingStats = Plugin.Sync(SecMain, "HealingStats", "HealingEffectPct:1",
                "Stats that boost demigod healing (Eir's abilities and similar).");
            cfgSummonStats = Plugin.Sync(SecMain, "SummonStats", "MinionDamagePct:1",
                "Extra stats that boost summon damage (wolves, golems, minions). They stack on top of the ability's own route, because NorseDemigods already folds the damage modifier into summons.");
            // ClawPrefix checks this on each swing, together with cfgEnabled, so no restart is
            // needed.
            cfgClaws = Plugin.Sync(SecMain, "ClawSwipe", true,
                "Give every claw weapon the slashing claw swipe (dual-axe animation, 4-hit chain, wide arc) whatever demigod you are. NorseDemigods only does this for Fenrir. A claw weapon here = an Unarmed-skill weapon that deals mostly slash damage. Only affects your own attacks. Takes effect on your next swing.");
            cfgExtraClaws = Plugin.Sync(SecMain, "ExtraClawWeapons", "",
                "Extra weapon prefab names (comma separated, e.g. FistMyModdedClaw) that should always get the claw swipe, even if they aren't mostly slash damage.");
            // SettingChanged fires only on later edits, so ParseExtraClaws is also called once
            // directly to load the value already stored.
            cfgExtraClaws.SettingChanged += (s, e) => { ParseExtraClaws(); };
            ParseExtraClaws();
            // Looked up on each attribute damage call; the text goes through ParseRoute's cache,
            // so an edit takes effect on the next hit.
            cfgAttributeRoute = Plugin.Sync(SecRoutes, "AttributeProcs", "Off",
                "Route for NorseDemigods' passive attribute damage (Bear Strength, Flame Body, Bloody Archer ...). Off = unchanged.\n" + RouteHelp);
            // Used whenever Identify returns neither "Ability" nor "Attribute"; no ability name is
            // passed on, so no element is guessed for these calls.
            cfgUnknownRoute = Plugin.Sync(SecRoutes, "UnknownCaller", "SpellElemental",
                "Route used when the bridge can't tell which ability asked for damage.\n" + RouteHelp);

            cfgLogChanges = Plugin.Sync(SecDebug, "BridgeLogFactorChanges", false,
                "Log the current multipliers and raw stat values whenever they change.");
            cfgLogAllStats = Plugin.Sync(SecDebug, "BridgeLogAllActiveStats", false,
                "Also log EVERY Path of Valheiman stat that is currently non-zero (whenever that list changes).");
            cfgLogRouting = Plugin.Sync(SecDebug, "BridgeLogRouting", false,
                "Log which route each ability used and its bonus (first time, and whenever it changes).");
            // PatchHitLog reads this only during Start, so a change during play neither adds nor
            // removes the hit-log patches.
            cfgLogHits = Plugin.Sync(SecDebug, "BridgeLogHits", false,
                "Log every hit you land, at three stages: as the attack launches it, as it arrives at the target (after other mods such as Path of Valheiman have changed it), and after the target's resistances and armor. Shows exactly where a damage number grows or shrinks. Needs a restart to turn on or off. Turn it off when you're done: it writes a line per stage per hit.");
            cfgLogScoped = Plugin.Sync(SecDebug, "BridgeLogScopedCompare", false,
                "For each ability, log what Path of Valheiman's scoped lookup returns (damage, unscoped damage, 'more' multiplier, crit) next to the named-stat sum. Used to check the Scoped modes before switching to them.");
            cfgLogValues = Plugin.Sync(SecDebug, "BridgeLogDamageValues", false,
                "For each ability, log the damage modifier NorseDemigods passed in and the value the bridge returned (and calls it ignored, with the reason). Used to find out why a tooltip or hit doesn't change.");

            // Creates the route entries for all known abilities up front, so they appear in the
            // config before any of them is cast.
            foreach (string n in KnownAbilities) BindAbilityRoute(n);

            // Must run after the three stat entries above are bound, since ParseAll reads their
            // values; the handlers below re-parse on every later edit.
            ParseAll();
            cfgAlwaysStats.SettingChanged += (s, e) => { ParseAll(); };
            cfgHealingStats.SettingChanged += (s, e) => { ParseAll(); };
            cfgSummonStats.SettingChanged += (s, e) => { ParseAll(); };
        }

        /// <summary>
        /// True only after Start has hooked at least one NorseDemigods modifier.
        /// </summary>
        public static bool Hooked { get { return ready; } }

        public static void Start()
        {
            // The standalone NorseDemigodsPovBridge mod would scale each ability twice and
            // apply the claw swipe twice.
            if (Chainloader.PluginInfos.ContainsKey(Guid))
            {
                // Returning here skips every patch, including the claw swipe and the hit log, so
                // only one bridge scales each ability.
                Log.LogInfo("The standalone NorseDemigodsPovBridge mod is installed, so the built-in " +
                            "bridge stays off. Remove that mod to use the built-in one.");
                return;
            }

            // The claw swipe needs no Path of Valheiman: it is a pure NorseDemigods bridge.
            // Patch it first, so it still works when PoV is absent.
            PatchClaws(new Harmony(Guid + ".claws"));
            // Patched before the PoV checks below, so the hit log, like the claw swipe, is
            // installed even when PoV is missing.
            PatchHitLog(new Harmony(Guid + ".hitlog"));

            // The damage bridge needs Path of Valheiman.
            if (!PovHalls.Installed)
            {
                // The warning appears only when the user has turned the bridge on; with it off, a
                // missing PoV is not reported.
                if (cfgEnabled.Value)
                {
                    Log.LogWarning("Enabled, but Path of Valheiman is not installed: only the claw swipe is active.");
                }
                return;
            }

            // Without Stats.Get no named stat can be read, so no modifier is hooked and ready
            // stays false.
            if (!ResolvePovApi()) return;

            Harmony harmony = new Harmony(Guid);
            // The three modifier methods are found on this type by name; a missing type leaves
            // ready false and the claw swipe still works.
            Type helper = AccessTools.TypeByName("NorseDemigods.Helper");
            if (helper == null)
            {
                Log.LogWarning("NorseDemigods.Helper not found. Bridge inactive.");
                return;
            }

            // Each Patch call adds 1 on success and 0 on failure, so patched counts the hooked
            // modifiers out of three.
            int patched = Patch(harmony, helper, "GetDamageModifier", "DamagePostfix");
            patched += Patch(harmony, helper, "GetHealingModifier", "HealingPostfix");
            patched += Patch(harmony, helper, "GetSummonDamageModifier", "SummonPostfix");
            ready = patched > 0;
            // Bound after ready so the scoped lookup is tried even when some modifiers failed; if
            // it fails, Scoped() returns false and the named-stat path is used.
            scopedReady = ResolveScoped();
            // Only a warning: the fallback itself happens through Scoped(), and a user who chose
            // StatNames loses nothing.
            if (!scopedReady && cfgMode.Value != "StatNames")
            {
                Log.LogWarning("ScalingMode=" + cfgMode.Value + " needs Path of Valheiman's scoped lookup, " +
                               "which could not be bound. Falling back to StatNames.");
            }

            // Reports the effective mode, so a Scoped setting without the scoped lookup shows as
            // StatNames.
            Log.LogInfo((cfgEnabled.Value ? "On" : "Off (turn on with 6 - PoV Bridge > Enabled)") + ": " +
                        patched + "/3 NorseDemigods modifiers hooked " +
                        "(mode=" + (Scoped() ? cfgMode.Value : "StatNames") +
                        ", scoped lookup " + (scopedReady ? "available" : "unavailable") +
                        ", unit=" + cfgUnit.Value +
                        ", cap=" + (cfgCapEnabled.Value ? "+" + (cfgMaxBonus.Value * 100f).ToString("0") + "%" : "off") + ").");

            // Checks the configured stat names against PoV's Names list once here; ParseAll
            // repeats the check on later edits.
            if (cfgEnabled.Value) WarnUnknownStats();
        }

        /// <summary>
        /// Binds Valheiman.Api.Stats.Get(string) as a typed delegate in povGet and, when the type
        /// exposes Names, loads the known stat names. Returns false, after logging, when the type
        /// or a Get with a float result is missing or binding throws.
        /// </summary>
        static bool ResolvePovApi()
        {
            try
            {
                Type apiType = AccessTools.TypeByName("Valheiman.Api.Stats");
                if (apiType == null)
                {
                    Log.LogWarning("Path of Valheiman API (Valheiman.Api.Stats) not found. " +
                                   "Is PathOfValheiman installed and up to date? Bridge inactive.");
                    return false;
                }

                // Asks for the overload with one string parameter; the return type is checked
                // next, since CreateDelegate needs it to be float.
                MethodInfo get = AccessTools.Method(apiType, "Get",
                    new Type[] { typeof(string) }, null);
                if (get == null || get.ReturnType != typeof(float))
                {
                    Log.LogWarning("Valheiman.Api.Stats.Get(string) -> float not found; PoV's API changed. Bridge inactive.");
                    return false;
                }
                // A direct delegate avoids reflection Invoke on every stat read; a non-static Get
                // would make CreateDelegate throw, which the outer catch turns into false.
                povGet = (Func<string, float>)get.CreateDelegate(typeof(Func<string, float>));

                PropertyInfo names = AccessTools.Property(apiType, "Names");
                // Names is optional: its absence or failure leaves knownStats null, and only the
                // unknown-name warnings are lost.
                try
                {
                    object raw = names == null ? null : names.GetValue(null, null);
                    IEnumerable it = raw as IEnumerable;
                    if (it != null)
                    {
                        knownStats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        knownList = new List<string>();
                        foreach (object o in it)
                        {
                            string s = o as string;
                            // Null and empty entries are skipped; the set ignores case, while the
                            // list keeps PoV's order for the active-stats log.
                            if (!string.IsNullOrEmpty(s)) { knownStats.Add(s); knownList.Add(s); }
                        }
                    }
                }
                catch (Exception) { knownStats = null; }
                return true;
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not bind Path of Valheiman API: " + e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Puts the named postfix on NorseDemigods.Helper.method(Player) and returns 1 on success
        /// or 0 after a warning, so Start can count successes.
        /// </summary>
        static int Patch(Harmony harmony, Type helper, string method, string postfixName)
        {
            try
            {
                // Only the overload taking one Player is patched; each postfix below has the same
                // Player owner plus ref __result signature.
                MethodInfo target = AccessTools.Method(helper, method, new Type[] { typeof(Player) }, null);
                if (target == null)
                {
                    Log.LogWarning("NorseDemigods.Helper." + method + "(Player) not found; NorseDemigods may have changed.");
                    return 0;
                }
                // The postfix is looked up by its string name among private static methods, so
                // renaming DamagePostfix, HealingPostfix or SummonPostfix breaks this lookup.
                MethodInfo post = typeof(PovBridge).GetMethod(postfixName,
                    BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, postfix: new HarmonyMethod(post));
                return 1;
            }
            catch (Exception e)
            {
                Log.LogWarning("Failed to patch " + method + ": " + e.GetBaseException().Message);
                return 0;
            }
        }

        // ------------------------------------------------------------- postfixes

        static void DamagePostfix(Player owner, ref float __result)
        {
            // Non-local players, a null owner, a disabled bridge or no hooks all leave
            // NorseDemigods' value untouched; LogSkipped only reports why.
            if (!Active(owner)) { LogSkipped(owner); return; }

            float before = __result;
            string ability;
            // Walks the call stack to find which NorseDemigods class asked; caller is "Ability",
            // "Attribute" or "", and ability receives the class name.
            string caller = Identify(out ability);
            string routeText;
            string label;
            if (caller == "Ability")
            {
                // BindAbilityRoute creates a config entry on first sight for an ability not in
                // KnownAbilities, so every ability has its own route.
                routeText = BindAbilityRoute(ability).Value;
                label = ability;
            }
            else if (caller == "Attribute")
            {
                routeText = cfgAttributeRoute.Value;
                label = ability + " (attribute)";
            }
            else
            {
                routeText = cfgUnknownRoute.Value;
                label = "(unknown caller)";
            }

            Route route = ParseRoute(routeText);
            // An Off route returns before any stat read; LogRoute still reports it with factor 1
            // so the bypass is visible.
            if (route.Off) { LogRoute(label, routeText, 1f); return; }   // config bypass

            // Ability name, for the element rules (Fireball scopes under Fire + Projectile, ...).
            // Only attempted for the two callers we can name with certainty.
            string scopeAbility = caller == "Ability" || caller == "Attribute" ? ability : null;
            // Example: NorseDemigods returns 1.2 and the route's factor is 1.3, so the postfix
            // hands back 1.56.
            float factor = RoutedFactor(route, owner, scopeAbility);
            __result = __result * factor;
            // Each logger dedupes by label, so casting the same ability repeatedly writes a line
            // only when its numbers change.
            LogValue(label, before, __result, factor);
            LogRoute(label, routeText, factor);
            LogScopedCompare(label, route, owner, scopeAbility);
        }

        static void HealingPostfix(Player owner, ref float __result)
        {
            // Healing and summons have no routes: each reads its own rule list, scoped to a fixed
            // subject set in Scoped modes.
            if (!Active(owner)) return;
            __result = __result * ToFactor(SumHealing());
        }

        static void SummonPostfix(Player owner, ref float __result)
        {
            if (!Active(owner)) return;
            // The summon factor multiplies NorseDemigods' summon modifier, so it stacks with
            // whatever the damage modifier already gave the summon.
            __result = __result * ToFactor(SumSummon());
        }

        /// <summary>
        /// Everything the bridge changes requires an enabled, hooked bridge and an owner that is
        /// the local player; any other case returns false.
        /// </summary>
        static bool Active(Player owner)
        {
            return ready && cfgEnabled.Value && owner != null
                && owner == Player.m_localPlayer;
        }

        // ------------------------------------------------------------- identification

        static readonly Regex PatchedNdMethod = new Regex(@"NorseDemigods\.(Abilities|Attributes)\.(\w+)", RegexOptions.Compiled);

        /// <summary>
        /// Which NorseDemigods ability or attribute is calling. NorseDemigods patches the
        /// game methods from its own NorseDemigods.Abilities / NorseDemigods.Attributes
        /// namespaces (and names the patches accordingly), so the patched method on the
        /// stack is the caller. Returns "Ability", "Attribute" or "" (no info).
        /// </summary>
        static string Identify(out string caller)
        {
            // Left null when nothing matches, so callers must handle a null ability, as LogSkipped
            // does.
            caller = null;
            try
            {
                // Collecting frames without file info keeps the walk cheaper; only the innermost
                // 16 frames are examined.
                System.Diagnostics.StackFrame[] frames = new System.Diagnostics.StackTrace(false).GetFrames();
                if (frames == null) return "";
                int n = Math.Min(frames.Length, 16);
                for (int i = 0; i < n; i++)
                {
                    MethodBase m = frames[i].GetMethod();
                    Type t = m == null ? null : m.DeclaringType;
                    // A method with no declaring type is matched by its name instead, e.g.
                    // "NorseDemigods.Abilities.AbilityFireball.X" gives group 1 "Abilities" and
                    // group 2 "AbilityFireball", since \w+ stops at the dot.
                    if (t == null && m != null)
                    {
                        Match g = PatchedNdMethod.Match(m.Name ?? "");
                        if (g.Success)
                        {
                            caller = g.Groups[2].Value;
                            return g.Groups[1].Value == "Abilities" ? "Ability" : "Attribute";
                        }
                    }
                    while (t != null && t.DeclaringType != null) t = t.DeclaringType;
                    if (t != null)
                    {
                        // The first frame from either namespace wins, so the innermost matching
                        // NorseDemigods class becomes the caller.
                        if (t.Namespace == "NorseDemigods.Abilities") { caller = t.Name; return "Ability"; }
                        if (t.Namespace == "NorseDemigods.Attributes") { caller = t.Name; return "Attribute"; }
                    }
                }
            }
            catch (Exception) { }
            // Reflection errors are swallowed and treated like no match, which sends the call to
            // the UnknownCaller route.
            return "";
        }

        // ------------------------------------------------------------- routes

        static ConfigEntry<string> BindAbilityRoute(string ability)
        {
            ConfigEntry<string> e;
            if (abilityRoutes.TryGetValue(ability, out e)) return e;
            // The default comes from DefaultRouteFor and applies only when the config file holds
            // no value for this key yet.
            e = Plugin.Sync(SecRoutes, ability, DefaultRouteFor(ability), RouteHelp);
            abilityRoutes[ability] = e;
            return e;
        }

        // Defaults that match how the abilities are built: weapon abilities follow the held
        // weapon, the arrow follows bows, the wolf summon is off, all else is spell-based.
        static string DefaultRouteFor(string ability)
        {
            // Example: "AbilityCleave" gets EquippedWeapon, and "AbilityFrostNova" falls to the
            // default SpellElemental, with Frost and Area added later from ImpliedSubjects.
            switch (ability)
            {
                case "AbilitySlash":
                case "AbilityCleave":
                case "AbilityWhirlwind":
                case "AbilityStagger":
                case "AbilityBloodSlash":
                    return "EquippedWeapon";        // dual axes
                case "AbilityInfusedArrow":
                    return "Bows";                  // bow
                case "AbilityWolf":
                    return "Off";                   // summons wolves, no damage modifier at all
                default:
                    return "SpellElemental";        // every other ability is spell-based
            }
        }

        /// <summary>
        /// Parse a route string into PoV stat names and scope subjects. Unknown words are
        /// warned about so a typo is visible instead of silently doing nothing.
        /// </summary>
        static Route ParseRoute(string text)
        {
            text = text ?? "";
            Route cached;
            // Every result is cached, including routes with unknown words, so each bad token is
            // warned about once per distinct route text.
            if (routeCache.TryGetValue(text, out cached)) return cached;

            Route r = new Route();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Commas, semicolons and plus signs all separate tokens: "SpellElemental+Frost" parses
            // the same as "SpellElemental, Frost".
            string[] tokens = text.Split(new char[] { ',', ';', '+' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                string t = tokens[i].Trim();
                if (t.Length == 0) continue;
                // Off sets a flag but parsing continues; DamagePostfix returns as soon as Off is
                // set, so any other tokens then have no effect.
                if (string.Equals(t, "Off", StringComparison.OrdinalIgnoreCase)) { r.Off = true; continue; }
                // NoCategory adds nothing, so the route contributes only the 'always' DamageStats
                // rules.
                if (string.Equals(t, "NoCategory", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(t, "EquippedWeapon", StringComparison.OrdinalIgnoreCase))
                {
                    r.Equipped = true;
                    continue;
                }

                string[] stats;
                // A route name adds both its named stats and, when RouteSubjects has it, its scope
                // subjects, so one token feeds both modes.
                if (RouteStats.TryGetValue(t, out stats))
                {
                    // The set removes duplicates: "SpellElemental, Staves" yields Dmg_Magical and
                    // Dmg_Staves once each.
                    for (int k = 0; k < stats.Length; k++) seen.Add(stats[k]);
                    string[] subjects;
                    if (RouteSubjects.TryGetValue(t, out subjects))
                        for (int k = 0; k < subjects.Length; k++) r.Subjects.Add(subjects[k]);
                    continue;
                }
                // An element token marks the route as explicit, which stops ScopeFor from adding
                // the ability's implied element.
                if (ElementTokens.Contains(t)) { r.Subjects.Add(t); r.ExplicitElement = true; continue; }
                if (TagTokens.Contains(t))     { r.Subjects.Add(t); continue; }

                if (Log != null) Log.LogWarning("Unknown route '" + t + "' (valid: SpellElemental, SpellBlood, " +
                          "Staves, Scepters, EquippedWeapon, Swords, Knives, Clubs, Polearms, Spears, Axes, " +
                          "Unarmed, Bows, Crossbows, NoCategory, Off, Fire, Frost, Lightning, Poison, Spirit, " +
                          "Physical, Projectile, Area, Minion). Ignored.");
            }
            // Stats keeps the set's enumeration order; each name is read once in NamedSum,
            // weighted 1.
            foreach (string s in seen) r.Stats.Add(s);
            routeCache[text] = r;
            return r;
        }

        // The weapon you actually hold decides the EquippedWeapon route: its skill type maps
        // onto the same route names as everything else.
        static string HeldSkill(Player player)
        {
            try
            {
                // Any exception while reading the weapon yields null, the same as holding nothing.
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                if (weapon == null || weapon.m_shared == null) return null;
                return weapon.m_shared.m_skillType.ToString();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Maps the held weapon's skill type to a route name: staff and scepter skills become the
        /// spell routes, and any other skill keeps its own name, e.g. "Swords" stays "Swords".
        /// </summary>
        static string EquippedRouteName(Player player)
        {
            string s = HeldSkill(player);
            if (s == null) return null;
            switch (s)
            {
                case "ElementalMagic": return "SpellElemental";   // Staff
                case "BloodMagic": return "SpellBlood";           // Scepter
                default: return s;
            }
        }

        static string[] EquippedStats(Player player)
        {
            string route = EquippedRouteName(player);
            string[] stats;
            // A skill with no entry in RouteStats, or no weapon, yields NoStats, so EquippedWeapon
            // then adds nothing.
            return route != null && RouteStats.TryGetValue(route, out stats) ? stats : NoStats;
        }

        /// <summary>
        /// Scoped modes use the scoped sum when it can be built, with the crit factor multiplied
        /// after ToFactor, so crit is outside the cap: a sum of 2.0 capped at 1.5 gives 2.5, and
        /// crit 1.16 makes it 2.9. Otherwise the named sum is used.
        /// </summary>
        static float RoutedFactor(Route route, Player owner, string ability)
        {
            float sum, crit;
            if (Scoped() && TryScopedSum(route, owner, ability, out sum, out crit))
                return ToFactor(sum) * crit;
            return ToFactor(NamedSum(route, owner));
        }

        static float NamedSum(Route route, Player owner)
        {
            // Tracks every stat already counted so a name in both the always rules and the route
            // is added once, with the always rule's weight.
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            float sum = SumRules(alwaysRules, used);
            foreach (string s in route.Stats)
            {
                // Route stats have no weight of their own and count at 1.
                if (used.Add(s)) sum += Read(s);
            }
            // The held weapon's stats are looked up at call time, so swapping weapons changes the
            // result within CacheMs at most.
            if (route.Equipped)
            {
                string[] eq = EquippedStats(owner);
                for (int i = 0; i < eq.Length; i++)
                    if (used.Add(eq[i])) sum += Read(eq[i]);
            }
            return sum;
        }

        /// <summary>
        /// Shared empty result for EquippedStats; callers only read it.
        /// </summary>
        static readonly string[] NoStats = new string[0];
        /// <summary>
        /// Route names to PoV stat names for StatNames and ScopedPlusNamed. EquippedStats also
        /// looks up the held weapon's skill name here, so keys must match skill type names.
        /// </summary>
        static readonly Dictionary<string, string[]> RouteStats
            = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "SpellElemental", new string[] { "Dmg_Magical", "Dmg_ElementalMagic", "Dmg_Staves", "Dmg_Scepters" } },
            { "SpellBlood",     new string[] { "Dmg_Magical", "Dmg_BloodMagic", "Dmg_Staves", "Dmg_Scepters" } },
            { "Staves",         new string[] { "Dmg_Magical", "Dmg_Staves" } },
            { "Scepters",       new string[] { "Dmg_Magical", "Dmg_Scepters" } },
            { "Swords",         new string[] { "Dmg_Swords" } },
            { "Knives",         new string[] { "Dmg_Knives" } },
            { "Clubs",          new string[] { "Dmg_Clubs" } },
            { "Polearms",       new string[] { "Dmg_Polearms" } },
            { "Spears",         new string[] { "Dmg_Spears" } },
            { "Axes",           new string[] { "Dmg_Axes" } },
            { "Unarmed",        new string[] { "Dmg_Unarmed" } },
            { "Bows",           new string[] { "Dmg_Bows", "Dmg_Shooting" } },
            { "Crossbows",      new string[] { "Dmg_Crossbows", "Dmg_Shooting" } },
        };

        // Scoped mode names the same routes as PoV subjects. Kept in sync with RouteStats.
        static readonly Dictionary<string, string[]> RouteSubjects
            = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "SpellElemental", new string[] { "Magical", "Spell", "Cast", "ElementalMagic", "Elemental" } },
            { "SpellBlood",     new string[] { "Magical", "Spell", "Cast", "BloodMagic" } },
            { "Staves",         new string[] { "Magical", "Spell", "Cast", "Staves" } },
            { "Scepters",       new string[] { "Magical", "Spell", "Cast", "Scepters" } },
            { "Swords",         new string[] { "Attack", "Melee", "Physical", "Swords" } },
            { "Knives",         new string[] { "Attack", "Melee", "Physical", "Knives" } },
            { "Clubs",          new string[] { "Attack", "Melee", "Physical", "Clubs" } },
            { "Polearms",       new string[] { "Attack", "Melee", "Physical", "Polearms" } },
            { "Spears",         new string[] { "Attack", "Melee", "Physical", "Spears" } },
            { "Axes",           new string[] { "Attack", "Melee", "Physical", "Axes" } },
            { "Unarmed",        new string[] { "Attack", "Melee", "Physical", "Fists" } },
            { "Bows",           new string[] { "Attack", "Ranged", "Shooting", "Projectile", "Physical", "Bows", "Arrow" } },
            { "Crossbows",      new string[] { "Attack", "Ranged", "Shooting", "Projectile", "Physical", "Crossbows", "Bolt" } },
        };

        /// <summary>
        /// Physical counts as an element, so naming it also stops the implied element guess for an
        /// ability.
        /// </summary>
        static readonly HashSet<string> ElementTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Fire", "Frost", "Lightning", "Poison", "Spirit", "Physical"
        };

        /// <summary>
        /// These add scope subjects without marking an element, so an ability's implied element is
        /// still added alongside them.
        /// </summary>
        static readonly HashSet<string> TagTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Projectile", "Area", "Minion"
        };

        // Extra scope subjects implied by the ability itself, so Fireball also scopes under
        // Fire + Projectile. Used only when the route did not name an element already, and
        // only in Scoped modes (named stats don't scope at all).
        static readonly Dictionary<string, string[]> ImpliedSubjects
            = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "AbilityFireball",      new string[] { "Fire", "Projectile" } },
            { "AbilityMeteor",        new string[] { "Fire", "Area" } },
            { "AbilityBurningGround", new string[] { "Fire", "Area" } },
            { "AbilityFrostNova",     new string[] { "Frost", "Area" } },
            { "AbilityIceshards",     new string[] { "Frost", "Projectile" } },
            { "AbilityLightningBolt", new string[] { "Lightning", "Projectile" } },
            { "AbilityLightningStorm",new string[] { "Lightning", "Area" } },
            { "AbilityLightningStrike", new string[] { "Lightning" } },
            { "AbilityLightningTorpedo",new string[] { "Lightning", "Projectile" } },
            { "AbilityTornado",       new string[] { "Area" } },
            { "AbilityPoisonCloud",   new string[] { "Poison", "Area" } },
            { "AbilityPoisonJavelin", new string[] { "Poison", "Projectile" } },
            { "AbilityAcidBolt",      new string[] { "Poison", "Projectile" } },
        };

        /// <summary>
        /// Abilities whose route entries Bind creates up front; entries for other abilities are
        /// created on their first damage call.
        /// </summary>
        static readonly string[] KnownAbilities =
        {
            "AbilityAcidBolt", "AbilityArcaneBolt", "AbilityBlast", "AbilityBlink", "AbilityBloodSlash",
            "AbilityBomb", "AbilityBurningGround", "AbilityCleave", "AbilityCrush", "AbilityDash",
            "AbilityDecayAura", "AbilityElementalShield", "AbilityEnergyWisp", "AbilityEnraged",
            "AbilityFireball", "AbilityFrostNova", "AbilityHolyStrike", "AbilityHolySun", "AbilityIceshards",
            "AbilityInfusedArrow", "AbilityLightningBolt", "AbilityLightningStorm", "AbilityLightningStrike",
            "AbilityLightningTorpedo", "AbilityMeteor", "AbilityNanoCube", "AbilityPoisonCloud",
            "AbilityPoisonJavelin", "AbilityRestoration", "AbilitySacrifice", "AbilitySharpMist",
            "AbilitySlash", "AbilityStagger", "AbilityTornado", "AbilityVortex", "AbilityWaterSphere",
            "AbilityWhirlwind", "AbilityWolf"
        };

        // --------------------------------------------------- scoped mode
        //
        // Scoped asks Path of Valheiman for a stat *as it would apply to a particular scope*,
        // using PoV's own implementation (StatSet.Get / StatSet.MulOf with a Subjects group).
        // Members used:
        //
        //   PassiveTree.Progress.Current   Progress            (current player's progression)
        //   PassiveTree.Progress.Stats     StatSet
        //   PassiveTree.StatSet.Get(Stat, Subjects) -> float   effect currently buffing Stat in a scope
        //   PassiveTree.StatSet.MulOf(Stat, Subjects) -> float   "X% more X" multiplier for the scope
        //   PassiveTree.Subjects.Of(params Subject[]) -> Subjects.

        static bool scopedReady;
        /// <summary>
        /// Reflected PoV types, set by ResolveScoped; they stay null when it fails, and scopedReady
        /// is false then.
        /// </summary>
        static Type tStat, tSubject, tSubjects;
        /// <summary>
        /// miMul may stay null: ResolveScoped does not require MulOf, and ScopedGet returns 0 for
        /// mul reads then.
        /// </summary>
        static MethodInfo miGet, miMul, miOf;     // StatSet.Get(Stat,Subjects), MulOf, Subjects.Of(Subject[])
        static Func<object> statSetGetter;        // -> Progress.Current.Stats
        static bool scopedErrorLogged;
        /// <summary>
        /// Scope with no subjects, used only by LogScopedCompare to show the unscoped DamagePct
        /// next to the scoped one.
        /// </summary>
        static object emptyScope;                 // Subjects.Of() — the unscoped baseline

        /// <summary>
        /// Parsed enum values per name, including null for names PoV lacks, so a failed Enum.Parse
        /// is not repeated.
        /// </summary>
        static readonly Dictionary<string, object> statEnumCache = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, object> subjectEnumCache = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Built Subjects objects keyed by the sorted, comma-joined subject names; ScopeFor and
        /// ScopeFromNames share it, and null results are cached too.
        /// </summary>
        static readonly Dictionary<string, object> scopeCache = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Names prefixed with "stat:" or "subject:", so each missing PoV name is warned about once
        /// per kind.
        /// </summary>
        static readonly HashSet<string> warnedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Base crit multiplier before CritDamagePct is added; CritFactor and the compare log both
        /// use it.
        /// </summary>
        const float CritBaseMultiplier = 1.5f;

        /// <summary>
        /// True only when the scoped lookup was bound and the mode is Scoped or ScopedPlusNamed;
        /// every mode choice goes through this.
        /// </summary>
        static bool Scoped() { return scopedReady && cfgMode != null && cfgMode.Value != "StatNames"; }

        /// <summary>
        /// Resolves PoV's Progress, StatSet, Stat, Subject and Subjects types, the Get, MulOf and
        /// Of methods, and a getter for the current player's StatSet. It proves the chain by
        /// building the empty scope, returning false with a warning at the first gap.
        /// </summary>
        static bool ResolveScoped()
        {
            try
            {
                Type progress = AccessTools.TypeByName("PassiveTree.Progress");
                Type statSet = AccessTools.TypeByName("PassiveTree.StatSet");
                tStat = AccessTools.TypeByName("PassiveTree.Stat");
                tSubject = AccessTools.TypeByName("PassiveTree.Subject");
                tSubjects = AccessTools.TypeByName("PassiveTree.Subjects");

                // All five types are checked first so a single warning can list every missing one.
                List<string> missing = new List<string>();
                if (progress == null) missing.Add("Progress");
                if (statSet == null) missing.Add("StatSet");
                if (tStat == null) missing.Add("Stat");
                if (tSubject == null) missing.Add("Subject");
                if (tSubjects == null) missing.Add("Subjects");
                if (missing.Count > 0)
                {
                    Log.LogWarning("Scoped lookup unavailable: Path of Valheiman type(s) not found: " +
                                   string.Join(", ", missing.ToArray()) + ". (PoV may have been restructured; " +
                                   "StatNames mode still works.)");
                    return false;
                }

                miGet = AccessTools.Method(statSet, "Get", new Type[] { tStat, tSubjects });
                miMul = AccessTools.Method(statSet, "MulOf", new Type[] { tStat, tSubjects });
                // Subjects.Of is looked up as taking Subject[], which is how BuildScope passes its
                // typed array.
                miOf = AccessTools.Method(tSubjects, "Of", new Type[] { tSubject.MakeArrayType() });
                if (miGet == null || miOf == null || miGet.ReturnType != typeof(float))
                {
                    Log.LogWarning("Scoped lookup unavailable: StatSet.Get(Stat, Subjects) or Subjects.Of(Subject[]) " +
                                   "not found with the expected shape.");
                    return false;
                }

                // Progress.Current and Progress.Stats may be properties or fields.
                Func<object> cur = null;
                // Current may be a static property or field; whichever exists is wrapped so
                // statSetGetter does not care.
                PropertyInfo curProp = AccessTools.Property(progress, "Current");
                if (curProp != null) cur = () => curProp.GetValue(null, null);
                else
                {
                    FieldInfo curField = AccessTools.Field(progress, "Current");
                    if (curField != null) cur = () => curField.GetValue(null);
                }
                Func<object, object> stats = null;
                // Stats is tried as a field first, then as a property, opposite to Current's
                // order.
                FieldInfo statsField = AccessTools.Field(progress, "Stats");
                if (statsField != null) stats = (o) => statsField.GetValue(o);
                else
                {
                    PropertyInfo statsProp = AccessTools.Property(progress, "Stats");
                    if (statsProp != null) stats = (o) => statsProp.GetValue(o, null);
                }
                if (cur == null || stats == null)
                {
                    Log.LogWarning("Scoped lookup unavailable: PassiveTree.Progress.Current / .Stats not found.");
                    return false;
                }
                // The declared type is taken from whichever member was chosen above, and it must
                // be StatSet or derived from it so miGet and miMul can be invoked on the value.
                Type statSetType = statsField != null ? statsField.FieldType : AccessTools.Property(progress, "Stats").PropertyType;
                if (!statSet.IsAssignableFrom(statSetType))
                {
                    Log.LogWarning("Scoped lookup unavailable: Progress.Stats is " + statSetType.FullName + ", not StatSet.");
                    return false;
                }
                // Reads Current on every call, so a change of progression object is picked up; a
                // null Current gives a null StatSet and ScopedGet returns 0.
                statSetGetter = () => { object p = cur(); return p == null ? null : stats(p); };

                // Building the empty scope exercises Subjects.Of once; a null result disables
                // Scoped modes.
                emptyScope = BuildScope(new string[0]);
                return emptyScope != null;
            }
            catch (Exception e)
            {
                Log.LogWarning("Scoped lookup unavailable: " + e.GetBaseException().Message);
                return false;
            }
        }

        static object StatEnum(string name)
        {
            object v;
            if (statEnumCache.TryGetValue(name, out v)) return v;
            // Case-insensitive parse, so "damagepct" matches PoV's DamagePct stat.
            try { v = Enum.Parse(tStat, name, true); }
            catch (Exception)
            {
                v = null;
                if (warnedNames.Add("stat:" + name) && Log != null)
                    Log.LogWarning("Path of Valheiman has no stat '" + name + "' (scoped lookup).");
            }
            // Stored even when null, so a missing stat costs one warning and one parse attempt in
            // total.
            statEnumCache[name] = v;
            return v;
        }

        static object SubjectEnum(string name)
        {
            object v;
            if (subjectEnumCache.TryGetValue(name, out v)) return v;
            try { v = Enum.Parse(tSubject, name, true); }
            catch (Exception)
            {
                v = null;
                if (warnedNames.Add("subject:" + name) && Log != null)
                    Log.LogWarning("Path of Valheiman has no subject '" + name + "'. It is skipped in scopes.");
            }
            subjectEnumCache[name] = v;
            return v;
        }

        /// <summary>
        /// Turns subject names into a typed Subject[] and calls Subjects.Of with it. Names PoV
        /// lacks are dropped, so a scope with only unknown names equals the empty scope.
        /// </summary>
        static object BuildScope(IEnumerable<string> names)
        {
            List<object> subs = new List<object>();
            foreach (string n in names)
            {
                object o = SubjectEnum(n);
                if (o != null) subs.Add(o);
            }
            // Subjects.Of needs an array of the exact Subject type, so an object[] could not be
            // passed; Array.CreateInstance builds the typed array.
            Array arr = Array.CreateInstance(tSubject, subs.Count);
            for (int i = 0; i < subs.Count; i++) arr.SetValue(subs[i], i);
            return miOf.Invoke(null, new object[] { arr });
        }

        /// <summary>
        /// The scope PoV should evaluate with: the route's subjects, the weapon you hold when
        /// the route says so, the held staff/scepter group for magical routes, and the
        /// ability's own element (when the route doesn't already name one). Returns the scope
        /// and its cache key.
        /// </summary>
        static object ScopeFor(Route route, Player owner, string ability, out string key)
        {
            // Starts from a copy so the cached Route's own subject set is never changed.
            HashSet<string> subs = new HashSet<string>(route.Subjects, StringComparer.OrdinalIgnoreCase);
            if (route.Equipped)
            {
                string eq = EquippedRouteName(owner);
                string[] s;
                if (eq != null && RouteSubjects.TryGetValue(eq, out s))
                    for (int i = 0; i < s.Length; i++) subs.Add(s[i]);
            }
            // Magical routes also pick up the held weapon's magic group, so a staff/scepter
            // counts in scoped mode too.
            if (subs.Contains("Magical"))
            {
                // Example: route SpellElemental with a staff held (skill ElementalMagic) adds
                // Staves; holding a scepter adds Scepters instead.
                string held = HeldSkill(owner);
                if (held == "ElementalMagic") subs.Add("Staves");
                else if (held == "BloodMagic") subs.Add("Scepters");
            }
            string[] implied;
            // Fireball on SpellElemental, holding a staff, ends with subjects Cast, Elemental,
            // ElementalMagic, Fire, Magical, Projectile, Spell and Staves.
            if (!route.ExplicitElement && ability != null && ImpliedSubjects.TryGetValue(ability, out implied))
                for (int i = 0; i < implied.Length; i++) subs.Add(implied[i]);

            // Sorting with ordinal comparison makes the key independent of insertion order; the
            // example above gives
            // "Cast,Elemental,ElementalMagic,Fire,Magical,Projectile,Spell,Staves".
            List<string> list = new List<string>(subs);
            list.Sort(StringComparer.Ordinal);
            key = string.Join(",", list.ToArray());

            object scope;
            if (scopeCache.TryGetValue(key, out scope)) return scope;
            try { scope = BuildScope(list); }
            catch (Exception e) { scope = null; NoteScopedError(e); }
            // A failed build is cached as null, so TryScopedSum keeps falling back to named stats
            // for this key without retrying.
            scopeCache[key] = scope;
            return scope;
        }

        /// <summary>
        /// Logs only the first scoped failure of the session; every later one falls back quietly.
        /// </summary>
        static void NoteScopedError(Exception ex)
        {
            if (scopedErrorLogged) return;
            scopedErrorLogged = true;
            Log.LogWarning("Scoped lookup failed (falling back to named stats): " + ex.GetBaseException().Message);
        }

        /// <summary>
        /// Calls StatSet.Get, or MulOf when mul is true, for one stat in one scope and caches the
        /// result in the shared cache for CacheMs. The key is "G:" or "M:" plus stat, '|' and scope
        /// key, so it never collides with Read's bare stat names.
        /// </summary>
        static float ScopedGet(string stat, object scope, string key, bool mul = false)
        {
            // A null scope reads 0, which is what the empty-scope log read gets when scoped lookup
            // is partly broken.
            if (scope == null) return 0f;
            string ck = (mul ? "M:" : "G:") + stat + "|" + key;
            int now = Environment.TickCount;
            KeyValuePair<int, float> hit;
            if (cache.TryGetValue(ck, out hit) && now - hit.Key < CacheMs) return hit.Value;
            float v = 0f;
            try
            {
                MethodInfo m = mul ? miMul : miGet;
                object statEnum = StatEnum(stat);
                object statSet = statSetGetter();
                // A stat PoV lacks, a missing MulOf or a null StatSet all give 0, and that 0 is
                // cached like a real value.
                if (m != null && statEnum != null && statSet != null)
                    v = Convert.ToSingle(m.Invoke(statSet, new object[] { statEnum, scope }), CultureInfo.InvariantCulture);
            }
            catch (Exception e) { NoteScopedError(e); v = 0f; }
            // NaN and infinity become 0 so a bad PoV value cannot poison the product in
            // RoutedFactor.
            if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
            cache[ck] = new KeyValuePair<int, float>(now, v);
            return v;
        }

        /// <summary>
        /// Scoped sum: DamagePct rules are read through PoV's scoped lookup, other 'always'
        /// rules by name; ScopedPlusNamed also adds the route's named stats. crit is the
        /// expected-value crit factor (1 when CritMode is Off).
        /// </summary>
        static bool TryScopedSum(Route route, Player owner, string ability, out float sum, out float crit)
        {
            sum = 0f;
            crit = 1f;
            string key;
            // Returning false here makes RoutedFactor use the named sum instead.
            object scope = ScopeFor(route, owner, ability, out key);
            if (scope == null) return false;
            // Computed before the sum; it is 1 unless CritMode is ExpectedValue.
            crit = CritFactor(scope, key);

            HashSet<string> handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < alwaysRules.Count; i++)
            {
                Rule r = alwaysRules[i];
                handled.Add(r.Stat);
                // Only DamagePct goes through the scope; a rule like "AttrSpirit:0.5" is read as a
                // plain stat times its weight.
                if (string.Equals(r.Stat, "DamagePct", StringComparison.OrdinalIgnoreCase))
                    sum += ScopedGet("DamagePct", scope, key, false) * r.Weight;
                else
                    sum += Read(r.Stat) * r.Weight;
            }
            // In plain Scoped mode, route stat names are skipped, since the scoped DamagePct
            // already covers the route's nodes.
            if (cfgMode.Value == "ScopedPlusNamed")
            {
                foreach (string s in route.Stats)
                {
                    // handled already holds every always-rule stat, so a route stat named there is
                    // not added a second time.
                    if (!handled.Add(s)) continue;
                    sum += Read(s);
                }
                if (route.Equipped)
                {
                    string[] eq = EquippedStats(owner);
                    for (int i = 0; i < eq.Length; i++)
                        if (handled.Add(eq[i])) sum += Read(eq[i]);
                }
            }
            return true;
        }

        // Average effect of crits in the scope: 1 + chance x (1.5 + CritDamagePct - 1).
        static float CritFactor(object scope, string key)
        {
            // Example: CritChance 0.2 and CritDamagePct 0.3 give multiplier 1.8 and factor 1 + 0.2
            // x 0.8 = 1.16.
            if (cfgCritMode == null || cfgCritMode.Value != "ExpectedValue") return 1f;
            float chance = ScopedGet("CritChance", scope, key, false);
            // No crit chance means no change, which also skips the CritDamagePct read.
            if (chance <= 0f) return 1f;
            // Chance is clamped at 1, so a 140% chance counts as always critting.
            if (chance > 1f) chance = 1f;
            float multiplier = CritBaseMultiplier + ScopedGet("CritDamagePct", scope, key, false);
            // A multiplier below 1 is raised to 1, so a negative CritDamagePct can never make
            // crits lower damage.
            if (multiplier < 1f) multiplier = 1f;
            return 1f + chance * (multiplier - 1f);
        }

        /// <summary>
        /// Fixed scopes for healing and summons, built through ScopeFromNames and cached under keys
        /// such as "Cast,Healing,Magical,Spell".
        /// </summary>
        static readonly string[] HealingSubjects = new string[] { "Healing", "Magical", "Spell", "Cast" };
        static readonly string[] SummonSubjects = new string[] { "Minion" };

        // In Scoped modes, healing and summon rules are read in a fixed scope of their own.
        static float SumHealing() { return SumRulesScoped(healingRules, HealingSubjects); }
        static float SumSummon() { return SumRulesScoped(summonRules, SummonSubjects); }

        /// <summary>
        /// In Scoped modes every rule, not only DamagePct, is read through the fixed scope with its
        /// weight; without a scope the rules fall back to plain named reads.
        /// </summary>
        static float SumRulesScoped(List<Rule> rules, string[] subjects)
        {
            if (!Scoped()) return SumRules(rules, null);
            string key;
            object scope = ScopeFromNames(subjects, out key);
            if (scope == null) return SumRules(rules, null);
            float sum = 0f;
            for (int i = 0; i < rules.Count; i++) sum += ScopedGet(rules[i].Stat, scope, key) * rules[i].Weight;
            return sum;
        }

        /// <summary>
        /// Same sorted-key caching as ScopeFor, for a fixed name list, so healing and summon scopes
        /// are built once.
        /// </summary>
        static object ScopeFromNames(string[] names, out string key)
        {
            List<string> list = new List<string>(names);
            list.Sort(StringComparer.Ordinal);
            key = string.Join(",", list.ToArray());
            object scope;
            if (scopeCache.TryGetValue(key, out scope)) return scope;
            try { scope = BuildScope(list); }
            catch (Exception e) { scope = null; NoteScopedError(e); }
            scopeCache[key] = scope;
            return scope;
        }

        /// <summary>
        /// Evidence line per ability, whenever it changes (when BridgeLogScopedCompare is on):
        /// what the scoped lookup says about this ability versus the named-stat sum.
        /// </summary>
        static void LogScopedCompare(string label, Route route, Player owner, string ability)
        {
            // Needs the scoped lookup even when the mode is StatNames, so the two methods can be
            // compared before switching.
            if (!scopedReady || !cfgLogScoped.Value) return;
            try
            {
                string key;
                object scope = ScopeFor(route, owner, ability, out key);
                if (scope == null) return;
                float scopedPct = ScopedGet("DamagePct", scope, key);
                // Key "" pairs with the empty scope, giving the baseline cache entry
                // "G:DamagePct|".
                float unscoped = ScopedGet("DamagePct", emptyScope, "");
                // The "more" multiplier comes from MulOf and reads 0 when MulOf was not found.
                float more = ScopedGet("DamagePct", scope, key, true);
                float crit = ScopedGet("CritChance", scope, key);
                float critMul = ScopedGet("CritDamagePct", scope, key);
                float named = NamedSum(route, owner);
                string line = "scope=[" + key + "] DamagePct=" + scopedPct.ToString("0.####", CultureInfo.InvariantCulture)
                              + " (unscoped " + unscoped.ToString("0.####", CultureInfo.InvariantCulture)
                              + ") more=x" + more.ToString("0.###", CultureInfo.InvariantCulture)
                              + " crit=" + crit.ToString("0.####", CultureInfo.InvariantCulture)
                              + " critDmg=" + critMul.ToString("0.####", CultureInfo.InvariantCulture)
                              + " (avg-crit factor x" + (1f + Math.Min(1f, Math.Max(0f, crit)) * (CritBaseMultiplier + critMul - 1f)).ToString("0.###", CultureInfo.InvariantCulture) + ", applied: "
                              + (cfgCritMode.Value == "ExpectedValue" && Scoped() ? "yes" : "no") + ") | named-stat sum="
                              + named.ToString("0.####", CultureInfo.InvariantCulture) + " | mode=" + (Scoped() ? cfgMode.Value : "StatNames");
                // Logged only when the line for this label differs from the last one, so repeated
                // casts with unchanged stats stay quiet.
                string prev;
                if (lastScopedLine.TryGetValue(label, out prev) && prev == line) return;
                lastScopedLine[label] = line;
                Log.LogInfo("Scoped " + label + " " + line);
            }
            catch (Exception e) { NoteScopedError(e); }
        }
        /// <summary>
        /// Last compare line per label, used only for the dedupe above.
        /// </summary>
        static readonly Dictionary<string, string> lastScopedLine = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Sums plain stat reads times weight; with a set given it records every stat, so NamedSum
        /// can skip them afterwards.
        /// </summary>
        static float SumRules(List<Rule> rules, HashSet<string> used)
        {
            float sum = 0f;
            for (int i = 0; i < rules.Count; i++)
            {
                // Recorded before reading, so a stat listed twice in the rules still adds twice,
                // once per rule, while route stats with that name are skipped.
                if (used != null) used.Add(rules[i].Stat);
                sum += Read(rules[i].Stat) * rules[i].Weight;
            }
            return sum;
        }

        /// <summary>
        /// Turns a summed bonus into a multiplier: Fraction 0.3 gives 1.3; Percent 30 also gives
        /// 1.3; with the cap on at 1.5, a sum of 2.0 gives 2.5; a sum of -1.4 is floored to -1 and
        /// gives 0.
        /// </summary>
        static float ToFactor(float sum)
        {
            if (cfgUnit.Value == "Percent") sum *= 0.01f;
            if (sum < -1f) sum = -1f;   // never more than removing the bonus
            if (cfgCapEnabled.Value)
            {
                // A negative MaxBonus acts as 0, so the cap can only remove positive bonus.
                float cap = cfgMaxBonus.Value < 0 ? 0f : cfgMaxBonus.Value;
                if (sum > cap) sum = cap;
            }
            return 1f + sum;
        }

        /// <summary>
        /// Reads one named stat through povGet, cached for CacheMs under the stat name; exceptions,
        /// NaN and infinity all count as 0.
        /// </summary>
        static float Read(string stat)
        {
            int now = Environment.TickCount;
            KeyValuePair<int, float> hit;
            // The case-sensitive cache key means "DamagePct" and "damagepct" are cached apart,
            // though PoV is asked the same question.
            if (cache.TryGetValue(stat, out hit) && now - hit.Key < CacheMs) return hit.Value;

            float v = 0f;
            try { v = povGet(stat); }
            catch (Exception) { v = 0f; }
            if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
            cache[stat] = new KeyValuePair<int, float>(now, v);
            return v;
        }

        // ====================================================================
        //  Hit log
        // ====================================================================
        //
        // With BridgeLogHits on, every hit the local player lands is logged at three stages:
        //   1. as the attack launches               (Character.Damage(HitData) prefix, run first)
        //   2. as it arrives at the target           (Character.RPC_Damage prefix, run last)
        //   3. after resistances and armor           (Character.RPC_Damage postfix, run last)
        //
        // For each: every damage type that is non-zero and the total. It only reads.

        static void PatchHitLog(Harmony harmony)
        {
            try
            {
                // Both flags are read once here, so the hit log follows their values at Start
                // only.
                if (!cfgEnabled.Value || !cfgLogHits.Value) return;

                MethodInfo damage = AccessTools.Method(typeof(Character), "Damage", new Type[] { typeof(HitData) });
                MethodInfo rpcDamage = AccessTools.Method(typeof(Character), "RPC_Damage", new Type[] { typeof(long), typeof(HitData) });
                MethodInfo pre = typeof(PovBridge).GetMethod("HitLaunched", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo preArrive = typeof(PovBridge).GetMethod("HitArriving", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo post = typeof(PovBridge).GetMethod("HitFinal", BindingFlags.Static | BindingFlags.NonPublic);

                int stages = 0;

                // Stage 1, when the attack launches: runs before other prefixes.
                if (damage != null)
                {
                    // First priority puts this prefix ahead of other Damage prefixes, so it
                    // records the hit before they change it.
                    harmony.Patch(damage, prefix: new HarmonyMethod(pre) { priority = Priority.First });
                    stages++;
                }
                else Log.LogWarning("Hit log: Character.Damage(HitData) not found; stage 1 unavailable.");

                // Stages 2 and 3 on RPC_Damage: the prefix reads what arrives, the postfix what is
                // left after resistances and armor. Both run after other patches.
                if (rpcDamage != null)
                {
                    // Last priority runs the prefix after other RPC_Damage prefixes, and the
                    // postfix after other postfixes, once the target has applied resistances and
                    // armor.
                    harmony.Patch(rpcDamage,
                        prefix: new HarmonyMethod(preArrive) { priority = Priority.Last },
                        postfix: new HarmonyMethod(post) { priority = Priority.Last });
                    stages += 2;
                }
                else Log.LogWarning("Hit log: Character.RPC_Damage(long, HitData) not found; stages 2 and 3 unavailable.");

                // Reports how many of the three stages were hooked, e.g. "1/3" when only
                // Character.Damage was found.
                Log.LogInfo("Hit log: on (" + stages + "/3 stages). Every hit you land is logged as 'Hit 1/2/3'.");
            }
            catch (Exception e)
            {
                Log.LogWarning("Hit log: could not patch: " + e.GetBaseException().Message);
            }
        }

        // A hit is the bridge's business only when its attacker is the local player.
        static bool IsMyHit(HitData hit)
        {
            try
            {
                if (hit == null || Player.m_localPlayer == null) return false;
                Character attacker = hit.GetAttacker();
                // Hits from other players, creatures or with no attacker are ignored; an exception
                // also counts as not ours.
                return attacker != null && attacker == Player.m_localPlayer;
            }
            catch (Exception) { return false; }
        }

        // Stage 1: the attack as it launches.
        static void HitLaunched(Character __instance, HitData hit)
        {
            // Only reads the hit; the three stage methods never change it.
            if (IsMyHit(hit)) LogHit("1 launched", __instance, hit);
        }

        // Stage 2: the attack as it arrives at the target.
        static void HitArriving(Character __instance, HitData hit)
        {
            if (IsMyHit(hit)) LogHit("2 arriving", __instance, hit);
        }

        // Stage 3: the attack after the target's own resistances and armor.
        static void HitFinal(Character __instance, HitData hit)
        {
            if (IsMyHit(hit)) LogHit("3 after resist+armor", __instance, hit);
        }

        /// <summary>
        /// Builds one line per stage with each positive damage type, the total from GetTotalDamage
        /// and the current effective bridge mode.
        /// </summary>
        static void LogHit(string stage, Character target, HitData hit)
        {
            HitData.DamageTypes d = hit.m_damage;
            StringBuilder sb = new StringBuilder();
            AddType(sb, "dmg", d.m_damage);
            AddType(sb, "blunt", d.m_blunt);
            AddType(sb, "slash", d.m_slash);
            AddType(sb, "pierce", d.m_pierce);
            AddType(sb, "chop", d.m_chop);
            AddType(sb, "pickaxe", d.m_pickaxe);
            AddType(sb, "fire", d.m_fire);
            AddType(sb, "frost", d.m_frost);
            AddType(sb, "lightning", d.m_lightning);
            AddType(sb, "poison", d.m_poison);
            AddType(sb, "spirit", d.m_spirit);
            // A hit whose every listed type is zero or negative still gets a line, so each stage
            // stays visible.
            if (sb.Length == 0) sb.Append("(no damage)");
            Log.LogInfo("Hit " + stage + " -> " + (target != null ? target.m_name : "?") + ": " + sb.ToString()
                + " | total " + d.GetTotalDamage().ToString("0.###", CultureInfo.InvariantCulture)
                + " | bridge mode=" + (Scoped() ? cfgMode.Value : "StatNames"));
        }

        static void AddType(StringBuilder sb, string name, float v)
        {
            // Zero and negative values are left out; types are joined with ", " in the fixed order
            // LogHit passes them.
            if (v <= 0f) return;
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(name).Append(' ').Append(v.ToString("0.###", CultureInfo.InvariantCulture));
        }

        // ====================================================================
        //  Claw swipe: every claw weapon swings like Fenrir's wolf paws
        // ====================================================================
        //
        // NorseDemigods gives the dual-axe attack animation, a 4-chain, a wide arc and a higher
        // hit line to Fenrir only. Everywhere else the claw weapons (Unarmed-skill weapons that
        // are mostly slash damage) keep their normal swing.
        //
        // This does the same for those weapons, as a prefix/finalizer on
        // Humanoid.StartAttack(Character, bool): the prefix swaps the animation, chain, angle
        // and height in for the duration of the attack, the finalizer puts the weapon back.
        // A weapon that already swings as the claw (it checks the animation name) is left alone,
        // so there is no double swap.

        const string ClawAnimation = "dualaxes";   // ItemSets.dualAxes
        /// <summary>
        /// Chain length given to the claw swing, as the header comment describes for Fenrir.
        /// </summary>
        const int ClawChain = 4;
        const float ClawAngle = 90f;
        const float ClawHeight = 0.6f;

        /// <summary>
        /// MemberwiseClone is protected on object, so it is reached through reflection with
        /// NonPublic and Instance flags.
        /// </summary>
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone",
            BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// One claw copy per original shared data object, so each weapon type is cloned once and
        /// swapped in by reference on every swing.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData> clawShared
            = new Dictionary<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Holds weapon names and "error:"-prefixed messages alike, so each weapon's first swap and
        /// each distinct failure is logged once.
        /// </summary>
        static readonly HashSet<string> clawLogged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Replaced as a whole by ParseExtraClaws, so readers never see a half-filled set.
        /// </summary>
        static HashSet<string> extraClaws = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static void ParseExtraClaws()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string text = cfgExtraClaws == null ? "" : cfgExtraClaws.Value;
            if (text == null) text = "";
            // Commas and semicolons separate names; "FistA; FistB" yields two entries, and blank
            // parts are dropped.
            foreach (string part in text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                if (name.Length > 0) names.Add(name);
            }
            extraClaws = names;
        }

        /// <summary>
        /// Adds a prefix and a finalizer to Humanoid.StartAttack(Character, bool) under its own
        /// Harmony id; it is installed whatever cfgEnabled says, since ClawPrefix checks the flags
        /// on each swing.
        /// </summary>
        static void PatchClaws(Harmony harmony)
        {
            try
            {
                MethodInfo startAttack = AccessTools.Method(typeof(Humanoid), "StartAttack",
                    new Type[] { typeof(Character), typeof(bool) });
                MethodInfo pre = typeof(PovBridge).GetMethod("ClawPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo fin = typeof(PovBridge).GetMethod("ClawFinalizer", BindingFlags.Static | BindingFlags.NonPublic);
                // The prefix and finalizer are found by string name, so a renamed method also
                // lands here and turns the claw swipe off.
                if (startAttack == null || pre == null || fin == null)
                {
                    Log.LogWarning("Claw swipe: Humanoid.StartAttack(Character, bool) not found; the game may have " +
                                   "changed. Claw swipe off.");
                    return;
                }
                // Lowest priority: the prefix runs after NorseDemigods' own paw patch and leaves
                // a weapon it already swapped alone.
                harmony.Patch(startAttack,
                    prefix: new HarmonyMethod(pre) { priority = Priority.Last },
                    finalizer: new HarmonyMethod(fin));
                Plugin.Debug("[Bridge] Claw swipe hooked (applies while the bridge and ClawSwipe are on).");
            }
            catch (Exception e)
            {
                Log.LogWarning("Claw swipe: could not patch: " + e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Example: 20 slash out of 25 blockable damage is more than half (12.5), so it counts; the
        /// player's unarmed weapon never does, and a name in ExtraClawWeapons always does.
        /// </summary>
        static bool IsClawWeapon(Player player, ItemDrop.ItemData weapon)
        {
            // The bare fists are not a claw.
            if (player.m_unarmedWeapon != null && weapon == player.m_unarmedWeapon.m_itemData) return false;
            GameObject prefab = weapon.m_dropPrefab;
            // Matches the drop prefab's name against ExtraClawWeapons case-insensitively, before
            // the skill and slash tests.
            if (prefab != null && extraClaws.Contains(prefab.name)) return true;
            // Unarmed skill, and mostly slash damage (>50%).
            if (weapon.m_shared.m_skillType != Skills.SkillType.Unarmed) return false;
            HitData.DamageTypes d = weapon.GetDamage();
            float total = d.GetTotalBlockableDamage();
            // A weapon with no blockable damage is never a claw, which also rules out the division
            // meaning nothing.
            return total > 0f && d.m_slash > total / 2f;
        }

        /// <summary>
        /// Shallow copy through MemberwiseClone: the clone shares every referenced object with the
        /// source, which is why ClawVersion clones the attack separately.
        /// </summary>
        static T Clone<T>(T source) where T : class
        {
            return (T)memberwiseClone.Invoke(source, null);
        }

        // The claw version of a shared data: a shallow clone of it and its attack, with the
        // claw animation, chain, angle and height. Cached per original.
        static ItemDrop.ItemData.SharedData ClawVersion(ItemDrop.ItemData.SharedData original)
        {
            ItemDrop.ItemData.SharedData clawed;
            if (clawShared.TryGetValue(original, out clawed)) return clawed;

            // The cloned shared data keeps the original's damage and other fields, so only the
            // swing data below differs.
            clawed = Clone(original);
            // The attack gets its own copy, so setting the claw fields never changes the original
            // weapon's attack.
            Attack attack = Clone(original.m_attack);
            attack.m_attackAnimation = ClawAnimation;
            attack.m_attackChainLevels = ClawChain;
            attack.m_attackAngle = ClawAngle;
            attack.m_attackHeight = ClawHeight;
            // Both character-height values are set to 0 along with the claw height above.
            attack.m_attackHeightChar1 = 0f;
            attack.m_attackHeightChar2 = 0f;
            clawed.m_attack = attack;
            clawShared[original] = clawed;
            return clawed;
        }

        /// <summary>State carried from the claw prefix to its finalizer.</summary>
        public sealed class ClawState
        {
            public ItemDrop.ItemData Weapon;
            public ItemDrop.ItemData.SharedData Original;
        }

        /// <summary>
        /// Reads Humanoid's m_currentAttack field, used only to tell whether an ongoing attack is
        /// already a claw swing.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, Attack> currentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

        /// <summary>
        /// Swaps the weapon's shared data for its claw copy just before StartAttack runs and
        /// records the weapon and original in __state for the finalizer; __state stays null
        /// whenever nothing was swapped.
        /// </summary>
        static void ClawPrefix(Humanoid __instance, bool secondaryAttack, ref ClawState __state)
        {
            // Cleared first so that any early return or exception leaves the finalizer with
            // nothing to restore.
            __state = null;
            try
            {
                // Secondary attacks keep their own swing; the switches are read on every call, so
                // turning them off applies to the next swing.
                if (secondaryAttack || !cfgEnabled.Value || !cfgClaws.Value) return;
                Player player = __instance as Player;
                // Other players and creatures are never touched.
                if (player == null || player != Player.m_localPlayer) return;
                // An ongoing attack keeps its animation; the next hit of a claw chain is a claw
                // swing too.
                if (player.InAttack() && currentAttack(player)?.m_attackAnimation != ClawAnimation) return;
                // With no weapon or no attack data there is nothing to swap, and the game's own
                // path runs unchanged.
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_attack == null) return;
                if (!IsClawWeapon(player, weapon)) return;
                // Skips weapons whose attack already uses the claw animation, so the claw copy is
                // never cloned again or swapped on top of itself.
                if (weapon.m_shared.m_attack.m_attackAnimation == ClawAnimation) return;  // already the claw swing (Fenrir, or a weapon already swapped)
                ItemDrop.ItemData.SharedData original = weapon.m_shared;
                // The swap lasts only until the finalizer runs at the end of this StartAttack
                // call.
                weapon.m_shared = ClawVersion(original);
                __state = new ClawState { Weapon = weapon, Original = original };
                // Falls back to the shared data's name when the weapon has no drop prefab.
                string name = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : original.m_name;
                if (clawLogged.Add(name)) Log.LogInfo("Claw swipe applied to '" + name + "'.");
            }
            catch (Exception e)
            {
                // Each distinct failure message is logged once; the swing then goes on with the
                // weapon's own data.
                if (clawLogged.Add("error:" + e.GetBaseException().Message))
                    Log.LogWarning("Claw swipe failed: " + e.GetBaseException().Message);
            }
        }

        // Finalizers run even when the attack throws, so the weapon's own swing data always
        // comes back; any exception is passed on unchanged.
        static Exception ClawFinalizer(Exception __exception, ClawState __state)
        {
            // Restores the original only when the prefix swapped it; a null __state leaves the
            // weapon alone.
            if (__state != null && __state.Weapon != null && __state.Original != null)
                __state.Weapon.m_shared = __state.Original;
            return __exception;
        }

        // ------------------------------------------------------------- value logging

        static readonly Dictionary<string, string> lastValueLogged = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Logs NorseDemigods' modifier, the bridge's result and the factor per label, but only
        /// when that line differs from the last one for the same label.
        /// </summary>
        static void LogValue(string label, float before, float after, float factor)
        {
            if (!cfgLogValues.Value) return;
            string line = "modifier " + before.ToString("0.####", CultureInfo.InvariantCulture)
                          + " -> " + after.ToString("0.####", CultureInfo.InvariantCulture)
                          + " (x" + factor.ToString("0.###", CultureInfo.InvariantCulture)
                          + ", mode=" + (Scoped() ? cfgMode.Value : "StatNames") + ")";
            string prev;
            if (lastValueLogged.TryGetValue(label, out prev) && prev == line) return;
            lastValueLogged[label] = line;
            Log.LogInfo("Value " + label + " " + line);
        }

        /// <summary>
        /// Explains why a damage call was left alone; needs ready, so nothing is logged before the
        /// hooks exist.
        /// </summary>
        static void LogSkipped(Player owner)
        {
            if (!cfgLogValues.Value || !ready) return;
            // Checked in this order, so a disabled bridge is reported even when the owner is null
            // or remote.
            string why = !cfgEnabled.Value ? "bridge disabled"
                       : owner == null ? "owner is null"
                       : "owner is not the local player (" + owner.GetPlayerName() + ")";
            string ability;
            // Identify is run only here, when logging is on, to give the skipped call a label.
            Identify(out ability);
            string label = (ability ?? "(unknown caller)") + " [skipped]";
            string prev;
            if (lastValueLogged.TryGetValue(label, out prev) && prev == why) return;
            lastValueLogged[label] = why;
            Log.LogInfo("Value " + label + " " + why);
        }

        static readonly Dictionary<string, float> lastRouteLogged = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Logs an ability's route and factor the first time and then only when the factor moves by
        /// at least 0.001, e.g. from 1.300 to 1.301.
        /// </summary>
        static void LogRoute(string label, string routeText, float factor)
        {
            if (!cfgLogRouting.Value) return;
            float prev;
            if (lastRouteLogged.TryGetValue(label, out prev) && Math.Abs(prev - factor) < 0.001f) return;
            lastRouteLogged[label] = factor;
            Log.LogInfo("Route " + label + " [" + routeText + "] -> x" + factor.ToString("0.###", CultureInfo.InvariantCulture));
        }

        // ------------------------------------------------------------- diagnostics

        static string Describe(List<Rule> rules)
        {
            if (rules.Count == 0) return "(none)";
            List<string> parts = new List<string>();
            foreach (Rule r in rules) parts.Add(r.Stat + " x" + r.Weight.ToString("0.####", CultureInfo.InvariantCulture));
            return string.Join(", ", parts.ToArray());
        }

        // ------------------------------------------------------------- rules / config

        struct Rule
        {
            /// <summary>
            /// PoV stat name and its weight, parsed from entries like "DamagePct:1"; a missing
            /// weight means 1.
            /// </summary>
            public string Stat;
            public float Weight;
        }

        /// <summary>
        /// One parsed ability route: the stat names and, for Scoped modes, the PoV scope
        /// subjects (TagTokens/ElementTokens values plus broad pools). Parsed once per config line.
        /// </summary>
        sealed class Route
        {
            /// <summary>
            /// Set by an "Off" token; DamagePostfix then leaves the modifier untouched.
            /// </summary>
            public bool Off;
            public bool Equipped;           // + the weapon you are holding right now
            public bool ExplicitElement;    // the route named one, do not guess from the ability
            public List<string> Stats = new List<string>();             // named stats (StatNames mode, ScopedPlusNamed)
            public HashSet<string> Subjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // scoped subjects
        }

        /// <summary>
        /// Thin wrapper over Plugin.Log that adds the "[Bridge]" prefix to every message.
        /// </summary>
        sealed class BridgeLog
        {
            public void LogInfo(string msg)
            {
                Plugin.Log.LogInfo("[Bridge] " + msg);
            }

            public void LogWarning(string msg)
            {
                Plugin.Log.LogWarning("[Bridge] " + msg);
            }
        }

        /// <summary>
        /// Re-parses all three rule lists and clears the shared cache, so the next read of every
        /// stat, named or scoped, goes to PoV.
        /// </summary>
        static void ParseAll()
        {
            alwaysRules = ParseRules(cfgAlwaysStats.Value);
            healingRules = ParseRules(cfgHealingStats.Value);
            summonRules = ParseRules(cfgSummonStats.Value);
            cache.Clear();
            // Before Start has hooked NorseDemigods, ready is false and the unknown-name check is
            // left to Start.
            if (ready) WarnUnknownStats();
        }

        /// <summary>
        /// Parses "Name:weight" entries separated by commas or semicolons, e.g. "DamagePct:1,
        /// MinionDamagePct:0.5" gives two rules and "AttrSpirit" gives weight 1. Empty or
        /// whitespace text gives an empty list, which adds nothing.
        /// </summary>
        static List<Rule> ParseRules(string text)
        {
            List<Rule> rules = new List<Rule>();
            if (string.IsNullOrWhiteSpace(text)) return rules;

            string[] tokens = text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i].Trim();
                if (token.Length == 0) continue;

                // A '=' means the line was written as a config assignment: the value is
                // whatever follows the last '='.
                int eq = token.LastIndexOf('=');
                if (eq >= 0)
                {
                    Log.LogWarning("Config value '" + token + "' contains '='. Using only '" + token.Substring(eq + 1).Trim() + "'. (In the .cfg file the line should read just:  DamageStats = Name:weight, Name:weight)");
                    token = token.Substring(eq + 1).Trim();
                    if (token.Length == 0) continue;
                }

                string name = token;
                float weight = 1f;
                // A colon at position 0 is not treated as a separator, so only entries with a name
                // before the colon get a parsed weight.
                int colon = token.IndexOf(':');
                if (colon > 0)
                {
                    name = token.Substring(0, colon).Trim();
                    // Weights use the invariant culture, so "0.5" parses the same on any system; a
                    // weight that fails to parse drops the whole entry.
                    if (!float.TryParse(token.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out weight))
                    {
                        if (Log != null) Log.LogWarning("Ignoring '" + token + "': weight is not a number.");
                        continue;
                    }
                }
                if (name.Length == 0) continue;

                Rule r = new Rule();
                r.Stat = name;
                r.Weight = weight;
                rules.Add(r);
            }
            return rules;
        }

        /// <summary>Warn (in the BepInEx log) about stat names PoV does not define.</summary>
        static void WarnUnknownStats()
        {
            // Without PoV's Names list nothing can be checked, so no warning is given at all.
            if (knownStats == null) return;     // PoV has no Names API (version without it)
            foreach (List<Rule> list in new List<Rule>[] { alwaysRules, healingRules, summonRules })
            {
                foreach (Rule r in list)
                {
                    // Names PoV lacks are not removed; Read simply returns 0 for them.
                    if (!knownStats.Contains(r.Stat))
                        Log.LogWarning("Path of Valheiman has no stat called '" + r.Stat +
                                       "' (names are case-insensitive but must match). It will count as 0.");
                }
            }
        }

        // Logging ticker: at most every 2 seconds, logs the current factors when they change.
        public static void Tick()
        {
            // Runs only when the bridge is hooked and on, change logging is enabled and a local
            // player exists; otherwise each call returns at once.
            if (!ready || !cfgEnabled.Value || !cfgLogChanges.Value) return;
            if (Player.m_localPlayer == null) return;
            if (UnityEngine.Time.unscaledTime < nextLog) return;
            // Unscaled time keeps the two-second spacing independent of the game's time scale.
            nextLog = UnityEngine.Time.unscaledTime + 2f;

            // Show the spell-pool figure plus anything configured, each once.
            Route sample = ParseRoute("SpellElemental");
            StringBuilder sb = new StringBuilder();
            // Uses the SpellElemental route with no ability, so no implied element is added to
            // this sample factor.
            sb.Append("Spell-route factor x").Append(RoutedFactor(sample, Player.m_localPlayer, null).ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(" | Healing x").Append(ToFactor(SumHealing()).ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(" | Summon extra x").Append(ToFactor(SumSummon()).ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append(" | raw:");
            // Each stat name is listed once, even when it appears in several rule lists or in the
            // sample route.
            HashSet<string> shown = new HashSet<string>();
            foreach (List<Rule> list in new List<Rule>[] { alwaysRules, healingRules, summonRules })
            {
                foreach (Rule r in list)
                {
                    if (!shown.Add(r.Stat)) continue;
                    sb.Append(' ').Append(r.Stat).Append('=').Append(Read(r.Stat).ToString("0.####", CultureInfo.InvariantCulture));
                }
            }
            foreach (string s in sample.Stats)
            {
                if (!shown.Add(s)) continue;
                sb.Append(' ').Append(s).Append('=').Append(Read(s).ToString("0.####", CultureInfo.InvariantCulture));
            }
            string line = sb.ToString();
            if (line != lastLine) { lastLine = line; Log.LogInfo(line); }

            // Walks every known PoV stat through Read, so each one is cached and fetched again
            // after CacheMs.
            if (cfgLogAllStats.Value && knownList != null)
            {
                StringBuilder all = new StringBuilder("Active PoV stats:");
                int n = 0;
                for (int i = 0; i < knownList.Count; i++)
                {
                    float v = Read(knownList[i]);
                    if (v > 0.000001f || v < -0.000001f)
                    {
                        // Only the first 80 nonzero stats are written; e.g. 95 nonzero stats show
                        // 80 and end with "... (+15 more)".
                        if (n < 80) all.Append(' ').Append(knownList[i]).Append('=')
                                       .Append(v.ToString("0.####", CultureInfo.InvariantCulture));
                        n++;
                    }
                }
                if (n > 80) all.Append(" ... (+").Append(n - 80).Append(" more)");
                if (n == 0) all.Append(" none (no allocated node is feeding any stat yet)");
                string l = all.ToString();
                // Written only when the list differs from the last one, like the factor line
                // above.
                if (l != lastAllLine) { lastAllLine = l; Log.LogInfo(l); }
            }
        }
        /// <summary>
        /// Starts at 0, so the first eligible Tick logs right away.
        /// </summary>
        static float nextLog;
        /// <summary>
        /// Start empty so the first built line always differs and is logged.
        /// </summary>
        static string lastLine = "", lastAllLine = "";
    }
}
