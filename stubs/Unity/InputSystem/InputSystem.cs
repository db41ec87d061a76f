// Stand-in for Unity's Input System package: Keyboard.current and Mouse.current read the same input state as UnityEngine.Input.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly KeyCode key;
        internal ButtonControl(KeyCode key) { this.key = key; }
        public bool isPressed => Input.GetKey(key);
        public bool wasPressedThisFrame => Input.GetKeyDown(key);
        public bool wasReleasedThisFrame => Input.GetKeyUp(key);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode key) : base(key) { }
    }

    public class Vector2Control
    {
        private readonly Func<Vector2> read;
        internal Vector2Control(Func<Vector2> read) { this.read = read; }
        public Vector2 ReadValue() => read();
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        /// <summary>
        /// Never null here; in the Input System package Keyboard.current is null when no keyboard
        /// is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl eKey { get; } = new KeyControl(KeyCode.E);
        public KeyControl escapeKey { get; } = new KeyControl(KeyCode.Escape);
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl(KeyCode.Mouse0);
        public ButtonControl rightButton { get; } = new ButtonControl(KeyCode.Mouse1);
        public Vector2Control position { get; } = new Vector2Control(() => Input.mousePosition);
    }
}
