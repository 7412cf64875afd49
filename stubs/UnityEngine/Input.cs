// Stand-in for the game engine (UnityEngine): Input, keys and mouse; the host feeds it through the stand-in only PressKey, SetMouseButton and MoveMouse.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        A = 97, B,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9,
        Mouse0 = 323
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> queued = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        private static readonly bool[] mouseWanted = new bool[3], mouseHeld = new bool[3], mouseDown = new bool[3];
        private static Vector2 queuedDelta, mouseDelta;

        public static Vector2 mouseScrollDelta { get; private set; }

        // Stand-in only: the key is down (and held) during the next frame step, and up the step after.
        public static void PressKey(KeyCode key) => queued.Add(key);
        // Stand-in only: the button is held from the next frame step on, until released.
        public static void SetMouseButton(int button, bool held) => mouseWanted[button] = held;
        // Stand-in only: the mouse moves by delta during the next frame step.
        public static void MoveMouse(Vector2 delta) => queuedDelta += delta;

        internal static void BeginFrame()
        {
            down.UnionWith(queued);
            queued.Clear();
            for (int b = 0; b < 3; b++)
            {
                mouseDown[b] = mouseWanted[b] && !mouseHeld[b];
                mouseHeld[b] = mouseWanted[b];
            }
            mouseDelta = queuedDelta;
            queuedDelta = Vector2.zero;
        }

        // One-frame input ends with the frame.
        internal static void EndFrame()
        {
            down.Clear();
            for (int b = 0; b < 3; b++) mouseDown[b] = false;
            mouseDelta = Vector2.zero;
        }

        public static bool GetKeyDown(KeyCode key) => IsMouse(key, out int b) ? mouseDown[b] : down.Contains(key);
        private static bool IsMouse(KeyCode key, out int button) { button = key - KeyCode.Mouse0; return button >= 0 && button < 3; }

        public static bool GetMouseButton(int button) => mouseHeld[button];

        public static float GetAxis(string axisName) => axisName switch
        {
            "Mouse X" => mouseDelta.x,
            "Mouse Y" => mouseDelta.y,
            "Mouse ScrollWheel" => mouseScrollDelta.y,
            _ => 0f
        };
    }
}
