/*
 * Switches an input's placeholder text between translucent red, to flag a required field, and
 * translucent gray for its normal look.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InputCheck : MonoBehaviour
{
    [SerializeField] private Text placeHolderText;

    public void SetRequired()
    {
        placeHolderText.color = new Color32(255, 000, 000, 200);
    }

    public void Reset()
    {
        placeHolderText.color = new Color32(050, 050, 050, 128);
    }
}
