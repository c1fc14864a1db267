// Stand-in for Unity's UI core (RectTransform, Canvas, CanvasGroup, CanvasScaler, UnityEngine.UI graphics):
// rects, anchors, offsets and canvas scaling are computed for real; graphics keep their values, nothing is drawn.
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    // Anchors, pivot, anchoredPosition and sizeDelta are stored; rect, offsets and localPosition derive
    // from them and from the parent's rect, as in Unity.
    public sealed class RectTransform : Transform
    {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _anchoredPosition;
        Vector2 _sizeDelta = new Vector2(100f, 100f);
        Vector2 _pivot = new Vector2(0.5f, 0.5f);

        RectTransform() { }

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }

        public Vector2 offsetMin
        {
            get => new Vector2(_anchoredPosition.x - _sizeDelta.x * _pivot.x, _anchoredPosition.y - _sizeDelta.y * _pivot.y);
            set
            {
                var cur = offsetMin;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                _sizeDelta = new Vector2(_sizeDelta.x - dx, _sizeDelta.y - dy);
                _anchoredPosition = new Vector2(_anchoredPosition.x + dx * (1f - _pivot.x), _anchoredPosition.y + dy * (1f - _pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(_anchoredPosition.x + _sizeDelta.x * (1f - _pivot.x), _anchoredPosition.y + _sizeDelta.y * (1f - _pivot.y));
            set
            {
                var cur = offsetMax;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                _sizeDelta = new Vector2(_sizeDelta.x + dx, _sizeDelta.y + dy);
                _anchoredPosition = new Vector2(_anchoredPosition.x + dx * _pivot.x, _anchoredPosition.y + dy * _pivot.y);
            }
        }

        // Local rect around the pivot.
        public Rect rect
        {
            get
            {
                var s = Size();
                return new Rect(-_pivot.x * s.x, -_pivot.y * s.y, s.x, s.y);
            }
        }

        // The pivot's position in the parent's space follows the anchors inside the parent's rect.
        public override Vector3 localPosition
        {
            get
            {
                var b = base.localPosition;
                var p = parent as RectTransform;
                if (p == null)
                    return IsScreenCanvas() ? b : new Vector3(_anchoredPosition.x, _anchoredPosition.y, b.z);
                var r = AnchorReference(p);
                return new Vector3(r.x + _anchoredPosition.x, r.y + _anchoredPosition.y, b.z);
            }
            set
            {
                var p = parent as RectTransform;
                if (p == null && IsScreenCanvas()) { base.localPosition = value; return; }
                var cur = localPosition;
                _anchoredPosition = new Vector2(_anchoredPosition.x + value.x - cur.x, _anchoredPosition.y + value.y - cur.y);
                base.localPosition = new Vector3(0f, 0f, value.z);
            }
        }

        // A plain Transform being replaced: its local position becomes the anchored position.
        internal override void TakeOver(Transform old)
        {
            base.TakeOver(old);
            var lp = old.localPosition;
            base.localPosition = new Vector3(0f, 0f, lp.z);
            localPosition = lp;
        }

        Vector2 AnchorReference(RectTransform p)
        {
            var ps = p.Size();
            var pp = p._pivot;
            float ax = _anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x;
            float ay = _anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y;
            return new Vector2(-pp.x * ps.x + ps.x * ax, -pp.y * ps.y + ps.y * ay);
        }

        bool IsScreenCanvas()
        {
            var c = GetComponent<Canvas>();
            return c != null && c.renderMode != RenderMode.WorldSpace;
        }

        internal Vector2 Size()
        {
            var p = parent as RectTransform;
            if (p == null)
            {
                var c = GetComponent<Canvas>();
                if (c != null && c.renderMode != RenderMode.WorldSpace)
                {
                    float s = c.scaleFactor;
                    return new Vector2(Screen.width / s, Screen.height / s);
                }
                return _sizeDelta;
            }
            var ps = p.Size();
            return new Vector2(ps.x * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x,
                               ps.y * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
        }

        internal Vector2 ParentSize()
        {
            var p = parent as RectTransform;
            return p != null ? p.Size() : Vector2.zero;
        }

        // Size along one axis through sizeDelta, keeping the anchors (SetSizeWithCurrentAnchors).
        internal void SetSizeAlong(int axis, float size)
        {
            var ps = ParentSize();
            var sd = _sizeDelta;
            if (axis == 0) sd.x = size - ps.x * (_anchorMax.x - _anchorMin.x);
            else sd.y = size - ps.y * (_anchorMax.y - _anchorMin.y);
            _sizeDelta = sd;
        }

        // A local point mapped to the root canvas's space (origin at its bottom-left, canvas units),
        // following positions and scales up the hierarchy; rotations are ignored.
        internal Vector2 ToCanvas(Vector2 p, out float scale)
        {
            scale = 1f;
            RectTransform rt = this;
            while (true)
            {
                var up = rt.parent as RectTransform;
                if (up == null)
                {
                    var c = rt.GetComponent<Canvas>();
                    if (c != null && c.renderMode != RenderMode.WorldSpace)
                    {
                        scale = c.scaleFactor;
                        var r = rt.rect;
                        return new Vector2(p.x - r.xMin, p.y - r.yMin);
                    }
                    var lp0 = rt.localPosition;
                    return new Vector2(p.x + lp0.x, p.y + lp0.y);
                }
                var lp = rt.localPosition;
                var ls = rt.localScale;
                p = new Vector2(p.x * ls.x + lp.x, p.y * ls.y + lp.y);
                rt = up;
            }
        }

        // A local point in screen pixels (bottom-left origin).
        internal Vector2 ToScreen(Vector2 p)
        {
            var c = ToCanvas(p, out float s);
            return c * s;
        }
    }

    // Canvas: the root of a UI tree. A root screen-space canvas is as large as the screen divided by
    // its CanvasScaler's factor; each frame, before any other script, it lays out its tree.
    [RequireComponent(typeof(RectTransform))]
    [DefaultExecutionOrder(-32000)]
    public sealed class Canvas : MonoBehaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }

        // The factor set by the root canvas's CanvasScaler (1 without one).
        public float scaleFactor
        {
            get
            {
                var root = rootCanvas;
                var scaler = root.GetComponent<CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ComputeScaleFactor() : 1f;
            }
        }

        void Update()
        {
            if (isRootCanvas && transform is RectTransform rt) LayoutEngine.Rebuild(rt);
        }
    }

    // Multiplies the alpha of everything under it and can make it transparent to clicks.
    public sealed class CanvasGroup : Behaviour
    {
        float _alpha = 1f;

        public float alpha { get => _alpha; set => _alpha = Mathf.Clamp01(value); }
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;

        // Match width or height: a log-space blend of the width and height ratios.
        internal float ComputeScaleFactor()
        {
            if (uiScaleMode == ScaleMode.ConstantPixelSize) return scaleFactor > 0f ? scaleFactor : 1f;
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            var r = referenceResolution;
            if (r.x <= 0f || r.y <= 0f) return 1f;
            float logW = (float)Math.Log(Screen.width / r.x, 2.0);
            float logH = (float)Math.Log(Screen.height / r.y, 2.0);
            float w = Mathf.Lerp(logW, logH, matchWidthOrHeight);
            return (float)Math.Pow(2.0, w);
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour { }

    // Base of every UI graphic: colour, material and whether it takes pointer hits.
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic, ILayoutInput
    {
        public enum Type { Simple, Sliced, Tiled }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;

        // Preferred size: the sprite's size, or its borders when sliced or tiled.
        float ILayoutInput.Min(int axis) => 0f;
        float ILayoutInput.Preferred(int axis)
        {
            var s = sprite;
            if (s == null) return 0f;
            float ppu = s.pixelsPerUnit > 0f ? s.pixelsPerUnit / 100f : 1f;
            if (type == Type.Sliced || type == Type.Tiled)
            {
                var b = s.border;
                return (axis == 0 ? b.x + b.z : b.y + b.w) / ppu;
            }
            return (axis == 0 ? s.rect.width : s.rect.height) / ppu;
        }
        float ILayoutInput.Flexible(int axis) => -1f;
        int ILayoutInput.Priority => 0;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}
