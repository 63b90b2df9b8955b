/*
 * Toolbox entry for a body animation tied to one character. While the timeline is stopped,
 * hovering previews the clip on the body track and shows a labelled preview box, and leaving stops
 * the clip and removes the box. Dropping adds a track object with the animation data for the
 * target character. Smart animations get their own colours, and those with blackboard entries also
 * show the smart and beta icons.
 */
using System;
using System.Collections.Generic;
using Aquifer;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Aquifer.BelvoLio.Studio.UI
{
    public class ToolboxSelectionItemBodyAnim : ToolboxSelectionItem, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        public Aquifer.Flow.AnimationData animData;

        [SerializeField]
        public Character targetCharacter;

        BodyTrack _bodyTrack;
        GameObject currentPreview;

        [SerializeField] private GameObject smartAnimationIcon;
        [SerializeField] private Color smartAnimationColor;
        [SerializeField] private Color smartAnimationBackgroundColor;

        
        /// <summary>
        /// True only when animData exists and carries a smart animation; the null-conditional stops
        /// a missing animData from throwing here.
        /// </summary>
        bool isSmartAnimation => animData?.smartAnimation != null;

        /// <summary>
        /// Plain animations are left with the colours already on the images, and this method only
        /// turns icons on, never off.
        /// </summary>
        public void UpdateVisuals(){
            if(isSmartAnimation){
                borderImage.color = smartAnimationColor;
                backgroundImage.color = smartAnimationBackgroundColor;
                thumbnailPlaceholderImage.color = smartAnimationColor;
                if(animData.smartAnimation.HasBlackboardEntries()){
                    smartAnimationIcon.SetActive(true);
                    SetBetaIcon(true);
                }
            }
        }

        #region Track items

        public new void Initialize(TimelineTrack track)
        {
            SetTracks(track);
            UpdateVisuals();
        }
        public override List<string> GetSearchTags()
        {
            return animData.searchTags;
        }

        public void SetTracks(TimelineTrack track)
        {
            _timelineTrack = track;
            // A track that is not a BodyTrack leaves _bodyTrack null, which ItemWasDropped then
            // resolves by a character lookup.
            _bodyTrack = track as BodyTrack;
            UpdateVisuals();
        }

        public Aquifer.Flow.UI.TimelineTrack GetTrack()
        {
            return _timelineTrack;
        }

        #endregion

        protected override void ItemWasDropped()
        {
            base.ItemWasDropped();
            // With no body track set, characters are matched by name; the loop does not break, so
            // the last match is kept, and it is cached for later drops.
            if (_bodyTrack == null)
            {
                foreach (Character c in AquiferTimelineController.Instance.Characters)
                {
                    if (c.bodyTrack.characterTracksController.TrackCharacter.name.Equals(targetCharacter.name))
                    {
                        _bodyTrack = c.bodyTrack;
                    }
                }
            }
            _bodyTrack.CreateTrackObjectDesktop(animData, targetCharacter);
            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
        }

        #region mouse events

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Preview is skipped during playback, so hovering does not drive the body track while
            // the timeline plays.
            if (!AquiferTimelineController.Instance.IsPlaying)
            {
                AquiferTimelineController.Instance.ResetCharacterBlendshapes();
                // Blendshapes are reset before the preview starts, and this needs _bodyTrack to be
                // set by Initialize, SetTracks or an earlier drop.
                _bodyTrack.PlayAnimationPreview(animData);
                currentPreview = Instantiate(previewPrefab, previewContainer);
                currentPreview.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = animData.animationName;
                // Zeroing both offsets stretches the preview box to fill the area between its
                // anchors in the container.
                currentPreview.GetComponent<RectTransform>().offsetMin = new Vector2(0f, 0f);
                currentPreview.GetComponent<RectTransform>().offsetMax = new Vector2(0f, 0f);
                currentPreview.GetComponent<UnityEngine.UI.Image>().color = previewBoxColor;
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Cleanup uses the same play check as entry, so if playback started during the hover,
            // the preview and its box are left in place.
            if (!AquiferTimelineController.Instance.IsPlaying)
            {
                _bodyTrack.StopAnimationPreview();
                Destroy(currentPreview);
                AquiferTimelineController.Instance.ResetCharacterBlendshapes();
            }
        }
        #endregion
    }
}
