/*
 * Builds uGUI widgets in code: rounded panels backed by procedurally drawn nine-slice sprites,
 * TextMeshPro labels and Resources-loaded icons, plus a shared color palette. Font assets are made
 * lazily from installed OS fonts. The main and monospace assets each get a symbol font appended to
 * their fallback table, so glyphs missing from the main face can still render. Sprites are cached
 * per corner radius and fonts per kind in static fields, so calls after the first reuse the same
 * objects. Each factory creates a child under the given parent and turns off raycast targeting,
 * leaving input handling to the caller.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LidarGame
{
    /// UI toolkit: rounded panels, colored icons, text labels and the shared palette.
    public static class UiKit
    {
        /// <summary>
        /// Lazily created font assets; each stays null until its property is first read.
        /// </summary>
        static TMP_FontAsset _main;
        static TMP_FontAsset _mono;
        static TMP_FontAsset _sym;
        /// <summary>
        /// Separate flag so the symbol lookup runs at most once, even when it yields null.
        /// </summary>
        static bool _symTried;

        public static TMP_FontAsset MainFontAsset
        {
            // The first read builds the asset from the first usable OS font name in the list and
            // attaches the symbol fallback; later reads return the cached asset.
            get { return _main != null ? _main : _main = WithSymbols(MakeTmp(new[] { "Bahnschrift", "Segoe UI Semibold", "Segoe UI" })); }
        }

        public static TMP_FontAsset MonoFontAsset
        {
            get { return _mono != null ? _mono : _mono = WithSymbols(MakeTmp(new[] { "Consolas", "Courier New" })); }
        }

        // Symbol fallback: many UI strings carry Unicode symbols (✓ ▶ ▼ …),
        // resolved through an OS symbol font, built once on first use.
        static TMP_FontAsset SymbolFallback
        {
            get
            {
                if (!_symTried)
                {
                    _symTried = true;
                    _sym = MakeTmp(new[] { "Segoe UI Symbol", "Segoe UI", "Arial Unicode MS" });
                }
                return _sym;
            }
        }

        static TMP_FontAsset WithSymbols(TMP_FontAsset fa)
        {
            var sym = SymbolFallback;
            // Skips the link when either asset is null or when both resolved to the same asset,
            // for example when both fell back to the default TMP font, which would otherwise list
            // itself as its own fallback.
            if (fa != null && sym != null && fa != sym)
            {
                if (fa.fallbackFontAssetTable == null) fa.fallbackFontAssetTable = new List<TMP_FontAsset>();
                // The Contains check keeps repeated calls from adding duplicate fallback entries.
                if (!fa.fallbackFontAssetTable.Contains(sym)) fa.fallbackFontAssetTable.Add(sym);
            }
            return fa;
        }

        static TMP_FontAsset MakeTmp(string[] osNames)
        {
            try
            {
                var font = Font.CreateDynamicFontFromOSFont(osNames, 90);
                if (font != null)
                {
                    var fa = TMP_FontAsset.CreateFontAsset(font);
                    if (fa != null) return fa;
                }
            }
            catch { }
            // An exception or a null result falls through to the project's default TMP font, then
            // to the asset at this Resources path; the result is still null if neither exists.
            if (TMP_Settings.defaultFontAsset != null) return TMP_Settings.defaultFontAsset;
            return Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
        }

        public static FontStyles ToStyle(FontStyle s)
        {
            // Maps legacy FontStyle to TMP flags; BoldAndItalic sets both bits, and any other
            // value becomes Normal.
            switch (s)
            {
                case FontStyle.Bold: return FontStyles.Bold;
                case FontStyle.Italic: return FontStyles.Italic;
                case FontStyle.BoldAndItalic: return FontStyles.Bold | FontStyles.Italic;
                default: return FontStyles.Normal;
            }
        }

        public static TextAlignmentOptions ToAlign(TextAnchor a)
        {
            // The Upper, Middle and Lower rows map to Top, unprefixed and Bottom TMP names;
            // unmatched values fall back to Left.
            switch (a)
            {
                case TextAnchor.UpperLeft: return TextAlignmentOptions.TopLeft;
                case TextAnchor.UpperCenter: return TextAlignmentOptions.Top;
                case TextAnchor.UpperRight: return TextAlignmentOptions.TopRight;
                case TextAnchor.MiddleLeft: return TextAlignmentOptions.Left;
                case TextAnchor.MiddleCenter: return TextAlignmentOptions.Center;
                case TextAnchor.MiddleRight: return TextAlignmentOptions.Right;
                case TextAnchor.LowerLeft: return TextAlignmentOptions.BottomLeft;
                case TextAnchor.LowerCenter: return TextAlignmentOptions.Bottom;
                case TextAnchor.LowerRight: return TextAlignmentOptions.BottomRight;
                default: return TextAlignmentOptions.Left;
            }
        }

        // ---------- palette ----------
        public static readonly Color Bg = new Color(0.055f, 0.070f, 0.105f, 0.97f);
        /// <summary>
        /// Alpha below 1 on Bg, BgHud and RowBg lets the layer beneath show through.
        /// </summary>
        public static readonly Color BgHud = new Color(0.045f, 0.060f, 0.090f, 0.72f);
        public static readonly Color RowBg = new Color(1f, 1f, 1f, 0.045f);
        public static readonly Color Accent = new Color(0.32f, 0.68f, 1f);
        public static readonly Color TextMain = new Color(0.93f, 0.96f, 1f);
        public static readonly Color TextDim = new Color(0.58f, 0.65f, 0.76f);
        public static readonly Color Good = new Color(0.38f, 0.92f, 0.55f);
        public static readonly Color Warn = new Color(1f, 0.72f, 0.25f);
        public static readonly Color Bad = new Color(1f, 0.36f, 0.30f);
        public static readonly Color Gold = new Color(1f, 0.80f, 0.30f);

        // ---------- rounded sprite ----------
        static readonly Dictionary<int, Sprite> _rounded = new Dictionary<int, Sprite>();

        /// <summary>
        /// Draws a white rounded-square mask once per radius and caches it. The radius is clamped
        /// to 2..64, so the texture side runs from 12 to 136 px; r = 4 gives a 16 px texture.
        /// </summary>
        public static Sprite Rounded(int r)
        {
            r = Mathf.Clamp(r, 2, 64);
            Sprite spr;
            if (_rounded.TryGetValue(r, out spr)) return spr;
            int size = r * 2 + 8;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float fx = x + 0.5f, fy = y + 0.5f;
                    // Clamping each pixel centre into the inner square finds the nearest point of
                    // the straight-edged core, so d is the distance outside that core and zero
                    // inside it.
                    float cx = Mathf.Clamp(fx, r + 2f, size - r - 2f);
                    float cy = Mathf.Clamp(fy, r + 2f, size - r - 2f);
                    float d = Vector2.Distance(new Vector2(fx, fy), new Vector2(cx, cy));
                    // Alpha fades over one pixel. With r = 4, a pixel at d = 4.5 gets clamp01(0.5)
                    // ≈ 127, d = 0 gives 255, and a corner pixel at d ≈ 7.8 gives 0.
                    byte a = (byte)(Mathf.Clamp01(r + 1f - d) * 255f);
                    px[y * size + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(px);
            // The second argument marks the texture non-readable, freeing its CPU copy after
            // upload.
            tex.Apply(false, true);
            // A border of r + 3 covers the corner arc plus its margin. Slicing then stretches only
            // the flat middle, so corners keep their shape at any panel size.
            float b = r + 3f;
            spr = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(b, b, b, b));
            _rounded[r] = spr;
            return spr;
        }

        // ---------- widget factories ----------
        public static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            // Passing false keeps the new rect's local values as created rather than compensating
            // for the parent's transform.
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Stretches the rect to cover its parent exactly, with no inset.
        /// </summary>
        public static void Fill(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        public static Image Panel(Transform parent, string name, Color c, int radius)
        {
            var rt = NewRect(name, parent);
            var img = rt.gameObject.AddComponent<Image>();
            // Sliced drawing relies on the border set in Rounded; the radius goes through the same
            // 2..64 clamp.
            img.sprite = Rounded(radius);
            img.type = Image.Type.Sliced;
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        public static TextMeshProUGUI Label(Transform parent, string txt, int size, Color c,
            FontStyle style = FontStyle.Normal, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            var rt = NewRect("Text", parent);
            var tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
            tmp.font = MainFontAsset;
            tmp.text = txt;
            tmp.fontSize = size;
            tmp.fontStyle = ToStyle(style);
            tmp.alignment = ToAlign(anchor);
            tmp.color = c;
            tmp.raycastTarget = false;
            tmp.richText = true;
            // Text stays on a single line and spills past the rect instead of wrapping or
            // truncating, so callers size and place the rect themselves.
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            return tmp;
        }

        // Icon texture loaded from Resources at the given path, at a given pixel size.
        public static RawImage Icon(Transform parent, string resPath, float size)
        {
            var rt = NewRect("Icon " + resPath, parent);
            rt.sizeDelta = new Vector2(size, size);
            var raw = rt.gameObject.AddComponent<RawImage>();
            raw.raycastTarget = false;
            var tex = Resources.Load<Texture2D>(resPath);
            // When the texture isn't found, the image is disabled rather than drawing a blank
            // white square; the returned component is still usable.
            if (tex != null) raw.texture = tex;
            else raw.enabled = false;
            return raw;
        }
    }
}
