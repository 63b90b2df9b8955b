/*
 * Swaps the Image sprite to a pause icon while the timeline controller reports it is playing and a
 * play icon otherwise. It refreshes on Start and on each play-state change event it is subscribed
 * to while enabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Aquifer.Flow
{
    public class PlayButton : MonoBehaviour
    {

        /************************************************************************/
        #region Inspector Fields 

        [SerializeField] private Image playImage;
        [SerializeField] private Sprite playSprite;
        [SerializeField] private Sprite pauseSprite;

        #endregion

        /// <summary>
        /// Read from the singleton on each access, so ShowDisplay always reflects the controller's
        /// current state.
        /// </summary>
        private bool isPlaying => Singleton<AquiferTimelineController>.Instance.IsPlaying;

        void Start()
        {
            ShowDisplay();
        }
        private void OnEnable()
        {
            // The event is static, so the handler is removed in OnDisable to stop disabled or
            // destroyed buttons from being called.
            AquiferTimelineController.OnPlayStateChange += onPlayStateChangeHandler;
        }
        private void OnDisable()
        {
            AquiferTimelineController.OnPlayStateChange -= onPlayStateChangeHandler;
        }

        public void ShowDisplay()
        {
            if (isPlaying)
            {
                playImage.sprite = pauseSprite;
            }
            else
            {
                playImage.sprite = playSprite;
            }
        }

        private void onPlayStateChangeHandler()
        {
            ShowDisplay();
        }


    }
}
