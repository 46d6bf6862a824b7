// Stand-in for Unity: UnityEngine.Time (advanced by StandIn.Step).
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// StandIn.Step sets this equal to unscaledDeltaTime; Unity scales it by Time.timeScale.
        /// </summary>
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }
}
