// Stand-in for UnityEngine's Canvas, CanvasGroup and RenderMode (UI module; engine not available here): data kept, nothing drawn.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        /// <summary>
        /// The sorting layer name and sortingLayerID are stored separately and never kept in step;
        /// in Unity, setting either one also changes the other.
        /// </summary>
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public float planeDistance { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public bool pixelPerfect { get; set; }

        public bool isRootCanvas
        {
            get
            {
                Transform p = transform.parent;
                return p == null || p.GetComponentInParent<Canvas>() == null;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                Transform p = transform.parent;
                while (p != null)
                {
                    Canvas c = p.GetComponent<Canvas>();
                    if (c != null) root = c;
                    p = p.parent;
                }
                return root;
            }
        }

        public static void ForceUpdateCanvases()
        {
            foreach (Canvas c in Object.FindObjectsOfType<Canvas>())
                if (c.isRootCanvas) LayoutRebuilder.ForceRebuildLayoutImmediate(c.transform as RectTransform);
            willRenderCanvases?.Invoke();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
