// Stand-in for TextMesh Pro's TMP_InputField (package not available here): text kept, edit events fired, no keyboard.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : InputFieldStandIn<TMP_Text>
    {
        public enum InputType { Standard, AutoCorrect, Password }

        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] InputType m_InputType = InputType.Standard;
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] SelectionEvent m_OnDeselect = new SelectionEvent();

        protected override void SetLabel(TMP_Text label, string text) => label.text = text;
        protected override bool HidesText => m_InputType == InputType.Password || contentType == ContentType.Password || contentType == ContentType.Pin;

        public InputType inputType { get => m_InputType; set { m_InputType = value; UpdateLabel(); } }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }

        /// <summary>
        /// The clearSelection argument is ignored in this stub, which only ends the edit, while
        /// TextMesh Pro uses it to decide whether the current text selection is cleared.
        /// </summary>
        public void DeactivateInputField(bool clearSelection = false) => EndEdit();

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            m_OnSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            EndEdit();
            m_OnDeselect.Invoke(m_Text);
            base.OnDeselect(eventData);
        }
    }
}
