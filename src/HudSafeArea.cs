using UnityEngine;

namespace LidarGame
{
    /// Enfant centre du canvas, etire en hauteur : sa largeur est bornee a hauteur * MaxAspect
    /// pour que le HUD reste dans le cadre sur les ecrans ultra-larges.
    /// MaxAspect persiste dans PlayerPrefs, cle "lg_hudw" (minimum 1, defaut 16:9).
    public class HudSafeArea : MonoBehaviour
    {
        private const string Pref = "lg_hudw";
        private static float _maxAspect = -1f;
        private float _w = -1f, _h = -1f, _aspect = -1f;
        private RectTransform _rt;

        public static float MaxAspect
        {
            get
            {
                // The preference is read once, on first access; -1 marks the cache as not loaded
                // yet.
                if (_maxAspect < 0f) _maxAspect = PlayerPrefs.GetFloat(Pref, 16f / 9f);
                return _maxAspect;
            }
            // Values below 1 are raised to 1, so the HUD is never narrower than it is tall; every
            // assignment is written straight to PlayerPrefs.
            set { _maxAspect = Mathf.Max(1f, value); PlayerPrefs.SetFloat(Pref, _maxAspect); }
        }

        public static RectTransform Attach(Transform canvasRoot)
        {
            var go = new GameObject("HudSafeArea", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(canvasRoot, false);
            // The x anchors are pinned to the centre and the y anchors span the full height, so
            // sizeDelta.x is the absolute width and the 0 in y follows the parent.
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = Vector2.zero;
            go.AddComponent<HudSafeArea>();
            return rt;
        }

        void Awake() { _rt = (RectTransform)transform; }

        void LateUpdate()
        {
            var p = _rt.parent as RectTransform;
            if (p == null) return;
            Rect pr = p.rect;
            // The width is recomputed only when the parent size or MaxAspect changes, so steady
            // frames never touch the layout.
            if (pr.width == _w && pr.height == _h && MaxAspect == _aspect) return;
            _w = pr.width; _h = pr.height; _aspect = MaxAspect;
            // Example: for a 3440x1440 parent at 16:9, the width is min(3440, 1440*1.778) = 2560;
            // the height stays stretched through the zero y delta.
            _rt.sizeDelta = new Vector2(Mathf.Min(_w, _h * _aspect), 0f);
        }
    }
}
