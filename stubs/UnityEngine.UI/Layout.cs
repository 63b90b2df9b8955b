// Stand-in for UnityEngine.UI's layout components (layout groups, fitters, LayoutElement, LayoutRebuilder) (engine not available here).
// A plain layout pass: children placed from the top-left in order, sized from LayoutElement preferred sizes or their own rects.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutIgnorer
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f;
        [SerializeField] float m_MinHeight = -1f;
        [SerializeField] float m_PreferredWidth = -1f;
        [SerializeField] float m_PreferredHeight = -1f;
        [SerializeField] float m_FlexibleWidth = -1f;
        [SerializeField] float m_FlexibleHeight = -1f;

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set { m_IgnoreLayout = value; LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); } }
        public virtual float minWidth { get => m_MinWidth; set { m_MinWidth = value; Dirty(); } }
        public virtual float minHeight { get => m_MinHeight; set { m_MinHeight = value; Dirty(); } }
        public virtual float preferredWidth { get => m_PreferredWidth; set { m_PreferredWidth = value; Dirty(); } }
        public virtual float preferredHeight { get => m_PreferredHeight; set { m_PreferredHeight = value; Dirty(); } }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set { m_FlexibleWidth = value; Dirty(); } }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set { m_FlexibleHeight = value; Dirty(); } }
        /// <summary>
        /// No size lookup in this stub reads layoutPriority.
        /// </summary>
        public virtual int layoutPriority { get; set; } = 1;

        void Dirty() => LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        protected RectTransform rectTransform => transform as RectTransform;

        protected override void OnEnable() { base.OnEnable(); LayoutRebuilder.Register(this); }
        protected override void OnDisable() { LayoutRebuilder.Unregister(this); base.OnDisable(); }

        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                Transform t = transform;
                for (int i = 0; i < t.childCount; i++)
                {
                    RectTransform c = t.GetChild(i) as RectTransform;
                    if (c == null || !c.gameObject.activeInHierarchy) continue;
                    var ig = c.GetComponent<ILayoutIgnorer>();
                    if (ig != null && ((Behaviour)ig).isActiveAndEnabled && ig.ignoreLayout) continue;
                    list.Add(c);
                }
                return list;
            }
        }

        public abstract float GetPreferredSize(int axis);
        public abstract void SetLayout();

        protected static void SetChildAlongAxis(RectTransform child, int axis, float pos, float size)
        {
            child.anchorMin = new Vector2(0f, 1f);
            child.anchorMax = new Vector2(0f, 1f);
            Vector2 sd = child.sizeDelta;
            sd[axis] = size;
            child.sizeDelta = sd;
            Vector2 ap = child.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * child.pivot.x : -pos - size * (1f - child.pivot.y);
            child.anchoredPosition = ap;
        }
    }

    /// <summary>
    /// Unity's horizontal and vertical groups have padding and child alignment; this stub has
    /// neither. Children always start at the top-left corner of the group.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true;
        [SerializeField] protected bool m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true;
        [SerializeField] protected bool m_ChildControlHeight = true;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }

        protected abstract int MainAxis { get; }

        bool Control(int axis) => axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
        bool Expand(int axis) => axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;

        float ChildSize(RectTransform c, int axis) => Control(axis) ? LayoutRebuilder.PreferredSize(c, axis) : c.rect.size[axis];

        public override float GetPreferredSize(int axis)
        {
            List<RectTransform> children = rectChildren;
            float total = 0f;
            for (int i = 0; i < children.Count; i++)
            {
                float s = LayoutRebuilder.PreferredSize(children[i], axis);
                if (axis == MainAxis) total += s + (i > 0 ? m_Spacing : 0f);
                else total = Mathf.Max(total, s);
            }
            return total;
        }

        public override void SetLayout()
        {
            List<RectTransform> children = rectChildren;
            if (children.Count == 0) return;
            Vector2 inner = rectTransform.rect.size;
            int main = MainAxis, cross = 1 - MainAxis;
            var sizes = new float[children.Count];
            float total = m_Spacing * (children.Count - 1);
            for (int i = 0; i < children.Count; i++) { sizes[i] = ChildSize(children[i], main); total += sizes[i]; }
            float extra = inner[main] - total;
            // Unity shares spare space by flexible width or height, with force-expand counting as
            // 1. Here the spare space is split evenly among all children: 300 spare over 3
            // children gives each one 100 more.
            float share = Expand(main) && extra > 0f ? extra / children.Count : 0f;
            float pos = 0f;
            for (int i = 0; i < children.Count; i++)
            {
                RectTransform c = children[i];
                float size = Control(main) ? sizes[i] + share : sizes[i];
                float at = Control(main) ? pos : pos + share * 0.5f;
                SetChildAlongAxis(c, main, at, size);
                pos += sizes[i] + share + m_Spacing;
                float crossSize = Control(cross) ? (Expand(cross) ? inner[cross] : LayoutRebuilder.PreferredSize(c, cross)) : c.rect.size[cross];
                SetChildAlongAxis(c, cross, 0f, crossSize);
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis => 0;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis => 1;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        [SerializeField] Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Spacing = Vector2.zero;
        [SerializeField] Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] int m_ConstraintCount = 2;

        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public Constraint constraint { get => m_Constraint; set => m_Constraint = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }

        int Columns(int count)
        {
            if (m_Constraint == Constraint.FixedColumnCount) return m_ConstraintCount;
            if (m_Constraint == Constraint.FixedRowCount) return Mathf.Max(1, Mathf.CeilToInt(count / (float)m_ConstraintCount));
            float width = rectTransform.rect.width;
            return Mathf.Max(1, Mathf.FloorToInt((width + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
        }

        public override float GetPreferredSize(int axis)
        {
            int n = rectChildren.Count;
            if (n == 0) return 0f;
            int cols = Columns(n);
            int count = axis == 0 ? Mathf.Min(cols, n) : Mathf.CeilToInt(n / (float)cols);
            return count * m_CellSize[axis] + (count - 1) * m_Spacing[axis];
        }

        /// <summary>
        /// Cells are filled only in rows from the top-left corner. Unity's startCorner, startAxis,
        /// padding and childAlignment have no counterpart here.
        /// </summary>
        public override void SetLayout()
        {
            List<RectTransform> children = rectChildren;
            int cols = Columns(children.Count);
            for (int i = 0; i < children.Count; i++)
            {
                int x = i % cols, y = i / cols;
                SetChildAlongAxis(children[i], 0, x * (m_CellSize.x + m_Spacing.x), m_CellSize.x);
                SetChildAlongAxis(children[i], 1, y * (m_CellSize.y + m_Spacing.y), m_CellSize.y);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        [SerializeField] FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] FitMode m_VerticalFit = FitMode.Unconstrained;

        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }

        protected override void OnEnable() { base.OnEnable(); LayoutRebuilder.Register(this); }
        protected override void OnDisable() { LayoutRebuilder.Unregister(this); base.OnDisable(); }

        /// <summary>
        /// Unity's fitter reads the min or preferred size from every layout element on the object.
        /// This stub works only when a LayoutGroup is on the same object, and it treats MinSize the
        /// same as PreferredSize.
        /// </summary>
        public void SetLayout()
        {
            RectTransform rt = transform as RectTransform;
            LayoutGroup group = GetComponent<LayoutGroup>();
            if (group == null || !group.isActiveAndEnabled) return;
            for (int axis = 0; axis < 2; axis++)
            {
                if ((axis == 0 ? m_HorizontalFit : m_VerticalFit) == FitMode.Unconstrained) continue;
                rt.SetSizeWithCurrentAnchors(axis == 0 ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical, group.GetPreferredSize(axis));
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        [SerializeField] AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] float m_AspectRatio = 1f;

        public AspectMode aspectMode { get => m_AspectMode; set { m_AspectMode = value; SetLayout(); } }
        public float aspectRatio { get => m_AspectRatio; set { m_AspectRatio = value; SetLayout(); } }

        protected override void OnEnable() { base.OnEnable(); LayoutRebuilder.Register(this); SetLayout(); }
        protected override void OnDisable() { LayoutRebuilder.Unregister(this); base.OnDisable(); }

        public void SetLayout()
        {
            RectTransform rt = transform as RectTransform;
            if (rt == null || m_AspectRatio <= 0f || !isActiveAndEnabled) return;
            switch (m_AspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / m_AspectRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * m_AspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    RectTransform parent = rt.parent as RectTransform;
                    if (parent == null) break;
                    Vector2 p = parent.rect.size;
                    if (p.y <= 0f) break;
                    bool widthLimited = (p.x / p.y < m_AspectRatio) == (m_AspectMode == AspectMode.FitInParent);
                    Vector2 size = widthLimited ? new Vector2(p.x, p.x / m_AspectRatio) : new Vector2(p.y * m_AspectRatio, p.y);
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = size - p;
                    break;
            }
        }
    }

    public static class LayoutRebuilder
    {
        static readonly List<UIBehaviour> live = new List<UIBehaviour>();
        static bool hooked;

        internal static void Register(UIBehaviour b)
        {
            if (!hooked)
            {
                hooked = true;
                StandInEngine.AfterLateUpdate += RebuildAll;
                StandInEngine.Resetting += () => live.Clear();
            }
            if (!live.Contains(b)) live.Add(b);
        }

        internal static void Unregister(UIBehaviour b) => live.Remove(b);

        // Each frame after LateUpdate, like Unity's canvas update: every live layout root is laid out.
        static void RebuildAll()
        {
            var roots = new List<RectTransform>();
            foreach (UIBehaviour b in live.ToArray())
            {
                if (b == null || !b.isActiveAndEnabled) continue;
                RectTransform root = b.transform as RectTransform;
                for (Transform p = root != null ? root.parent : null; p != null; p = p.parent)
                    if (p.GetComponent<LayoutGroup>() != null || p.GetComponent<ContentSizeFitter>() != null) root = p as RectTransform;
                if (root != null && !roots.Contains(root)) roots.Add(root);
            }
            foreach (RectTransform r in roots) ForceRebuildLayoutImmediate(r);
        }

        /// <summary>
        /// This is empty in the stub; Unity queues the root for the next canvas update. Here every
        /// live root is laid out again each frame by RebuildAll, whether it is marked or not.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null || !layoutRoot.gameObject.activeInHierarchy) return;
            FitPass(layoutRoot);
            LayoutPass(layoutRoot);
        }

        static void FitPass(RectTransform rt)
        {
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform c && c.gameObject.activeInHierarchy) FitPass(c);
            ContentSizeFitter f = rt.GetComponent<ContentSizeFitter>();
            if (f != null && f.isActiveAndEnabled) f.SetLayout();
        }

        static void LayoutPass(RectTransform rt)
        {
            LayoutGroup g = rt.GetComponent<LayoutGroup>();
            if (g != null && g.isActiveAndEnabled) g.SetLayout();
            AspectRatioFitter a = rt.GetComponent<AspectRatioFitter>();
            if (a != null && a.isActiveAndEnabled) a.SetLayout();
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform c && c.gameObject.activeInHierarchy) LayoutPass(c);
        }

        /// <summary>
        /// Unity takes the value from the highest-priority ILayoutElement, never below the min
        /// size, and Image and Text report their own preferred sizes. Here the order is: a set
        /// LayoutElement preferred size, then its min size, then the group's total, then the
        /// current rect size.
        /// </summary>
        internal static float PreferredSize(RectTransform rt, int axis)
        {
            LayoutElement e = rt.GetComponent<LayoutElement>();
            if (e != null && e.isActiveAndEnabled)
            {
                float p = axis == 0 ? e.preferredWidth : e.preferredHeight;
                if (p >= 0f) return p;
                float m = axis == 0 ? e.minWidth : e.minHeight;
                if (m >= 0f) return m;
            }
            LayoutGroup g = rt.GetComponent<LayoutGroup>();
            if (g != null && g.isActiveAndEnabled) return g.GetPreferredSize(axis);
            return rt.rect.size[axis];
        }
    }
}
