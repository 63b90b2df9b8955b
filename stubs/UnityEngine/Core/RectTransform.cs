// Stand-in for UnityEngine.RectTransform (engine not available here): anchors, pivot, size and the derived rect; no layout pass.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum Edge
        {
            Left = 0,
            Right = 1,
            Top = 2,
            Bottom = 3
        }

        Vector2 anchored;
        float z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => anchored;
            set { anchored = value; hasChanged = true; }
        }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(anchored.x, anchored.y, z);
            set { anchored = new Vector2(value.x, value.y); z = value.z; hasChanged = true; }
        }

        RectTransform ParentRect => parent as RectTransform;

        // The parent's point that anchoredPosition is measured from (the anchors interpolated by the pivot).
        Vector2 AnchorReference
        {
            get
            {
                RectTransform p = ParentRect;
                if (p == null) return Vector2.zero;
                Rect pr = p.rect;
                return new Vector2(pr.xMin + pr.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x),
                                   pr.yMin + pr.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 r = AnchorReference;
            return new Vector3(anchored.x + r.x, anchored.y + r.y, z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            Vector2 r = AnchorReference;
            anchored = new Vector2(value.x - r.x, value.y - r.y);
            z = value.z;
        }

        Vector2 ParentSize
        {
            get
            {
                RectTransform p = ParentRect;
                return p == null ? Vector2.zero : p.rect.size;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                float w = sizeDelta.x + ps.x * (anchorMax.x - anchorMin.x);
                float h = sizeDelta.y + ps.y * (anchorMax.y - anchorMin.y);
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => new Vector2(anchored.x - sizeDelta.x * pivot.x, anchored.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchored.x + sizeDelta.x * (1f - pivot.x), anchored.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 ps = ParentSize;
            Vector2 s = sizeDelta;
            if (axis == Axis.Horizontal) s.x = size - ps.x * (anchorMax.x - anchorMin.x);
            else s.y = size - ps.y * (anchorMax.y - anchorMin.y);
            sizeDelta = s;
        }

        /// <summary>
        /// A null array or one with fewer than four elements throws here, which also affects
        /// GetWorldCorners. Unity instead logs an error and returns.
        /// </summary>
        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]);
        }

        internal override void CopyLocalFrom(Transform source)
        {
            if (source is RectTransform r)
            {
                anchorMin = r.anchorMin;
                anchorMax = r.anchorMax;
                pivot = r.pivot;
                sizeDelta = r.sizeDelta;
                localRotation = r.localRotation;
                localScale = r.localScale;
                anchored = r.anchored;
                z = r.z;
            }
            else base.CopyLocalFrom(source);
        }
    }
}
