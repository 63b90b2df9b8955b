/*
 * Normalizes the text of a sibling InputField into a number with one decimal, read with the
 * invariant culture. An empty field or a negative value becomes 1.0, a value above maxValue is
 * clamped to it, and any other value is reformatted: with maxValue 5, "7" becomes "5.0", "0" stays
 * "0.0" and "2.34" becomes "2.3".
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(InputField))]
public class ExaggerationValueCheck : MonoBehaviour
{
    private InputField inputField;
    [SerializeField] private float maxValue = 5f;

    void Start()
    {
        inputField = GetComponent<InputField>();
    }

    public void CheckValue()
    {
        if (string.IsNullOrEmpty(inputField.text))
        {
            inputField.text = "1.0";
            return;
        }

        if (float.TryParse(inputField.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
        {
            if (result < 0)
            {
                result = 1;
                inputField.text = "1.0";
            }
            else if (result > maxValue)
            {
                result = maxValue;
                inputField.text = maxValue.ToString();
            }

            inputField.text = string.Format(CultureInfo.InvariantCulture, "{0:0.0}", result);
        }
        else
        {
            // Text that cannot be parsed is left as typed.
            Debug.LogWarning("[CheckValue] Can't parse input. This shouldn't happen");
        }
    }
}
