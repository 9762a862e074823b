// Stand-in for Unity's Input System: the keyboard, mouse and gamepad that the stand-in game
// presses from its typed commands. A press lasts one frame (wasPressedThisFrame), a hold until
// released.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
    }

    /// <summary>What the stand-in game presses and holds, turned into frame-by-frame button states.</summary>
    public static class InputState
    {
        internal static readonly List<ButtonControl> All = new List<ButtonControl>();

        internal static void BeginFrame()
        {
            foreach (ButtonControl b in All)
            {
                b.wasPressedThisFrame = b.Down && (!b.isPressed || b.Tap);
                b.isPressed = b.Down;
            }
        }

        internal static void EndFrame()
        {
            foreach (ButtonControl b in All) if (b.Tap) { b.Tap = false; b.Down = false; }
            Mouse.current.delta.Value = Vector2.zero;
        }
    }

    public class InputControl { }

    public class ButtonControl : InputControl
    {
        internal bool Down, Tap;
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
        internal ButtonControl() { InputState.All.Add(this); }

        /// <summary>Pressed for one frame.</summary>
        public void Press() { Down = true; Tap = true; }
        public void Hold(bool down) { Down = down; Tap = false; }
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public sealed class Vector2Control : InputControl
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
        public void Set(Vector2 v) => Value = v;
    }

    public sealed class DpadControl : InputControl
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }

    public class InputDevice { }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>
        /// Unlike the Input System, where current is null while no such device is present, this
        /// stub's keyboard, mouse and gamepad always exist.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        private readonly Dictionary<Key, KeyControl> _keys;

        private Keyboard()
        {
            _keys = Enum.GetValues(typeof(Key)).Cast<Key>().Where(k => k != Key.None)
                .ToDictionary(k => k, k => new KeyControl { keyCode = k });
        }

        public event Action<char> onTextInput;
        public KeyControl this[Key k] => _keys[k];
        public IEnumerable<KeyControl> allKeys => _keys.Values;
        public KeyControl escapeKey => _keys[Key.Escape];
        public KeyControl leftCtrlKey => _keys[Key.LeftCtrl];
        public KeyControl rightCtrlKey => _keys[Key.RightCtrl];
        public KeyControl leftShiftKey => _keys[Key.LeftShift];
        public KeyControl rightShiftKey => _keys[Key.RightShift];
        public KeyControl leftAltKey => _keys[Key.LeftAlt];
        public KeyControl rightAltKey => _keys[Key.RightAlt];

        /// <summary>Typed text, one character at a time, as the OS sends it.</summary>
        public void Type(char c) => onTextInput?.Invoke(c);
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control delta { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; } = new Gamepad();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        public Vector2Control leftStick { get; } = new Vector2Control();
        public Vector2Control rightStick { get; } = new Vector2Control();
    }
}
