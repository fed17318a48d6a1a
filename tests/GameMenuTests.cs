/*
 * These tests check the in-game menus: the skill tree, the map, the army menu, the switcher
 * between them, and map story nodes. Each test starts from a save that Load builds through
 * RunTests.Saved. Load grants the Tower research, unlocks and selects A1, and by default completes
 * A1 and unlocks A2. Tests click through device commands, waiting out transitions, then check the
 * screen text, which cameras are active, and profile1's save on disk.
 */
using System;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class GameMenuTests
    {
        /// <summary>Profile 1 with the Tower research (the game then waits in the skill tree menu) and A1 completed with A2
        /// unlocked, unless told otherwise.</summary>
        public static GameRun Load(bool a1Completed = true, Action<SaveData> setup = null) => RunTests.Saved(data =>
        {
            // The Tower research is what makes the game open in the skill tree menu.
            data.research.SetLevel(Research.Tower, 1);
            data.progress.SetUnlocked("A1");
            data.progress.SelectedLevelId = "A1";
            // Without a completed A1 only the skill tree menu is available, as
            // TheSwitcherHidesWithASingleAvailableMenu checks.
            if (a1Completed)
            {
                data.progress.SetCompleted("A1");
                data.progress.SetUnlocked("A2");
            }
            // The setup runs last, so a test can override or extend the defaults above.
            setup?.Invoke(data);
        });

        [Fact]
        public void MenuButtonsShowTheirMenusAndOnlyAvailableOnesShow()
        {
            using GameRun run = Load();
            string screen = run.Screen();
            Assert.Contains("Skill Tree Menu", screen);
            Assert.Contains("Map [button]", screen);
            // At the start there are no Army or Journal entries anywhere on screen.
            Assert.DoesNotContain("Army", screen);
            Assert.DoesNotContain("Journal", screen);

            run.Do("click Map", "wait 1");
            Assert.Contains("Map Menu", run.Screen());
            Assert.DoesNotContain("Skill Tree Menu", run.Screen());
            // The map uses its own camera, so no camera is tagged main while it is open.
            Assert.True(GameManager.Instance.screenFader.mapCamera.activeSelf);
            Assert.Null(Camera.main);

            // Raising UnitSlot at runtime makes the Army button appear without reloading the save.
            GameManager.Instance.research.SetLevel(Research.UnitSlot, 1);
            run.Do("click Army Button", "wait 1");
            Assert.Contains("Army Menu", run.Screen());
            // The four-space indent places this line in the screen tree, so it matches the Army
            // menu's own button rather than the Army Button switcher entry.
            Assert.Contains("    Army [button]", run.Screen());
            Assert.DoesNotContain("Map Menu", run.Screen());
        }

        [Fact]
        public void TheSwitcherHidesWithASingleAvailableMenu()
        {
            using GameRun run = Load(a1Completed: false);
            Assert.Contains("Skill Tree Menu", run.Screen());
            // With one menu available, the switcher canvas is absent.
            Assert.DoesNotContain("SwitcherCanvas", run.Screen());
        }

        [Fact]
        public void TheMapShowsProgressAndStartsTheSelectedLevel()
        {
            using GameRun run = Load();
            run.Do("click Map", "wait 1");
            // A1 carries a completed Flag child, and A2 follows it directly with no flag.
            Assert.Contains("A1 [button]\n          Flag \"completed\"\n        A2 [button]\n", run.Screen());
            Assert.True(Object.FindFirstObjectByType<MapPathElement>().IsVisible);

            // Hovering shows a popup, and "show" prints the screen, so the text that Do returns
            // holds the popup.
            Assert.Contains("Popup\n        Name \"A2\"", run.Do("hover A2", "show"));
            run.Do("click A2", "wait 0.5");
            Assert.Contains("Panel\n        Name \"A2\"", run.Screen());
            // The first Image under the info panel shows the selected level's art.
            Assert.Equal("Swamp", MapLevelInfoPanel.Instance.GetComponentInChildren<UnityEngine.UI.Image>().sprite.name);

            run.Do("click Start", "wait 1");
            Assert.Contains("Tower HP", run.Screen());
            Assert.DoesNotContain("Map Menu", run.Screen());
            // Leaving the map brings the main camera back.
            Assert.NotNull(Camera.main);
            Assert.Equal("A2", LevelManager.Instance.CurrentLevel.levelId);
            // Starting the level counts as its first attempt.
            Assert.Equal(1, LevelManager.Instance.GetAttemptCount("A2"));
        }

        [Fact]
        public void ACompletionRevealsTheNextLevelAndStoryOnTheMap()
        {
            using GameRun run = Load(a1Completed: false);
            // A1 is completed at runtime, so the map plays its reveal when it opens.
            GameManager.Instance.CompleteLevel("A1");
            run.Do("click Map", "wait 0.4");
            // At 0.4 s into the map a dialog is shown, A2 is not yet clickable, and neither the
            // story node nor the path is visible.
            Assert.Contains("Dialog Text \"Well fought! Spend your XP", run.Screen());
            Assert.Contains("A2 [button, not interactable]", run.Screen());
            Assert.DoesNotContain("Journal Story", run.Screen());
            Assert.False(Object.FindFirstObjectByType<MapPathElement>().IsVisible);

            // After 1.5 s more the reveal is over: A2 can be clicked, and the path and the alerted
            // Journal Story node show.
            run.Do("wait 1.5");
            Assert.Contains("A1 [button]\n          Flag \"completed\"\n        A2 [button]\n", run.Screen());
            Assert.Contains("Journal Story [button]\n          Alert \"!\"", run.Screen());
            Assert.True(Object.FindFirstObjectByType<MapPathElement>().IsVisible);
        }

        [Fact]
        public void TheWheelZoomsTheMapWithinItsLimits()
        {
            using GameRun run = Load();
            run.Do("click Map", "wait 1");
            // Player.Build.Get reads the MapUI's mapImage member so its scale can be compared
            // directly.
            var map = (RectTransform)Player.Build.Get(Object.FindFirstObjectByType<MapUI>(), "mapImage");
            float start = map.localScale.x;
            // Each step starts from the previous scale. Two wheel steps add 0.2, a scroll of 100
            // stops at the upper limit of 2.5, and a scroll of -100 stops at the lower limit of
            // 0.35.
            foreach ((string command, float zoom) in new[] { ("scroll 2", start + 0.2f), ("scroll 100", 2.5f), ("scroll -100", 0.35f) })
            {
                run.Do(command);
                // Scales are compared to 3 decimal places.
                Assert.Equal(zoom, map.localScale.x, 3);
            }
        }

        [Fact]
        public void ResettingACompletedLevelIsSaved()
        {
            using GameRun run = Load();
            // Right-clicking a completed level resets it; the flag disappears at once.
            run.Do("click Map", "wait 1", "rclick A1");
            Assert.DoesNotContain("Flag", run.Screen());
            // The check reads profile1 from disk, which proves the reset was saved.
            Assert.False(SaveSystem.GetSaveData("profile1").progress.IsCompleted("A1"));
        }

        [Fact]
        public void AStoryNodePlaysItsDialogThenIsCompletedAndSaved()
        {
            using GameRun run = Load();
            run.Do("click Map", "wait 1", "click Journal Story", "wait 1");
            // Opening the story plays its dialog, clears its alert, and adds the Journal button.
            Assert.Contains("Dialog Text \"A lost journal!", run.Screen());
            Assert.DoesNotContain("Alert", run.Screen());
            Assert.Contains("Journal [button]", run.Screen());

            // Space and Return advance the dialog to its end.
            run.Do("key Space", "key Return", "wait 0.5");
            Assert.DoesNotContain("A lost journal!", run.Screen());
            Assert.DoesNotContain("Journal Story", run.Screen());
            // The story is resolved in memory, and it is recorded as completed in the saved
            // profile.
            Assert.Equal(StoryState.Resolved, StoryManager.Instance.GetState(StoryId.Journal));
            Assert.True(SaveSystem.GetSaveData("profile1").storyData.IsCompleted(StoryId.Journal));
        }
    }
}
