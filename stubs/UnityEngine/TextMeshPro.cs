// Stand-in for the Unity engine (TextMeshPro text): plain state only, draws nothing.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight,
        Left, Center, Right,
        BottomLeft, Bottom, BottomRight,
        MidlineLeft, Midline, MidlineRight
    }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        // Rich-text tags that TextMeshPro hides; any other <...> is shown as typed.
        private static readonly HashSet<string> Tags = new HashSet<string>
        {
            "b", "i", "u", "s", "color", "size", "alpha", "align", "mark", "font", "font-weight", "material",
            "link", "lowercase", "uppercase", "smallcaps", "allcaps", "nobr", "indent", "line-height",
            "line-indent", "margin", "mspace", "cspace", "pos", "rotate", "voffset", "width", "style",
            "gradient", "space", "sub", "sup", "strikethrough", "underline"
        };

        private readonly TMP_TextInfo info = new TMP_TextInfo();

        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float lineSpacing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;

        // Always describes the current text.
        public TMP_TextInfo textInfo
        {
            // Each read recounts characterCount from text here. In TextMeshPro, textInfo changes
            // only when the mesh is regenerated, by ForceMeshUpdate or the next render, and
            // ForceMeshUpdate here builds no mesh, only that count.
            get { ForceMeshUpdate(); return info; }
        }

        public void ForceMeshUpdate() => info.characterCount = CountCharacters(text);

        // Visible characters: tags left out, whitespace and line breaks counted.
        private static int CountCharacters(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            int count = 0;
            for (int i = 0; i < value.Length; i++)
            {
                int end = value[i] == '<' ? TagEnd(value, i) : -1;
                if (end > i) i = end;
                else count++;
            }
            return count;
        }

        // The index of the '>' closing a rich-text tag that opens at start, or -1.
        private static int TagEnd(string value, int start)
        {
            int close = value.IndexOf('>', start + 1);
            if (close < 0) return -1;
            string body = value.Substring(start + 1, close - start - 1);
            if (body.IndexOf('<') >= 0) return -1;
            if (body.StartsWith("/")) body = body.Substring(1);
            if (body.StartsWith("#") && body.Length > 1) return close;
            int stop = body.IndexOfAny(new[] { '=', ' ' });
            string name = (stop < 0 ? body : body.Substring(0, stop)).ToLowerInvariant();
            return Tags.Contains(name) ? close : -1;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
