// Stand-in for UnityEngine.UI.InputField (engine not available here): text kept, edit events fired, no keyboard.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : InputFieldStandIn<Text>
    {
        protected override void SetLabel(Text label, string text) => label.text = text;

        public void DeactivateInputField() => EndEdit();

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            EndEdit();
            base.OnDeselect(eventData);
        }
    }
}
