// Stand-in for the Input System package's devices (UnityEngine.InputSystem): keyboard, mouse,
// gamepad and touchscreen whose state the host sets through InputHost, latched once per frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> allControls = new List<InputControl>();
        internal readonly Dictionary<string, InputControl> byPath =
            new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        internal InputDevice(string name, string product) : base(name, null)
        {
            description = new InputDeviceDescription { interfaceName = "StandIn", product = product };
        }

        public InputDeviceDescription description { get; }

        internal void Register(InputControl control, string relativePath)
        {
            allControls.Add(control);
            byPath[relativePath] = control;
        }

        internal override void Latch()
        {
            foreach (var c in allControls) c.Latch();
        }

        internal override void Rest()
        {
            foreach (var c in allControls) c.Rest();
            StateChanged();
        }

        // Called after the host changed a control's state.
        internal virtual void StateChanged() { }
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] _keys;

        internal Keyboard() : base("Keyboard", "Keyboard")
        {
            anyKey = new AnyKeyControl("anyKey", this);
            var values = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[values.Length];
            foreach (var k in values)
            {
                if (k != Key.None) _keys[(int)k] = new KeyControl(k, this);
            }
        }

        public static Keyboard current { get; internal set; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (key <= Key.None || (int)key >= _keys.Length) throw new ArgumentOutOfRangeException(nameof(key));
                return _keys[(int)key];
            }
        }

        public AnyKeyControl anyKey { get; }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl f9Key => this[Key.F9];

        // anyKey follows the keys, with its own edges.
        internal override void StateChanged()
        {
            bool any = false;
            foreach (var k in _keys)
            {
                if (k != null && k.pendingDown) { any = true; break; }
            }
            anyKey.Set(any ? 1f : 0f);
        }
    }

    public class Mouse : InputDevice
    {
        internal Mouse() : base("Mouse", "Mouse")
        {
            position = new Vector2Control("position", this);
            delta = new Vector2Control("delta", this, oneFrame: true);
            scroll = new Vector2Control("scroll", this, oneFrame: true);
            leftButton = new ButtonControl("leftButton", this);
            rightButton = new ButtonControl("rightButton", this);
            middleButton = new ButtonControl("middleButton", this);
            position.pending = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            position.Latch();
        }

        public static Mouse current { get; internal set; } = new Mouse();

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        // Deltas set between two frames add up; the pointer moves with them, kept on screen.
        internal void Move(Vector2 d)
        {
            delta.pending += d;
            var p = position.pending + d;
            position.pending = new Vector2(Mathf.Clamp(p.x, 0f, Screen.width), Mathf.Clamp(p.y, 0f, Screen.height));
        }
    }

    public class Gamepad : InputDevice
    {
        internal Gamepad() : base("Gamepad", "Gamepad")
        {
            buttonSouth = new ButtonControl("buttonSouth", this);
            buttonEast = new ButtonControl("buttonEast", this);
            buttonWest = new ButtonControl("buttonWest", this);
            buttonNorth = new ButtonControl("buttonNorth", this);
            leftShoulder = new ButtonControl("leftShoulder", this);
            rightShoulder = new ButtonControl("rightShoulder", this);
            leftTrigger = new ButtonControl("leftTrigger", this);
            rightTrigger = new ButtonControl("rightTrigger", this);
            startButton = new ButtonControl("start", this);
            selectButton = new ButtonControl("select", this);
            rightStickButton = new ButtonControl("rightStickPress", this);
            leftStick = new StickControl("leftStick", this);
            rightStick = new StickControl("rightStick", this);
            dpad = new DpadControl("dpad", this);
            // Property names as aliases of Unity's control names.
            byPath["startButton"] = startButton;
            byPath["selectButton"] = selectButton;
            byPath["rightStickButton"] = rightStickButton;
        }

        public static Gamepad current { get; internal set; }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        // Kept only: there is no motor to drive.
        internal float lowFrequencyMotorSpeed { get; private set; }
        internal float highFrequencyMotorSpeed { get; private set; }

        public void SetMotorSpeeds(float lowFrequency, float highFrequency)
        {
            lowFrequencyMotorSpeed = Mathf.Clamp01(lowFrequency);
            highFrequencyMotorSpeed = Mathf.Clamp01(highFrequency);
        }

        public void ResetHaptics()
        {
            lowFrequencyMotorSpeed = 0f;
            highFrequencyMotorSpeed = 0f;
        }
    }

    public class Touchscreen : InputDevice
    {
        const int TouchCount = 10;
        readonly TouchControl[] _touches = new TouchControl[TouchCount];

        internal Touchscreen() : base("Touchscreen", "Touchscreen")
        {
            primaryTouch = new TouchControl("primaryTouch", this);
            for (int i = 0; i < TouchCount; i++) _touches[i] = new TouchControl("touch" + i, this);
        }

        public static Touchscreen current { get; internal set; } = Application.isMobilePlatform ? new Touchscreen() : null;

        public TouchControl primaryTouch { get; }
        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(_touches);

        // A finger goes down, moves or lifts; false if no slot is free for it (or it is not down).
        internal bool Apply(int id, Vector2 pos, bool down)
        {
            TouchControl slot = null;
            bool othersDown = false;
            foreach (var t in _touches)
            {
                if (t.active && t.touchId.pending == id) slot = t;
                else if (t.active) othersDown = true;
            }
            if (slot == null && down)
            {
                foreach (var t in _touches)
                {
                    if (t.free) { slot = t; break; }
                }
            }
            if (slot == null) return false;
            slot.Apply(id, pos, down);
            // The primary touch is the first finger down while no other is, until it lifts.
            if (primaryTouch.active ? primaryTouch.touchId.pending == id : down && !othersDown)
                primaryTouch.Apply(id, pos, down);
            return true;
        }

        internal override void Rest()
        {
            foreach (var t in _touches)
            {
                if (t.active) Apply(t.touchId.pending, t.position.pending, false);
            }
            base.Rest();
        }
    }

    // Lets the host (Host's loop, the console, tests) set the devices' state. Changes made between
    // two frames are latched by BeginFrame: isPressed and values then hold for the whole frame,
    // and wasPressedThisFrame is true in the frame after a press.
    internal static class InputHost
    {
        internal static void BeginFrame()
        {
            Keyboard.current?.Latch();
            Mouse.current?.Latch();
            Gamepad.current?.Latch();
            Touchscreen.current?.Latch();
        }

        internal static bool Press(string control) => Set(control, 1f);

        internal static bool Release(string control) => Set(control, 0f);

        // Sets a key, mouse button or gamepad control (0..1, e.g. a half-pulled trigger);
        // false for an unknown name or a gamepad control with no gamepad connected.
        internal static bool Set(string control, float value)
        {
            var c = Find(control) as AxisControl;
            if (c == null || c is AnyKeyControl) return false;
            c.Set(value);
            c.device.StateChanged();
            return true;
        }

        // Key name (W, Space, LeftCtrl, Digit2, F9...), mouse button (leftButton), gamepad path
        // (buttonSouth, start, dpad/up, leftStick/left...); an optional device prefix such as
        // "<Gamepad>/" or "Keyboard/" is accepted. Case-insensitive.
        static InputControl Find(string control)
        {
            if (string.IsNullOrWhiteSpace(control)) return null;
            string s = control.Trim().TrimStart('/');
            var devices = new InputDevice[] { Keyboard.current, Mouse.current, Gamepad.current };
            int slash = s.IndexOf('/');
            if (slash > 0)
            {
                string head = s.Substring(0, slash).Trim('<', '>');
                foreach (var d in devices)
                {
                    if (d != null && string.Equals(d.name, head, StringComparison.OrdinalIgnoreCase))
                        return d.byPath.TryGetValue(s.Substring(slash + 1), out var dc) ? dc : null;
                }
            }
            foreach (var d in devices)
            {
                if (d != null && d.byPath.TryGetValue(s, out var c)) return c;
            }
            return null;
        }

        internal static Gamepad ConnectGamepad()
        {
            if (Gamepad.current == null) Gamepad.current = new Gamepad();
            return Gamepad.current;
        }

        // A finger (id) goes down / moves (down = true) or lifts (down = false) at pos, in screen
        // pixels with y from the bottom; false without a touchscreen or a free slot.
        internal static bool Touch(int id, Vector2 pos, bool down)
        {
            var ts = Touchscreen.current;
            return ts != null && ts.Apply(id, pos, down);
        }

        // Mouse movement for the next frame only (calls before one frame add up).
        internal static void MouseDelta(float dx, float dy) { Mouse.current?.Move(new Vector2(dx, dy)); }

        // Releases every key, button, stick and finger (edges show in the next frame).
        internal static void ReleaseAll()
        {
            Keyboard.current?.Rest();
            Mouse.current?.Rest();
            Gamepad.current?.Rest();
            Touchscreen.current?.Rest();
        }

        // Back to the start state: fresh keyboard and mouse, no gamepad, a touchscreen only on a phone.
        internal static void Reset()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            Gamepad.current = null;
            Touchscreen.current = Application.isMobilePlatform ? new Touchscreen() : null;
        }

        // Gamepad motor speeds last set by the game (x = low frequency, y = high); zero without a gamepad.
        internal static Vector2 MotorSpeeds
        {
            get
            {
                var g = Gamepad.current;
                return g == null ? Vector2.zero : new Vector2(g.lowFrequencyMotorSpeed, g.highFrequencyMotorSpeed);
            }
        }
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string product { get; set; }

        public override string ToString()
        {
            string who = product ?? "";
            return string.IsNullOrEmpty(interfaceName) ? who : who + " (" + interfaceName + ")";
        }
    }
}
