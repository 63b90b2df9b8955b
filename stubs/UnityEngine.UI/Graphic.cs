// Stand-in for UnityEngine.UI's Graphic, MaskableGraphic, Image, RawImage and Text (engine not available here): data kept, nothing drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Color m_Color = Color.white;
        [SerializeField] protected Material m_Material;
        [SerializeField] bool m_RaycastTarget = true;
        Color m_CrossFade = Color.white;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public virtual Texture mainTexture => null;

        // The tint a Selectable's transition or a cross-fade put on it (Unity keeps it on the CanvasRenderer); applied at once.
        public Color crossFadeColor => m_CrossFade;

        /// <summary>
        /// Unity takes depth from the canvas's draw order and gives -1 for a graphic not drawn;
        /// here it is the sum of each transform's sibling index plus one up to the root, so a
        /// second child (index 1) of a root at index 0 gets 2 + 1 = 3.
        /// </summary>
        public int depth
        {
            get
            {
                int d = 0;
                for (Transform t = transform; t != null; t = t.parent) d += t.GetSiblingIndex() + 1;
                return d;
            }
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            m_CrossFade = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, m_CrossFade.a);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            m_CrossFade.a = alpha;
        }

        /// <summary>
        /// These do nothing in this stub; in Unity they queue the graphic for a layout, mesh or
        /// material rebuild.
        /// </summary>
        public virtual void SetAllDirty() { }
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }

        /// <summary>
        /// Only isActiveAndEnabled is checked here; Unity's Graphic.Raycast also asks
        /// ICanvasRaycastFilter components on the object and its parents, such as an Image's alpha
        /// hit test or a CanvasGroup.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled;
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] float m_FillAmount = 1f;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get; set; }
        public Type type { get => m_Type; set => m_Type = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public override Texture mainTexture => m_Sprite != null ? m_Sprite.texture : null;

        public override void SetNativeSize()
        {
            if (m_Sprite == null || rectTransform == null) return;
            rectTransform.sizeDelta = new Vector2(m_Sprite.rect.width, m_Sprite.rect.height);
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;

        public Texture texture { get => m_Texture; set => m_Texture = value; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => m_Texture;
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = "";

        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public int fontSize { get; set; } = 14;
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
    }
}
