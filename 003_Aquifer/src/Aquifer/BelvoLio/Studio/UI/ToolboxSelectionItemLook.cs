/*
 * Toolbox entry holding look track data for one character. Initialize binds it to a look track and
 * applies the fixed look colours. While the timeline is stopped, hovering previews the data on
 * that track with a labelled box, and leaving stops the preview. Dropping passes the data to
 * CreateOrReplaceTrackObject on the character's look track.
 */
using System;
using System.Collections.Generic;
using Aquifer;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Aquifer.BelvoLio.Studio.UI
{
    public class ToolboxSelectionItemLook : ToolboxSelectionItem, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        public LookTrackData lookTrackData;

        [SerializeField]
        public Character targetCharacter;

        [SerializeField] private Color lookColor;
        [SerializeField] private Color lookBackgroundColor;

        LookTrack _lookTrack;

        GameObject curPreview;

        #region Track items

        /// <summary>
        /// Hides the base Initialize; SetTracks already applies the visuals, so they are set twice
        /// on this path.
        /// </summary>
        public new void Initialize(TimelineTrack track)
        {
            SetTracks(track);
            UpdateVisuals();
        }

        public void SetTracks(TimelineTrack track)
        {
            _timelineTrack = track;
            // A track that is not a LookTrack leaves _lookTrack null until a drop looks it up.
            _lookTrack = track as LookTrack;
            UpdateVisuals();
        }

        /// <summary>
        /// Unlike the body animation entry, these colours are applied to every look item without
        /// any condition.
        /// </summary>
        public void UpdateVisuals()
        {
            borderImage.color = lookColor;
            backgroundImage.color = lookBackgroundColor;
            thumbnailPlaceholderImage.color = lookColor;
        }

        public Aquifer.Flow.UI.TimelineTrack GetTrack()
        {
            return _timelineTrack;
        }

        #endregion

        protected override void ItemWasDropped()
        {
            base.ItemWasDropped();
            // The lookup matches by character name without breaking, so the last matching
            // character's look track is kept and reused on later drops.
            if (_lookTrack == null)
            {
                foreach (Character c in AquiferTimelineController.Instance.Characters)
                {
                    if (c.lookTrack.characterTracksController.TrackCharacter.name.Equals(targetCharacter.name))
                    {
                        _lookTrack = c.lookTrack;
                    }
                }
            }
            _lookTrack.CreateOrReplaceTrackObject(lookTrackData, targetCharacter);
            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
        }

        #region mouse events

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!AquiferTimelineController.Instance.IsPlaying)
            {
                AquiferTimelineController.Instance.ResetCharacterBlendshapes();
                // This needs _lookTrack to be set by Initialize, SetTracks or an earlier drop.
                _lookTrack.PlayAnimationPreview(lookTrackData);
                curPreview = Instantiate(previewPrefab, previewContainer);
                curPreview.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = lookTrackData.displayName;
                curPreview.GetComponent<RectTransform>().offsetMin = new Vector2(0f, 0f);
                curPreview.GetComponent<RectTransform>().offsetMax = new Vector2(0f, 0f);
                curPreview.GetComponent<UnityEngine.UI.Image>().color = previewBoxColor;
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!AquiferTimelineController.Instance.IsPlaying)
            {
                // Skipped during playback, like the entry handler, so a hover that spans the start
                // of playback leaves its preview box behind.
                _lookTrack.StopAnimationPreview();
                Destroy(curPreview);
                AquiferTimelineController.Instance.ResetCharacterBlendshapes();
            }
        }

        #endregion

        /// <summary>
        /// Returns the data's own list reference, so changes a caller makes to it also change
        /// lookTrackData.
        /// </summary>
        public override List<string> GetSearchTags()
        {
            return lookTrackData.searchTags;
        }
    }
}
