/*
 * Exercises the demigod skill tree end to end: point budgets from level and settings, buying ranks
 * and their tooltips, rank-up refusal reasons, refund modes and the timed reset confirmation,
 * parsing of saved ranks, and the Rune of Unmaking with its recipe. Each test starts from
 * Game.Fresh and drives the game with Game.Run command strings. It then checks the text returned
 * by "show", the HUD lines a command returns, Progress queries or Game.Log.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PeltaLix.DemigodTree;
using Xunit;

namespace NorseDemigodsTree.Tests
{
    public class TreeTests
    {
        /// <summary>
        /// Starts a fresh game passing "Brokkr", sets the demigod level and presses K, returning
        /// the player.
        /// </summary>
        static Player Brokkr(int level)
        {
            Player p = Game.Fresh("Brokkr");
            Game.Run("level " + level, "key K");
            return p;
        }

        [Fact]
        public void J3_PointsFollowLevelSettingsAndBudget()
        {
            Brokkr(40);
            // The default numbers work out to one point per 4 levels: 40 / 4 = 10 earned, and the
            // next point comes at 44.
            Assert.Contains("Points: 10 available   (0 spent / 10 earned)   •   Demigod skill 40   •   next point at level 44", Game.Run("show"));
            // After the wait, show reads the new settings: 40 / 5 = 8, plus 3 bonus points, gives
            // 11 earned, with the next point at 45.
            Game.Run("set LevelsPerPoint 5", "set BonusPoints 3", "wait 0.6");
            Assert.Contains("Points: 11 available   (0 spent / 11 earned)   •   Demigod skill 40   •   next point at level 45", Game.Run("show"));
            // MaxTreePoints 9 caps earned below 11, and one Bomb rank plus two Bigger Boom ranks
            // spend 3.
            Game.Run("set MaxTreePoints 9", "click b_bo", "click b_bo_up", "click b_bo_up");
            Assert.Contains("(3 spent / 9 earned)", Game.Run("show"));
            // At level 5 only 5 / 5 = 1 point is earned, but the 3 spent stay, so the tree reports
            // being 2 over budget instead of removing ranks.
            Game.Run("set BonusPoints 0", "level 5", "wait 0.6");
            Assert.Contains("(3 spent / 1 earned)   •   Demigod skill 5   •   next point at level 10   (2 over budget: refund some ranks)", Game.Run("show"));
        }

        [Fact]
        public void J4_BuyingRanksIsSavedAndReadBackWithTooltips()
        {
            Player p = Brokkr(40);
            // Bigger Boom depends on Bomb, so buying it first is refused with a HUD message.
            Assert.Contains("HUD: Unlock Bomb first.", Game.Run("click b_bo_up"));
            Game.Run("click b_bo", "hover b_bo_up");
            string tip = Game.Run("show");
            Assert.Contains("Rank 0/3", tip);
            Assert.Contains("Rank 1: Bomb deals +15% damage.", tip);
            // b_bo_harvest needs Bigger Boom at rank 2, and it is still at rank 0 here.
            Assert.Contains("HUD: Needs Bigger Boom rank 2.", Game.Run("click b_bo_harvest"));
            Game.Run("click b_bo_up");
            tip = Game.Run("show");
            Assert.Contains("Now: Bomb deals +15% damage.", tip);
            Assert.Contains("Next rank: Bomb deals +30% damage.", tip);

            // Spawning a player from a copy of the first player's custom data shows that ranks are
            // saved there and read back once the god is chosen.
            Game.Host.Spawn(new Dictionary<string, string>(p.m_customData));
            Game.Run("god Brokkr");
            Assert.Equal(1, Progress.RankOf("Brokkr", "b_bo"));
            Assert.Equal(1, Progress.RankOf("Brokkr", "b_bo_up"));
        }

        [Fact]
        public void CanRankUpGivesItsReasonsInOrder()
        {
            // Level 4 earns exactly one point.
            Brokkr(4);
            GodTree t = TreeDefs.For("Brokkr");
            // b_lt is refused with no reason text at all.
            Assert.False(Progress.CanRankUp(t, t.Get("b_lt"), out string why));
            Assert.Null(why);
            Assert.False(Progress.CanRankUp(t, t.Get("b_bo_up"), out why));
            Assert.Equal("Unlock Bomb first.", why);
            Game.Run("click b_bo");
            // One purchase maxes Bomb and uses the only point, so Bigger Boom now fails on points,
            // with the next point at 8.
            Assert.False(Progress.CanRankUp(t, t.Get("b_bo"), out why));
            Assert.Equal("Maxed.", why);
            Assert.False(Progress.CanRankUp(t, t.Get("b_bo_up"), out why));
            Assert.Equal("No points left. Next point at demigod level 8.", why);
        }

        [Fact]
        public void J5_RefundsFollowTheRefundMode()
        {
            Player p = Game.Fresh("Thor");
            // Thor gets a rank in p_StaticBody before the switch to Brokkr, so the later reset can
            // be shown to leave Thor's tree alone.
            Game.Run("level 40", "key K", "click p_StaticBody", "key K", "god Brokkr", "key K");

            Game.Run("set Refunds Free", "click b_bo", "click b_bo_up");
            Assert.Contains("Right-click: refund a rank", Game.Run("show"));
            // A rank that another node builds on can't be refunded while the dependent node still
            // has ranks.
            Assert.Contains("HUD: Refund Bigger Boom first.", Game.Run("rclick b_bo"));
            Game.Run("rclick b_bo_up");
            Assert.Equal(0, Progress.RankOf("Brokkr", "b_bo_up"));

            // With refunds off, both the right-click hint and the reset option disappear from the
            // shown tree.
            string off = Game.Run("set Refunds Off", "rclick b_bo", "show");
            Assert.Contains("HUD: Refunds are turned off on this server.", off);
            Assert.DoesNotContain("Right-click", off);
            Assert.DoesNotContain("Reset tree", off);

            Game.Run("set Refunds RespecItem", "click b_bo_up");
            // In RespecItem mode only whole-tree resets are allowed, and each one needs a rune in
            // the inventory.
            Assert.Contains("HUD: Single ranks can't be refunded. Use Reset tree with a Rune of Unmaking.", Game.Run("rclick b_bo"));
            Assert.Contains("HUD: You need a Rune of Unmaking in your inventory.", Game.Run("reset"));
            Game.Run("spawn DemigodTree_RuneOfUnmaking 2");
            // The first reset only arms a confirmation, and the second performs it, using up one
            // of the two runes.
            Assert.Contains("Click again to reset the whole tree", Game.Run("reset", "show"));
            Assert.Contains("HUD: Brokkr's tree was reset. Your points are back.", Game.Run("reset"));
            Assert.Equal(0, Progress.Spent("Brokkr"));
            Assert.Equal(1, RespecItem.Count());
            Assert.Equal(1, Progress.RankOf("Thor", "p_StaticBody"));
        }

        [Fact]
        public void ResetConfirmationRunsOutAfterFourSeconds()
        {
            Brokkr(40);
            // The wait outlasts the four-second window, so the second reset only arms the
            // confirmation again.
            Game.Run("set Refunds Free", "click b_bo", "reset", "wait 4.1", "reset");
            Assert.Equal(1, Progress.RankOf("Brokkr", "b_bo"));
            Game.Run("reset");
            Assert.Equal(0, Progress.RankOf("Brokkr", "b_bo"));
        }

        [Fact]
        public void SavedRanksDropBadPairsAndLetALaterSectionWin()
        {
            Game.Fresh();
            // Sections are split by ';' and pairs by ','. Pairs with rank 0, no '=' or a rank that
            // isn't a number are dropped. The later "brokkr" section replaces the whole "Brokkr"
            // one, so only b_sl survives.
            Game.Host.Spawn(new Dictionary<string, string>
            {
                ["PeltaLix.NorseDemigodsTree.v1"] = "Brokkr|b_bo=1,b_tf=0,junk,b_ts=x;Thor|p_StaticBody=2;brokkr|b_sl=2;|b_cb=1",
            });
            Assert.Equal(0, Progress.RankOf("Brokkr", "b_bo"));
            Assert.Equal(2, Progress.RankOf("Brokkr", "b_sl"));
            Assert.Equal(2, Progress.RankOf("Thor", "p_StaticBody"));
            Assert.Equal("b_sl=2", Progress.Signature("Brokkr"));
        }

        [Fact]
        public void J6_RuneIsRegisteredThroughJotunnAndCanBeSpawned()
        {
            Player p = Game.Fresh();
            // Reads the rune's shared item data through its prefab in ObjectDB.
            var rune = ObjectDB.instance.GetItemPrefab(RespecItem.Prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("Rune of Unmaking", rune.m_name);
            Assert.Equal(0, rune.m_value);
            Assert.Equal(10, rune.m_maxStackSize);
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item.name == RespecItem.Prefab);
            Assert.Equal("piece_workbench", recipe.m_craftingStation);
            Assert.Equal(new[] { "Coins:200", "SurtlingCore:1", "GreydwarfEye:5" },
                recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Assert.All(recipe.m_resources, r => Assert.True(r.m_recover));
            Game.Run("spawn DemigodTree_RuneOfUnmaking");
            Assert.Equal(1, RespecItem.Count());
        }

        [Fact]
        public void RecipePartsThatDoNotReadAreSkippedAndNoneUsableCostsCoins()
        {
            Game.Fresh();
            // Add is called through reflection after each change to the recipe setting, and the
            // newest recipe is read with Last().
            MethodInfo add = AccessTools.Method(typeof(RespecItem), "Add");
            // Parts are trimmed before reading, 'Wood' has no amount and 0 is rejected, so only
            // Coins:5 and SurtlingCore:2 remain.
            Game.Run("set RespecItemRecipe \"Coins:5, Wood ,GreydwarfEye:0,,SurtlingCore:2\"");
            add.Invoke(null, null);
            string log = Game.Log;
            Assert.Contains("Can't read recipe part 'Wood' (expected Name:amount).", log);
            Assert.Contains("Can't read recipe part 'GreydwarfEye:0' (expected Name:amount).", log);
            Assert.Equal(new[] { "Coins:5", "SurtlingCore:2" }, ObjectDB.instance.m_recipes.Last().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

            // When no part can be read, the recipe falls back to 200 coins.
            Game.Run("set RespecItemRecipe junk");
            add.Invoke(null, null);
            Assert.Contains("RespecItemRecipe has no usable ingredients: using 200 coins.", Game.Log);
            Assert.Equal(new[] { "Coins:200" }, ObjectDB.instance.m_recipes.Last().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        }
    }
}
