/*
 * These tests check the journal menu's compendium, its alerts and its pages. OpenJournal builds a
 * save through GameMenuTests.Load with the Journal story viewed and three goblin archer kills,
 * then opens the journal. Cells returns the compendium cells in grid order by sibling index,
 * because FindObjectsByType with FindObjectsSortMode.None gives no order. Alerts are followed from
 * the screen text into the saved profile and into a second run.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class JournalTests
    {
        // The Journal story viewed (the journal menu opens), the goblin archer killed three times, its alert not yet seen.
        private static GameRun OpenJournal(bool acknowledged = false)
        {
            GameRun run = GameMenuTests.Load(setup: data =>
            {
                // Marking the story as viewed makes the Journal button available on the map menu.
                data.storyData.MarkViewed(StoryId.Journal);
                for (int i = 0; i < 3; i++) data.enemyProgress.RecordElimination(EnemyId.ArcherGoblin);
                // When acknowledged is true, the archer's alert starts out already seen, as after
                // a saved visit.
                if (acknowledged) data.enemyProgress.AcknowledgeCompendiumAlert(EnemyId.ArcherGoblin);
            });
            // The one-second wait lets the journal menu open before the screen is read.
            run.Do("click Journal", "wait 1");
            return run;
        }

        // The compendium's cells in the grid's order.
        internal static CompendiumCell[] Cells() => Object.FindObjectsByType<CompendiumCell>(FindObjectsSortMode.None)
            .OrderBy(cell => cell.transform.GetSiblingIndex()).ToArray();

        [Fact]
        public void TheCompendiumListsKilledEnemiesFirst()
        {
            using GameRun run = OpenJournal();
            Assert.Contains("Enemies\n        Cell(Clone) [button]\n", run.Screen());
            // An enemy with no kills still has a cell, but its cell cannot be clicked.
            Assert.Contains("Cell(Clone) [button, not interactable]", run.Screen());
            CompendiumCell[] cells = Cells();
            // The killed archer comes first, ahead of the unkilled normal goblin.
            Assert.Equal(new[] { EnemyId.ArcherGoblin, EnemyId.NormalGoblin }, cells.Take(2).Select(cell => cell.EnemyDescription.enemyId));
            Assert.Equal(new[] { 3L, 0L }, cells.Take(2).Select(cell => cell.EliminationCount));
        }

        [Fact]
        public void SelectingAKilledEnemyShowsItsDescription()
        {
            using GameRun run = OpenJournal();
            // The first Cell(Clone) in the screen text is the archer's, the only one that can be
            // clicked.
            run.Do("click Cell(Clone)", "wait 0.5");
            Assert.Contains("Description\n        Name \"Goblin Archer\"\n        Text \"Shoots arrows from a safe distance.\"\n"
                + "        Eliminations \"3\"", run.Screen());
        }

        [Fact]
        public void ANewKillCarriesAlertsUntilViewedAndTheSaveKeepsIt()
        {
            using (GameRun run = OpenJournal())
            {
                // The alert shows at each level: on the Journal button, on the Compendium tab and
                // on the archer's cell.
                Assert.Contains("Journal [button]\n      Text \"Journal\"\n      Alert \"!\"", run.Screen());
                Assert.Contains("Compendium [button]\n      Text \"Compendium\"\n      Alert \"!\"", run.Screen());
                Assert.Contains("Cell(Clone) [button]\n          Alert \"!\"", run.Screen());

                // Hovering the cell acknowledges it, which clears every alert up the chain.
                run.Do("hover Cell(Clone)");
                Assert.DoesNotContain("Alert", run.Screen());
                // Quitting writes the save, which the next line reads back from disk.
                Application.Quit();
                Assert.True(SaveSystem.GetSaveData("profile1").enemyProgress.IsCompendiumAlertAcknowledged(EnemyId.ArcherGoblin));
            }

            using GameRun again = OpenJournal(acknowledged: true);
            // Starting from the acknowledged state, no alerts appear.
            Assert.DoesNotContain("Alert", again.Screen());
        }

        [Fact]
        public void ANumberAfterTheNameHoversThatOneOfTheSameNamedCells()
        {
            using GameRun run = GameMenuTests.Load(setup: data =>
            {
                data.storyData.MarkViewed(StoryId.Journal);
                data.enemyProgress.RecordElimination(EnemyId.ArcherGoblin);
                data.enemyProgress.RecordElimination(EnemyId.NormalGoblin);
            });
            // The name is quoted so that the #2 suffix picks the second of the same-named cells.
            // Both enemies have one kill, so each cell starts with an alert.
            run.Do("click Journal", "wait 1", "hover \"Cell(Clone)#2\"");
            CompendiumCell[] cells = Cells();
            // Only the hovered second cell loses its alert.
            Assert.Equal(new[] { true, false }, cells.Take(2).Select(cell => cell.HasAlert));
        }

        [Fact]
        public void ThePageButtonsSwitchPages()
        {
            using GameRun run = OpenJournal();
            // Each page button shows its own page and hides the page shown before it.
            run.Do("click Page 3");
            Assert.Contains("Third Page", run.Screen());
            Assert.DoesNotContain("Compendium Page", run.Screen());
            run.Do("click Page 2");
            Assert.Contains("Second Page", run.Screen());
            Assert.DoesNotContain("Third Page", run.Screen());
            run.Do("click Compendium");
            Assert.Contains("Compendium Page", run.Screen());
            Assert.DoesNotContain("Second Page", run.Screen());
        }
    }
}
