// Stand-in for TextMeshPro (TMPro): text components keep their text and settings; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public sealed class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MonoBehaviour
    {
        /// <summary>
        /// Text is only stored; unlike TextMeshPro, setting it builds no mesh and changes no
        /// layout.
        /// </summary>
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public RectTransform rectTransform { get; } = new RectTransform();
        public TextAlignmentOptions alignment { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
    }

    public sealed class TextMeshPro : TMP_Text { }
}
