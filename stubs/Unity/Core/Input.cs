// Stand-in for Unity: UnityEngine.Input, Cursor, CursorLockMode and Screen (keys are fed through StandIn).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>The stand-in has no input axes: always 0.</summary>
        public static float GetAxisRaw(string axisName)
        {
            return 0f;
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
    }

    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }
}
