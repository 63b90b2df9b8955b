using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// When re-enabled, scrolls the content back so the highlighted item sits where the content was.
/// </summary>
public class SectionScrollManager : MonoBehaviour
{
    private void OnEnable()
    {
        StartCoroutine(WaitForSetup());
    }

    private IEnumerator WaitForSetup()
    {
        // Waits one physics step so child layout positions are settled before they are measured.
        yield return new WaitForFixedUpdate();
        //Get a reference to the Content Child's transform. We use this point to measure the distance of how far off
        //we are from the original position when we left the screen.
        Vector3 contentBeforeDisableLocation = transform.GetChild(0).transform.position;
        GameObject child = null;
        bool foundChildToScrollTo = false;

        //Loop through all the buttons to find the active selected child.
        foreach (TrackObjScrollPositionManager childside in GetComponentsInChildren<TrackObjScrollPositionManager>())
        {
            foreach (Button b in childside.GetComponentsInChildren<Button>())
            {
                // An item counts as selected when its button's normal colour has full red and it
                // is not named "Stand"; the last match wins.
                if (b.colors.normalColor.r == 1 && !b.name.Equals("Stand"))
                {
                    child = childside.gameObject;
                    foundChildToScrollTo = true;
                }
            }
        }
        if (foundChildToScrollTo)
        {
            //Reset the position of the Content child to what it should be using the currently selected item.
            var scrollManager = GetComponent<ScrollRect>();
            // The offset is the vertical gap between content and item, signed so the content moves
            // toward the item.
            float moveAmount = Mathf.Abs(contentBeforeDisableLocation.y - child.transform.position.y);
            if (contentBeforeDisableLocation.y < child.transform.position.y)
                moveAmount = -moveAmount;
            scrollManager.content.position = new Vector3(scrollManager.content.position.x, scrollManager.content.position.y + moveAmount, scrollManager.content.position.z);
        }
    }
}
