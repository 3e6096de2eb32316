// Stand-in for UnityEngine.Time (frame timing). The host loop (Internal.HostLoop.Tick) advances
// it each frame; the values also have public setters for the host and tests.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float deltaTime { get; set; }
        public static float time { get; set; }
        public static int frameCount { get; set; }

        /// <summary>Real seconds since the process started.</summary>
        public static float realtimeSinceStartup
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }

        /// <summary>Called by the host loop at the start of each frame.</summary>
        internal static void Advance(float delta)
        {
            deltaTime = delta < 0f ? 0f : delta;
            time += deltaTime;
            frameCount++;
        }
    }
}
