// Stand-in for UnityEngine.Time (frame timing). The host loop (Internal.HostLoop.Tick) advances
// it each frame; every value also has a public setter for the host and tests.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double realtimeOffset;

        public static float deltaTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float smoothDeltaTime { get; set; }
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float timeSinceLevelLoad { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }

        /// <summary>Real seconds since start (a stopwatch); setting it shifts the clock.</summary>
        public static float realtimeSinceStartup
        {
            get { return (float)(clock.Elapsed.TotalSeconds + realtimeOffset); }
            set { realtimeOffset = value - clock.Elapsed.TotalSeconds; }
        }

        /// <summary>Called by the host loop at the start of each frame.</summary>
        internal static void Advance(float unscaledDelta)
        {
            if (unscaledDelta < 0f)
            {
                unscaledDelta = 0f;
            }
            float scaled = System.Math.Min(unscaledDelta, maximumDeltaTime) * timeScale;
            unscaledDeltaTime = unscaledDelta;
            unscaledTime += unscaledDelta;
            deltaTime = scaled;
            smoothDeltaTime = smoothDeltaTime == 0f ? scaled : smoothDeltaTime * 0.8f + scaled * 0.2f;
            time += scaled;
            timeSinceLevelLoad += scaled;
            fixedTime = time;
            frameCount++;
        }
    }
}
