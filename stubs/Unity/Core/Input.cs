// Stand-in for Unity: UnityEngine.Input, Cursor, CursorLockMode and Screen (keys are fed through StandIn).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>The axis value the host set with StandIn.SetAxis, else 0.</summary>
        public static float GetAxisRaw(string axisName)
        {
            return axisName != null && Axes.TryGetValue(axisName, out float v) ? v : 0f;
        }

        internal static void Reset()
        {
            Held.Clear();
            Down.Clear();
            Axes.Clear();
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        internal static void Reset()
        {
            visible = true;
            lockState = CursorLockMode.None;
        }
    }

    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }
}
