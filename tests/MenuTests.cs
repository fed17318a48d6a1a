/*
 * These tests cover the main menu scene: its save slots, the background battle, loading and
 * deleting a slot, and the F3 and F4 overlays. Each starts a fresh GameRun in MenuScene, drives it
 * with device commands and simulated waits, and checks the screen text and the Saves folder under
 * the run's data path.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class MenuTests
    {
        [Fact]
        public void MenuShowsSlotsAndRunsItsBattleWithoutSaving()
        {
            using var run = new GameRun();
            string menu = run.Screen();
            Assert.Contains("Slot 3", menu);
            Assert.Contains("Sandbox [button]", menu);
            Assert.Contains("Version \"v1.0\"", menu);
            // Ten seconds is enough for the menu's battle to show a goblin.
            run.Do("wait 10");
            Assert.Contains("Goblin(Clone)", run.Screen());
            // The battle runs without creating a Saves folder.
            Assert.False(Directory.Exists(Path.Combine(run.DataPath, "Saves")));
        }

        [Fact]
        public void TheMenusBattleGoesOnUntilTheClownCounterReachesItsGoalAndTheGoalPoolArrives()
        {
            using var run = new GameRun();
            // Waits up to 200 s for the counter to read 50/50, then up to 10 s more for a Dodging
            // or Bomb Goblin. Multiline lets ^ match the start of any screen line.
            RunTests.WaitUntil(run, () => run.Screen().Contains("Clown Counter \"50/50\""), 200);
            RunTests.WaitUntil(run, () => Regex.IsMatch(run.Screen(), "^(Dodging|Bomb) Goblin\\(Clone\\)", RegexOptions.Multiline), 10);
        }

        [Fact]
        public void SlotStartsTheGameOnItsProfile()
        {
            using var run = new GameRun();
            run.Do("click Slot 2/Load", "wait 0.1");
            Assert.StartsWith("-- Game", run.Screen());
            Assert.Equal("profile2", SaveSystem.ActiveProfileName);
            // Loading a slot makes its profile the active one and writes its save file.
            Assert.True(File.Exists(Path.Combine(run.DataPath, "Saves", "profile2.sav")));
        }

        [Fact]
        public void DeleteRemovesTheSlotsSaveOnlyWhenConfirmed()
        {
            using var run = new GameRun();
            // A profile3 save is written directly, and MenuScene is reloaded so that slot 3 shows
            // it.
            SaveSystem.TrySetActiveProfile("profile3", out _);
            SaveSystem.Save(new SaveData());
            SceneManager.LoadScene("MenuScene");
            // Cancelling the delete keeps the save and removes the OK prompt.
            run.Do("wait 0.1", "click Slot 3/Delete", "click Slot 3/Cancel", "wait 0.5");
            Assert.True(SaveSystem.HasSaveData("profile3"));
            Assert.DoesNotContain("OK", run.Screen());
            run.Do("click Slot 3/Delete", "click Slot 3/OK", "wait 0.5");
            Assert.False(SaveSystem.HasSaveData("profile3"));
            string menu = run.Screen();
            // Once the slot is empty, its Delete and Continue buttons are gone.
            Assert.DoesNotContain("Delete", menu);
            Assert.DoesNotContain("Continue", menu);
        }

        [Fact]
        public void F3ShowsTheFpsGraphAndF4TheLevelBox()
        {
            using var run = new GameRun();
            run.Do("key F3");
            // The FPS overlay text begins with "FPS" and two spaces.
            Assert.Contains("\"FPS  ", run.Screen());
            run.Do("key F4");
            // The level box reads "none" on the menu, where no level is running.
            Assert.Contains("\"Level  none\"", run.Screen());
            run.Do("key F4");
            Assert.DoesNotContain("Level  none", run.Screen());
            run.Do("key F3");
            Assert.DoesNotContain("FPS", run.Screen());
        }
    }
}
