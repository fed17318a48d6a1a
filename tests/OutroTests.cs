/*
 * Drives the campaign's end from the outside and reads back what the game shows, saves and logs.
 * WinOutroLevel gives several tests the same starting point: it sets up research and army, plays
 * G9 until the run ends, then waits for the outro. Tests then click through the outro's crown and
 * either return to the main menu or start the endless loop. The rest check the playtest popup
 * after the last level, and the lines the game logs for Steam and analytics.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The campaign's end (the outro level G9's win, the outro's choice, the playtest popup) and what reaches Steam and
    // analytics.
    public class OutroTests
    {
        // G9's boss, the cursed king, comes after 60 s; an army with the research a player has by then (the starting gold
        // bought out, knights in a second slot) brings it down hand by hand in about two minutes, taking each coin. The outro
        // then waits for its crown to fade in.
        private static GameRun WinOutroLevel()
        {
            // ModeTests.Play opens G9 with a save prepared by this callback, so the research below
            // is owned before the level loads.
            GameRun run = ModeTests.Play("G9", save =>
            {
                foreach (Research research in new[] { Research.Tower, Research.UnlockKnight, Research.UnitSlot }) save.research.SetLevel(research, 1);
                save.research.SetLevel(Research.StartingGold, 5);
                save.armyData.units.AddRange(new[] { DefenderType.Scout, DefenderType.Knight });
                // Marking the journal story as viewed keeps its scene out of the run.
                save.storyData.MarkViewed(StoryId.Journal);
            });
            // Continue closes the level's opening screen, and Idle Mode then summons troops with
            // no further key presses.
            run.Do("click Continue", "wait 1", "click Idle Mode");
            RunTests.PlayToTheEnd(run, 240f);
            // The extra three seconds let the outro's crown appear before any test clicks it.
            run.Do("wait 3");
            return run;
        }

        [Fact]
        public void TheCursedKingsFallWinsG9AndPlaysTheOutroWhoseMainMenuEndsTheCampaignWithTheKingInTheCompendium()
        {
            using GameRun run = WinOutroLevel();
            // The boss's name is still on screen after the win, which shows the Cursed King was
            // the boss of this run.
            Assert.Contains("Boss Name \"Cursed King\"", run.Screen());
            Assert.Contains("Outro\n  Crown [world 0,1]", run.Screen());
            // G9 ends in the outro rather than the usual victory screen.
            Assert.DoesNotContain("Victory!", run.Screen());
            Transform queen = Object.FindFirstObjectByType<OutroElement>().transform;
            run.Do("click Crown", "wait 0.5");
            // After one click, the outro element has moved to x -3.5.
            Assert.Equal(-3.5f, queen.localPosition.x);
            run.Do("click Crown", "click Crown", "wait 0.5");
            // Two more clicks carry it to x -2 and remove the crown, so the third click ends the
            // crown's part.
            Assert.Equal(-2f, queen.localPosition.x);
            Assert.DoesNotContain("Crown", run.Screen());
            Assert.Contains("Steam: achievement ACH_CURSED_KING set", run.Log);
            // The endless choice is not offered yet; it only appears after the wait below.
            Assert.DoesNotContain("Endless", run.Screen());

            // Fourteen seconds let the outro reach its buttons; Main Menu then leads to the save
            // slots.
            run.Do("wait 14", "click Outro UI/Main Menu", "wait 2");
            Assert.Contains("Save Slots", run.Screen());
            Assert.True(PlayerSaveSystem.Load().HasFinishedCampaign);

            run.Do("click Slot 1/Load", "wait 1", "click Journal", "wait 1");
            // Counts the journal cells before the Cursed King's and adds one, because the clone
            // names are numbered from 1. If the king's cell is third, TakeWhile counts 2 and the
            // click targets "Cell(Clone)#3".
            int king = JournalTests.Cells().TakeWhile(cell => cell.EnemyDescription.enemyId != EnemyId.CursedKing).Count() + 1;
            run.Do($"click \"Cell(Clone)#{king}\"", "wait 0.5");
            // The [\s\S]+ spans the lines between the name and the kill count, so both must sit in
            // the same description.
            Assert.Matches("Description\n        Name \"Cursed King\"[\\s\\S]+Eliminations \"1\"", run.Screen());
        }

        [Fact]
        public void TheOutrosEndlessChoiceStartsTheNextLoopAtA1()
        {
            using GameRun run = WinOutroLevel();
            // Three clicks end the crown, and the wait brings up the Endless choice; Continue then
            // starts the new loop's first level.
            run.Do("click Crown", "click Crown", "click Crown", "wait 14", "click Endless", "wait 2", "click Continue", "wait 1");
            // The new loop begins with the tower at full health.
            Assert.Contains("Tower HP \"10/10\"", run.Screen());
            Assert.Equal("A1", LevelManager.Instance.CurrentLevel.levelId);
            ProgressData progress = SaveSystem.GetSaveData("profile1").progress;
            Assert.Equal(1, progress.LoopsCount);
            // A1 counts as not completed again in the new loop, while LoopsCount records that one
            // loop is done.
            Assert.False(progress.IsCompleted("A1"));
        }

        [Fact]
        public void ThePlaytestPopupShowsOnceWhenTheLastLevelIsDoneAndTheSkillTreeOpens()
        {
            using GameRun run = RunTests.Saved(save =>
            {
                // Every level is saved as completed except A3, so A3 is the one level left to
                // finish.
                foreach (Level level in Player.GameAssets.Levels) save.progress.SetCompleted(level.levelId, level.levelId != "A3");
                save.progress.SelectedLevelId = "A3";
                // A large starting gold lets idle mode field an army that can carry A3 to its end
                // within the scripted waits.
                save.research.SetLevel(Research.StartingGold, 30);
            });
            // The commands are kept in one string so the same sequence can be played twice, once
            // for each A3 run.
            string win = "click Idle Mode|wait 15|click End Run|wait 3|click Continue|wait 2";
            run.Do(win.Split('|'));
            Assert.Contains("Title \"Thanks for playing!\"", run.Screen());
            Assert.Contains("Steam overlay: store page for app 0", run.Do("click Wishlist"));
            run.Do("click Close", "wait 0.2");
            // Closing the popup does not hide it at once: it is still there 0.2 s later and gone
            // after another 0.2 s.
            Assert.Contains("Thanks for playing!", run.Screen());
            run.Do("wait 0.2");
            Assert.DoesNotContain("Thanks for playing!", run.Screen());

            // The second run of A3 finishes the last level again.
            run.Do("click Map", "wait 1", "click A3", "click Start", "wait 1");
            run.Do(win.Split('|'));
            Assert.Contains("Skill Tree Menu", run.Screen());
            // The run ends on the Skill Tree Menu this time, so the popup shows only once.
            Assert.DoesNotContain("Thanks for playing!", run.Screen());
        }

        [Fact]
        public void StartingALevelAndTheDefeatedEnemyTotalReachSteam()
        {
            using GameRun run = GameMenuTests.Load();
            // Q summons a troop, and twenty seconds give it time to make kills.
            run.Do("click Map", "wait 1", "click A2", "click Start", "wait 1", "key Q", "wait 20");
            Assert.Contains("Steam: achievement LevelStarted_A2 set", run.Log);
            int kills = GameManager.Instance.kills;
            Assert.True(kills > 0);
            run.Do("key Escape", "wait 1", "click End Current Run", "wait 1");
            // The \s after the number stops a shorter count from matching as a prefix; with 12
            // kills, the line "= 123" would fail.
            Assert.Matches($"Steam: stat TotalEnemiesDefeated = {kills}\\s", run.Log);
        }

        [Fact]
        public void AFinishedRunRecordsItsGameOverEvent()
        {
            using GameRun run = RunTests.Saved(data => { });
            run.Do("key Q", "wait 20", "key Escape", "wait 1", "click End Current Run", "wait 1");
            // The regex pins the fields that a fresh save fixes and captures kills and earned_xp
            // to check them against the run.
            Match recorded = Regex.Match(run.Log, @"Analytics: gameover \{kills=(\d+), earned_xp=(\d+), difficulty_scale=1, crowns_earned=0, rage_earned=0, run_count=0, duration=[\d.]+\}");
            // The kills field must equal the game's own counter, compared as text.
            Assert.Equal(GameManager.Instance.kills.ToString(), recorded.Groups[1].Value);
            Assert.True(int.Parse(recorded.Groups[2].Value) > 0);
        }
    }
}
