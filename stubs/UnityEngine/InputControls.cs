// Stand-in for the Input System package's controls (UnityEngine.InputSystem.Controls, .LowLevel,
// .Utilities): buttons, axes, sticks, d-pad and touches whose values the host sets (see InputHost).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        readonly string _name;
        readonly InputControl _parent;
        readonly InputDevice _device;

        // A control registers itself with its device; a device has no parent.
        internal InputControl(string name, InputControl parent)
        {
            _name = name;
            _parent = parent;
            if (parent == null)
            {
                _device = this as InputDevice;
                return;
            }
            _device = parent.device;
            _device.Register(this, relativePath);
        }

        public string name => _name;
        public InputDevice device => _device;
        public InputControl parent => _parent;
        public string path => _parent == null ? "/" + _name : _parent.path + "/" + _name;

        // Path below the device, e.g. "leftStick/up".
        internal string relativePath =>
            _parent == null ? "" : _parent.parent == null ? _name : _parent.relativePath + "/" + _name;

        // Takes the state set by the host since the last frame (called at the start of a frame).
        internal virtual void Latch() { }

        // Puts the control back at rest (released, centred).
        internal virtual void Rest() { }

        public override string ToString() => GetType().Name + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string name, InputControl parent) : base(name, parent) { }

        /// <summary>
        /// ReadValue in this stub returns the value latched at the start of the frame, with no
        /// processors applied. Unity's ReadValue reads the control's current state and runs it
        /// through the control's processors.
        /// </summary>
        public abstract TValue ReadValue();
    }

    public enum TouchPhase
    {
        None,
        Began,
        Moved,
        Ended,
        Canceled,
        Stationary
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float pending;
        float _value;

        internal AxisControl(string name, InputControl parent) : base(name, parent) { }

        public override float ReadValue() => _value;

        internal virtual void Set(float value) { pending = value; }

        internal override void Latch() { _value = pending; }

        internal override void Rest() { Set(0f); }
    }

    public class ButtonControl : AxisControl
    {
        // Unity's default button press point.
        internal const float PressPoint = 0.5f;

        // A press seen since the last frame, then latched for one frame.
        bool _pressEvent, _pressedFrame;

        internal ButtonControl(string name, InputControl parent) : base(name, parent) { }

        public bool isPressed => ReadValue() >= PressPoint;
        public bool wasPressedThisFrame => _pressedFrame;

        internal bool pendingDown => pending >= PressPoint;

        internal override void Set(float value)
        {
            bool was = pendingDown, now = value >= PressPoint;
            if (now && !was) _pressEvent = true;
            base.Set(value);
        }

        internal override void Latch()
        {
            base.Latch();
            _pressedFrame = _pressEvent;
            _pressEvent = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, InputControl parent)
            : base(char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1), parent)
        {
        }
    }

    // Pressed while any key of the keyboard is down (kept up to date by Keyboard).
    public class AnyKeyControl : ButtonControl
    {
        internal AnyKeyControl(string name, InputControl parent) : base(name, parent) { }
    }

    public class TouchPressControl : ButtonControl
    {
        internal TouchPressControl(string name, InputControl parent) : base(name, parent) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 pending;
        Vector2 _value;
        readonly bool _oneFrame;

        // oneFrame: the value set by the host lasts a single frame (mouse delta, scroll).
        internal Vector2Control(string name, InputControl parent, bool oneFrame = false) : base(name, parent)
        {
            _oneFrame = oneFrame;
        }

        public override Vector2 ReadValue() => _value;

        internal override void Latch()
        {
            _value = pending;
            if (_oneFrame) pending = Vector2.zero;
        }

        // Direction buttons to a vector no longer than 1.
        internal static Vector2 FromDirections(ButtonControl up, ButtonControl down, ButtonControl left, ButtonControl right)
        {
            var v = new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
            return Vector2.ClampMagnitude(v, 1f);
        }
    }

    // Value made of its four direction buttons (host presses "leftStick/up", "dpad/up" etc.).
    public class StickControl : Vector2Control
    {
        internal StickControl(string name, InputControl parent) : base(name, parent)
        {
            up = new ButtonControl("up", this);
            down = new ButtonControl("down", this);
            left = new ButtonControl("left", this);
            right = new ButtonControl("right", this);
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public override Vector2 ReadValue() => FromDirections(up, down, left, right);

        /// <summary>
        /// The empty Latch means the pending and latched vectors inherited from Vector2Control are
        /// never used, so the value always comes from the four buttons. Unlike Unity's
        /// StickControl, this stub has no x and y axis controls.
        /// </summary>
        internal override void Latch() { }
    }

    public class DpadControl : StickControl
    {
        internal DpadControl(string name, InputControl parent) : base(name, parent) { }
    }

    public class IntegerControl : InputControl<int>
    {
        internal int pending;
        int _value;

        internal IntegerControl(string name, InputControl parent) : base(name, parent) { }

        public override int ReadValue() => _value;

        internal override void Latch() { _value = pending; }
    }

    public class TouchPhaseControl : InputControl<TouchPhase>
    {
        internal TouchPhase pending;
        TouchPhase _value;

        internal TouchPhaseControl(string name, InputControl parent) : base(name, parent) { }

        public override TouchPhase ReadValue() => _value;

        // Began/Moved last one frame, then the touch is Stationary; Ended/Canceled then None.
        internal override void Latch()
        {
            _value = pending;
            if (pending == TouchPhase.Began || pending == TouchPhase.Moved)
                pending = TouchPhase.Stationary;
            else if (pending == TouchPhase.Ended || pending == TouchPhase.Canceled)
                pending = TouchPhase.None;
        }
    }

    public class TouchControl : InputControl<LowLevel.TouchState>
    {
        internal TouchControl(string name, InputControl parent) : base(name, parent)
        {
            press = new TouchPressControl("press", this);
            touchId = new IntegerControl("touchId", this);
            position = new Vector2Control("position", this);
            startPosition = new Vector2Control("startPosition", this);
            phase = new TouchPhaseControl("phase", this);
        }

        public TouchPressControl press { get; }
        public IntegerControl touchId { get; }
        public Vector2Control position { get; }
        public Vector2Control startPosition { get; }
        public TouchPhaseControl phase { get; }

        public override LowLevel.TouchState ReadValue() => new LowLevel.TouchState
        {
            touchId = touchId.ReadValue(),
            position = position.ReadValue(),
            startPosition = startPosition.ReadValue(),
            phase = phase.ReadValue()
        };

        // Finger down as set by the host (not yet latched).
        internal bool active => press.pendingDown;

        // Free once its last touch has ended and that end has been seen for a frame.
        internal bool free => !active && phase.pending == TouchPhase.None;

        internal void Apply(int id, Vector2 pos, bool down)
        {
            if (down)
            {
                if (!active)
                {
                    touchId.pending = id;
                    startPosition.pending = pos;
                    phase.pending = TouchPhase.Began;
                    press.Set(1f);
                }
                else if (phase.pending != TouchPhase.Began)
                {
                    phase.pending = pos != position.pending ? TouchPhase.Moved : TouchPhase.Stationary;
                }
                position.pending = pos;
            }
            else if (active)
            {
                position.pending = pos;
                phase.pending = TouchPhase.Ended;
                press.Set(0f);
            }
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>
    /// This stub's TouchState holds only id, position, start position and phase. Unity's also
    /// carries delta, pressure, radius, tap count and timing fields, which neither it nor
    /// TouchControl has here.
    /// </summary>
    public struct TouchState
    {
        public int touchId;
        public Vector2 position;
        public Vector2 startPosition;
        public TouchPhase phase;
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] _array;

        internal ReadOnlyArray(TValue[] array) { _array = array; }

        public int Count => _array == null ? 0 : _array.Length;

        /// <summary>
        /// Indexing here relies on the array's own bounds check, so a default ReadOnlyArray throws
        /// NullReferenceException. Unity's checks the index against the count and throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public TValue this[int index] => _array[index];

        public IEnumerator<TValue> GetEnumerator() =>
            ((IEnumerable<TValue>)(_array ?? Array.Empty<TValue>())).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
