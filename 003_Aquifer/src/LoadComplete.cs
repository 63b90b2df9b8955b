/*
 * Hides the loading panel when loading finishes and resets its opacity and the blocker's alpha,
 * ready for the next load.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class LoadComplete : MonoBehaviour
{
    public GameObject loadingPanel;
    public Image blocker;
    public void LoadingComplete()
    {
        loadingPanel.SetActive(false);
        Reset();
    }


    public void Reset()
    {
        loadingPanel.GetComponent<CanvasGroup>().alpha = 1f;
        blocker.color = new Color(blocker.color.r, blocker.color.g, blocker.color.b, 255);
    }
}
