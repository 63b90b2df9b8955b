/*
 * Toolbox entry that, when dropped, adds its AudioData clip to the timeline's audio track. Its
 * pointer enter and exit handlers only check whether the timeline is playing and do nothing else.
 */
using Aquifer.Flow.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Aquifer.Flow.Audio
{
    public class ToolboxSelectionItemAudio : Aquifer.BelvoLio.Studio.UI.ToolboxSelectionItem, IPointerEnterHandler, IPointerExitHandler
    {
        private AudioTrack _audioTrack;
        public AudioData data;

        public string clipName;

        protected override void ItemWasDropped()
        {
            base.ItemWasDropped();

            // Cached after the first drop, so later drops skip the controller lookup.
            if (_audioTrack == null)
                _audioTrack = AquiferTimelineController.Instance.audioTrack;

            _audioTrack.CreateTrackObjectDesktop(data, false, -1f);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (AquiferTimelineController.Instance.IsPlaying) return;
            if (AquiferTimelineController.Instance.IsPlaying) return;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (AquiferTimelineController.Instance.IsPlaying) return;
        }
    }
}
