/*
 * Exercises a single run from start to game over through the game's own input and HUD. Fresh
 * starts a new profile past its intro. Saved writes a SaveData through SaveSystem before loading
 * slot 1. WaitUntil and PlayToTheEnd advance game time in small steps until a condition holds or
 * the run ends. Gold, Damage and Gained read the HUD text and the run's damage and XP reports,
 * which the assertions compare against one another.
 */
using System;
using System.Linq;
using Xunit;

namespace Game.Tests
{
    public class RunTests
    {
        [Fact]
        public void FreshProfileBeginsLevelA1WithTheHud()
        {
            using GameRun run = Fresh();
            Assert.Equal("A1", LevelManager.Instance.CurrentLevel.levelId);
            Assert.True(GameManager.Instance.HasActiveRun);
            // These are the fresh profile's starting HUD values.
            Shows(run, "Gold \"20\"", "Tower HP \"1/1\"", "Troops \"0\"", "Kills \"0\"");
        }

        [Fact]
        public void TroopKeyAndButtonSummonWhileGoldLasts()
        {
            using GameRun run = Fresh();
            run.Do("key Q");
            // One summon spends 10 of the 20 gold and raises the next cost to 12.
            Shows(run, "Gold \"10\"", "Troops \"1\"", "Cost \"12\"", "Scout(Clone)");
            run.Do("click Troop 1", "key Q");
            // With 10 gold left and a cost of 12, neither the button nor Q can summon, and the
            // button shows as not interactable.
            Assert.Contains("Troop 1 [button, not interactable]", run.Screen());
            Assert.Single(DefenderManager.Instance.allDefenders);
        }

        [Fact]
        public void EnemyWavesFromTheLevelPoolFightTheTroops()
        {
            using GameRun run = Fresh();
            run.Do("key Q");
            Defender scout = DefenderManager.Instance.allDefenders[0];
            WaitUntil(run, () => GameManager.Instance.kills > 0, 30);
            Assert.Contains($"Kills \"{GameManager.Instance.kills}\"", run.Screen());
            Assert.All(EnemyManager.Instance.allEnemies, enemy => Assert.True(enemy.IsAlive()));
            Assert.All(EnemyManager.Instance.allEnemies, enemy =>
                Assert.Contains(LevelManager.Instance.CurrentLevel.enemyPool, entry => entry.enemyType.Id == enemy.Id));
            // The scout may already be destroyed, and Unity then compares it equal to null;
            // otherwise it must have taken hits.
            Assert.True(scout == null || scout.currentHits > 0);
        }

        [Fact]
        public void PointingAtCoinsCollectsThemAtTheirResearchedValue()
        {
            using GameRun run = Saved(data => data.research.SetLevel(Research.MoreGold, 1));
            // The pointer starts at 30,30, away from where coins drop.
            run.Do("point 30 30", "key Q");
            WaitUntil(run, () => GameManager.Instance.kills > 0, 30);
            var coins = GoldCoinPool.Instance.GetActiveCoins();
            // With MoreGold owned, the first kill's coins total 6.
            Assert.Equal(6, coins.Sum(coin => coin.value));
            int gold = Gold();
            foreach (GoldCoin coin in coins) run.Do($"point {coin.transform.position.x} {coin.transform.position.y}", "wait 0.5");
            // Pointing at each coin collects it at double its value, so 6 in coins brings in 12
            // gold.
            Assert.Equal(gold + 12, Gold());
            Assert.Empty(GoldCoinPool.Instance.GetActiveCoins());
        }

        [Fact]
        public void TowerFallEndsTheRunWithBreakdownXpAndSave()
        {
            using GameRun run = Saved(data => data.research.SetLevel(Research.UnlockTowerShot, 1));
            run.Do("key Q");
            WaitUntil(run, () => GameManager.Instance.isGameOver, 60);
            run.Do("wait 1");
            SaveData saved = SaveSystem.GetSaveData("profile1");
            int xp = saved.research.GetCurrency(CurrencyType.XP);
            Assert.True(xp > 0);
            Shows(run, "Tower HP \"0/1\"", "Game Over", $"Kills \"{GameManager.Instance.kills}\"", $"Earned \"+{xp} XP",
                "Name \"Scout\"", "Name \"Arrow Tower\"", "Scout Level Row");
            // The saved scout XP equals the damage the lone scout dealt during the run.
            Assert.Equal(Damage(DefenderType.Scout), saved.defenderProgress.Get(DefenderType.Scout).xp);
        }

        [Fact]
        public void GoldOverTimeAddsAGoldEveryTwoSecondsAlsoInARunBegunRightAfterTheLast()
        {
            using GameRun run = Profile.Load(Research.GoldOverTime);
            int Rise()
            {
                // The first second is skipped so the measured window starts after the run has
                // begun.
                run.Do("wait 1");
                int gold = Gold();
                run.Do("wait 6");
                return Gold() - gold;
            }

            run.Do("wait 2", "click Continue");
            // Six seconds at one gold every two seconds yields 3.
            Assert.Equal(3, Rise());
            // The run is ended and a new one started straight away; it must earn gold at the same
            // rate.
            run.Do("key Escape", "wait 1", "click End Current Run", "wait 1", "click Continue", "wait 1", "click Continue");
            Assert.Equal(3, Rise());
        }

        [Fact]
        public void IdleModeSummonsWhileAffordableAtCostsRisingByAFifth()
        {
            using GameRun run = Saved(data => data.research.SetLevel(Research.StartingGold, 5));
            run.Do("click Idle Mode", "wait 0.1");
            // Four summons leave 18 gold, below the next cost of 19, so idle mode stops there.
            Shows(run, "Troops \"4\"", "Gold \"18\"", "Cost \"19\"");
        }

        [Fact]
        public void WavesSpendCreditsWithinTheWaveAndLevelBudgets()
        {
            using GameRun run = Fresh();
            // Lowering the level budget to 13 credits caps how many enemies the level can spawn in
            // total.
            LevelManager.Instance.CurrentLevel.maxCredits = 13f;
            // No enemy has appeared by 3.4 s, one has by 3.8 s, and a second by 9.8 s, after which
            // the budget is spent.
            run.Do("wait 3.4");
            Assert.Empty(EnemyManager.Instance.allEnemies);
            run.Do("wait 0.4");
            Assert.Single(EnemyManager.Instance.allEnemies);
            run.Do("wait 6");
            Assert.Equal(2, EnemyManager.Instance.allEnemies.Count);
            Assert.True(EnemyManager.Instance.IsLevelCreditBudgetExhausted());
        }

        [Fact]
        public void EachTroopKeepsItsDamageAsXpLessAFifteenPercentPoolSharedByTheArmy()
        {
            using GameRun run = Saved(data =>
            {
                data.research.SetLevel(Research.UnlockArcher, 1);
                data.research.SetLevel(Research.UnitSlot, 1);
                data.research.SetLevel(Research.StartingGold, 1);
                data.armyData.units.AddRange(new[] { DefenderType.Scout, DefenderType.Archer });
            });
            run.Do("key Q", "key W");
            WaitUntil(run, () => GameManager.Instance.isGameOver, 60);
            long scout = Damage(DefenderType.Scout), archer = Damage(DefenderType.Archer);
            // Integer division takes 15% of each troop's damage into the pool. With scout 100 and
            // archer 200, the pool is 15+30 = 45.
            long pool = scout * 3 / 20 + archer * 3 / 20;
            // The archer gets the odd unit of the split: 200-30+22+1 = 193, while the scout gets
            // 100-15+22 = 107.
            Assert.Equal(archer - archer * 3 / 20 + pool / 2 + pool % 2, Gained(DefenderType.Archer));
            Assert.Equal(scout - scout * 3 / 20 + pool / 2, Gained(DefenderType.Scout));
        }

        [Fact]
        public void ALightlyResearchedArmyBringsDownTheBossesOfA1AndA2()
        {
            using GameRun run = Saved(data =>
            {
                data.research.SetLevel(Research.Tower, 1);
                data.research.SetLevel(Research.StartingGold, 2);
            });
            run.Do("click Continue", "wait 1", "click Idle Mode");
            PlayToTheEnd(run);
            Shows(run, "Victory!");
            Assert.True(SaveSystem.GetSaveData("profile1").progress.IsCompleted("A1"));

            // Buys the knight, drags it into the first army slot, then starts A2 from the map.
            run.Do("click Continue", "wait 2", "click Node_UnlockKnight", "wait 1", "click Continue", "wait 1",
                "drag \"Drag Slot - Knight\" \"Unit Dropoff Spot 1\"", "click Map", "wait 2", "click A2", "wait 0.5", "click Start", "wait 1");
            Assert.Equal("A2", LevelManager.Instance.CurrentLevel.levelId);
            PlayToTheEnd(run);
            Shows(run, "Victory!");
            Assert.True(SaveSystem.GetSaveData("profile1").progress.IsCompleted("A2"));
        }

        // Plays the run as a player does until it ends: idle mode summons, the pointer takes each coin, clicks end each dialog.
        internal static void PlayToTheEnd(GameRun run, float seconds = 120f)
        {
            // The loop keeps going after game over while a dialog is still open, so the closing
            // dialogs are clicked through as well.
            for (float waited = 0f; !GameManager.Instance.isGameOver || DialogMenu.IsDialogActive; waited += 0.5f)
            {
                Assert.True(waited < seconds, "timed out");
                run.Do("wait 0.5");
                // The coin list is copied first, because pointing at a coin collects it during the
                // loop.
                foreach (GoldCoin coin in GoldCoinPool.Instance.GetActiveCoins().ToList())
                {
                    run.Do($"point {coin.transform.position.x} {coin.transform.position.y}", "wait 0.05");
                }
                if (DialogMenu.IsDialogActive) run.Do("click Dialog");
            }
            // A final second lets the end-of-run screens appear.
            run.Do("wait 1");
        }

        // A fresh profile in slot 1, its four intro lines clicked through (a click shows a line whole, the next ends it).
        internal static GameRun Fresh()
        {
            var run = new GameRun();
            run.Do("click Slot 1/Load", "wait 0.2");
            for (int i = 0; i < 8; i++) run.Do("click Dialog");
            return run;
        }

        // Slot 1 with a profile saved by the game's SaveSystem (a used save: no intro), once the tower has risen.
        internal static GameRun Saved(Action<SaveData> setup, string dataPath = null)
        {
            var run = new GameRun(dataPath: dataPath);
            var data = new SaveData();
            setup(data);
            // The profile is made active before saving so that the data is written to slot 1.
            SaveSystem.TrySetActiveProfile("profile1", out _);
            SaveSystem.Save(data);
            // Loading the used save skips the intro, and one second lets the tower rise.
            run.Do("click Slot 1/Load", "wait 1");
            return run;
        }

        internal static void WaitUntil(GameRun run, Func<bool> condition, float seconds)
        {
            // Checks in 0.25 s steps, and the timeout is tested before each wait. With 30 seconds,
            // at most 120 waits run.
            for (float waited = 0f; !condition(); waited += 0.25f)
            {
                Assert.True(waited < seconds, "timed out");
                run.Do("wait 0.25");
            }
        }

        private static void Shows(GameRun run, params string[] texts)
        {
            string screen = run.Screen();
            Assert.All(texts, text => Assert.Contains(text, screen));
        }

        /// <summary>
        /// Reads the HUD text rather than a field, so the value is what the player sees.
        /// </summary>
        internal static int Gold() => int.Parse(GameManager.Instance.goldText.text);

        /// <summary>
        /// Single fails the test if the troop type has no row in the breakdown or has more than
        /// one.
        /// </summary>
        private static long Damage(DefenderType type) =>
            GameManager.Instance.DamageBreakdown.Single(r => r.Dealer.TryGetDefenderType(out DefenderType t) && t == type).Damage;

        private static long Gained(DefenderType type) =>
            GameManager.Instance.LatestDefenderXpGains.Single(g => g.DefenderType == type).GainedXp;
    }
}
