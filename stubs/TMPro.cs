// Stand-in for TextMeshPro: the text component and the layout enums that the plug-in sets.
using UnityEngine;

namespace TMPro
{
    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Center
    }

    /// <summary>
    /// Concrete here; TextMeshPro's TMP_Text is abstract and is used through TextMeshProUGUI or
    /// TextMeshPro.
    /// </summary>
    public class TMP_Text : Behaviour
    {
        public string text { get; set; } = "";
        public bool raycastTarget { get; set; } = true;
        public float fontSize { get; set; } = 36f;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Ellipsis;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Center;
        public bool enableAutoSizing { get; set; } = true;
        public Vector4 margin { get; set; } = new Vector4(2f, 2f, 2f, 2f);
    }
}
