/*
 * A pointer press on this zone clears the timeline track selection by calling DeSelectAll on the
 * first selected track, if there is one.
 */
using Aquifer.Flow.UI;
using UnityEngine;
using UnityEngine.EventSystems;

public class DeselectZone : MonoBehaviour, IPointerDownHandler
{
    public void OnPointerDown(PointerEventData eventData)
    {
        if (TimelineTrack.selectedTracks.Count != 0)
        {
            TimelineTrack.selectedTracks[0].DeSelectAll();
        }
    }
}
