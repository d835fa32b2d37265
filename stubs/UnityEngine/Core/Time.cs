// Stand-in for Unity's engine (UnityEngine): game time, advanced by the stand-in player's frames. Written from the game's calls; not Unity's code.
namespace UnityEngine
{
    public static class Time
    {
        static float s_DeltaTime, s_LevelLoadTime;
        public static float time { get; private set; }
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }
        public static float timeSinceLevelLoad => time - s_LevelLoadTime;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            s_DeltaTime = dt * timeScale;
            time += s_DeltaTime;
        }

        internal static void LevelLoaded() => s_LevelLoadTime = time;

        internal static void Reset()
        {
            time = unscaledTime = unscaledDeltaTime = s_DeltaTime = fixedTime = s_LevelLoadTime = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            // frameCount goes on, as Unity's never repeats a frame in one process: the game's
            // statics that hold a frame number (OptionsMenu.ClosedFrame) outlive a reset.
            inFixedTimeStep = false;
        }
    }
}
