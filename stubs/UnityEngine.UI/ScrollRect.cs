// Stand-in for UnityEngine.UI.ScrollRect (engine not available here): content moved by normalized position; no inertia.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        /// <summary>
        /// These four settings are only stored; the stub never clamps the content, pulls it back or
        /// lets it coast. Unity applies them each LateUpdate.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }

        public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        public void StopMovement() => velocity = Vector2.zero;

        // Content min/max along an axis, in the view's local space.
        bool ContentBounds(int axis, out float min, out float max, out float viewMin, out float viewSize)
        {
            min = max = viewMin = viewSize = 0f;
            RectTransform view = viewRect;
            if (m_Content == null || view == null) return false;
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            min = float.MaxValue; max = float.MinValue;
            foreach (Vector3 c in corners)
            {
                float v = view.InverseTransformPoint(c)[axis];
                min = Mathf.Min(min, v);
                max = Mathf.Max(max, v);
            }
            viewMin = view.rect.min[axis];
            viewSize = view.rect.size[axis];
            return true;
        }

        float GetNormalizedPosition(int axis)
        {
            if (!ContentBounds(axis, out float min, out float max, out float viewMin, out float viewSize)) return 0f;
            float hidden = (max - min) - viewSize;
            if (hidden <= 0f) return viewMin > min ? 1f : 0f;
            return (viewMin - min) / hidden;
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (!ContentBounds(axis, out float min, out float max, out float viewMin, out float viewSize)) return;
            float hidden = (max - min) - viewSize;
            float newMin = viewMin - value * hidden;
            float delta = newMin - min;
            if (Mathf.Abs(delta) < 0.0001f) return;
            Vector3 local = m_Content.localPosition;
            local[axis] += delta;
            m_Content.localPosition = local;
            m_OnValueChanged.Invoke(normalizedPosition);
        }

        public virtual void OnBeginDrag(PointerEventData eventData) { }

        /// <summary>
        /// Unity ignores drags not made with the left button and makes the content follow the
        /// pointer's local position in the view. Here the screen delta, divided by the canvas scale
        /// factor, is added directly to anchoredPosition.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (m_Content == null || !IsActive()) return;
            Vector2 d = eventData.delta;
            Canvas c = GetComponentInParent<Canvas>();
            if (c != null && c.scaleFactor > 0f) d /= c.scaleFactor;
            if (!m_Horizontal) d.x = 0f;
            if (!m_Vertical) d.y = 0f;
            if (d == Vector2.zero) return;
            m_Content.anchoredPosition += d;
            m_OnValueChanged.Invoke(normalizedPosition);
        }

        public virtual void OnEndDrag(PointerEventData eventData) { }

        public virtual void OnScroll(PointerEventData data)
        {
            if (m_Content == null || !IsActive()) return;
            Vector2 d = data.scrollDelta;
            d.y *= -1f;
            // Unity moves a vertical-only view by whichever wheel axis is larger; here the x delta
            // is simply dropped.
            if (!m_Horizontal) d.x = 0f;
            if (!m_Vertical) d.y = 0f;
            if (d == Vector2.zero) return;
            m_Content.anchoredPosition += d * scrollSensitivity;
            m_OnValueChanged.Invoke(normalizedPosition);
        }
    }
}
