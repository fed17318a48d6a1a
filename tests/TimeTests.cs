/*
 * Checks TimeManager's prioritised time scales: a slowdown at priority 20 wins over a pause at 10
 * until it runs out, then the pause rules, and resetting the pause restores 1.
 */
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class TimeTests
    {
        [Fact]
        public void HighestPriorityTimeScaleWinsUntilItsSlowdownRunsOut()
        {
            using var run = new GameRun();
            TimeManager time = TimeManager.Instance;
            time.SetTimeScale("pause", 0f, 10);
            time.SlowTime("slow", 0.5f, 0.25f, 20);
            run.Do("wait 0.2");
            Assert.Equal(0.25f, Time.timeScale);
            run.Do("wait 0.5");
            Assert.Equal(0f, Time.timeScale);
            time.ResetTimeScale("pause");
            Assert.Equal(1f, Time.timeScale);
        }
    }
}
