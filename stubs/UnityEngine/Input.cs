// Stand-in for the game engine (UnityEngine): Input, keys and mouse; the host feeds it through the stand-in only PressKey, SetMouseButton and MoveMouse.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> queued = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        private static readonly bool[] mouseWanted = new bool[3], mouseHeld = new bool[3], mouseDown = new bool[3], mouseUp = new bool[3];
        private static Vector2 queuedDelta, mouseDelta;

        public static Vector3 mousePosition { get; private set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        public static Vector2 mouseScrollDelta { get; private set; }

        // Stand-in only: the key is down (and held) during the next frame step, and up the step after.
        public static void PressKey(KeyCode key) => queued.Add(key);
        // Stand-in only: the button is held from the next frame step on, until released.
        public static void SetMouseButton(int button, bool held) => mouseWanted[button] = held;
        // Stand-in only: the mouse moves by delta during the next frame step.
        public static void MoveMouse(Vector2 delta) => queuedDelta += delta;

        internal static void BeginFrame()
        {
            up.ExceptWith(queued);
            down.UnionWith(queued);
            queued.Clear();
            for (int b = 0; b < 3; b++)
            {
                mouseDown[b] = mouseWanted[b] && !mouseHeld[b];
                mouseUp[b] = !mouseWanted[b] && mouseHeld[b];
                mouseHeld[b] = mouseWanted[b];
            }
            mouseDelta = queuedDelta;
            queuedDelta = Vector2.zero;
            mousePosition += (Vector3)mouseDelta;
        }

        // One-frame input ends with the frame; keys pressed in it are up in the next one.
        internal static void EndFrame()
        {
            up.Clear(); up.UnionWith(down);
            down.Clear();
            for (int b = 0; b < 3; b++) mouseDown[b] = mouseUp[b] = false;
            mouseDelta = Vector2.zero;
        }

        public static bool GetKeyDown(KeyCode key) => IsMouse(key, out int b) ? mouseDown[b] : down.Contains(key);
        public static bool GetKey(KeyCode key) => IsMouse(key, out int b) ? mouseHeld[b] : down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => IsMouse(key, out int b) ? mouseUp[b] : up.Contains(key);
        private static bool IsMouse(KeyCode key, out int button) { button = key - KeyCode.Mouse0; return button >= 0 && button < 3; }

        public static bool GetMouseButton(int button) => mouseHeld[button];
        public static bool GetMouseButtonDown(int button) => mouseDown[button];
        public static bool GetMouseButtonUp(int button) => mouseUp[button];

        public static float GetAxis(string axisName) => axisName switch
        {
            "Mouse X" => mouseDelta.x,
            "Mouse Y" => mouseDelta.y,
            "Mouse ScrollWheel" => mouseScrollDelta.y,
            _ => 0f
        };
    }
}
