// Stand-in for UnityEngine.UI.ColorBlock (engine not available here).
using System;

namespace UnityEngine.UI
{
    /// <summary>
    /// Serializable value holding a selectable's five state tints, a color multiplier and a fade
    /// duration, with the default block and field-by-field equality; the hash reads only the normal
    /// color, which still agrees with equality.
    /// </summary>
    [Serializable]
    public struct ColorBlock : IEquatable<ColorBlock>
    {
        [SerializeField] Color m_NormalColor;
        [SerializeField] Color m_HighlightedColor;
        [SerializeField] Color m_PressedColor;
        [SerializeField] Color m_SelectedColor;
        [SerializeField] Color m_DisabledColor;
        [SerializeField] float m_ColorMultiplier;
        [SerializeField] float m_FadeDuration;

        public Color normalColor { get => m_NormalColor; set => m_NormalColor = value; }
        public Color highlightedColor { get => m_HighlightedColor; set => m_HighlightedColor = value; }
        public Color pressedColor { get => m_PressedColor; set => m_PressedColor = value; }
        public Color selectedColor { get => m_SelectedColor; set => m_SelectedColor = value; }
        public Color disabledColor { get => m_DisabledColor; set => m_DisabledColor = value; }
        public float colorMultiplier { get => m_ColorMultiplier; set => m_ColorMultiplier = value; }
        public float fadeDuration { get => m_FadeDuration; set => m_FadeDuration = value; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            m_NormalColor = new Color(1f, 1f, 1f, 1f),
            m_HighlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            m_PressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            m_SelectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            m_DisabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5f),
            m_ColorMultiplier = 1f,
            m_FadeDuration = 0.1f
        };

        public bool Equals(ColorBlock other) =>
            normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor &&
            selectedColor == other.selectedColor && disabledColor == other.disabledColor &&
            colorMultiplier == other.colorMultiplier && fadeDuration == other.fadeDuration;

        public override bool Equals(object obj) => obj is ColorBlock c && Equals(c);
        public override int GetHashCode() => normalColor.GetHashCode();
        public static bool operator ==(ColorBlock a, ColorBlock b) => a.Equals(b);
        public static bool operator !=(ColorBlock a, ColorBlock b) => !a.Equals(b);
    }
}
