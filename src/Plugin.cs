/*
 * Registers the plugin with BepInEx, binds every configuration entry, applies its Harmony patches
 * and runs the per-frame work that keeps the demigod tree in step with the game. Awake binds the
 * settings section by section before anything else runs, because the patches and helpers read
 * those entries. It then patches each patch class on its own so a broken group is logged and
 * skipped, installs the AutoScale and Halls patches, and hooks progress changes to a forced gating
 * refresh. Update refreshes gating every half second, ticks the eitr and bridge helpers each
 * frame, and opens or closes the tree window on the toggle key or Escape. Sync decides which
 * settings are server-synced and admin-only, based on their section prefix.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using System;
using UnityEngine;

namespace PeltaLix.DemigodTree
{
    /// <summary>
    /// The hard dependency means BepInEx will not load this plugin without NorseDemigods. The soft
    /// ones only order loading after those plugins when they are present. Jotunn's
    /// NetworkCompatibility requires every peer to have the mod, with matching versions up to the
    /// minor number.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("NorseDemigods", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(PovHalls.PovGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(PovBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "PeltaLix.NorseDemigodsTree";
        public const string Name = "NorseDemigodsTree";
        public const string Version = "0.8.0";

        /// <summary>
        /// Set first thing in Awake. Sync binds through Instance.Config, so no setting can be bound
        /// before Awake has run.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        // --- General ---
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;

        // --- Progression ---
        internal static ConfigEntry<int> LevelsPerPoint;
        internal static ConfigEntry<int> BonusPoints;
        /// <summary>
        /// Compared against earned plus bonus points. The range allows 0 to 200, and 0 means no
        /// cap.
        /// </summary>
        internal static ConfigEntry<int> MaxTreePoints;
        internal static ConfigEntry<int> KeystoneNeedsUpgradeRank;
        internal static ConfigEntry<int> ResourceNeedsUpgradeRank;
        /// <summary>
        /// Bound without a Range. As an enum entry, its accepted values are the three RefundMode
        /// members.
        /// </summary>
        internal static ConfigEntry<RefundMode> Refunds;
        internal static ConfigEntry<string> RespecRecipe;
        internal static ConfigEntry<string> RespecStation;
        internal static ConfigEntry<float> BaseEitr;

        // --- Window ---
        internal static ConfigEntry<float> WindowScale;
        internal static ConfigEntry<float> TreeSpacing;
        internal static ConfigEntry<float> NodeSize;
        internal static ConfigEntry<float> TextSize;
        internal static ConfigEntry<float> BackdropStrength;
        internal static ConfigEntry<float> ShadeOpacity;
        internal static ConfigEntry<bool> ShowPortrait;
        internal static ConfigEntry<bool> ShowRings;
        internal static ConfigEntry<bool> HighlightAffordable;
        internal static ConfigEntry<bool> ConfirmAscendancySpend;

        // --- Balance ---
        internal static ConfigEntry<float> UpgradeStrength;
        internal static ConfigEntry<float> PassiveStrength;
        internal static ConfigEntry<float> SignatureStrength;
        internal static ConfigEntry<float> HarvestMaxPercent;
        internal static ConfigEntry<float> AutoUpgradeStep;
        internal static ConfigEntry<float> AutoUpgradeCooldownCut;
        internal static ConfigEntry<float> AutoKeystoneBonus;
        internal static ConfigEntry<float> AutoKeystoneCooldownCut;
        internal static ConfigEntry<bool> HarvestBothResources;
        internal static ConfigEntry<bool> FixSpecialAttackEitr;

        // --- Path of Valheiman ---
        internal static ConfigEntry<bool> TreePointsFromHalls;

        internal static ConfigEntry<bool> CountEveryClear;

        internal static ConfigEntry<bool> AbilitiesNeedAscendancy;
        internal static ConfigEntry<bool> UpgradesNeedAscendancy;
        internal static ConfigEntry<bool> KeystonesNeedAscendancy;
        internal static ConfigEntry<bool> ResourceNodesNeedAscendancy;
        internal static ConfigEntry<bool> PassivesNeedAscendancy;
        internal static ConfigEntry<int> TreePointsPerClear;
        internal static ConfigEntry<int> MaxHallsTreePoints;
        internal static ConfigEntry<int> PassiveAscendancyFromRank;
        internal static ConfigEntry<int> UpgradeAscendancyFromRank;
        internal static ConfigEntry<int> ResourceAscendancyFromRank;
        internal static ConfigEntry<int> AscendancyPointsPerClear;
        internal static ConfigEntry<int> MaxAscendancyPoints;
        internal static ConfigEntry<int> BonusAscendancyPoints;

        // --- Debug ---
        internal static ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// Seconds left until the next periodic gating refresh. It starts at 0, so the first Update
        /// refreshes at once.
        /// </summary>
        float gateTimer;

        /// <summary>
        /// Clamps again after the config range, then turns the percent into a multiplier. For
        /// example, 150 gives 1.5, 0 gives 0, and a hand-edited 250 is held to 2.0.
        /// </summary>
        internal static float UpgradeFactor
        {
            get { return Mathf.Clamp(UpgradeStrength.Value, 0f, 200f) / 100f; }
        }

        /// <summary>
        /// The floor of 10 keeps passives from being scaled to nothing. For example, 100 gives 1.0,
        /// and a hand-edited 5 becomes 0.1.
        /// </summary>
        internal static float PassiveFactor
        {
            get { return Mathf.Clamp(PassiveStrength.Value, 10f, 100f) / 100f; }
        }

        /// <summary>
        /// Order matters here: settings first, then the respec item, then patches, then the
        /// progress hook.
        /// </summary>
        void Awake()
        {
            // Must come before every Bind call, since Sync reads Instance.Config.
            Instance = this;
            Log = Logger;
            BindGeneral();
            BindProgression();
            BindWindow();
            BindBalance();
            BindPathOfValheiman();
            PovBridge.Bind();
            RespecItem.Register();
            // Bound last, after the other sections. Debug() checks for null, so messages sent
            // before this line are dropped instead of throwing.
            DebugLogging = Sync("9 - Debug", "Logging", false,
                "Logs passive gating, rank changes, resource damage and Halls clears.");
            // A single Harmony instance owns every patch this plugin makes, including the ones
            // AutoScale and PovHalls install below.
            var harmony = new Harmony(Guid);
            int patched = 0, failed = 0;
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Only types carrying HarmonyPatch directly count; inherited attributes are
                // ignored because of the false argument.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try
                {
                    // Each class gets its own processor inside the try. An exception, such as a
                    // target method NorseDemigods no longer has, fails only that group and the
                    // loop goes on.
                    harmony.CreateClassProcessor(type).Patch();
                    patched++;
                }
                catch (Exception e)
                {
                    failed++;
                    Log.LogWarning("Patch group " + type.Name + " failed " +
                        "(NorseDemigods may have changed): " + e.Message);
                }
            }
            // Prints for example "Patched 12 groups, 1 failed". The failure part is left out when
            // nothing failed.
            Log.LogInfo("Patched " + patched + " groups" +
                (failed > 0 ? ", " + failed + " failed" : ""));
            // AutoScale and PovHalls have separate try blocks, so one failing to install leaves
            // the other and the rest of Awake intact.
            try { AutoScale.Install(harmony); }
            catch (Exception e) { Log.LogError("[AutoScale] install failed: " + e); }
            try { PovHalls.Install(harmony); }
            catch (Exception e) { Log.LogError("[Halls] install failed: " + e); }
            // A change to progress forces a refresh (true), unlike the timed refresh in Update,
            // which passes false.
            Progress.Changed += () => Gating.RefreshLocal(true);
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        /// <summary>
        /// Unity calls Start after Awake and before this object's first Update, so PovBridge.Start
        /// runs once the bindings above exist.
        /// </summary>
        void Start()
        {
            try { PovBridge.Start(); }
            catch (Exception e) { Log.LogError("[Bridge] start failed: " + e); }
        }

        // Settings outside General, Window and Debug are server settings: synced to
        // clients, and only an admin can change them in game.
        internal static ConfigEntry<T> Sync<T>(string section, string key, T value, ConfigDescription description)
        {
            // Local sections are bound exactly as given, with no admin lock and no note added.
            if (!IsServerSetting(section))
                return Instance.Config.Bind(section, key, value, description);
            // The configuration manager reads this tag object from the description's tags to lock
            // the entry for non-admins.
            object[] tags = { new ConfigurationManagerAttributes { IsAdminOnly = true } };
            // Rebuilds the description so that it keeps the original acceptable-value range and
            // only appends the synced note.
            var synced = new ConfigDescription(
                description.Description + " [Synced with the server]",
                description.AcceptableValues, tags);
            return Instance.Config.Bind(section, key, value, synced);
        }

        /// <summary>
        /// Convenience overload for plain-text descriptions. It carries no acceptable-value range.
        /// </summary>
        internal static ConfigEntry<T> Sync<T>(string section, string key, T value, string description)
        {
            return Sync(section, key, value, new ConfigDescription(description));
        }

        private static bool IsServerSetting(string section)
        {
            // Checks the leading number plus a space. "1 - General", "3 - Window" and "9 - Debug"
            // stay local, while "2 - Progression" or "5 - Path of Valheiman" become server
            // settings.
            return !section.StartsWith("1 ") && !section.StartsWith("3 ") && !section.StartsWith("9 ");
        }

        /// <summary>
        /// The overload is picked by argument types. Float literals such as 0.5f select this one,
        /// so the range type matches a ConfigEntry&lt;float&gt;.
        /// </summary>
        static ConfigDescription Range(string text, float min, float max)
        {
            return new ConfigDescription(text, new AcceptableValueRange<float>(min, max));
        }

        /// <summary>
        /// Int arguments such as (1, 20) select this overload, matching ConfigEntry&lt;int&gt;
        /// settings like LevelsPerPoint.
        /// </summary>
        static ConfigDescription Range(string text, int min, int max)
        {
            return new ConfigDescription(text, new AcceptableValueRange<int>(min, max));
        }

        void BindGeneral()
        {
            // Section 1 is local, so each player keeps their own key. The default is K.
            ToggleKey = Sync("1 - General", "ToggleKey", new KeyboardShortcut(KeyCode.K),
                "Opens and closes the demigod tree.");
        }

        void BindProgression()
        {
            // With the default of 4, demigod skill level 100 yields 25 points, as the
            // description's example states.
            LevelsPerPoint = Sync("2 - Progression", "LevelsPerPoint", 4,
                Range("Demigod skill levels needed for one demigod point (4 = 25 points at level 100).", 1, 20));
            BonusPoints = Sync("2 - Progression", "BonusPoints", 0,
                Range("Extra points on top of the ones you earn (for testing or easier play).", 0, 100));
            MaxTreePoints = Sync("2 - Progression", "MaxTreePoints", 0,
                Range("Most tree points a character can have, bonus points included (0 = no limit).", 0, 200));
            BaseEitr = Sync("2 - Progression", "BaseEitr", 20f,
                Range("Base eitr every demigod starts with. It's the only bonus a god gives before you spend points.", 0f, 200f));
            // Has no Range, unlike its neighbours. The accepted values come from the RefundMode
            // enum.
            Refunds = Sync("2 - Progression", "Refunds", RefundMode.RespecItem,
                "How points are taken back. Free: right-click a node to refund a rank at no cost. " +
                "RespecItem: the Reset tree button refunds the whole tree of your current god and uses up one Rune of Unmaking. " +
                "Off: choices are permanent.");
            // Stored as one string in the form "Name:amount" separated by commas. Per its
            // description, it is read when the game starts, not on every change.
            RespecRecipe = Sync("2 - Progression", "RespecItemRecipe",
                "Coins:200,SurtlingCore:1,GreydwarfEye:5",
                "What one Rune of Unmaking costs to craft: item prefab names and amounts, " +
                "as Name:amount, Name:amount. Read when the game starts.");
            RespecStation = Sync("2 - Progression", "RespecItemStation", "piece_workbench",
                "Where the Rune of Unmaking is crafted: piece_workbench, forge, piece_stonecutter, " +
                "piece_artisanstation, blackforge, piece_magetable. Empty = by hand. Read when the game starts.");
            // The range 1 to 3 limits this to the upgrade ranks a node can hold.
            KeystoneNeedsUpgradeRank = Sync("2 - Progression", "KeystoneNeedsUpgradeRank", 1,
                Range("Rank an ability's upgrade (Empower, Overcharge...) needs before its keystone " +
                      "(Mastery, Storm Battery...) can be taken.", 1, 3));
            ResourceNeedsUpgradeRank = Sync("2 - Progression", "ResourceNodeNeedsUpgradeRank", 2,
                Range("Rank an ability's upgrade needs before its resource node (Harvest, Demolitions) can be taken.", 1, 3));
        }

        void BindWindow()
        {
            WindowScale = Sync("3 - Window", "Scale", 1.0f,
                Range("Size of the whole tree window.", 0.5f, 2.0f));
            TreeSpacing = Sync("3 - Window", "TreeSpacing", 100f,
                Range("Room between nodes, in percent. Higher spreads the tree out " +
                      "(the tree always shrinks to fit the window, so nodes get smaller as it spreads).", 70f, 160f));
            NodeSize = Sync("3 - Window", "NodeSize", 100f,
                Range("Size of the node circles, in percent.", 70f, 140f));
            TextSize = Sync("3 - Window", "TextSize", 100f,
                Range("Size of the tooltip and header text, in percent.", 80f, 140f));
            BackdropStrength = Sync("3 - Window", "BackdropStrength", 100f,
                Range("How strongly the god's aspect colour, glow and portrait show behind the tree, " +
                      "in percent (0 = plain dark window).", 0f, 200f));
            ShowPortrait = Sync("3 - Window", "ShowPortrait", true,
                "Show the god's faded portrait behind the tree.");
            ShowRings = Sync("3 - Window", "ShowRings", true,
                "Show the thin guide rings behind the tree.");
            HighlightAffordable = Sync("3 - Window", "HighlightAffordable", true,
                "Nodes you can put a point into right now pulse gently.");
            ConfirmAscendancySpend = Sync("3 - Window", "ConfirmAscendancySpend", true,
                "Ask for a second click before a demigod ascendancy point is spent.");
            // The config file key is "ScreenDim" while the field is named ShadeOpacity. Anything
            // looking the entry up by field name must use ShadeOpacity.
            ShadeOpacity = Sync("3 - Window", "ScreenDim", 55f,
                Range("How much the game is darkened behind the window, in percent.", 0f, 100f));
            // These rebuild the open tree.
            foreach (var entry in new ConfigEntryBase[] { TreeSpacing, NodeSize, TextSize,
                BackdropStrength, ShowPortrait, ShowRings, ShadeOpacity })
            {
                // These entries need the tree layout recomputed before the window is rebuilt. That
                // is why LayoutAll runs first.
                AddChangeHandler(entry, () => { TreeDefs.LayoutAll(); TreeWindow.Rebuild(); });
            }
            // Scale changes only the window's size, so it rebuilds without recomputing the tree
            // layout.
            WindowScale.SettingChanged += (s, a) => TreeWindow.Rebuild();
        }

        static void AddChangeHandler(ConfigEntryBase entry, Action onChange)
        {
            // SettingChanged fires for any entry in the file. Each handler compares the changed
            // entry by reference and only acts on its own.
            entry.ConfigFile.SettingChanged += (s, a) =>
            {
                if (ReferenceEquals(a.ChangedSetting, entry))
                    onChange();
            };
        }

        void BindBalance()
        {
            // The accepted range of 0 to 200 matches the clamp in UpgradeFactor.
            UpgradeStrength = Sync("4 - Balance", "UpgradeStrength", 100f,
                Range("Strength of ALL ability upgrades and keystones, in percent (every god). 100 = as " +
                      "designed, 50 = half as strong, 0 = they do nothing. Scales the damage, healing, " +
                      "duration and cooldown bonuses below and Brokkr's own upgrades.", 0f, 200f));
            SignatureStrength = Sync("4 - Balance", "SignatureStrength", 100f,
                Range("Strength of the keystones that trigger when an ability is cast (eitr, health or " +
                      "stamina given back, and the timed speed and regeneration bonuses), in percent. " +
                      "UpgradeStrength applies on top.", 0f, 300f));
            // The accepted range of 10 to 100 matches the clamp in PassiveFactor.
            PassiveStrength = Sync("4 - Balance", "PassiveStrength", 100f,
                Range("Strength of passives at full rank, in percent of NorseDemigods' own values (lower " +
                      "ranks scale with it). 100 = unchanged.", 10f, 100f));
            AutoUpgradeStep = Sync("4 - Balance", "UpgradePercentPerRank", 15f,
                Range("How much stronger an ability gets per upgrade rank (damage, healing, summon health, or duration).", 0f, 100f));
            AutoUpgradeCooldownCut = Sync("4 - Balance", "UpgradeCooldownCutPerRank", 10f,
                Range("Gods after Brokkr: for abilities whose upgrade shortens the cooldown, percent cut per rank.", 0f, 30f));
            AutoKeystoneBonus = Sync("4 - Balance", "KeystoneBonusPercent", 25f,
                Range("Gods after Brokkr: extra strength from an ability's keystone when the ability has " +
                      "no cooldown to shorten.", 0f, 200f));
            AutoKeystoneCooldownCut = Sync("4 - Balance", "KeystoneCooldownCutPercent", 20f,
                Range("Gods after Brokkr: how much an ability's keystone shortens its cooldown.", 0f, 90f));
            // Default 50. Following its description, ranks 1, 2 and 3 would give about 16.7, 33.3
            // and 50 percent of normal resource damage.
            HarvestMaxPercent = Sync("4 - Balance", "ResourceDamageAtMaxRank", 50f,
                Range("How much of an ability's normal damage to trees, stone and ores its resource node " +
                      "gives at rank 3 (ranks 1 and 2 give a third and two thirds of this).", 0f, 100f));
            HarvestBothResources = Sync("4 - Balance", "HarvestBothResources", true,
                "With a Harvest rank, an ability that NorseDemigods made hit only trees (or only rocks/ores) " +
                "can hit both.");
            FixSpecialAttackEitr = Sync("4 - Balance", "FixSpecialAttackEitr", true,
                "Charge the eitr cost of special attacks that NorseDemigods forgets to charge " +
                "(Brokkr's Lightning Torpedo). Never charges twice.");
        }

        /// <summary>
        /// Every entry here is in section 5, so all of them are server-synced and admin-only.
        /// </summary>
        void BindPathOfValheiman()
        {
            TreePointsFromHalls = Sync("5 - Path of Valheiman", "TreePointsFromHallsOnly", false,
                "Needs Path of Valheiman. On: demigod tree points come ONLY from clearing Halls of Oaths " +
                "floors and hall maps (each altar claim), not from demigod skill levels. Off, or without " +
                "PoV: points come from levels.");
            TreePointsPerClear = Sync("5 - Path of Valheiman", "TreePointsPerClear", 1,
                Range("Demigod tree points per Halls clear (with TreePointsFromHallsOnly on).", 0, 10));
            // 0 means no cap, so Halls clears can keep adding points.
            MaxHallsTreePoints = Sync("5 - Path of Valheiman", "MaxTreePointsFromHalls", 0,
                Range("Cap on tree points from Halls clears (0 = no cap).", 0, 200));
            AbilitiesNeedAscendancy = Sync("5 - Path of Valheiman", "AbilitiesNeedAscendancyPoints", false,
                "Needs Path of Valheiman. On: unlocking an ability (not its upgrades, see below) costs " +
                "a demigod ascendancy point instead of a tree point. These are this mod's own points, " +
                "earned by clearing Halls of Oaths floors and hall maps. PoV's own ascension points are never touched.");
            UpgradesNeedAscendancy = Sync("5 - Path of Valheiman", "UpgradesNeedAscendancyPoints", false,
                "Needs Path of Valheiman. On: an ability's upgrade node (Brokkr's Overcharge, Bigger Boom...; Empower for the other gods) " +
                "costs demigod ascendancy points from UpgradeAscendancyFromRank up.");
            // Range 1 to 3. With the default of 2, rank 1 costs a tree point and ranks 2 and 3
            // cost ascendancy points.
            UpgradeAscendancyFromRank = Sync("5 - Path of Valheiman", "UpgradeAscendancyFromRank", 2,
                Range("With UpgradesNeedAscendancyPoints on: first upgrade rank that costs an ascendancy " +
                      "point. Lower ranks cost tree points (2 = rank 1 is a tree point, ranks 2 and 3 are " +
                      "ascendancy points; 1 = every rank).", 1, 3));
            KeystonesNeedAscendancy = Sync("5 - Path of Valheiman", "KeystonesNeedAscendancyPoints", false,
                "Needs Path of Valheiman. On: an ability's keystone (Brokkr's Short Fuse, Blast Off...; Mastery for the other gods) " +
                "costs a demigod ascendancy point.");
            ResourceNodesNeedAscendancy = Sync("5 - Path of Valheiman", "ResourceNodesNeedAscendancyPoints", false,
                "Needs Path of Valheiman. On: a resource node (Demolitions, Harvest) costs demigod ascendancy points " +
                "from ResourceAscendancyFromRank up.");
            ResourceAscendancyFromRank = Sync("5 - Path of Valheiman", "ResourceAscendancyFromRank", 2,
                Range("With ResourceNodesNeedAscendancyPoints on: first resource node rank that costs an " +
                      "ascendancy point (2 = rank 1 is a tree point; 1 = every rank).", 1, 3));
            PassivesNeedAscendancy = Sync("5 - Path of Valheiman", "PassiveHighRanksNeedAscendancyPoints", false,
                "Needs Path of Valheiman. On: passive ranks from PassiveAscendancyFromRank up cost a demigod ascendancy " +
                "point. Lower ranks still cost tree points.");
            PassiveAscendancyFromRank = Sync("5 - Path of Valheiman", "PassiveAscendancyFromRank", 2,
                Range("First passive rank that costs an ascendancy point (2 = ranks 2 and 3, 3 = only rank 3, 1 = every rank).", 1, 3));
            AscendancyPointsPerClear = Sync("5 - Path of Valheiman", "AscendancyPointsPerClear", 1,
                Range("Demigod ascendancy points per Halls clear (used when any of the ...NeedAscendancyPoints settings is on).", 0, 10));
            MaxAscendancyPoints = Sync("5 - Path of Valheiman", "MaxAscendancyPoints", 0,
                Range("Cap on demigod ascendancy points from Halls clears (0 = no cap).", 0, 100));
            BonusAscendancyPoints = Sync("5 - Path of Valheiman", "BonusAscendancyPoints", 0,
                Range("Extra demigod ascendancy points (for testing or easier play).", 0, 100));
            // Defaults to on. When off, only claims that also gave PoV ascension points are
            // counted.
            CountEveryClear = Sync("5 - Path of Valheiman", "CountEveryClear", true,
                "On: every Halls floor or hall map you claim at the altar counts, so runs can be repeated " +
                "for points. Off: only claims that gave PoV ascension points count " +
                "(the first clear of each tier, 4 at most).");
        }

        /// <summary>
        /// Runs every frame, including when no local player exists.
        /// </summary>
        void Update()
        {
            // Counts down in real frame time.
            gateTimer -= Time.deltaTime;
            if (gateTimer <= 0f)
            {
                // The timer is reset rather than accumulated, so one long frame still causes only
                // a single refresh.
                gateTimer = 0.5f;
                Gating.RefreshLocal(false);
            }
            // These ticks come before the player check, so they still run while no local player
            // exists.
            EitrCost.Tick();
            PovBridge.Tick();

            // Without a local player, for example in the main menu, an open window is closed and
            // key handling is skipped.
            if (Player.m_localPlayer == null)
            {
                if (TreeWindow.IsOpen) TreeWindow.Close();
                return;
            }
            // KeyboardShortcut.IsDown also checks the shortcut's modifier keys. The toggle is
            // ignored while a text field has focus.
            if (ToggleKey.Value.IsDown() && !IsTyping())
            {
                // The else-if means a frame that toggles the window never also closes it on
                // Escape.
                if (TreeWindow.IsOpen) TreeWindow.Close();
                else TreeWindow.Open();
            }
            else if (TreeWindow.IsOpen && Input.GetKeyDown(KeyCode.Escape))
                TreeWindow.Close();
        }

        // Typing in chat or a console must not toggle the window.
        static bool IsTyping()
        {
            // Any one of these open input surfaces blocks the toggle key.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible()) return true;
            if (TextInput.IsVisible()) return true;
            if (Menu.IsVisible()) return true;
            return false;
        }

        /// <summary>
        /// Logs only after DebugLogging is bound and switched on, so it is a no-op during early
        /// startup.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (DebugLogging != null && DebugLogging.Value)
                Log.LogInfo(msg);
        }
    }

    // Keeps the game menu from handling input while the tree is open or has just closed.
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class Menu_Update_Patch
    {
        /// <summary>
        /// Returning false skips Menu.Update. ClosedThisFrame also covers the frame the window
        /// closed, so the Escape that closed it does not also reach the menu.
        /// </summary>
        static bool Prefix() { return !TreeWindow.IsOpen && !TreeWindow.ClosedThisFrame; }
    }

    /// <summary>
    /// Chosen through the Refunds setting. Free refunds by right-click, RespecItem resets the tree
    /// using a rune, and Off makes choices permanent.
    /// </summary>
    internal enum RefundMode { Free, RespecItem, Off }

    /// <summary>Read by configuration managers: IsAdminOnly locks the entry for non-admins.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable so an unset value stays null. Sync sets it to true only for server settings.
        /// </summary>
        public bool? IsAdminOnly;
    }
}
