// Stand-in for UnityEngine.Time (engine not available here): simulated time, advanced by StandInEngine.Frame().
namespace UnityEngine
{
    public static class Time
    {
        const float DefaultDelta = 1f / 30f;
        static float levelLoadTime;
        static float scale = 1f;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int captureFramerate { get; set; }

        public static float timeScale
        {
            get => scale;
            set => scale = value < 0f ? 0f : value;
        }

        /// <summary>
        /// A fixed 1/30 s per frame unless captureFramerate is set, whereas Unity measures the real
        /// elapsed time.
        /// </summary>
        public static float unscaledDeltaTime => captureFramerate > 0 ? 1f / captureFramerate : DefaultDelta;
        public static float deltaTime => unscaledDeltaTime * scale;
        public static float smoothDeltaTime => deltaTime;
        /// <summary>
        /// Equals time here, whereas Unity's fixedTime advances in fixedDeltaTime steps.
        /// </summary>
        public static float fixedTime => time;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float timeSinceLevelLoad => time - levelLoadTime;

        // Simulated like the rest: the unscaled time of the frames run so far.
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static double timeAsDouble => time;

        internal static void Advance()
        {
            time += deltaTime;
            unscaledTime += unscaledDeltaTime;
            frameCount++;
        }

        internal static void MarkLevelLoad() => levelLoadTime = time;

        internal static void ResetTime()
        {
            time = 0f;
            unscaledTime = 0f;
            frameCount = 0;
            levelLoadTime = 0f;
            scale = 1f;
            fixedDeltaTime = 0.02f;
            captureFramerate = 0;
        }
    }
}
