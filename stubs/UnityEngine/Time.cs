// Stand-in for UnityEngine.Time: a frame is 1/60 s; deltaTime is that times timeScale; unscaled and real time advance 1/60 s a frame.
namespace UnityEngine
{
    /// <summary>
    /// Moves only when Advance runs, by a fixed step per frame, so realtimeSinceStartup counts
    /// frames rather than wall-clock time as Unity's does.
    /// </summary>
    public static class Time
    {
        private static float s_TimeScale = 1f;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float timeSinceLevelLoad => time - s_LevelLoadTime;
        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }

        private static float s_LevelLoadTime;

        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = StandIn.Runtime.FrameSeconds;
            deltaTime = unscaledDeltaTime * s_TimeScale;
            time += deltaTime;
            unscaledTime += unscaledDeltaTime;
            realtimeSinceStartup += unscaledDeltaTime;
        }

        internal static void OnSceneLoaded() => s_LevelLoadTime = time;

        internal static void Reset()
        {
            s_TimeScale = 1f;
            deltaTime = unscaledDeltaTime = time = unscaledTime = realtimeSinceStartup = s_LevelLoadTime = 0f;
            frameCount = 0;
        }
    }
}
