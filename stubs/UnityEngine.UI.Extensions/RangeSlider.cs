// Stand-in for Unity UI Extensions' RangeSlider (package not available here): low/high values, events, handle/fill anchors, pointer drag.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    [RequireComponent(typeof(RectTransform))]
    public class RangeSlider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        [Serializable]
        public class RangeSliderEvent : UnityEvent<float, float> { }

        enum InteractionState { Low, High, Bar, None }

        [SerializeField] RectTransform m_FillRect;
        [SerializeField] RectTransform m_LowHandleRect;
        [SerializeField] RectTransform m_HighHandleRect;
        [SerializeField] float m_MinValue = 0f;
        [SerializeField] float m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] protected float m_LowValue;
        [SerializeField] protected float m_HighValue;
        [SerializeField] protected RangeSliderEvent m_OnValueChanged = new RangeSliderEvent();

        protected RectTransform m_FillContainerRect;
        protected RectTransform m_HandleContainerRect;
        InteractionState interactionState = InteractionState.None;
        float m_LastBarPos = -1f;

        public RectTransform FillRect { get => m_FillRect; set { m_FillRect = value; UpdateCachedReferences(); UpdateVisuals(); } }
        public RectTransform LowHandleRect { get => m_LowHandleRect; set { m_LowHandleRect = value; UpdateCachedReferences(); UpdateVisuals(); } }
        public RectTransform HighHandleRect { get => m_HighHandleRect; set { m_HighHandleRect = value; UpdateCachedReferences(); UpdateVisuals(); } }

        public float MinValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; SetLow(m_LowValue); SetHigh(m_HighValue); UpdateVisuals(); } }
        public float MaxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; SetLow(m_LowValue); SetHigh(m_HighValue); UpdateVisuals(); } }
        public bool WholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; SetLow(m_LowValue); SetHigh(m_HighValue); UpdateVisuals(); } }

        public virtual float LowValue
        {
            get => m_WholeNumbers ? Mathf.Round(m_LowValue) : m_LowValue;
            set => SetLow(value);
        }

        public virtual float HighValue
        {
            get => m_WholeNumbers ? Mathf.Round(m_HighValue) : m_HighValue;
            set => SetHigh(value);
        }

        public float NormalizedLowValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, LowValue);
            set => LowValue = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        public float NormalizedHighValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, HighValue);
            set => HighValue = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        public RangeSliderEvent OnValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public virtual void SetValueWithoutNotify(float low, float high)
        {
            if (low > m_HighValue) { SetHigh(high, false); SetLow(low, false); }
            else { SetLow(low, false); SetHigh(high, false); }
        }

        protected override void Awake()
        {
            base.Awake();
            UpdateCachedReferences();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateCachedReferences();
            UpdateVisuals();
        }

        void UpdateCachedReferences()
        {
            m_FillContainerRect = m_FillRect != null ? m_FillRect.parent as RectTransform : null;
            m_HandleContainerRect = m_LowHandleRect != null ? m_LowHandleRect.parent as RectTransform : null;
        }

        void SetLow(float input) => SetLow(input, true);

        protected virtual void SetLow(float input, bool sendCallback)
        {
            float newValue = Mathf.Clamp(input, m_MinValue, HighValue);
            if (m_WholeNumbers) newValue = Mathf.Round(newValue);
            if (m_LowValue == newValue) return;
            m_LowValue = newValue;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(newValue, HighValue);
        }

        void SetHigh(float input) => SetHigh(input, true);

        protected virtual void SetHigh(float input, bool sendCallback)
        {
            float newValue = Mathf.Clamp(input, LowValue, m_MaxValue);
            if (m_WholeNumbers) newValue = Mathf.Round(newValue);
            if (m_HighValue == newValue) return;
            m_HighValue = newValue;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(LowValue, newValue);
        }

        public void UpdateVisuals()
        {
            float low = NormalizedLowValue, high = NormalizedHighValue;
            if (m_FillRect != null)
            {
                m_FillRect.anchorMin = new Vector2(low, 0f);
                m_FillRect.anchorMax = new Vector2(high, 1f);
            }
            if (m_LowHandleRect != null)
            {
                m_LowHandleRect.anchorMin = new Vector2(low, 0f);
                m_LowHandleRect.anchorMax = new Vector2(low, 1f);
            }
            if (m_HighHandleRect != null)
            {
                m_HighHandleRect.anchorMin = new Vector2(high, 0f);
                m_HighHandleRect.anchorMax = new Vector2(high, 1f);
            }
        }

        bool MayDrag(PointerEventData eventData) => IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            Camera cam = eventData.pressEventCamera;
            if (m_LowHandleRect != null && RectTransformUtility.RectangleContainsScreenPoint(m_LowHandleRect, eventData.position, cam))
                interactionState = InteractionState.Low;
            else if (m_HighHandleRect != null && RectTransformUtility.RectangleContainsScreenPoint(m_HighHandleRect, eventData.position, cam))
                interactionState = InteractionState.High;
            else
            {
                interactionState = InteractionState.Bar;
                m_LastBarPos = -1f;
            }
            base.OnPointerDown(eventData);
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            interactionState = InteractionState.None;
            base.OnPointerUp(eventData);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            Camera cam = eventData.pressEventCamera;
            switch (interactionState)
            {
                case InteractionState.Low: NormalizedLowValue = PointerToNormalized(m_HandleContainerRect ?? m_FillContainerRect, eventData.position, cam, NormalizedLowValue); break;
                case InteractionState.High: NormalizedHighValue = PointerToNormalized(m_HandleContainerRect ?? m_FillContainerRect, eventData.position, cam, NormalizedHighValue); break;
                case InteractionState.Bar: CalculateBarDrag(eventData, cam); break;
            }
        }

        static float PointerToNormalized(RectTransform container, Vector2 screen, Camera cam, float fallback)
        {
            if (container == null || container.rect.size.x <= 0f) return fallback;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(container, screen, cam, out Vector2 local)) return fallback;
            return Mathf.Clamp01((local.x - container.rect.x) / container.rect.size.x);
        }

        protected virtual void CalculateBarDrag(PointerEventData eventData, Camera cam)
        {
            RectTransform clickRect = m_FillContainerRect;
            if (clickRect == null || clickRect.rect.size.x <= 0f) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(clickRect, eventData.position, cam, out Vector2 local)) return;
            float pos = Mathf.Clamp01((local.x - clickRect.rect.x) / clickRect.rect.size.x);
            float delta = m_LastBarPos >= 0f ? pos - m_LastBarPos : 0f;
            m_LastBarPos = pos;
            if (NormalizedLowValue + delta < 0f) delta = -NormalizedLowValue;
            else if (NormalizedHighValue + delta > 1f) delta = 1f - NormalizedHighValue;
            if (delta == 0f) return;
            float low = NormalizedLowValue + delta, high = NormalizedHighValue + delta;
            if (delta > 0f) { NormalizedHighValue = high; NormalizedLowValue = low; }
            else { NormalizedLowValue = low; NormalizedHighValue = high; }
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }
}
