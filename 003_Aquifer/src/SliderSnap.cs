/*
 * Makes a UI Slider snap to fixed stops, one per sliderSnapValues entry: Awake builds the stops
 * and the end labels and snaps once, every pointer release snaps again, and GetSnapValue returns
 * the sliderSnapValues entry that matches the chosen stop.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class SliderSnap : MonoBehaviour, IPointerUpHandler
{
    [SerializeField] private Text snapValueLabelPrefab = null;
    [SerializeField] private float[] sliderSnapValues = null;

    private Slider slider = null;

    [SerializeField] private List<float> sliderDefaultValues = null;
    private int sliderSnapValueIndex;

    public void OnPointerUp(PointerEventData eventData)
    {
        SnapOnSliderValue();
    }

    private void Awake()
    {
        SetupSnapSlider();
        SnapOnSliderValue();
    }

    private void SetupSnapSlider()
    {
        slider = GetComponent<Slider>();
        sliderDefaultValues = new List<float>();

        float labelWidth = Mathf.RoundToInt((slider.transform as RectTransform).sizeDelta.x / 2);

        // The first stop is 0, the last is forced to maxValue, and middle stops sit at i times
        // this spacing; with maxValue 1 and three values, spacing is 1/3 + (1 - 2/3)/3 ≈ 0.444,
        // giving stops 0, 0.444 and 1.
        float spaceBetween = (slider.maxValue / sliderSnapValues.Length);
        spaceBetween += (slider.maxValue - (spaceBetween * (sliderSnapValues.Length - 1))) / sliderSnapValues.Length;

        for (int i = 0; i < sliderSnapValues.Length; i++)
        {
            float sliderValue = i == (sliderSnapValues.Length - 1) ? slider.maxValue : i * spaceBetween;
            sliderDefaultValues.Add(sliderValue);

            if (i == 0 || i == (sliderSnapValues.Length - 1))
            {
                Transform labelTransform = Instantiate(snapValueLabelPrefab.gameObject, slider.transform).transform;

                RectTransform labelRectTransform = labelTransform as RectTransform;
                // Lerp clamps sliderValue to 0..1, so the label lands between minus and plus half
                // the slider width; with maxValue 1 the two labels sit at the two ends.
                labelRectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-labelWidth, labelWidth, sliderValue), labelRectTransform.anchoredPosition.y);

                if (i == 0)
                {
                    labelTransform.GetComponent<Text>().text = "Desk Scale";
                }
                else if (i == (sliderSnapValues.Length - 1))
                {
                    labelTransform.GetComponent<Text>().text = "Real-World Scale";
                }
            }
        }

    }

    /// <summary>
    /// Finds the nearest stop strictly below the value and the first stop at or above it, then
    /// moves to the closer one; with stops 0, 0.444 and 1, the value 0.3 goes to 0.444 and 0.2 goes
    /// to 0, and an exact tie also picks the lower stop.
    /// </summary>
    private void SnapOnSliderValue()
    {
        float sliderValue = slider.value;

        float sliderValueMin = 0;
        float sliderValueMax = sliderDefaultValues[sliderDefaultValues.Count - 1];

        IEnumerable<float> previousVal = sliderDefaultValues.Where(x => x < sliderValue);
        IEnumerable<float> nextVal = sliderDefaultValues.Where(x => x >= sliderValue);

        if (previousVal != null && previousVal.Count() > 0)
        {
            sliderValueMin = previousVal.Last();
        }

        if (nextVal != null && previousVal.Count() > 0)
        {
            sliderValueMax = nextVal.First();
        }

        float sliderValueRemaining = sliderValue - sliderValueMin;

        if ((sliderValueMax - sliderValue) < sliderValueRemaining)
        {
            sliderSnapValueIndex = sliderDefaultValues.IndexOf(sliderValueMax);
            slider.value = sliderValueMax;
        }
        else
        {
            sliderSnapValueIndex = sliderDefaultValues.IndexOf(sliderValueMin);
            slider.value = sliderValueMin;
        }
    }

    public float GetSnapValue()
    {
        return sliderSnapValues[sliderSnapValueIndex];
    }

}
