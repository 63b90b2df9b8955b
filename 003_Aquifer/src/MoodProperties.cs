using TMPro;
using UnityEngine;
using Aquifer.Flow;
using UnityEngine.UI;
using System.Collections;
using Aquifer.Flow.UI;
using Aquifer.BelvoLio.Studio.UI;

/// <summary>
/// Edits the start and stop times of a selected timeline track object through two text fields, and
/// can delete this panel.
/// </summary>
public class MoodProperties : MonoBehaviour
{
    public TextMeshProUGUI title;
    [SerializeField] Button delete;
    [SerializeField] TMP_InputField lowValueInput;
    [SerializeField] TMP_InputField highValueInput;

    public TrackObject trackObj;

    private void Awake()
    {
        delete.onClick.AddListener(() => DeleteMood());
        StartCoroutine(SetInputValues());
    }

    /// <summary>
    /// Takes the typed start time in seconds, clamps it to no earlier than the first selected track
    /// object's start, and converts it to a 0..1 fraction of the timeline length. Empty or
    /// non-numeric text changes nothing and the fields are shown again.
    /// </summary>
    public void SetLowValue(string value)
    {
        if (!float.TryParse(value, out float holder))
        {
            StartCoroutine(SetInputValues());
            return;
        }
        // Reads the first selected track object, so at least one object must be selected.
        if (holder < TimelineTrack.selectedTrackObjects[0].Data.startTime)
        {
            holder = TimelineTrack.selectedTrackObjects[0].Data.startTime;
        }
        trackObj.SetSliderValues(holder / Singleton<AquiferTimelineController>.Instance.TimelineLength, trackObj.Slider.HighValue);
        StartCoroutine(SetInputValues());
    }

    /// <summary>
    /// Mirrors SetLowValue: it clamps the typed stop time to no later than the first selected
    /// object's stop time, then converts it to a 0..1 fraction of the timeline length, keeping the
    /// current low value.
    /// </summary>
    public void SetHighValue(string value)
    {
        if (!float.TryParse(value, out float holder))
        {
            StartCoroutine(SetInputValues());
            return;
        }
        if (holder > TimelineTrack.selectedTrackObjects[0].Data.stopTime)
        {
            holder = TimelineTrack.selectedTrackObjects[0].Data.stopTime;
        }
        trackObj.SetSliderValues(trackObj.Slider.LowValue, holder / Singleton<AquiferTimelineController>.Instance.TimelineLength);
        StartCoroutine(SetInputValues());
    }


    /// <summary>
    /// Waits until the end of the frame, then clears both fields without firing their change
    /// events. If anything is selected, the placeholders show the track object's current start and
    /// stop times, so the values appear as hints.
    /// </summary>
    IEnumerator SetInputValues()
    {
        yield return new WaitForEndOfFrame();
        lowValueInput.SetTextWithoutNotify("");
        highValueInput.SetTextWithoutNotify("");

        if (TimelineTrack.selectedTrackObjects.Count == 0) { yield break; }

        (lowValueInput.placeholder).GetComponent<TextMeshProUGUI>().text = trackObj.Data.startTime.ToString();
        (highValueInput.placeholder).GetComponent<TextMeshProUGUI>().text = trackObj.Data.stopTime.ToString();
    }

    /// <summary>
    /// Destroy takes effect only at the end of the frame, so the panel is still active here and the
    /// layout refresh can run.
    /// </summary>
    public void DeleteMood()
    {
        Destroy(gameObject);
        if (isActiveAndEnabled)
        {
            Singleton<SelectedTrackObjPropertiesPanel>.Instance.UpdateLayouts(true);
        }
    }
}
