/*
 * When a dragged UI object is dropped on this area, snaps it here by copying this area's anchored
 * position.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DragDropArea : MonoBehaviour, IDropHandler
{

    public void OnDrop(PointerEventData eventData)
    {
        Debug.Log("OnDrop");

        if (eventData.pointerDrag != null)
        {
            eventData.pointerDrag.GetComponent<RectTransform>().anchoredPosition = GetComponent<RectTransform>().anchoredPosition;
        }
    }

}
