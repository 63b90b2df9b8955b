/*
 * Edits one float blackboard entry through a text field. Initialize shows the key name and the
 * stored value, then hooks character filtering and end-of-edit handling. At the end of an edit the
 * text is parsed and clamped to the entry's bounds, then written to both the field and the
 * blackboard, and the timeline is rebuilt. OnDestroy removes the same two handlers that Initialize
 * added.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using TMPro;

namespace Aquifer.BelvoLio.Poser
{
    public class BlackboardWidgetNumberInput : BlackboardWidget
    {
        [SerializeField] private TMP_Text label;
        [SerializeField] private TMP_InputField input;

        public override void Initialize(Character character, TrackObject trackObject, PoserBlackboard bb, BlackboardKey key)
        {
            base.Initialize(character, trackObject, bb, key);
            label.text = key.Name;
            // Invariant culture keeps the shown text parseable by OnEndEdit, which also parses
            // invariantly.
            input.text = bb.Get<float>(key).ToString(CultureInfo.InvariantCulture);
            input.onValidateInput += OnValidateInput;
            input.onEndEdit.AddListener(OnEndEdit);
        }

        public void OnDestroy()
        {
            input.onValidateInput -= OnValidateInput;
            input.onEndEdit.RemoveListener(OnEndEdit);
        }

        private char OnValidateInput(string text, int charIndex, char addedChar)
        {
            // Digits, '.' and '-' pass wherever they are typed, so text such as "1-2" can still
            // reach OnEndEdit, where TryParse fails and the stored value is restored.
            if (char.IsDigit(addedChar) || addedChar == '.' || addedChar == '-')
            {
                return addedChar;
            }
            return '\0'; // this has the effect of not adding the char to the text box
        }
        
        private void OnNumberSet(float value)
        {
            // Clamp based on the blackboard settings
            parentBlackboard.GetMinAndMax(key, out float min, out float max);
            float clampedValue = value;
            // float.MinValue marks an unset bound for both min and max, matching PoserBlackboard's
            // defaults; with min 0 and max 10, 12 becomes 10 and -3 becomes 0.
            if (min != float.MinValue) {
                clampedValue = Mathf.Max(clampedValue, min);
            }
            if (max != float.MinValue) {
                clampedValue = Mathf.Min(clampedValue, max);
            }

            input.SetTextWithoutNotify(clampedValue.ToString(CultureInfo.InvariantCulture)); // force the input field to actually use the new clamped value
            parentBlackboard.Set(key, clampedValue);

            RebuildGraphAndFocus();
        }

        private void OnEndEdit(string text)
        {
            // Parses with the invariant culture, so '.' is always the decimal separator.
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                OnNumberSet(value);
            }
            else
            {
                input.SetTextWithoutNotify(parentBlackboard.Get<float>(key).ToString(CultureInfo.InvariantCulture));
                Debug.LogError($"BlackboardWidgetNumberInput: Failed to parse input '{text}' as a float");
            }
        }
    }
}
