/*
 * Checks the gems that kills leave behind and the gold they bring in. Battle loads a profile into
 * A1 with some research owned, and Fight starts the run with idle mode. Coming waits for a pickup
 * of a given name that is still drifting in. Taken and Clicked total what was collected between
 * two snapshots. The tests check how pickups move, how clicks and magnets collect them, and how
 * research changes their drop rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class PickupTests
    {
        // A1 from the skill tree, idle mode summoning with the starting gold, the tower shooting, the pointer away from the coins.
        private static GameRun Battle(Action<SaveData> setup, params Research[] owned)
        {
            // The tower shot is always added to the requested research, so the tower fights in
            // every battle here.
            GameRun run = Profile.Load(data =>
            {
                data.research.SetLevel(Research.StartingGold, 5);
                setup(data);
            }, owned.Append(Research.UnlockTowerShot).ToArray());
            // Two seconds let the profile's opening screen settle before anything is clicked.
            run.Do("wait 2");
            return run;
        }

        private static void Fight(GameRun run) => run.Do("click Continue", "wait 1", "click Idle Mode", "point 30 30");

        private static Pickup[] Pickups(string name) =>
            Object.FindObjectsByType<Pickup>(FindObjectsSortMode.None).Where(pickup => pickup.name.StartsWith(name)).ToArray();

        /// <summary>
        /// Measures the distance from the world origin, which is where pickups drift to.
        /// </summary>
        private static float Distance(Pickup pickup) => ((Vector2)pickup.transform.position).magnitude;

        private static Pickup Coming(GameRun run, string name)
        {
            // Distances above 2.5 select a pickup that has not yet reached its stopping distance
            // of 2, so a test can watch it arrive.
            RunTests.WaitUntil(run, () => Pickups(name).Any(pickup => Distance(pickup) > 2.5f), 60);
            return Pickups(name).First(pickup => Distance(pickup) > 2.5f);
        }

        // The value of the coins among these that the pointer took meanwhile (a fight goes on beside the click).
        private static int Taken(List<GoldCoin> coins) => coins.Where(coin => !coin.gameObject.activeSelf).Sum(coin => coin.value);

        // The value of the pickups among these that a click took: another may have drifted under the pointer beside the first.
        private static int Clicked(Pickup[] pickups) =>
            pickups.Where(pickup => pickup != null && !pickup.GetComponent<Collider2D>().enabled).Sum(pickup => pickup.Value);

        [Fact]
        public void WithLuckAKillLeavesARubyThatDriftsToTheCentreAndAClickCollectsOnce()
        {
            using GameRun run = Battle(data =>
            {
                data.research.AddCurrency(CurrencyType.XP, 200);
                data.research.SetLevel(Research.MoreLuck2, 3);
            }, Research.MoreGold);
            // Scrolling reveals the luck node, and the 200 XP added in setup pays for one level of
            // MoreLuck.
            run.Do("scroll -1", "wait 1", "click Node_MoreLuck");
            Assert.Equal(1, GameManager.Instance.research.GetLevel(Research.MoreLuck));
            Fight(run);
            Pickup ruby = Coming(run, "Ruby");
            // Waits until at least one coin is active, so the gold check in Click also covers
            // coins.
            RunTests.WaitUntil(run, () => GoldCoinPool.Instance.GetActiveCoins().Count > 0, 30);
            RunTests.WaitUntil(run, () => Distance(ruby) <= 2f, 10);
            Vector3 stopped = ruby.transform.position;
            run.Do("click Idle Mode", "wait 1");
            // Toggling idle mode and waiting a second leave the stopped ruby exactly where it was.
            Assert.Equal(stopped, ruby.transform.position);

            // A click brings in twice what it and the pointer took (MoreGold).
            void Click(params string[] commands)
            {
                // Coins and pickups are captured before the commands run, because collected ones
                // deactivate or lose their collider. If the ruby is worth 3 and the pointer takes
                // a 2-coin meanwhile, gold must rise by 2·(3+2) = 10.
                List<GoldCoin> coins = GoldCoinPool.Instance.GetActiveCoins();
                Pickup[] pickups = Pickups("");
                int gold = RunTests.Gold();
                run.Do(commands);
                Assert.Equal(gold + 2 * (Clicked(pickups) + Taken(coins)), RunTests.Gold());
            }

            run.Do(SpellTests.PointAt(ruby), "wait 0.5");
            Click("key Mouse0", "wait 0.1");
            Assert.False(ruby.GetComponent<Collider2D>().enabled);
            // The floating number shows the ruby's value already doubled by MoreGold.
            Assert.Contains($"\nDamageNumber(Clone) \"{2 * ruby.Value}\"", run.Screen());
            run.Do("wait 0.5");
            // Unity's overloaded == reports a destroyed pickup as null.
            Assert.True(ruby == null);
            // A second click where the ruby was adds only what that click itself took, so the ruby
            // counts once.
            Click("key Mouse0");
        }

        [Theory]
        [InlineData(Research.AutomaticRubyPickup, "Ruby", "Diamond")]
        [InlineData(Research.AutomaticDiamondPickup, "Diamond", "Ruby")]
        public void AMagnetCollectsItsPickupsAtTheCentreWhileTheOthersWait(Research magnet, string pulled, string waiting)
        {
            using GameRun run = Battle(data =>
            {
                data.research.SetLevel(Research.MoreLuck, 3);
                data.research.SetLevel(Research.MoreLuck2, 3);
            }, magnet);
            Fight(run);
            // The waiting kind is fetched first and the pulled kind second, so both have appeared
            // before the gold is sampled.
            Pickup waits = Coming(run, waiting);
            Pickup comes = Coming(run, pulled);
            run.Do("click Idle Mode");
            int gold = RunTests.Gold();
            RunTests.WaitUntil(run, () => comes == null, 20);
            // The test checks for at least the pickup's value, since other gold may arrive during
            // the wait.
            Assert.True(RunTests.Gold() >= gold + comes.Value);
            RunTests.WaitUntil(run, () => Distance(waits) <= 2f, 20);
            run.Do("wait 2");
            // The unpulled pickup reached the centre but still exists after two more seconds.
            Assert.True(waits != null);
        }

        // Every coin that turns into a ruby counts, also those that turn on into a diamond.
        [Fact]
        public void MoreLevelsOfLuckAndMoreLuckBringRubiesMoreOften()
        {
            // Each pair gives the levels of MoreLuck and MoreLuck2 for one full run.
            float[] rates = new[] { (0, 0), (3, 0), (3, 3) }.Select(luck =>
            {
                using GameRun run = Battle(data =>
                {
                    data.research.SetLevel(Research.MoreLuck, luck.Item1);
                    data.research.SetLevel(Research.MoreLuck2, luck.Item2);
                });
                Fight(run);
                RunTests.WaitUntil(run, () => GameManager.Instance.isGameOver, 120);
                // Pickups still in the scene at game over, divided by kills, gives the drop rate
                // for that luck.
                return Pickups("").Length / (float)GameManager.Instance.kills;
            }).ToArray();
            // The message lists all three rates when the ordering fails.
            Assert.True(rates[0] < rates[1] && rates[1] < rates[2], string.Join(", ", rates));
        }
    }
}
