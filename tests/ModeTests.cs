/*
 * These tests play the attack, hill, boss and crowned-boss levels, and they cover the sandbox.
 * Play builds the save for a level through RunTests.Saved, and Progress reads profile1 back from
 * disk. Results are therefore checked against the saved state, not the live one. Tests advance
 * simulated time with waits and then compare screen text, completion, unlocks, attempt counts and
 * dynamic difficulty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The level modes, each reached through a save (made by the game's SaveSystem) that selects the level, loaded from
    // the menu's first slot; the save gives 320 starting gold, and idle mode summons the troops.
    public class ModeTests
    {
        internal static GameRun Play(string levelId, Action<SaveData> setup = null) => RunTests.Saved(save =>
        {
            // The setup runs after these defaults, so a test can add to or override them.
            save.progress.SetUnlocked(levelId);
            save.progress.SelectedLevelId = levelId;
            save.research.SetLevel(Research.StartingGold, 30);
            setup?.Invoke(save);
        });

        /// <summary>
        /// A property, so each read loads the current save from disk.
        /// </summary>
        private static ProgressData Progress => SaveSystem.GetSaveData("profile1").progress;

        [Fact]
        public void DestroyingTheEnemyBaseWinsTheAttackLevelAndUnlocksTheNext()
        {
            using var run = Play("A3");
            Assert.Contains("Tower HP \"20/20\"", run.Screen());
            // In idle mode the troops bring the enemy base from 20 HP down to 0 within 15 s.
            run.Do("click Idle Mode", "wait 15");
            Assert.Contains("Tower HP \"0/20\"", run.Screen());
            run.Do("click End Run", "wait 3");
            Assert.Contains("Victory!", run.Screen());
            Assert.True(Progress.IsCompleted("A3"));
            Assert.True(Progress.IsUnlocked("A4"));
            // Winning unlocks only the next level, A4, not A5.
            Assert.False(Progress.IsUnlocked("A5"));
            // The win raises the dynamic difficulty to 125.
            Assert.Equal(125f, Progress.DynamicDifficulty);
        }

        [Fact]
        public void HoldingTheHillUntilItsCreditsAreSpentWinsIt()
        {
            using var run = Play("A4");
            // The two-second wait lets the opening dialog appear so the click can dismiss it.
            run.Do("wait 2", "click Dialog", "click Idle Mode", "wait 30");
            Assert.Contains("Captured \"0%\"", run.Screen());
            run.Do("wait 20");
            Assert.Contains("Victory!", run.Screen());
            Assert.True(Progress.IsCompleted("A4"));
        }

        [Fact]
        public void LosingTheHillCompletesNothingAndTheLaterWinCountsBothAttempts()
        {
            string dataPath;
            using (var run = Play("A4"))
            {
                // Without idle mode the hill is being lost: after 25 s the capture reads between
                // 10% and 99% and there is no defeat yet.
                run.Do("wait 2", "click Dialog", "wait 25");
                Assert.Matches("Captured \"[1-9][0-9]%\"", run.Screen());
                Assert.DoesNotContain("Defeat", run.Screen());
                run.Do("wait 20");
                Assert.Contains("Defeat", run.Screen());
                dataPath = run.DataPath;
            }
            Assert.False(Progress.IsCompleted("A4"));
            // The defeat completes nothing, and the difficulty stays at 100.
            Assert.Equal(100f, Progress.DynamicDifficulty);

            // Passing the path explicitly stops GameRun from emptying it, so the earlier save
            // carries over.
            using (var run = new GameRun(dataPath: dataPath))
            {
                run.Do("click Slot 1/Load", "wait 1", "click Idle Mode", "wait 50");
                Assert.Contains("Victory!", run.Screen());
            }
            Assert.Equal(2, Progress.GetAttemptCount("A4"));
            // The win after the loss raises the difficulty from 100 to 112.5, and 100 is recorded
            // as A4's locked difficulty.
            Assert.Equal(112.5f, Progress.DynamicDifficulty);
            Assert.True(Progress.TryGetLockedDifficulty("A4", out float locked) && locked == 100f);
        }

        [Fact]
        public void BossLevelCountsDownToItsBossAndEndsAfterItsDefeat()
        {
            using var run = Play("A5");
            run.Do("wait 1", "click Dialog", "click Idle Mode", "wait 30");
            // After 30 s of idle play the boss bar is at half and the countdown reads 29.92.
            Assert.Matches("Boss \\[slider 0.5\\]\\s+Countdown \"29.92\"", run.Screen());
            run.Do("wait 40");
            // The boss has arrived and End Run is shown, but there is no victory until the boss
            // falls.
            Assert.Matches("End Run \\[button\\][\\s\\S]+Boss Name \"Goblin Chief\"", run.Screen());
            Assert.DoesNotContain("Victory!", run.Screen());
            run.Do("wait 10");
            Assert.Contains("Victory!", run.Screen());
            Assert.True(Progress.IsCompleted("A5"));
        }

        [Fact]
        public void TheBossLevelsFirstAttemptOpensWithItsLineAndTheNextDoesNot()
        {
            using var run = Play("A5");
            run.Do("wait 1");
            Assert.Contains("Dialog Text \"Their chief is here. Bring him down!\"", run.Screen());
            // Escape leads to Main Menu, and the slot is loaded again, which starts a second
            // attempt at A5.
            run.Do("click Dialog", "key Escape", "wait 1", "click Main Menu", "wait 1", "click Slot 1/Load", "wait 1");
            Assert.Equal(2, LevelManager.Instance.GetAttemptCount("A5"));
            Assert.DoesNotContain("Dialog Text", run.Screen());
        }

        [Fact]
        public void ALevelPastA2BringsMoreOfTheRosterToTheCompendiumAndTheSandbox()
        {
            using var run = Play("A3", save => save.storyData.MarkViewed(StoryId.Journal));
            EnemyProgressData kills = GameManager.Instance.enemyProgress;
            EnemyId[] roster = Player.GameAssets.EnemyTypes.Keys.ToArray();
            // "Newly met" means any enemy other than the two starting goblins that has at least
            // one kill.
            bool NewlyMet(EnemyId id) => id != EnemyId.NormalGoblin && id != EnemyId.ArcherGoblin && kills.GetEliminations(id) > 0;
            run.Do("click Idle Mode");
            RunTests.WaitUntil(run, () => roster.Any(NewlyMet), 30);
            string name = Player.GameAssets.EnemyTypes[roster.First(NewlyMet)].GetLocalizedName();
            // The grid is rebuilt as the run ends; what the defenders kill in the end sequence after it reaches the save only.
            HashSet<EnemyId> Met() => roster.Where(id => kills.GetEliminations(id) > 0).ToHashSet();
            HashSet<EnemyId> metBeforeTheEnd = Met();
            // After the run ends, the journal is opened to count the clickable cells.
            run.Do("click End Run", "wait 3", "click Continue", "wait 2", "click Journal", "wait 1");
            int open = Regex.Matches(run.Screen(), "Cell\\(Clone\\) \\[button\\]\n").Count;
            var openCells = JournalTests.Cells().Take(open).Select(cell => cell.EnemyDescription.enemyId).ToHashSet();
            // The clickable cells must include every enemy killed before the end, and must not go
            // beyond all enemies killed by now.
            Assert.Superset(metBeforeTheEnd, openCells);
            Assert.Subset(Met(), openCells);

            run.Do("key Escape", "wait 1", "click Main Menu", "wait 1", "click Sandbox", "wait 1");
            // The sandbox then offers a button labelled with the newly met enemy's name.
            Assert.Matches($"\\[button\\]\\s+Text \"{name}\"", run.Screen());
            run.Do("click Enemies/Spawn(Clone)");
            Assert.Contains("Bomb Goblin(Clone)", run.Screen());
        }

        [Fact]
        public void ThreeClicksOnTheCrownedBossCrownCompleteTheLevelAndEarnACrown()
        {
            using var run = Play("A6");
            run.Do("wait 1");
            Assert.Contains("Dialog Text \"The crowned king himself! Hold nothing back.\"", run.Screen());
            // After 85 s the crown is clicked twice, and the level is not yet over.
            run.Do("click Dialog", "click Idle Mode", "wait 85", "click Crown(Clone)", "click Crown(Clone)");
            Assert.DoesNotContain("End Run", run.Screen());
            run.Do("click Crown(Clone)", "wait 1");
            Assert.Contains("End Run [button]", run.Screen());
            Assert.True(Progress.IsCompleted("A6"));
            run.Do("wait 10");
            // The crown reward appears after 10 s and is saved to profile1.
            Assert.Contains("+1 Crowns", run.Screen());
            Assert.Equal(1, SaveSystem.GetSaveData("profile1").research.GetCurrency(CurrencyType.Crowns));
        }

        [Fact]
        public void SandboxOpensWithoutSavesOrWaves()
        {
            using var run = new GameRun();
            run.Do("click Sandbox", "wait 10");
            // The sandbox starts with no enemies, and no Saves folder is created.
            Assert.Contains("Enemy Total \"0\"", run.Screen());
            Assert.False(Directory.Exists(Path.Combine(run.DataPath, "Saves")));
        }

        [Fact]
        public void SandboxPanelSpawnsTheCountedUnitsAndF8TogglesIt()
        {
            using var run = new GameRun();
            // The first F8 hides the sandbox panel, and the second shows it again.
            run.Do("click Sandbox", "wait 1", "key F8", "wait 1");
            Assert.DoesNotContain("Enemy Total", run.Screen());
            // Dragging the Enemy Count slider to x 914.5 sets the enemy count to 5.
            run.Do("key F8", "wait 1", "drag \"Enemy Count\" 914.5,540", "click Enemies/Spawn(Clone)", "click Defenders/Spawn(Clone)");
            Assert.Contains("Enemy Total \"5\"", run.Screen());
            Assert.Contains("Defender Total \"1\"", run.Screen());
        }

        [Fact]
        public void ANumberAfterTheNameClicksThatOneOfTheSandboxsSameNamedButtons()
        {
            using var run = new GameRun();
            // The quoted #2 suffix clicks the second Spawn(Clone) button, which spawns a goblin
            // archer.
            run.Do("click Sandbox", "wait 1", "click \"Spawn(Clone)#2\"");
            Assert.Equal(EnemyId.ArcherGoblin, UnityEngine.Object.FindFirstObjectByType<Enemy>().Id);
        }

        [Fact]
        public void SandboxHidesUnitsThePlayerHasNotUnlocked()
        {
            using var run = new GameRun();
            // The player data unlocks only the Knight, and it is saved before the sandbox opens.
            var player = new PlayerData();
            player.RecordUnlockedUnit(DefenderType.Knight, 1);
            PlayerSaveSystem.Save(player);
            run.Do("click Sandbox", "wait 1");
            Assert.Matches("\\[button\\]\\s+Text \"Knight\"", run.Screen());
            // Locked units appear as "???" buttons that cannot be clicked, so the Mage's name
            // never shows.
            Assert.Matches("\\[button, not interactable\\]\\s+Text \"\\?\\?\\?\"", run.Screen());
            Assert.DoesNotContain("Text \"Mage\"", run.Screen());
        }

        [Fact]
        public void SandboxSlidersSetSpeedAndStrengthAndClearRemovesAll()
        {
            using var run = new GameRun();
            // These drags set the time scale to 2 and give the spawned enemy 30000 max hits.
            run.Do("click Sandbox", "wait 1", "drag \"Game Speed\" 960,540", "drag Difficulty 1009.5,540", "click Enemies/Spawn(Clone)", "click Defenders/Spawn(Clone)");
            Assert.Equal(2f, Time.timeScale);
            Assert.Equal(30000, UnityEngine.Object.FindFirstObjectByType<Enemy>().maxHits);
            // Clear removes every enemy and defender.
            run.Do("click Clear", "wait 0.5");
            Assert.Contains("Enemy Total \"0\"", run.Screen());
            Assert.Contains("Defender Total \"0\"", run.Screen());
        }
    }
}
