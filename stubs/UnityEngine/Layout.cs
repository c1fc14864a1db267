// Stand-in for Unity's UI auto layout (UnityEngine.UI layout groups, ContentSizeFitter, LayoutElement):
// children are sized and placed for real, following Unity's algorithm, once a frame per root canvas.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.UI
{
    // What a component tells the layout about its size (Unity's ILayoutElement); a negative value means "no opinion".
    internal interface ILayoutInput
    {
        float Min(int axis);
        float Preferred(int axis);
        float Flexible(int axis);
        int Priority { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour, ILayoutInput
    {
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;

        /// <summary>
        /// Only minHeight, preferredWidth and preferredHeight can be set in this stub. Min width
        /// and both flexible sizes always report -1 (no opinion), and the priority is fixed at 1.
        /// Unity's LayoutElement also has minWidth, flexibleWidth, flexibleHeight, ignoreLayout and
        /// a settable layoutPriority (default 1).
        /// </summary>
        float ILayoutInput.Min(int axis) => axis == 0 ? -1f : minHeight;
        float ILayoutInput.Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;
        float ILayoutInput.Flexible(int axis) => -1f;
        int ILayoutInput.Priority => 1;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        internal void SetLayout(int axis)
        {
            var fit = axis == 0 ? horizontalFit : verticalFit;
            if (fit == FitMode.Unconstrained) return;
            var rt = (RectTransform)transform;
            float size = fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            rt.SetSizeAlong(axis, size);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : MonoBehaviour, ILayoutInput
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;

        internal readonly List<RectTransform> _children = new List<RectTransform>();
        readonly float[] _min = new float[2], _preferred = new float[2], _flexible = new float[2];

        internal RectTransform rectTransform => (RectTransform)transform;

        float ILayoutInput.Min(int axis) => _min[axis];
        float ILayoutInput.Preferred(int axis) => _preferred[axis];
        float ILayoutInput.Flexible(int axis) => _flexible[axis];
        int ILayoutInput.Priority => 0;

        // Active children that take part in the layout.
        internal void CollectChildren()
        {
            _children.Clear();
            var t = transform;
            for (int i = 0; i < t.childCount; i++)
            {
                var rt = t.GetChild(i) as RectTransform;
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                _children.Add(rt);
            }
        }

        internal abstract void CalculateAlong(int axis);
        internal abstract void SetAlong(int axis);

        protected void SetInputs(float min, float preferred, float flexible, int axis)
        {
            _min[axis] = min;
            _preferred[axis] = preferred;
            _flexible[axis] = flexible;
        }

        protected float TotalMin(int axis) => _min[axis];
        protected float TotalPreferred(int axis) => _preferred[axis];
        protected float TotalFlexible(int axis) => _flexible[axis];

        protected float AlignmentOnAxis(int axis)
        {
            int a = (int)childAlignment;
            return axis == 0 ? (a % 3) * 0.5f : (a / 3) * 0.5f;
        }

        protected float PaddingAlong(int axis) => axis == 0 ? padding.left + padding.right : padding.top + padding.bottom;

        protected float StartOffset(int axis, float requiredWithoutPadding)
        {
            float required = requiredWithoutPadding + PaddingAlong(axis);
            float available = rectTransform.rect.size[axis];
            float surplus = available - required;
            return (axis == 0 ? padding.left : padding.top) + surplus * AlignmentOnAxis(axis);
        }

        // Unity's SetChildAlongAxis: anchors to the top-left corner, then size and position along one axis.
        protected static void SetChildAlong(RectTransform child, int axis, float pos, float size)
        {
            child.anchorMin = new Vector2(0f, 1f);
            child.anchorMax = new Vector2(0f, 1f);
            var sd = child.sizeDelta;
            sd[axis] = size;
            child.sizeDelta = sd;
            PlaceChildAlong(child, axis, pos, size);
        }

        protected static void PlaceChildAlong(RectTransform child, int axis, float pos, float size)
        {
            child.anchorMin = new Vector2(0f, 1f);
            child.anchorMax = new Vector2(0f, 1f);
            var ap = child.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * child.pivot.x : -pos - size * (1f - child.pivot.y);
            child.anchoredPosition = ap;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        /// <summary>
        /// Unity's horizontal and vertical layout groups also offer childScaleWidth and
        /// childScaleHeight, which make child sizes include the child's scale. This stub has
        /// neither, and always sizes and places children unscaled.
        /// </summary>
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal abstract bool IsVertical { get; }

        void ChildSizes(RectTransform child, int axis, bool control, bool forceExpand, out float min, out float preferred, out float flexible)
        {
            if (!control)
            {
                min = child.sizeDelta[axis];
                preferred = min;
                flexible = 0f;
            }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (forceExpand) flexible = Mathf.Max(flexible, 1f);
        }

        internal override void CalculateAlong(int axis)
        {
            float pad = PaddingAlong(axis);
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float totalMin = pad, totalPreferred = pad, totalFlexible = 0f;
            bool otherAxis = IsVertical ^ (axis == 1);
            foreach (var child in _children)
            {
                ChildSizes(child, axis, control, expand, out float min, out float preferred, out float flexible);
                if (otherAxis)
                {
                    totalMin = Mathf.Max(min + pad, totalMin);
                    totalPreferred = Mathf.Max(preferred + pad, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!otherAxis && _children.Count > 0)
            {
                totalMin -= spacing;
                totalPreferred -= spacing;
            }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
            SetInputs(totalMin, totalPreferred, totalFlexible, axis);
        }

        internal override void SetAlong(int axis)
        {
            float size = rectTransform.rect.size[axis];
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float alignment = AlignmentOnAxis(axis);
            bool otherAxis = IsVertical ^ (axis == 1);
            if (otherAxis)
            {
                float inner = size - PaddingAlong(axis);
                foreach (var child in _children)
                {
                    ChildSizes(child, axis, control, expand, out float min, out float preferred, out float flexible);
                    float required = Mathf.Clamp(inner, min, flexible > 0f ? size : preferred);
                    float start = StartOffset(axis, required);
                    if (control) SetChildAlong(child, axis, start, required);
                    else
                    {
                        float own = child.sizeDelta[axis];
                        PlaceChildAlong(child, axis, start + (required - own) * alignment, own);
                    }
                }
                return;
            }

            float pos = axis == 0 ? padding.left : padding.top;
            float multiplier = 0f;
            float surplus = size - TotalPreferred(axis);
            if (surplus > 0f)
            {
                if (TotalFlexible(axis) == 0f) pos = StartOffset(axis, TotalPreferred(axis) - PaddingAlong(axis));
                else if (TotalFlexible(axis) > 0f) multiplier = surplus / TotalFlexible(axis);
            }
            float lerp = 0f;
            if (TotalMin(axis) != TotalPreferred(axis))
                lerp = Mathf.Clamp01((size - TotalMin(axis)) / (TotalPreferred(axis) - TotalMin(axis)));
            foreach (var child in _children)
            {
                ChildSizes(child, axis, control, expand, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, lerp) + flexible * multiplier;
                if (control) SetChildAlong(child, axis, pos, childSize);
                else
                {
                    float own = child.sizeDelta[axis];
                    PlaceChildAlong(child, axis, pos + (childSize - own) * alignment, own);
                }
                pos += childSize + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => true;
    }

    // Unity's LayoutUtility: the winning value among a rect's layout inputs (highest priority, then largest).
    internal static class LayoutUtility
    {
        delegate float Pick(ILayoutInput e);

        static float Property(RectTransform rt, Pick pick, float fallback)
        {
            float value = fallback;
            int maxPriority = int.MinValue;
            foreach (var e in rt.GetComponents<ILayoutInput>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                int priority = e.Priority;
                if (priority < maxPriority) continue;
                float prop = pick(e);
                if (prop < 0f) continue;
                if (priority > maxPriority)
                {
                    value = prop;
                    maxPriority = priority;
                }
                else if (prop > value) value = prop;
            }
            return value;
        }

        internal static float GetMinSize(RectTransform rt, int axis) => Property(rt, e => e.Min(axis), 0f);
        internal static float GetPreferredSize(RectTransform rt, int axis) =>
            Mathf.Max(GetMinSize(rt, axis), Property(rt, e => e.Preferred(axis), 0f));
        internal static float GetFlexibleSize(RectTransform rt, int axis) => Property(rt, e => e.Flexible(axis), 0f);
    }

    // The layout pass of one UI tree: inputs bottom-up, then sizes top-down, width first, then height.
    internal static class LayoutEngine
    {
        internal static void Rebuild(RectTransform root)
        {
            for (int axis = 0; axis < 2; axis++)
            {
                Calculate(root, axis);
                Control(root, axis);
            }
        }

        static void Calculate(RectTransform rt, int axis)
        {
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform c && c.gameObject.activeSelf) Calculate(c, axis);
            var g = rt.GetComponent<LayoutGroup>();
            if (g != null && g.isActiveAndEnabled)
            {
                if (axis == 0) g.CollectChildren();
                g.CalculateAlong(axis);
            }
        }

        static void Control(RectTransform rt, int axis)
        {
            var f = rt.GetComponent<ContentSizeFitter>();
            if (f != null && f.isActiveAndEnabled) f.SetLayout(axis);
            var g = rt.GetComponent<LayoutGroup>();
            if (g != null && g.isActiveAndEnabled) g.SetAlong(axis);
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform c && c.gameObject.activeSelf) Control(c, axis);
        }
    }
}
