// Stand-in for UnityEngine.Input, Time and KeyCode. The stand-in host presses and releases keys
// (Press, Release) and EngineLoop advances time; a key is "down" for the frame it was pressed in.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    public static partial class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static string inputString { get; set; } = "";

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        // The host's part: a key goes down (and stays held until released).
        public static void Press(KeyCode key)
        {
            if (Held.Add(key))
                Down.Add(key);
        }

        public static void Release(KeyCode key) => Held.Remove(key);

        internal static void EndFrame()
        {
            Down.Clear();
            inputString = "";
        }

        internal static void Reset()
        {
            Held.Clear();
            EndFrame();
        }
    }

    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        /// <summary>
        /// Same as time here. In Unity, it also ignores Time.timeScale.
        /// </summary>
        public static float unscaledTime => time;
        public static int frameCount { get; internal set; }
    }
}
