// Stand-in for TextMesh Pro (TMPro) and Unity's Font: text and its settings are kept, preferred sizes are
// estimated from the text (about 0.55 em a character, 1.2 em a line); no glyph is rendered.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        // No OS font is read: the font only carries the first requested name.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial");
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextOverflowModes { Overflow = 0, Truncate = 3 }

    public class TMP_FontAsset : Object
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            return new TMP_FontAsset { name = font.name + " SDF" };
        }
    }

    public class TMP_Settings
    {
        static TMP_FontAsset s_default;

        public static TMP_FontAsset defaultFontAsset =>
            s_default != null ? s_default : s_default = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
    }

    public abstract class TMP_Text : Graphic, ILayoutInput
    {
        const float CharWidth = 0.55f, LineHeight = 1.2f;
        /// <summary>
        /// Strips every angle-bracket span, while TextMesh Pro removes only tags it recognises and
        /// shows unknown ones as literal text.
        /// </summary>
        static readonly Regex s_tags = new Regex("<[^<>]*>");

        string _text = "";
        Material _fontMaterial;

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

        // This text's own material instance (outline settings are changed on it alone).
        public Material fontMaterial
        {
            // Built from the shader alone on first read, whereas TextMesh Pro copies the font
            // asset's material, so no font settings carry over here.
            get => _fontMaterial != null ? _fontMaterial : _fontMaterial = new Material(Shader.Find("TextMeshPro/Distance Field"));
            set => _fontMaterial = value;
        }

        // The text as shown: rich-text tags removed.
        internal string ShownText => richText ? s_tags.Replace(_text, "") : _text;

        public float preferredWidth
        {
            get
            {
                float w = 0f;
                foreach (var line in ShownText.Split('\n')) w = Mathf.Max(w, LineWidth(line));
                return w;
            }
        }

        public float preferredHeight
        {
            get
            {
                string shown = ShownText;
                if (shown.Length == 0) return 0f;
                var rt = rectTransform;
                float width = rt != null ? rt.rect.width : 0f;
                int lines = 0;
                foreach (var line in shown.Split('\n'))
                {
                    float lw = LineWidth(line);
                    // Wrapping is counted as the ceiling of line width over rect width, not at
                    // word breaks as TextMesh Pro does, so a long word never forces an extra line
                    // here.
                    lines += enableWordWrapping && width > 0f && lw > width ? Mathf.CeilToInt(lw / width) : 1;
                }
                return lines * fontSize * LineHeight;
            }
        }

        float LineWidth(string line) => line.TrimEnd('\r').Length * fontSize * CharWidth;

        float ILayoutInput.Min(int axis) => 0f;
        float ILayoutInput.Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;
        float ILayoutInput.Flexible(int axis) => -1f;
        int ILayoutInput.Priority => 0;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
