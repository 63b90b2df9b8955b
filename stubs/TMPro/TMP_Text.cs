// Stand-in for TextMesh Pro's TMP_Text, TextMeshProUGUI and TextMeshPro (package not available here): text and style kept, nothing drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        Midline = 4610, MidlineLeft = 4609, MidlineRight = 4612,
        Baseline = 2050, Capline = 8194
    }

    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public int maxVisibleCharacters { get; set; } = 99999;

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        /// <summary>
        /// Empty in this stub, so no mesh is built, unlike TextMesh Pro, which regenerates the text
        /// mesh at once.
        /// </summary>
        public virtual void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
