/*
 * Draws second-by-second time labels along a UI timeline whose width follows the timeline
 * controller's pixel length. Each frame it resizes the rect and follows the tracked transform
 * horizontally. It also shows a warning object when the timeline exceeds thirty seconds. Ticks are
 * rebuilt only when the size changes. They are instantiated from a prefab and kept in a list so
 * Clear can destroy them before the next rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Aquifer.Flow;

public class TimeDisplay : MonoBehaviour
{
    private RectTransform timeline;
    public Transform followTrack;

    public GameObject tickPrefab;

    public GameObject ThirtySecondWarningText;

    private Vector2 previousSize;

    private List<GameObject> times = new List<GameObject>();

    void Awake()
    {
      
        timeline = GetComponent<RectTransform>();
        // Seeding with the current track width means ticks are not built until the size first
        // differs from this value.
        previousSize = new Vector2(AquiferTimelineController.Instance.GetTrackPixelLength(), timeline.sizeDelta.y);

    }

    // Update is called once per frame
    void Update()
    {
        if (AquiferTimelineController.Instance.TimelineLength > 30)
        {
            if (ThirtySecondWarningText != null)
            {
                ThirtySecondWarningText.SetActive(true);
            }

        }
        else
        {
            if (ThirtySecondWarningText != null)
            {
                ThirtySecondWarningText.SetActive(false);
            }
        }

        timeline.sizeDelta = new Vector2(AquiferTimelineController.Instance.GetTrackPixelLength(), timeline.sizeDelta.y);
        transform.position = new Vector3(followTrack.position.x, transform.position.y, transform.position.z);

        if(!timeline.sizeDelta.Equals(previousSize))
        {
            DisplayTimes();
            previousSize = timeline.sizeDelta;
        }
    }

    public void DisplayTimes()
    {
        Clear();

        float trackLengthInUnits = AquiferTimelineController.Instance.TimelineLength;

        float timeUnit = timeline.sizeDelta.x / trackLengthInUnits;
        // Makes one tick per whole second starting at 0: length 10 gives 11 ticks, and length 10.5
        // gives 12.
        for(int i = 0; i < trackLengthInUnits+1; i++)
        {
            GameObject newTick = Instantiate(tickPrefab, timeline);
            // Tick 0 sits at minus half the width, and each later tick moves right by one second's
            // worth of pixels.
            newTick.transform.localPosition = new Vector2(-(timeline.sizeDelta.x / 2) + (timeUnit * i), newTick.transform.localPosition.y);

            newTick.GetComponentInChildren<TextMeshProUGUI>().text = GetTimeString(i);

            times.Add(newTick);
        }
    }

    string GetTimeString(float time)
    {
        // For example, 75 gives "01:15", and values of 3600 or more wrap around.
        float minutes = Mathf.Floor((time % 3600) / 60);
        float seconds = (time % 3600) % 60;

        return minutes.ToString("00") +":"+seconds.ToString("00");
    }

    public void Clear()
    {
        foreach(GameObject time in times)
        {
            Destroy(time);
        }

        times.Clear();
    }

    
}
