// Stand-in for the Unity Input System's devices and controls (Keyboard, Mouse, Gamepad, Key, KeyControl, ButtonControl …): the host sets key and button states and mouse motion, applied at the start of each frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock,
        PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
        AltGr = RightAlt, LeftWindows = LeftMeta, RightWindows = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
        LeftApple = LeftMeta, RightApple = RightMeta,
    }

    public abstract partial class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => "/" + (device != null ? device.name : "") + "/" + name;
        public override string ToString() => path;
    }

    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public abstract partial class InputDevice : InputControl
    {
    }

    public partial class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; }
        readonly KeyControl[] keys;

        internal Keyboard()
        {
            name = "Keyboard"; device = this;
            var values = (Key[])Enum.GetValues(typeof(Key));
            keys = new KeyControl[(int)Key.OEM5 + 1];
            // Each control name is the enum name with its first letter lowered, so Digit1 is named
            // "digit1" with path "/Keyboard/digit1". In Unity the digit keys are named "1" to "0".
            foreach (var k in values)
                if (k != Key.None && keys[(int)k] == null)
                    keys[(int)k] = new KeyControl { keyCode = k, name = Char.ToLowerInvariant(k.ToString()[0]) + k.ToString().Substring(1), device = this };
            anyKey = new AnyKeyControl(this) { name = "anyKey", device = this };
        }

        internal IEnumerable<KeyControl> All { get { foreach (var k in keys) if (k != null) yield return k; } }

        public KeyControl this[Key key] => key > Key.None && (int)key < keys.Length && keys[(int)key] != null ? keys[(int)key]
            : throw new ArgumentOutOfRangeException(nameof(key));
        public AnyKeyControl anyKey { get; }

        /// <summary>
        /// Only these shortcut properties exist, and every other key is reached through the
        /// indexer, such as this[Key.F1]. Unity's Keyboard has a property for every key.
        /// </summary>
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl iKey => this[Key.I];
        public KeyControl lKey => this[Key.L];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl escapeKey => this[Key.Escape];
    }

    public partial class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public Vector2Control delta { get; } = new Vector2Control { name = "delta" };
        public ButtonControl press { get; } = new ButtonControl { name = "press" };
    }

    public partial class Mouse : Pointer
    {
        public static Mouse current { get; internal set; }
        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton" };
        public ButtonControl middleButton { get; } = new ButtonControl { name = "middleButton" };
        public ButtonControl forwardButton { get; } = new ButtonControl { name = "forwardButton" };
        public ButtonControl backButton { get; } = new ButtonControl { name = "backButton" };
        /// <summary>This frame's wheel motion, raw as queued (Windows reports 120 per notch).</summary>
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll" };

        internal Mouse()
        {
            name = "Mouse"; device = this;
            foreach (var c in new InputControl[] { position, delta, press, leftButton, rightButton, middleButton, forwardButton, backButton, scroll }) c.device = this;
        }
    }

    /// <summary>The type exists for the code that checks for a pad; Gamepad.current stays null (no pad is connected).</summary>
    public partial class Gamepad : InputDevice
    {
        public static Gamepad current => null;
        public StickControl leftStick { get; } = new StickControl { name = "leftStick" };
        public StickControl rightStick { get; } = new StickControl { name = "rightStick" };
        public DpadControl dpad { get; } = new DpadControl { name = "dpad" };
        public ButtonControl buttonSouth { get; } = new ButtonControl { name = "buttonSouth" };
        public ButtonControl buttonEast { get; } = new ButtonControl { name = "buttonEast" };
        public ButtonControl buttonWest { get; } = new ButtonControl { name = "buttonWest" };
        public ButtonControl rightShoulder { get; } = new ButtonControl { name = "rightShoulder" };
        public ButtonControl leftTrigger { get; } = new ButtonControl { name = "leftTrigger" };
        public ButtonControl rightTrigger { get; } = new ButtonControl { name = "rightTrigger" };
        public ButtonControl leftStickButton { get; } = new ButtonControl { name = "leftStickButton" };
        public ButtonControl rightStickButton { get; } = new ButtonControl { name = "rightStickButton" };
    }

    /// <summary>Host side of the Input System stand-in. Changes apply at the next EngineLoop.FrameStart.</summary>
    public static partial class InputHost
    {
        public const float ScreenWidth = 1920f, ScreenHeight = 1080f;
        static readonly HashSet<Key> keysDown = new HashSet<Key>();
        static readonly HashSet<string> buttonsDown = new HashSet<string>();
        static Vector2 pendingDelta, pendingScroll;
        static Vector2? pendingPosition;

        /// <summary>Frames the devices have been updated since boot/reset.</summary>
        public static int Frames { get; private set; }

        /// <summary>name: a Keyboard property name without "Key" ("w", "space", "escape", "leftShift", "digit1" …) or
        /// "leftButton"/"rightButton"/"middleButton"/"forwardButton"/"backButton". Returns false for an unknown name.</summary>
        public static bool SetKey(string name, bool down)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.EndsWith("Button", StringComparison.Ordinal))
            {
                if (name != "leftButton" && name != "rightButton" && name != "middleButton" && name != "forwardButton" && name != "backButton") return false;
                if (down) buttonsDown.Add(name); else buttonsDown.Remove(name);
                return true;
            }
            if (name.EndsWith("Key", StringComparison.Ordinal) && name.Length > 3) name = name.Substring(0, name.Length - 3);
            if (!TryKey(name, out var key)) return false;
            if (down) keysDown.Add(key); else keysDown.Remove(key);
            return true;
        }

        public static bool TryKey(string name, out Key key)
        {
            key = Key.None;
            if (string.IsNullOrEmpty(name) || char.IsDigit(name[0]) && name.Length > 1) return false;
            if (name.Length == 1 && char.IsDigit(name[0])) name = "digit" + name;
            return Enum.TryParse(name, true, out key) && key != Key.None && Enum.IsDefined(typeof(Key), key);
        }

        /// <summary>Whether the host holds the key/button down (as set, before it applies).</summary>
        /// <summary>Mouse motion for the next frame (pixels; y up). Adds up until the frame starts.</summary>
        public static void AddMouseDelta(Vector2 d) => pendingDelta += d;
        /// <summary>Wheel motion for the next frame (raw: 120 is one notch on Windows).</summary>
        public static void AddScroll(float dy) => pendingScroll += new Vector2(0f, dy);
        /// <summary>Puts the pointer at a screen position (pixels, origin bottom-left) at the next frame.</summary>
        public static void SetMousePosition(Vector2 p) => pendingPosition = p;

        /// <summary>Releases every key and button, drops pending motion, pointer back to the screen centre.</summary>
        public static void Clear()
        {
            keysDown.Clear(); buttonsDown.Clear(); pendingDelta = pendingScroll = Vector2.zero; pendingPosition = null; Frames = 0;
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            Mouse.current.position.value = new Vector2(ScreenWidth / 2f, ScreenHeight / 2f);
            PlayerInput.ClearAll();
        }

        internal static Vector2 Clamp(Vector2 p) => new Vector2(Mathf.Clamp(p.x, 0f, ScreenWidth), Mathf.Clamp(p.y, 0f, ScreenHeight));

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            Clear();
            EngineLoop.FrameStart += Update;
            EngineLoop.Resetting += Clear;
        }

        /// <summary>Applies the host state: key/button edges against the previous frame, one frame of delta and scroll; then PlayerInput messages.</summary>
        internal static void Update()
        {
            Frames++;
            var kb = Keyboard.current;
            foreach (var k in kb.All) k.Set(keysDown.Contains(k.keyCode));
            var m = Mouse.current;
            m.leftButton.Set(buttonsDown.Contains("leftButton"));
            m.rightButton.Set(buttonsDown.Contains("rightButton"));
            m.middleButton.Set(buttonsDown.Contains("middleButton"));
            m.forwardButton.Set(buttonsDown.Contains("forwardButton"));
            m.backButton.Set(buttonsDown.Contains("backButton"));
            m.press.Set(m.leftButton.isPressed);
            m.delta.value = pendingDelta;
            m.scroll.value = pendingScroll;
            var pos = pendingPosition ?? m.position.value + pendingDelta;
            m.position.value = Clamp(pos);
            pendingDelta = pendingScroll = Vector2.zero; pendingPosition = null;
            PlayerInput.UpdateAll();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class AxisControl : InputControl<float>
    {
        internal Vector2Control parent; internal int axis;
        internal float value;
        public override float ReadValue() => parent != null ? (axis == 0 ? parent.value.x : parent.value.y) : value;
    }

    public partial class ButtonControl : AxisControl
    {
        bool now, before;
        internal virtual bool Now => now;
        internal virtual bool Before => before;
        internal void Set(bool down) { before = now; now = down; }
        public bool isPressed => Now;
        public bool wasPressedThisFrame => Now && !Before;
        public bool wasReleasedThisFrame => !Now && Before;
        public override float ReadValue() => Now ? 1f : 0f;
    }

    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public partial class AnyKeyControl : ButtonControl
    {
        readonly Keyboard kb;
        internal AnyKeyControl(Keyboard kb) { this.kb = kb; }
        internal override bool Now { get { foreach (var k in kb.All) if (k.isPressed) return true; return false; } }
        internal override bool Before { get { foreach (var k in kb.All) if (k.Before) return true; return false; } }
    }

    public partial class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public AxisControl x { get; }
        public AxisControl y { get; }
        public Vector2Control() { x = new AxisControl { name = "x", parent = this, axis = 0 }; y = new AxisControl { name = "y", parent = this, axis = 1 }; }
        public override Vector2 ReadValue() => value;
    }

    public partial class StickControl : Vector2Control { }

    public partial class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl { name = "up" };
        public ButtonControl down { get; } = new ButtonControl { name = "down" };
        public ButtonControl left { get; } = new ButtonControl { name = "left" };
        public ButtonControl right { get; } = new ButtonControl { name = "right" };
    }
}
