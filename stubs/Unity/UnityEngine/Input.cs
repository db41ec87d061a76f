// Stand-in for the Unity engine: Input (keys, mouse buttons, mouse position, axes, scroll) — one input state that
// the console player and tests set between frames; "down"/"up" flags last one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> released = new HashSet<KeyCode>();
        private static Vector2 mouseDelta;

        public static Vector3 mousePosition { get; set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        public static Vector2 mouseScrollDelta { get; set; }

        /// <summary>Drückt eine Taste (oder lässt sie los); GetKeyDown/GetKeyUp sehen es im nächsten Frame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && held.Add(key)) pressed.Add(key);
            if (!down && held.Remove(key)) released.Add(key);
        }

        /// <summary>Bewegt die Maus um delta Pixel; Mouse X/Y lesen es im nächsten Frame.</summary>
        public static void MoveMouse(Vector2 delta)
        {
            mouseDelta += delta;
            mousePosition += new Vector3(delta.x, delta.y, 0f);
        }

        internal static void EndFrame()
        {
            pressed.Clear();
            released.Clear();
            mouseDelta = Vector2.zero;
            mouseScrollDelta = Vector2.zero;
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetKeyUp(KeyCode key) => released.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => pressed.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => released.Contains(KeyCode.Mouse0 + button);
        public static bool anyKeyDown => pressed.Count > 0;

        // Mausachsen wie Unity: Pixel-Bewegung mal 0,1 (Empfindlichkeit der Standard-Einstellungen).
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return mouseDelta.x * 0.1f;
                case "Mouse Y": return mouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
                // Keys give -1, 0 or 1 at once, and opposite keys held together cancel to 0.
                // Unity's GetAxis ramps these values over frames, so only GetAxisRaw matches Unity
                // here.
                case "Horizontal": return Axis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Axis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                // An unlisted axis name gives 0 here, unlike Unity, which throws an
                // ArgumentException for an axis that is not set up.
                default: return 0f;
            }
        }

        public static float GetAxisRaw(string axisName) => GetAxis(axisName);

        private static float Axis(KeyCode plus, KeyCode plusAlt, KeyCode minus, KeyCode minusAlt) =>
            (GetKey(plus) || GetKey(plusAlt) ? 1f : 0f) - (GetKey(minus) || GetKey(minusAlt) ? 1f : 0f);
    }
}
