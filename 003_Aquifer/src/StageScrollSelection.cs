/*
 * Carousel entry that shows selection by scaling its mask to full size and enabling the optional
 * highlight, and shows deselection by shrinking the mask to 80% and hiding the highlight.
 */
using UnityEngine;
using UnityEngine.UI;

public class StageScrollSelection : MonoBehaviour
{
    public Image mask;
    public Image image;
    public Image highlight;
    public Text text;
    Vector3 fullSize = Vector3.one;
    Vector3 smallSize = new Vector3(0.8f, 0.8f, 1.0f);

    public void Select()
    {
        mask.transform.localScale = fullSize;
        if(highlight != null)
            highlight.enabled = true;
    }

    public void Deselect()
    {
        mask.transform.localScale = smallSize;
        if (highlight != null)
            highlight.enabled = false;
    }
}
