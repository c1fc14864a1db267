// Stand-in for Unity's UI events (UnityEngine.Events, UnityEngine.EventSystems) and the Input System's UI module:
// listeners, the selection and keyboard / gamepad navigation are computed for real.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) _listeners.Add(call); }

        public void Invoke()
        {
            foreach (var l in _listeners.ToArray()) l();
        }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { if (call != null) _listeners.Add(call); }

        public void Invoke(T0 arg0)
        {
            foreach (var l in _listeners.ToArray()) l(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }

    public enum EventTriggerType
    {
        PointerEnter, PointerDown, PointerUp, PointerClick,
        Select, Deselect, Move, Submit,
    }

    // Calls its entries' callbacks when the matching event reaches its GameObject.
    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : Events.UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        List<Entry> _triggers;

        public List<Entry> triggers { get => _triggers ?? (_triggers = new List<Entry>()); set => _triggers = value; }

        internal void Fire(EventTriggerType type, BaseEventData data)
        {
            if (!isActiveAndEnabled) return;
            foreach (var e in triggers.ToArray())
                if (e != null && e.eventID == type) e.callback?.Invoke(data);
        }

        // Sends the event to every enabled trigger on the object.
        internal static void Send(GameObject go, EventTriggerType type)
        {
            if (go == null) return;
            // Every event carries a plain BaseEventData with no fields, whereas Unity passes
            // AxisEventData for Move, which gives callbacks the move direction.
            var data = new BaseEventData();
            foreach (var t in go.GetComponents<EventTrigger>()) t.Fire(type, data);
        }
    }

    // Holds the selection. The first enabled EventSystem is the current one.
    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> s_enabled = new List<EventSystem>();

        GameObject _selected;

        public static EventSystem current => s_enabled.Count > 0 ? s_enabled[0] : null;

        public GameObject currentSelectedGameObject => _selected;

        public void SetSelectedGameObject(GameObject selected)
        {
            // There is no guard against a call made from inside a Select or Deselect callback;
            // Unity's EventSystem logs an error and ignores such a nested call.
            if (ReferenceEquals(_selected, selected)) return;
            var old = _selected;
            _selected = selected;
            if (old != null) EventTrigger.Send(old, EventTriggerType.Deselect);
            if (selected != null) EventTrigger.Send(selected, EventTriggerType.Select);
        }

        protected virtual void OnEnable() { if (!s_enabled.Contains(this)) s_enabled.Add(this); }
        protected virtual void OnDisable() { s_enabled.Remove(this); }
    }
}

namespace UnityEngine.InputSystem.UI
{
    // Unity's Input System UI module, keyboard and gamepad side: arrows, d-pad or left stick move the selection
    // (0.5 s before a held direction repeats, then every 0.1 s); Enter, Space, NumpadEnter or gamepad south submit.
    public class InputSystemUIInputModule : MonoBehaviour
    {
        const float RepeatDelay = 0.5f, RepeatRate = 0.1f;

        MoveDirection _lastDir = MoveDirection.None;
        float _nextRepeat;

        /// <summary>
        /// No Cancel event is ever produced here, while Unity's module sends one from its cancel
        /// action.
        /// </summary>
        protected virtual void Update()
        {
            var es = GetComponent<EventSystem>();
            if (es == null || !es.isActiveAndEnabled || EventSystem.current != es) return;

            var dir = HeldDirection(out bool fresh);
            float now = Time.unscaledTime;
            bool move = false;
            if (dir == MoveDirection.None) _lastDir = MoveDirection.None;
            else if (dir != _lastDir || fresh)
            {
                move = true;
                _lastDir = dir;
                _nextRepeat = now + RepeatDelay;
            }
            else if (now >= _nextRepeat)
            {
                move = true;
                _nextRepeat = now + RepeatRate;
            }

            var selected = es.currentSelectedGameObject;
            if (move && selected != null && selected.activeInHierarchy)
            {
                EventTrigger.Send(selected, EventTriggerType.Move);
                // Only the first enabled Selectable gets OnMove; Unity's ExecuteEvents passes the
                // move to every enabled move handler on the object, in component order.
                foreach (var s in selected.GetComponents<Selectable>())
                    if (s.isActiveAndEnabled) { s.OnMove(dir); break; }
            }

            selected = es.currentSelectedGameObject;
            if (SubmitPressed() && selected != null && selected.activeInHierarchy)
            {
                foreach (var s in selected.GetComponents<Selectable>())
                    if (s.isActiveAndEnabled) s.OnSubmit();
                EventTrigger.Send(selected, EventTriggerType.Submit);
            }
        }

        // The direction held on the arrows, the d-pad and the left stick (dominant axis); fresh when one of
        // its controls went down this frame.
        static MoveDirection HeldDirection(out bool fresh)
        {
            fresh = false;
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            float x = 0f, y = 0f;
            bool fl = false, fr = false, fu = false, fd = false;
            if (kb != null)
            {
                x += (kb[Key.RightArrow].isPressed ? 1f : 0f) - (kb[Key.LeftArrow].isPressed ? 1f : 0f);
                y += (kb[Key.UpArrow].isPressed ? 1f : 0f) - (kb[Key.DownArrow].isPressed ? 1f : 0f);
                fl |= kb[Key.LeftArrow].wasPressedThisFrame; fr |= kb[Key.RightArrow].wasPressedThisFrame;
                fu |= kb[Key.UpArrow].wasPressedThisFrame; fd |= kb[Key.DownArrow].wasPressedThisFrame;
            }
            if (pad != null)
            {
                var d = pad.dpad;
                x += (d.right.isPressed ? 1f : 0f) - (d.left.isPressed ? 1f : 0f);
                y += (d.up.isPressed ? 1f : 0f) - (d.down.isPressed ? 1f : 0f);
                fl |= d.left.wasPressedThisFrame; fr |= d.right.wasPressedThisFrame;
                fu |= d.up.wasPressedThisFrame; fd |= d.down.wasPressedThisFrame;
                var s = pad.leftStick;
                var v = s.ReadValue();
                x += v.x;
                y += v.y;
                fl |= s.left.wasPressedThisFrame; fr |= s.right.wasPressedThisFrame;
                fu |= s.up.wasPressedThisFrame; fd |= s.down.wasPressedThisFrame;
            }
            if (x * x + y * y < 0.25f) return MoveDirection.None;
            MoveDirection dir;
            if (Mathf.Abs(x) > Mathf.Abs(y)) dir = x > 0f ? MoveDirection.Right : MoveDirection.Left;
            else dir = y > 0f ? MoveDirection.Up : MoveDirection.Down;
            fresh = dir == MoveDirection.Left ? fl : dir == MoveDirection.Right ? fr : dir == MoveDirection.Up ? fu : fd;
            return dir;
        }

        static bool SubmitPressed()
        {
            var kb = Keyboard.current;
            if (kb != null && (kb[Key.Enter].wasPressedThisFrame || kb[Key.NumpadEnter].wasPressedThisFrame || kb[Key.Space].wasPressedThisFrame))
                return true;
            var pad = Gamepad.current;
            return pad != null && pad.buttonSouth.wasPressedThisFrame;
        }
    }
}
