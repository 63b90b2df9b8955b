/*
 * Represents a face-capture entry in the toolbox. Dropping the entry adds a face track object to
 * each character whose track character name equals targetCharacter. While the timeline is stopped,
 * hovering resets blendshapes, shows a labelled preview box and plays faceAudio through the
 * AudioSource on previewContainer. If faceAudio is not yet loaded, the hover first loads it from
 * the WAV file at data.audioDataPath. Leaving the entry undoes the hover. UpdateItemName stops the
 * timeline and hands this item to the name editor as a pop-up.
 */
using System.Collections;
using System.IO;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

public class ToolboxSelectionItemFaceCapture : ToolboxSelectionItem, IPointerEnterHandler, IPointerExitHandler
{
    public FaceData data;
    public string faceCaptureName;

    public string targetCharacter;
    public float duration;

    public AudioClip faceAudio;

    public bool isDefault;

    public GameObject editButton;

    protected override void ItemWasDropped()
    {
        base.ItemWasDropped();
        // The loop has no break, so every matching character gets its own track object.
        foreach (Character character in Singleton<AquiferTimelineController>.Instance.Characters)
        {
            if (character.faceTrack.characterTracksController.TrackCharacter.name.Equals(targetCharacter))
            {
                character.faceTrack.CreateTrackObjectDesktop(data, duration, targetCharacter, false);
            }
        }
    }

    private GameObject currentPreview;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if(!AquiferTimelineController.Instance.IsPlaying)
        {
            // Only the latest preview is kept in currentPreview, and that is what OnPointerExit
            // destroys.
            currentPreview = Instantiate(previewPrefab, previewContainer);
            currentPreview.GetComponentInChildren<TextMeshProUGUI>().text = data.animationName;
            // Zero offsets place the preview's edges exactly on its anchors.
            currentPreview.GetComponent<RectTransform>().offsetMin = new Vector2(0, 0);
            currentPreview.GetComponent<RectTransform>().offsetMax = new Vector2(0, 0);
            currentPreview.GetComponent<Image>().color = previewBoxColor;
            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
            // Once a clip has loaded it stays in faceAudio, so later hovers skip the file read and
            // go straight to playback.
            if (faceAudio == null)
            {
                StartCoroutine(GetAudio(data));
            }
            else
            {
                StartCoroutine(DelayPreview());
            }
        }

    }

    private IEnumerator GetAudio(FaceData data)
    {
        Debug.Log("Loading preview audio");
        if (File.Exists(data.audioDataPath))
        {
            // Yielding the nested enumerator makes this coroutine wait until the clip request and
            // its assignment have finished.
            yield return GetFaceAudioClip(data.audioDataPath, data);
        }
        else
        {
            Debug.Log("Audio at " + data.audioDataPath + " can not be loaded!");
            yield return new WaitForEndOfFrame();
        }
    }
    private IEnumerator GetFaceAudioClip(string filePath, FaceData data, UnityAction<FaceData, TrackObject> callback = null)
    {
        AudioClip clip = null;
        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + filePath, AudioType.WAV))
        {
            yield return www.SendWebRequest();

            // On a network error, clip stays null, so faceAudio is reset to null and the next
            // hover tries the file again.
            if (www.isNetworkError)
                Debug.Log(www.error);
            else
                clip = DownloadHandlerAudioClip.GetContent(www);
            
            Debug.Log("Found AudioClip");
        }
        faceAudio = clip;
        StartCoroutine(DelayPreview());
    }
    private IEnumerator DelayPreview()
    {
        // Waits for the end of the current frame before putting faceAudio on the preview
        // AudioSource and playing it.
        yield return new WaitForEndOfFrame();
        previewContainer.GetComponent<AudioSource>().clip = faceAudio;
        previewContainer.GetComponent<AudioSource>().Play();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if(!AquiferTimelineController.Instance.IsPlaying)
        {
            // Stopping the shared AudioSource also silences a clip started by any earlier hover.
            previewContainer.GetComponent<AudioSource>().Stop();
            Destroy(currentPreview);
            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
        }
    }
    public void UpdateItemName()
    {
        AquiferTimelineController.Instance.Stop();
        // Registers this item as the one being renamed, shows the name editor and marks a pop-up
        // as open.
        ToolboxItemEdit.Instance.curItem = this;
        ToolboxItemEdit.Instance.editName.SetActive(true);
        AquiferTimelineController.Instance.popUpOpen = true;
    }
}
