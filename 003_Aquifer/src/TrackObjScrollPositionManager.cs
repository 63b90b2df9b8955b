/*
 * When enabled, waits one fixed-update step, then picks the last child Button whose normal color
 * has a red value of exactly 1 and is not named "Stand". It shifts the ScrollRect content
 * horizontally by the distance between this object and that button.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TrackObjScrollPositionManager : MonoBehaviour
{
    private void OnEnable()
    {
        StartCoroutine(WaitForSetup());
    }

    IEnumerator WaitForSetup()
    {
        yield return new WaitForFixedUpdate();

        Vector3 currentPos = transform.position;

        GameObject chosenObj = null;
        bool hasParent = false;
        foreach(Button button in GetComponentsInChildren<Button>())
        {
            if(button.colors.normalColor.r == 1 && !button.name.Equals("Stand"))
            {
                chosenObj = button.gameObject;
                hasParent = true;
            }
        }

        if(hasParent)
        {
            ScrollRect contentParent = GetComponent<ScrollRect>();

            float offset = Mathf.Abs(currentPos.x - chosenObj.transform.position.x);

            // A button to the right gives a negative shift; for example, this object at x 100 and
            // the button at 160 move the content by -60.
            if(currentPos.x < chosenObj.transform.position.x)
            {
                offset = -offset;
            }

            contentParent.content.position = new Vector3(contentParent.content.position.x + offset, contentParent.content.position.y, contentParent.content.position.z);
        }
    }
}
