// Stand-in for Unity's UI controls (UnityEngine.UI Selectable, Button, Slider, ScrollRect): navigation
// between selectables, button clicks, slider values and scroll positions are computed for real.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float fadeDuration { get; set; }
    }

    internal enum MoveDirection { Left, Up, Right, Down, None }

    // Base of every control the selection can land on. Enabled selectables are kept in a list, as Unity does,
    // for automatic navigation.
    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }

        internal static readonly List<Selectable> s_active = new List<Selectable>();

        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; }
        public Graphic targetGraphic { get; set; }

        protected virtual void OnEnable() { if (!s_active.Contains(this)) s_active.Add(this); }
        protected virtual void OnDisable() { s_active.Remove(this); }

        public virtual Selectable FindSelectableOnLeft() => FindSelectable(Vector2.left);
        public virtual Selectable FindSelectableOnRight() => FindSelectable(Vector2.right);
        public virtual Selectable FindSelectableOnUp() => FindSelectable(Vector2.up);
        public virtual Selectable FindSelectableOnDown() => FindSelectable(Vector2.down);

        // Unity's automatic navigation: from the edge of this rect in the direction, the selectable whose
        // centre scores best (dot / squared distance), in screen space.
        Selectable FindSelectable(Vector2 dir)
        {
            var rt = transform as RectTransform;
            Vector2 from = Vector2.zero;
            if (rt != null)
            {
                var r = rt.rect;
                from = rt.ToScreen(r.center + new Vector2(r.width * dir.x, r.height * dir.y) * 0.5f);
            }
            float best = float.NegativeInfinity;
            Selectable pick = null;
            foreach (var sel in s_active.ToArray())
            {
                // Unity also skips selectables that are not interactable or whose navigation mode
                // is None, and it measures in world space rather than screen space; this stub has
                // no interactable or navigation check.
                if (sel == this || sel == null || !sel.isActiveAndEnabled) continue;
                var srt = sel.transform as RectTransform;
                Vector2 centre = srt != null ? srt.ToScreen(srt.rect.center) : Vector2.zero;
                Vector2 v = centre - from;
                float dot = Vector2.Dot(dir, v);
                if (dot <= 0f) continue;
                float score = dot / v.sqrMagnitude;
                if (score > best) { best = score; pick = sel; }
            }
            return pick;
        }

        // A move event while selected: go to the selectable found in that direction.
        internal virtual void OnMove(MoveDirection dir)
        {
            Selectable next = null;
            switch (dir)
            {
                case MoveDirection.Left: next = FindSelectableOnLeft(); break;
                case MoveDirection.Right: next = FindSelectableOnRight(); break;
                case MoveDirection.Up: next = FindSelectableOnUp(); break;
                case MoveDirection.Down: next = FindSelectableOnDown(); break;
            }
            if (next != null && next.isActiveAndEnabled)
            {
                var es = EventSystem.current;
                if (es != null) es.SetSelectedGameObject(next.gameObject);
            }
        }

        // Submit (Enter, gamepad south): nothing by default.
        internal virtual void OnSubmit() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        internal void Press()
        {
            // Unity also returns here when the button is not interactable; this stub has no such
            // check.
            if (!isActiveAndEnabled) return;
            onClick.Invoke();
        }

        /// <summary>
        /// Unity's Button also plays its pressed colour transition after a submit; this stub only
        /// invokes onClick.
        /// </summary>
        internal override void OnSubmit() => Press();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight }

        public class SliderEvent : UnityEvent<float> { }

        RectTransform _fillRect, _handleRect;
        Direction _direction = Direction.LeftToRight;
        float _min, _max = 1f, _value;
        bool _whole;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public RectTransform fillRect { get => _fillRect; set { _fillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => _handleRect; set { _handleRect = value; UpdateVisuals(); } }
        public Direction direction { get => _direction; set { _direction = value; UpdateVisuals(); } }
        public float minValue { get => _min; set { if (_min == value) return; _min = value; Set(_value); UpdateVisuals(); } }
        public float maxValue { get => _max; set { if (_max == value) return; _max = value; Set(_value); UpdateVisuals(); } }
        public bool wholeNumbers { get => _whole; set { if (_whole == value) return; _whole = value; Set(_value); UpdateVisuals(); } }

        public virtual float value { get => _whole ? Mathf.Round(_value) : _value; set => Set(value); }

        public float normalizedValue
        {
            get => Mathf.Approximately(_min, _max) ? 0f : Mathf.InverseLerp(_min, _max, value);
            set => this.value = Mathf.Lerp(_min, _max, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        float StepSize => _whole ? 1f : (_max - _min) * 0.1f;

        float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, _min, _max);
            return _whole ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float v = ClampValue(input);
            if (_value == v) return;
            _value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(_value, false);
            UpdateVisuals();
        }

        // The fill stretches from the left to the value; the handle's anchors sit on it.
        void UpdateVisuals()
        {
            float n = normalizedValue;
            if (_fillRect != null && _fillRect.parent is RectTransform)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                // Unity sets fillAmount instead when the fill is an Image of type Filled; this
                // stub always moves the anchors.
                max.x = n;
                _fillRect.anchorMin = min;
                _fillRect.anchorMax = max;
            }
            if (_handleRect != null && _handleRect.parent is RectTransform)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min.x = max.x = n;
                _handleRect.anchorMin = min;
                _handleRect.anchorMax = max;
            }
        }

        public override Selectable FindSelectableOnLeft() => null;
        public override Selectable FindSelectableOnRight() => null;

        // Left/right move the value by a step; up/down move the selection.
        internal override void OnMove(MoveDirection dir)
        {
            if (!isActiveAndEnabled) { base.OnMove(dir); return; }
            switch (dir)
            {
                case MoveDirection.Left:
                    Set(value - StepSize);
                    break;
                case MoveDirection.Right:
                    Set(value + StepSize);
                    break;
                default:
                    base.OnMove(dir);
                    break;
            }
        }
    }

    // Scrolls its content inside the viewport: normalized positions from the content and viewport bounds,
    // inertia and clamping each LateUpdate.
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }

        RectTransform ViewRect => viewport != null ? viewport : transform as RectTransform;

        // Content and view bounds in canvas units; content smaller than the view grows to it around its pivot.
        bool Bounds(out Vector2 cMin, out Vector2 cMax, out Vector2 vMin, out Vector2 vMax)
        {
            cMin = cMax = vMin = vMax = Vector2.zero;
            var view = ViewRect;
            if (content == null || view == null) return false;
            var vr = view.rect;
            vMin = view.ToCanvas(vr.min, out _);
            vMax = view.ToCanvas(vr.max, out _);
            var cr = content.rect;
            cMin = content.ToCanvas(cr.min, out _);
            cMax = content.ToCanvas(cr.max, out _);
            for (int axis = 0; axis < 2; axis++)
            {
                float cs = cMax[axis] - cMin[axis], vs = vMax[axis] - vMin[axis];
                if (cs >= vs) continue;
                float excess = vs - cs;
                float centre = (cMin[axis] + cMax[axis]) * 0.5f - excess * (content.pivot[axis] - 0.5f);
                cMin[axis] = centre - vs * 0.5f;
                cMax[axis] = centre + vs * 0.5f;
            }
            return true;
        }

        // How far the content must move to stay within the view (Clamped / Elastic), after a move by delta.
        Vector2 Offset(Vector2 delta)
        {
            var offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted) return offset;
            if (!Bounds(out var cMin, out var cMax, out var vMin, out var vMax)) return offset;
            if (horizontal)
            {
                float minOff = vMin.x - (cMin.x + delta.x), maxOff = vMax.x - (cMax.x + delta.x);
                if (minOff < -0.001f) offset.x = minOff;
                else if (maxOff > 0.001f) offset.x = maxOff;
            }
            if (vertical)
            {
                float minOff = vMin.y - (cMin.y + delta.y), maxOff = vMax.y - (cMax.y + delta.y);
                if (maxOff > 0.001f) offset.y = maxOff;
                else if (minOff < -0.001f) offset.y = minOff;
            }
            return offset;
        }

        protected virtual void LateUpdate()
        {
            if (content == null) return;
            float dt = Time.unscaledDeltaTime;
            var offset = Offset(Vector2.zero);
            var v = velocity;
            if (v == Vector2.zero && offset == Vector2.zero) return;
            var start = content.anchoredPosition;
            var pos = start;
            for (int axis = 0; axis < 2; axis++)
            {
                if (movementType == MovementType.Elastic && offset[axis] != 0f)
                {
                    // Unity eases the content back with SmoothDamp over its elasticity time; this
                    // stub applies the whole offset in a single frame.
                    pos[axis] += offset[axis];
                    v[axis] = 0f;
                }
                else if (inertia)
                {
                    v[axis] *= Mathf.Pow(decelerationRate, dt);
                    if (Mathf.Abs(v[axis]) < 1f) v[axis] = 0f;
                    pos[axis] += v[axis] * dt;
                }
                else v[axis] = 0f;
            }
            if (movementType == MovementType.Clamped) pos += Offset(pos - start);
            if (!horizontal) pos.x = start.x;
            if (!vertical) pos.y = start.y;
            velocity = v;
            if (pos != start) content.anchoredPosition = pos;
        }
    }
}
