// Stand-in for TextMeshPro (TMPro), Unity's text package, which can't be had here: the text fields
// that CharmCore's slot view sets. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left,
        Center,
    }

    public enum TextWrappingModes
    {
        Normal,
        NoWrap,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text = string.Empty;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public bool enableAutoSizing;
        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public float outlineWidth;
        public Color32 outlineColor;
    }
}
