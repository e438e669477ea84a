// Stand-in for the engine's Time (UnityEngine): simulated clock advanced by EngineDriver.Frame.
// Real time is the simulated unscaled time, so runs are repeatable.
namespace UnityEngine
{
    public static class Time
    {
        static double _time, _unscaledTime;
        static float _delta, _unscaledDelta;
        internal static bool inFixedStep;

        public static float time => (float)_time;
        // Inside FixedUpdate the engine reports the fixed step as deltaTime.
        public static float deltaTime => inFixedStep ? fixedDeltaTime : _delta;
        // One fixed step runs per frame (see EngineDriver.Frame); it defaults to the driver's frame length.
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float unscaledTime => (float)_unscaledTime;
        public static float unscaledDeltaTime => _unscaledDelta;
        public static float realtimeSinceStartup => (float)_unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            _unscaledDelta = dt;
            _unscaledTime += dt;
            _delta = dt * timeScale;
            _time += _delta;
        }
    }
}
