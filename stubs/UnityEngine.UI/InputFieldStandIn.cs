// Stand-in shared by UnityEngine.UI.InputField and TextMesh Pro's TMP_InputField (engine not available here): text kept, edit events fired, no keyboard.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class InputFieldStandIn<TText> : Selectable, ISubmitHandler where TText : Component
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected TText m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        bool m_Focused;

        protected abstract void SetLabel(TText label, string text);
        /// <summary>
        /// Only Password masks the label here; in Unity a Pin field also hides its text.
        /// </summary>
        protected virtual bool HidesText => contentType == ContentType.Password;

        public TText textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = Math.Max(0, value); }
        public ContentType contentType { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused => m_Focused;
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        /// <summary>
        /// This stub never calls it; in Unity the field calls it for each typed character.
        /// </summary>
        public OnValidateInput onValidateInput { get; set; }

        public string text { get => m_Text; set => SetText(value, true); }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected void SetText(string value, bool sendCallback = true)
        {
            value = value ?? "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        protected void UpdateLabel()
        {
            if (m_TextComponent != null) SetLabel(m_TextComponent, HidesText ? new string('*', m_Text.Length) : m_Text);
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        /// <summary>
        /// Focus is set at once with no caret or keyboard; Unity's InputField waits until its next
        /// update to activate.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_Focused = true;
        }

        protected void EndEdit()
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnSubmit.Invoke(m_Text);
            EndEdit();
        }
    }
}
