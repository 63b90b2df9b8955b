/*
 * Fills the toolbox with the body animations for one body track each time the toolbox panel
 * refreshes. Initialize must supply the track before a refresh arrives, because the refresh
 * handler reads the track's character controller. The character's own animations are added first,
 * then the shared ones.
 */
using System;
using Aquifer.BelvoLio.Studio.UI;
using UnityEngine;

namespace Aquifer.Flow.UI
{
    /// <summary>
    /// Fill toolbox section with animations
    /// </summary>
    public class BodyTrackToolboxMenu : MonoBehaviour, IBodyTrackMenu
    {
        private BodyTrack _bodyTrack;
        private CharacterTracksController _characterTracksController;

        private void Awake()
        {
            ToolboxSelectionPanel.Instance.OnToolboxRefreshed += OnToolboxRefreshed;
        }

        private void OnDestroy()
        {
            ToolboxSelectionPanel.Instance.OnToolboxRefreshed -= OnToolboxRefreshed;
        }

        /// <summary>
        /// Stores the track and its controller. PopulateBodyAnimationsToolbox reads both, so a
        /// refresh before this call would find no controller.
        /// </summary>
        public void Initialize(BodyTrack bodyTrack)
        {
            _bodyTrack = bodyTrack;
            _characterTracksController = bodyTrack.characterTracksController;
        }

        private void OnToolboxRefreshed()
        {
            PopulateBodyAnimationsToolbox();
        }

        /// <summary>
        /// Set up the animations to display in the toolbox
        /// </summary>
        private void PopulateBodyAnimationsToolbox()
        {
            foreach (AnimationData data in _characterTracksController.TrackCharacter.AnimData)
            {
                ToolboxSelectionPanel.Instance.AddBodyAnim(data.animationName, data, _bodyTrack);
            }

            // Shared animations are added only when the character opts in. Any animation whose
            // animationName is listed in ExcludedSharedAnimations is skipped, so exclusion goes by
            // name.
            if (_characterTracksController.TrackCharacter.UsesAquiferSharedAnimations)
                foreach (SharedAnimationData data in AddressablesLoader.sharedAnimData)
                {
                    foreach (AnimationData animData in data.Animations)
                    {
                        if (!_characterTracksController.TrackCharacter.ExcludedSharedAnimations.Contains(animData.animationName))
                            ToolboxSelectionPanel.Instance.AddBodyAnim(animData.animationName, animData, _bodyTrack);
                    }
                }
        }
    }
}
