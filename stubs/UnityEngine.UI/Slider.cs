// Stand-in for UnityEngine.UI.Slider (engine not available here): clamped value, events, fill/handle anchors, pointer drag.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's Slider, this stub handles no move events, so arrow keys or a gamepad never
    /// step the value.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] RectTransform m_FillRect;
        [SerializeField] RectTransform m_HandleRect;
        [SerializeField] Direction m_Direction = Direction.LeftToRight;
        [SerializeField] float m_MinValue = 0f;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public virtual float value
        {
            get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value;
            set => Set(value);
        }

        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.Round(v);
            return v;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue) return;
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(newValue);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
            UpdateVisuals();
        }

        bool Vertical => m_Direction == Direction.BottomToTop || m_Direction == Direction.TopToBottom;
        bool Reversed => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        void UpdateVisuals()
        {
            int axis = Vertical ? 1 : 0;
            float n = normalizedValue;
            // Only the anchors move here; Unity sets fillAmount instead when the fill is an Image
            // of type Filled.
            if (m_FillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (Reversed) min[axis] = 1f - n; else max[axis] = n;
                m_FillRect.anchorMin = min;
                m_FillRect.anchorMax = max;
            }
            if (m_HandleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[axis] = max[axis] = Reversed ? 1f - n : n;
                m_HandleRect.anchorMin = min;
                m_HandleRect.anchorMax = max;
            }
        }

        bool MayDrag(PointerEventData eventData) => IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        void UpdateDrag(PointerEventData eventData, Camera cam)
        {
            // With neither a handle parent nor a fill parent, this stub drags over its own rect;
            // Unity ignores the drag then.
            RectTransform container = m_HandleRect != null && m_HandleRect.parent != null ? m_HandleRect.parent as RectTransform
                : m_FillRect != null && m_FillRect.parent != null ? m_FillRect.parent as RectTransform : transform as RectTransform;
            if (container == null) return;
            Rect r = container.rect;
            int axis = Vertical ? 1 : 0;
            if (r.size[axis] <= 0f) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(container, eventData.position, cam, out Vector2 local)) return;
            float v = Mathf.Clamp01((local - r.position)[axis] / r.size[axis]);
            normalizedValue = Reversed ? 1f - v : v;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            // The value always jumps to the pointer, even when the press lands on the handle;
            // Unity then keeps the grab offset and leaves the value as it is.
            UpdateDrag(eventData, eventData.pressEventCamera);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            UpdateDrag(eventData, eventData.pressEventCamera);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }
}
