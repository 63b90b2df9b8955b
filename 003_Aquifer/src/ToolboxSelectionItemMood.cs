/*
 * Represents a mood (expression) entry in the toolbox, bound to one timeline track through
 * Initialize or SetTracks. That call must come before hovering, because the preview plays on the
 * stored track. When dropped, the entry finds the first character whose expression-track name
 * equals targetCharacter. If the first selected track object holds ExpressionData, that object is
 * deleted and a new one is created over the same start and stop times. Otherwise a new object is
 * created at the current timeline time. Hovering plays an expression preview and shows a labelled
 * box; leaving stops the preview and removes the box.
 */
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ToolboxSelectionItemMood : ToolboxSelectionItem, IPointerEnterHandler, IPointerExitHandler
{
    public ExpressionData expressionTrackData;
    /// <summary>
    /// Holds the stored track cast to ExpressionTrack; it is null when the track is of another
    /// type.
    /// </summary>
    private ExpressionTrack expressionTrack;

    /// <summary>
    /// Copied from the replaced object's track during a drop; nothing here reads it afterwards.
    /// </summary>
    private float snippetBuffer;
    public string targetCharacter;
    [SerializeField]
    public AnimationData animData;
    public void Initialize(TimelineTrack track)
    {
        SetTracks(track);
    }

    public void SetTracks(TimelineTrack track)
    {
        _timelineTrack = track;
        expressionTrack = track as ExpressionTrack;
    }
    public TimelineTrack GetTrack()
    {
        return _timelineTrack;
    }
    public override List<string> GetSearchTags()
    {
        return expressionTrackData.searchTags;
    }

    protected override void ItemWasDropped()
    {
        base.ItemWasDropped();
        Character curCharacter = null;
        // The break means only the first character whose name matches is used.
        foreach(Character character in Singleton<AquiferTimelineController>.Instance.Characters)
        {
            if(character.expressionTrack.characterTracksController.TrackCharacter.GetName().Equals(targetCharacter))
            {
                curCharacter = character;
                break;
            }
        }

        TrackObject selectedMood = null;
        // Only the first entry of the shared selection list is considered for replacement.
        if(TimelineTrack.selectedTrackObjects.Count != 0)
        {
            selectedMood = TimelineTrack.selectedTrackObjects[0];
        }

        if (selectedMood != null && selectedMood.GetDataObj() != null && selectedMood.GetDataObj() is ExpressionData)
        {
            Debug.Log("Replace mood track object - WIP");

            ExpressionData expressionData = (ExpressionData)selectedMood.GetDataObj();

            ExpressionTrack expression = selectedMood.GetTimelineTrack() as ExpressionTrack;
            snippetBuffer = expression.snippetBuffer;
            // The old object is removed through its track's delete-button handler before the
            // replacement is created.
            expression.OnDeleteButtonClick();

            // The mood hash is preferred; the mood name is used only when the hash is empty.
            if (expressionTrackData.moodHash.IsEmpty)
            {
                curCharacter.expressionTrack.CreateTrackObject(expressionTrackData.moodName, TrackObject.TimeToHandleConversion(selectedMood.Data.startTime), TrackObject.TimeToHandleConversion(selectedMood.Data.stopTime));
            }
            else
            {
                curCharacter.expressionTrack.CreateTrackObject(expressionTrackData.moodHash, TrackObject.TimeToHandleConversion(selectedMood.Data.startTime), TrackObject.TimeToHandleConversion(selectedMood.Data.stopTime));
            }
        } else
        {
            // The label is expected to start with the character name plus one separator character.
            // For example, "Bot Happy" with the name "Bot" has 4 characters removed, leaving
            // "Happy".
            string desiredTrackName = this.GetComponentInChildren<TextMeshProUGUI>().text;
            desiredTrackName = desiredTrackName.Remove(0, curCharacter.GetName().Length+1);

            // The new object spans five units from the current time; for example, from 12 to 17.
            float endTime = AquiferTimelineController.Instance.GetTime() + 5;

            curCharacter.expressionTrack.CreateTrackObject(desiredTrackName, TrackObject.TimeToHandleConversion(AquiferTimelineController.Instance.GetTime()), TrackObject.TimeToHandleConversion(endTime));
        }

        // Blendshapes are reset after either branch so no preview pose remains.
        AquiferTimelineController.Instance.ResetCharacterBlendshapes();
    }
    private GameObject currentPreview;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if(!AquiferTimelineController.Instance.IsPlaying && !AquiferTimelineController.Instance.IsPlaying)
        {
            AquiferTimelineController.Instance.ResetCharacterBlendshapes();

            // Uses expressionTrack, so it requires SetTracks to have been called with an
            // ExpressionTrack.
            expressionTrack.PlayAnimationPreview(expressionTrackData);

            currentPreview = Instantiate(previewPrefab, previewContainer);
            currentPreview.GetComponentInChildren<TextMeshProUGUI>().text = expressionTrackData.moodName;
            currentPreview.GetComponent<RectTransform>().offsetMin = new Vector2(0, 0);
            currentPreview.GetComponent<RectTransform>().offsetMax = new Vector2(0, 0);
            currentPreview.GetComponent<Image>().color = previewBoxColor;
        }

    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if(!AquiferTimelineController.Instance.IsPlaying)
        {
            // Ends the preview started on hover before the box is removed and blendshapes are
            // reset.
            expressionTrack.StopAnimationPreview();
            Destroy(currentPreview);
            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
        }
    }
}
