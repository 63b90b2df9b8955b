/*
 * Toolbox entry for an emote: hovering previews its expression animation, and dropping places an
 * emote object on a character's expression track. A drop finds the character whose track character
 * name equals targetCharacter. If the first selected track object already holds EmoteData, the
 * drop replaces it and reuses its start, and also its end for variable-length emotes; otherwise it
 * inserts a new emote at the playhead. Hover handlers use expressionTrack, so Initialize,
 * SetTracks or an earlier drop must set it first. Character blendshapes are reset after each drop
 * and around each preview.
 */
using System.Collections.Generic;
using Aquifer.Flow.UI;
using Aquifer.BelvoLio.Studio.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Aquifer.Flow
{
    public class ToolboxSelectionItemEmote : ToolboxSelectionItem, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Emote asset placed by this item; it supplies the search tags, duration, fixed-length
        /// flag and preview name.
        /// </summary>
        public EmoteData modifierTrackData;
        /// <summary>
        /// Compared against each character's GetName() on drop to choose which character receives
        /// the emote.
        /// </summary>
        public string targetCharacter;

        private ExpressionTrack expressionTrack;
        /// <summary>
        /// Preview label created on pointer enter and destroyed on pointer exit.
        /// </summary>
        private GameObject currentPreview;

        public void Initialize(TimelineTrack track)
        {
            SetTracks(track);
        }

        public override List<string> GetSearchTags()
        {
            return modifierTrackData.searchTags;
        }

        public void SetTracks(TimelineTrack track)
        {
            // expressionTrack stays null when the given track is not an ExpressionTrack;
            // ItemWasDropped then looks one up by character.
            _timelineTrack = track;
            expressionTrack = track as ExpressionTrack;
        }

        public TimelineTrack GetTrack()
        {
            return _timelineTrack;
        }

        protected override void ItemWasDropped()
        {
            base.ItemWasDropped();
            // The first character whose track character name equals targetCharacter is the one
            // used below.
            Character targetCharacter_ = null;
            foreach (Character character in AquiferTimelineController.Instance.Characters)
            {
                if (character.expressionTrack.characterTracksController.TrackCharacter.GetName().Equals(targetCharacter))
                {
                    targetCharacter_ = character;
                    break;
                }
            }

            // Falls back to the matched character's own expression track, this time comparing
            // Unity object names rather than GetName().
            if (expressionTrack == null)
            {
                foreach (Character character in AquiferTimelineController.Instance.Characters)
                {
                    if (character.expressionTrack.characterTracksController.TrackCharacter.name.Equals(targetCharacter_.name))
                    {
                        expressionTrack = character.expressionTrack;
                        break;
                    }
                }
            }


            TrackObject trackObject_ = null;

            // Only the first selected object is considered; an empty selection goes to the insert
            // branch below.
            if (TimelineTrack.selectedTrackObjects.Count != 0)
            {
                trackObject_ = TimelineTrack.selectedTrackObjects[0];
            }


            if (trackObject_ != null && trackObject_.GetDataObj() != null && trackObject_.GetDataObj() is EmoteData)
            {
                // Slider values are fractions of the timeline, so multiplying by TimelineLength
                // gives seconds: LowValue 0.25 on a 40 s timeline puts the playhead at 10 s.
                AquiferTimelineController.Instance.SetPlayheadTime(trackObject_.Slider.LowValue * AquiferTimelineController.Instance.TimelineLength);

                float startTime = trackObject_.Slider.LowValue;
                float endTime = 0;

                if (modifierTrackData.fixedLength)
                {
                    // defaultTrackDuration is in seconds, so it is divided by TimelineLength to
                    // stay in slider units: 0.25 + 4/40 = 0.35.
                    endTime = startTime + (modifierTrackData.defaultTrackDuration / AquiferTimelineController.Instance.TimelineLength);
                }
                else
                {
                    endTime = trackObject_.Slider.HighValue;
                }

                // The old object is removed before the new emote is created over the same span.
                trackObject_.Delete(true, true);
                targetCharacter_.expressionTrack.CreateTrackObjectEmote(null, modifierTrackData, startTime, endTime);

            }
            else
            {
                // The insert path works in seconds and converts both ends to handle units with
                // TimeToHandleConversion.
                float startTime = AquiferTimelineController.Instance.GetTime();
                float endTime = startTime + modifierTrackData.defaultTrackDuration;
                targetCharacter_.expressionTrack.CreateTrackObjectEmote(null, modifierTrackData, TrackObject.TimeToHandleConversion(AquiferTimelineController.Instance.GetTime()), TrackObject.TimeToHandleConversion(endTime));
            }

            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hover previews are skipped entirely while the timeline is playing.
            if (AquiferTimelineController.Instance.IsPlaying) return;
            if (!AquiferTimelineController.Instance.IsPlaying)
            {
                // Blendshapes are reset first so earlier preview or playback state does not mix
                // into this preview.
                AquiferTimelineController.Instance.ResetCharacterBlendshapes();
                expressionTrack.PlayAnimationPreview(modifierTrackData);
                currentPreview = Instantiate(previewPrefab, previewContainer);
                currentPreview.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = modifierTrackData.DisplayName;
                // Zero offsets make the preview's edges match its anchors inside previewContainer.
                currentPreview.GetComponent<RectTransform>().offsetMin = new Vector2(0, 0);
                currentPreview.GetComponent<RectTransform>().offsetMax = new Vector2(0, 0);


                currentPreview.GetComponent<UnityEngine.UI.Image>().color = previewBoxColor;
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (AquiferTimelineController.Instance.IsPlaying) return;
            if (!AquiferTimelineController.Instance.IsPlaying)
            {
                // Undoes the enter preview: stops the animation, removes the label and resets
                // blendshapes.
                expressionTrack.StopAnimationPreview();
                Destroy(currentPreview);
                AquiferTimelineController.Instance.ResetCharacterBlendshapes();
            }
        }
    }
}
