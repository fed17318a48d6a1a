using System.IO;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class GameMenuTests
    {
        private const string Tower = "{\"research\":0,\"level\":1}";

        /// <summary>Writes profile 1's save and loads it: the research levels given (the Tower research makes the game wait
        /// in the skill tree menu), A1 completed or not (A2 unlocked), the viewed stories and the enemy kills.</summary>
        public static GameRun Load(string research = Tower, bool a1Completed = true, string stories = "", string enemies = "")
        {
            var run = new GameRun();
            string a1 = a1Completed ? "true" : "false";
            Directory.CreateDirectory(Path.Combine(run.DataPath, "Saves"));
            File.WriteAllText(Path.Combine(run.DataPath, "Saves", "profile1.sav"),
                $"{{\"research\":{{\"isNewData\":false,\"researchLevels\":[{research}]}},"
                + $"\"progress\":{{\"selectedLevelId\":\"A1\",\"levels\":[{{\"levelId\":\"A1\",\"unlocked\":true,\"completed\":{a1}}},"
                + $"{{\"levelId\":\"A2\",\"unlocked\":{a1}}}]}},"
                + $"\"storyData\":{{\"viewedStories\":[{stories}]}},\"enemyProgress\":{{\"enemies\":[{enemies}]}}}}");
            run.Do("click Slot 1/Load", "wait 2");
            return run;
        }

        public static SaveData Saved(GameRun run)
            => JsonUtility.FromJson<SaveData>(File.ReadAllText(Path.Combine(run.DataPath, "Saves", "profile1.sav")));

        [Fact]
        public void MenuButtonsShowTheirMenusAndOnlyAvailableOnesShow()
        {
            using GameRun run = Load();
            string screen = run.Screen();
            Assert.Contains("Skill Tree Menu", screen);
            Assert.Contains("Map [button]", screen);
            Assert.DoesNotContain("Army", screen);
            Assert.DoesNotContain("Journal", screen);

            run.Do("click Map", "wait 1");
            Assert.Contains("Map Menu", run.Screen());
            Assert.DoesNotContain("Skill Tree Menu", run.Screen());
            Assert.True(GameManager.Instance.screenFader.mapCamera.activeSelf);
            Assert.Null(Camera.main);

            GameManager.Instance.research.SetLevel(Research.UnitSlot, 1);
            run.Do("click Army Button", "wait 1");
            Assert.Contains("Army Menu", run.Screen());
            Assert.Contains("    Army [button]", run.Screen());
            Assert.DoesNotContain("Map Menu", run.Screen());
        }

        [Fact]
        public void TheSwitcherHidesWithASingleAvailableMenu()
        {
            using GameRun run = Load(a1Completed: false);
            Assert.Contains("Skill Tree Menu", run.Screen());
            Assert.DoesNotContain("SwitcherCanvas", run.Screen());
        }

        [Fact]
        public void TheMapShowsProgressAndStartsTheSelectedLevel()
        {
            using GameRun run = Load();
            run.Do("click Map", "wait 1");
            Assert.Contains("A1 [button]\n          Flag \"completed\"\n        A2 [button]\n", run.Screen());
            Assert.True(Object.FindFirstObjectByType<MapPathElement>().IsVisible);

            Assert.Contains("Popup\n        Name \"A2\"", run.Do("hover A2", "show"));
            run.Do("click A2", "wait 0.5");
            Assert.Contains("Panel\n        Name \"A2\"", run.Screen());
            Assert.Equal("Swamp", MapLevelInfoPanel.Instance.GetComponentInChildren<UnityEngine.UI.Image>().sprite.name);

            run.Do("click Start", "wait 1");
            Assert.Contains("Tower HP", run.Screen());
            Assert.DoesNotContain("Map Menu", run.Screen());
            Assert.NotNull(Camera.main);
            Assert.Equal("A2", LevelManager.Instance.CurrentLevel.levelId);
            Assert.Equal(1, LevelManager.Instance.GetAttemptCount("A2"));
        }

        [Fact]
        public void ACompletionRevealsTheNextLevelAndStoryOnTheMap()
        {
            using GameRun run = Load(a1Completed: false);
            GameManager.Instance.CompleteLevel("A1");
            run.Do("click Map", "wait 0.4");
            Assert.Contains("Dialog Text \"Well fought! Spend your XP", run.Screen());
            Assert.Contains("A2 [button, not interactable]", run.Screen());
            Assert.DoesNotContain("Journal Story", run.Screen());
            Assert.False(Object.FindFirstObjectByType<MapPathElement>().IsVisible);

            run.Do("wait 1.5");
            Assert.Contains("A1 [button]\n          Flag \"completed\"\n        A2 [button]\n", run.Screen());
            Assert.Contains("Journal Story [button]\n          Alert \"!\"", run.Screen());
            Assert.True(Object.FindFirstObjectByType<MapPathElement>().IsVisible);
        }

        [Fact]
        public void ResettingACompletedLevelIsSaved()
        {
            using GameRun run = Load();
            run.Do("click Map", "wait 1", "rclick A1");
            Assert.DoesNotContain("Flag", run.Screen());
            Assert.False(Saved(run).progress.IsCompleted("A1"));
        }

        [Fact]
        public void AStoryNodePlaysItsDialogThenIsCompletedAndSaved()
        {
            using GameRun run = Load();
            run.Do("click Map", "wait 1", "click Journal Story", "wait 1");
            Assert.Contains("Dialog Text \"A lost journal!", run.Screen());
            Assert.DoesNotContain("Alert", run.Screen());
            Assert.Contains("Journal [button]", run.Screen());

            run.Do("key Space", "key Return", "wait 0.5");
            Assert.DoesNotContain("A lost journal!", run.Screen());
            Assert.DoesNotContain("Journal Story", run.Screen());
            Assert.Equal(StoryState.Resolved, StoryManager.Instance.GetState(StoryId.Journal));
            Assert.True(Saved(run).storyData.IsCompleted(StoryId.Journal));
        }
    }
}
