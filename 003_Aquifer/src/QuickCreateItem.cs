/*
 * One entry in the quick-create list. SetDataAndDescription asks QuickCreateManager for track data
 * matching the requested toolbox item names. On a match it highlights itself and auto-previews the
 * animation on the target character; otherwise it shows a warning and destroys itself. Hovering
 * replays the preview, and leaving stops it. AddToScene passes the found tracks and character back
 * to the manager.
 */
using Aquifer.Flow;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class QuickCreateItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private TMP_Text descriptionText;

    /// <summary>
    /// Filled by SetDataAndDescription and reused by hover previews and AddToScene.
    /// </summary>
    List<string> aIStrings = new List<string>();
    List<FlowTrackData> trackDatas = new List<FlowTrackData>();
    Character targetCharacter;

    private void Start()
    {
    }

    private void Update()
    {
    }

    public void SetDataAndDescription(string description, List<string> toolboxItemNames)
    {
        descriptionText.text = description;
        aIStrings = toolboxItemNames;

        // On success, the out parameters replace trackDatas and targetCharacter for this item.
        if (QuickCreateManager.Instance.FindToolboxData(aIStrings, out trackDatas, out targetCharacter))
        {
            GetComponent<Image>().enabled = true;
            float maxDuration = Singleton<Aquifer.Flow.AquiferTimelineController>.Instance.PreviewAnimation(targetCharacter, trackDatas);
            // The auto preview is stopped after four times the preview length. For example, a
            // length of 2.5 seconds stops it after 10 seconds.
            StartCoroutine(StopAutoPreviewAfterDelay(maxDuration * 4));
            QuickCreateManager.Instance.SetWarningText("This is an experimental feature and may not give you the exact results you are looking for--but we are working to quickly improve it.");
        }
        else
        {
            QuickCreateManager.Instance.SetWarningText("At this time we cannot animate your request. This is an experimental feature and may not give you the exact results you are looking for--but we are working to quickly improve it.");
            // The entry is removed from the manager's list before destruction, so the list holds
            // no destroyed object.
            QuickCreateManager.Instance.instantiatedQuickCreateItems.Remove(this.gameObject);
            Destroy(this.gameObject);
        }
    }

    public void AddToScene()
    {
        QuickCreateManager.Instance.AddToSceneButtonClicked(trackDatas, targetCharacter);
    }

    private void OnDisable()
    {
        // The highlight image is turned off whenever the item is disabled or enabled.
        GetComponent<Image>().enabled = false;
    }

    private void OnEnable()
    {
        GetComponent<Image>().enabled = false;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // While the timeline reports a preview in progress, hovering does nothing, including
        // during this item's own auto preview.
        if (Singleton<Aquifer.Flow.AquiferTimelineController>.Instance.previewing)
        {
            return;
        }
        Singleton<Aquifer.Flow.AquiferTimelineController>.Instance.Stop();
        GetComponent<Image>().enabled = true;
        Singleton<Aquifer.Flow.AquiferTimelineController>.Instance.PreviewAnimation(targetCharacter, trackDatas);
        mouseOverEntered = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        GetComponent<Image>().enabled = false;
        Singleton<Aquifer.Flow.AquiferTimelineController>.Instance.Stop();
        // After stopping, the timeline is asked to update its tracks with true.
        Singleton<Aquifer.Flow.AquiferTimelineController>.Instance.OnUpdateTrack(true);
        mouseOverEntered = false;
        // Marks the auto preview as stopped, so the pending delayed coroutine does nothing after a
        // hover exit.
        autoPreviewStopped = true;
    }

    public bool autoPreviewStopped = false;
    bool mouseOverEntered = false;

    IEnumerator StopAutoPreviewAfterDelay(float duration)
    {
        yield return new WaitForSeconds(duration);

        // Acts only if the pointer is not over the item and no exit has occurred. The timeline is
        // stopped only if it is still previewing.
        if(!mouseOverEntered && !autoPreviewStopped)
        {
            GetComponent<Image>().enabled = false;
            if (Singleton<Aquifer.Flow.AquiferTimelineController>.Instance.previewing)
            {
                Singleton<Aquifer.Flow.AquiferTimelineController>.Instance.Stop();
                Singleton<Aquifer.Flow.AquiferTimelineController>.Instance.OnUpdateTrack(true);
            }
        }
    }
}
