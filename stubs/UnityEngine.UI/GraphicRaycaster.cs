// Stand-in for UnityEngine.UI's GraphicRaycaster, CanvasScaler, Mask and RectMask2D (engine not available here): rect hit tests, no rendering.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None, TwoD, ThreeD, All }

        /// <summary>
        /// Raycast never reads these two settings. Unity skips graphics facing away from the camera
        /// when ignoreReversedGraphics is set, and lets 2D or 3D colliders block hits according to
        /// blockingObjects.
        /// </summary>
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; } = BlockingObjects.None;

        Canvas canvas => GetComponent<Canvas>();

        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                return c.worldCamera;
            }
        }

        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null) return;
            Camera cam = eventCamera;
            Graphic[] graphics = c.GetComponentsInChildren<Graphic>();
            var hits = new List<RaycastResult>();
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic g = graphics[i];
                if (!g.isActiveAndEnabled || !g.raycastTarget || g.rectTransform == null) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
                if (!PassesGroupsAndMasks(g.transform, eventData.position, cam)) continue;
                if (!g.Raycast(eventData.position, cam)) continue;
                hits.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    distance = 0f,
                    depth = i,
                    sortingLayer = c.sortingLayerID,
                    sortingOrder = c.sortingOrder,
                    screenPosition = eventData.position,
                    worldPosition = g.transform.position
                });
            }
            // The depth here is the graphic's place in GetComponentsInChildren order, not
            // Graphic.depth. The graphic that comes later in hierarchy order is therefore reported
            // first.
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));
            for (int i = 0; i < hits.Count; i++)
            {
                RaycastResult r = hits[i];
                r.index = resultAppendList.Count;
                resultAppendList.Add(r);
            }
        }

        static bool PassesGroupsAndMasks(Transform t, Vector2 point, Camera cam)
        {
            bool groupsDone = false;
            for (Transform p = t; p != null; p = p.parent)
            {
                if (!groupsDone)
                    foreach (CanvasGroup g in p.GetComponents<CanvasGroup>())
                    {
                        if (!g.enabled) continue;
                        if (!g.blocksRaycasts) return false;
                        if (g.ignoreParentGroups) groupsDone = true;
                    }
                if (p != t)
                {
                    RectMask2D rm = p.GetComponent<RectMask2D>();
                    Mask m = p.GetComponent<Mask>();
                    if (((rm != null && rm.isActiveAndEnabled) || (m != null && m.isActiveAndEnabled))
                        && !RectTransformUtility.RectangleContainsScreenPoint(p as RectTransform, point, cam)) return false;
                }
                if (p.GetComponent<Canvas>() != null && p != t && p.GetComponent<GraphicRaycaster>() != null) break;
            }
            return true;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }
}
