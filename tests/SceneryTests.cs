// The level's scene: its first-visit cinematic, the music and ambience a run plays, the king of the hill's circle.
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class SceneryTests
    {
        [Fact]
        public void AFreshProfilesFirstRunShowsTheScenesCinematicOnceAndTheSaveRemembersIt()
        {
            using GameRun run = RunTests.Fresh();
            // The cinematic is recorded in the save as soon as it starts.
            Assert.True(CinematicBars.Instance.IsShowing());
            Assert.True(SaveSystem.GetSaveData("profile1").storyData.HasPlayedLevelScene(LevelScene.Swamp));
            run.Do("wait 3");
            // Three seconds are enough for the cinematic to finish.
            Assert.False(CinematicBars.Instance.IsShowing());

            Field.EndRun(run);
            // The next run in the same scene starts without the cinematic, because the save
            // records it as played.
            run.Do("wait 2", "click Continue", "wait 1", "click Continue", "wait 0.5");
            Assert.True(GameManager.Instance.HasActiveRun);
            Assert.False(CinematicBars.Instance.IsShowing());
        }

        [Fact]
        public void AfterTheIntroTheLevelsScorePlaysWithTheScenesAmbience()
        {
            using var run = new GameRun();
            string intro = run.Do("click Slot 1/Load", "wait 0.2");
            // Loading the slot starts the swamp ambience, but the score waits for the intro to
            // end.
            Assert.Contains("Audio: AmbienceSound_Swamp Ambience plays Swamp Ambience", intro);
            Assert.DoesNotContain("Score", intro);
            // Eight dialog clicks end the four intro lines; a second later the score is playing.
            string after = run.Do(Enumerable.Repeat("click Dialog", 8).Append("wait 1").ToArray());
            Assert.Contains("Audio: MusicSound_Swamp Score plays Swamp Score", after);
        }

        [Fact]
        public void TheKingOfTheHillsCircleCyclesTheSwappersColoursAndReturnsToItsOwn()
        {
            using GameRun run = ModeTests.Play("A4");
            var circle = GameManager.Instance.sceneSwapper.scenes[0].circleTilemap;
            // The circle's blue drops below half within two seconds, showing that it has taken
            // another colour.
            RunTests.WaitUntil(run, () => circle.color.b < 0.5f, 2);
            // Within six more seconds it returns to white at half alpha.
            RunTests.WaitUntil(run, () => circle.color == new Color(1f, 1f, 1f, 0.5f), 6);
        }
    }
}
