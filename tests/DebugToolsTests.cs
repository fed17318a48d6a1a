using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class DebugToolsTests
    {
        private const string ConsoleLabel = "DebugConsole [gui label] \"";

        /// <summary>A development build's run of slot 1 with the console open.</summary>
        private static GameRun Console()
        {
            var run = new GameRun(development: true);
            run.Do("click Slot 1/Load", "wait 0.5", "key Period");
            return run;
        }

        /// <summary>Types a command into the console; returns its answer.</summary>
        private static string Answer(GameRun run, string command)
        {
            run.Do("type " + command);
            string line = run.Screen().Split('\n').Last(l => l.StartsWith(ConsoleLabel) && !l.Contains("DEBUG CONSOLE"));
            return line.Substring(ConsoleLabel.Length, line.Length - ConsoleLabel.Length - 1);
        }

        private static ResearchData Research => GameManager.Instance.research;

        private static int ScoutLevel => GameManager.Instance.defenderProgress.GetOrCreate(DefenderType.Scout).level;

        [Fact]
        public void SaveAndLoadCopiesOfTheActiveSave()
        {
            using var run = Console();
            string snap = Path.Combine(run.DataPath, "Saves", "Named", "snap.sav");
            Assert.Equal("Saved \"snap\".", Answer(run, "/save snap"));
            Assert.True(File.Exists(snap));
            // A save named as a profile leaves that profile's slot alone; one named as the active profile is saved too.
            Assert.Equal("Saved \"profile2\".", Answer(run, "/save profile2"));
            Assert.False(SaveSystem.HasSaveData("profile2"));
            Assert.Equal("Saved \"profile1\".", Answer(run, "/save profile1"));
            Assert.Equal("The name \"new\" is reserved for /load new.", Answer(run, "/save new"));
            Answer(run, "/set unit Scout level 3");
            Assert.Equal("Save \"gone\" was not found.", Answer(run, "/load gone"));
            run.Do("type /load snap", "key Period");
            Assert.Equal(1, ScoutLevel);
            Answer(run, "/set unit Scout level 3");
            run.Do("type /load new");
            Assert.Equal(1, ScoutLevel);
            Assert.True(File.Exists(snap));
        }

        [Fact]
        public void SpawnEnemiesAndDefendersByNameAndRefuseUnknownNames()
        {
            using var run = Console();
            int defenders = DefenderManager.Instance.allDefenders.Count;
            Assert.Equal("Spawned 2 x Knight.", Answer(run, "/spawn Knight 2"));
            Assert.Equal("Spawned 3 x Goblin Archer.", Answer(run, "/spawn Goblin Archer 3"));
            Assert.Equal(defenders + 2, DefenderManager.Instance.allDefenders.Count);
            Assert.Equal(3, EnemyManager.Instance.allEnemies.Count);
            Assert.Equal("\"Unicorn\" is not in Console Enemies or Console Defenders.", Answer(run, "/spawn Unicorn"));
            Assert.Equal("Spawn count must be a positive integer.", Answer(run, "/spawn Knight 0"));
        }

        [Fact]
        public void SetResourcesResearchAndUnitProgress()
        {
            using var run = Console();
            Assert.Equal("Set all currencies and gold to 100000.", Answer(run, "/set plenty"));
            Assert.Contains("Gold \"100000\"", run.Screen());
            Assert.Equal(100000, Research.GetCurrency(CurrencyType.Crowns));
            Assert.Equal("Set all currencies, gold, troop levels, and troop XP to zero.", Answer(run, "/set zero"));
            Assert.Contains("Gold \"0\"", run.Screen());
            Assert.Equal("Set ember to 40.", Answer(run, "/set ember 40"));
            Assert.Equal(40, Research.GetCurrency(CurrencyType.Ember));
            Assert.Equal("Unknown resource \"rubies\".", Answer(run, "/set rubies 5"));
            Assert.Equal("Set research KnightDamage to level 2.", Answer(run, "/set research KnightDamage 2"));
            Assert.Equal(2, Research.GetLevel(global::Research.KnightDamage));
            Assert.Equal("Unknown research \"Nope\".", Answer(run, "/set research Nope 2"));
            Assert.Equal("Set Scout level to 3.", Answer(run, "/set unit Scout level 3"));
            Assert.Equal(3, ScoutLevel);
            Assert.Equal("Set Scout SP to 4.", Answer(run, "/set unit Scout sp 4"));
            Assert.Equal("Unknown unit \"Dragon\".", Answer(run, "/set unit Dragon level 3"));
            Assert.Equal("Unit value must be either level or sp.", Answer(run, "/set unit Scout xp 3"));
        }

        [Fact]
        public void FreeSkillsAndLevelProgressCommands()
        {
            using var run = Console();
            Assert.Equal("Usage: /freeskills <true|false>", Answer(run, "/freeskills maybe"));
            Assert.Equal("Free skills ON.", Answer(run, "/freeskills true"));
            Assert.Equal("Completed level A1.", Answer(run, "/complete A1"));
            Assert.True(LevelManager.Instance.IsCompleted("A1"));
            Assert.Equal("Level A1 was already complete.", Answer(run, "/complete a1"));
            Assert.Equal("Uncompleted level A1.", Answer(run, "/uncomplete A1"));
            Assert.False(LevelManager.Instance.IsCompleted("A1"));
            Assert.Equal("Unknown level \"Z9\".", Answer(run, "/unlock Z9"));
            Assert.StartsWith("Unlocked all levels", Answer(run, "/unlock all"));
            Assert.True(LevelManager.Instance.IsUnlocked(LevelManager.Instance.LevelCount - 1));
            Assert.StartsWith("Completed all levels", Answer(run, "/complete all"));
            Assert.True(LevelManager.Instance.AreAllLevelsCompleted());
            Assert.StartsWith("Uncompleted all levels", Answer(run, "/uncomplete all"));
            Assert.Equal(0, LevelManager.Instance.GetCompletedLevelCount());
        }

        [Fact]
        public void InvincibleTestingKillAllAndPause()
        {
            using var run = Console();
            Assert.Equal("Tower invincibility ON.", Answer(run, "/invincible"));
            Assert.True(GameManager.Instance.IsPerformanceTestTowerInvincible());
            Assert.StartsWith("Testing mode ON: enemy spawning disabled", Answer(run, "/testing"));
            Answer(run, "/spawn Goblin 2");
            Assert.Equal("Killed 2 enemies.", Answer(run, "/killall"));
            Assert.Equal("Killed 0 enemies.", Answer(run, "/killall"));
            run.Do("key Period", "key P");
            Assert.Equal(0f, Time.timeScale);
            run.Do("key P");
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void PerformanceTestKeysStartStopSpawnAndClear()
        {
            using var run = new GameRun(development: true);
            run.Do("click Slot 1/Load", "wait 0.5", "key Alpha1", "wait 0.2");
            Assert.Contains("STATUS: Spawning...", run.Screen());
            run.Do("key Alpha2", "key Alpha3", "key Alpha4");
            Assert.Contains("Units Spawned: 10", run.Screen());
            Assert.Contains("STATUS: Idle", run.Screen());
            run.Do("key Alpha7");
            Assert.Contains("Units Spawned: 30", run.Screen());
            run.Do("key Alpha3");
            Assert.Contains("Units Spawned: 0", run.Screen());
            run.Do("key Alpha8");
            Assert.Contains("Dragon(Clone) [world", run.Screen());
        }

        [Fact]
        public void WithoutADevelopmentBuildTheToolsStayOff()
        {
            using var run = new GameRun();
            run.Do("click Slot 1/Load", "wait 0.5", "key Period", "key Alpha4");
            Assert.DoesNotContain("DEBUG CONSOLE", run.Screen());
            Assert.DoesNotContain("PERFORMANCE TEST", run.Screen());
            Assert.Empty(DefenderManager.Instance.allDefenders);
        }
    }
}
