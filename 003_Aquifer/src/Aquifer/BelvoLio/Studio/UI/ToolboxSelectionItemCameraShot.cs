/*
 * Toolbox entry for one camera shot, picked by a pair of indices into CameraMgr's camera assets.
 * Dropping adds the shot to the timeline's camera track, using the loaded kit's default
 * depth-of-field setting when kit data is loaded. Hovering starts a coroutine that forces the shot
 * onto the view and replays moving shots in a loop. Leaving restores the timeline view, removes
 * the preview box and stops the coroutine.
 */
using System.Collections;
using Aquifer;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Aquifer.BelvoLio.Studio.UI
{
    public class ToolboxSelectionItemCameraShot : ToolboxSelectionItem, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// The x value picks the camera asset and y picks the entry in its CamData; both are
        /// truncated to int, so (2, 3) reads CameraAssets[2].CamData[3].
        /// </summary>
        public Vector2 cameraShotVecIndex;

        CameraTrackBase _cameraTrackBase;

        GameObject currentPreview;

        #region Camera Shot

        protected override void ItemWasDropped()
        {
            if (_cameraTrackBase == null)
            {
                // The timeline's camera track is fetched on the first drop and reused on later
                // ones.
                _cameraTrackBase = (CameraTrackBase)AquiferTimelineController.Instance.cameraTrack;
            }
            if(AssetLoader.Instance.LoadedKitRuntimeData != null){
                _cameraTrackBase.AddCameraTrackData(cameraShotVecIndex,
                    dof: AssetLoader.Instance.LoadedKitRuntimeData.shouldDefaultDofOn);
            }else{
                // With no loaded kit data, the overload without the dof argument is used.
                _cameraTrackBase.AddCameraTrackData(cameraShotVecIndex);
            }
            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
        }

        #endregion

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!AquiferTimelineController.Instance.IsPlaying)
            {
                PlayPreview();
            }
        }

        private void PlayPreview()
        {
            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
            StartCoroutine(DelayPreview());
        }

        private IEnumerator DelayPreview()
        {
            // The shot is not read or shown until the frame after the blendshape reset in
            // PlayPreview has finished.
            yield return new WaitForEndOfFrame();
            var cameraDataList = CameraMgr.Instance.CameraAssets[(int)cameraShotVecIndex.x].CamData;
                var tempCamData = cameraDataList[(int)cameraShotVecIndex.y];

                // The box is built once per hover, and the replays started by PlayPreview reuse
                // it.
                if (!currentPreview)
                {
                    currentPreview = Instantiate(previewPrefab, previewContainer);
                    currentPreview.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = tempCamData.cameraName;
                    currentPreview.GetComponent<RectTransform>().offsetMin = new Vector2(0f, 0f);
                    currentPreview.GetComponent<RectTransform>().offsetMax = new Vector2(0f, 0f);
                    currentPreview.GetComponent<UnityEngine.UI.Image>().color = previewBoxColor;
                }

                // FPS and dolly shots are animated: the timer grows by each frame's time until it
                // reaches the duration, then PlayPreview starts the coroutine again, so a 2 s shot
                // replays about every 2 s while the pointer stays on it.
                if (tempCamData is FPSCameraData || tempCamData is DollyTrackCameraData)
                {
                    float timer = 0f;
                    float duration = tempCamData.duration;
                    do
                    {
                        
                        timer += Time.deltaTime;
                        CameraMgr.Instance.ForceShowCamera(tempCamData, duration, timer);
                        yield return null;
                    } while (timer < duration);

                    PlayPreview();
                }
                else
                {
                    // Any other shot is shown once as a still, with time and duration both set to
                    // 1.
                    CameraMgr.Instance.ForceShowCamera(tempCamData, 1f, 1f);
                }
            
        }

        /// <summary>
        /// This is here to go back to scene view camera when done with a preview
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            // Cleanup runs only when the timeline is not playing, matching the check on entry.
            if (!AquiferTimelineController.Instance.IsPlaying)
            {
                AquiferTimelineController.Instance.OnUpdateTrack(true);
                Destroy(currentPreview);
                // Clearing the reference lets the next hover's DelayPreview build a new box, and
                // StopAllCoroutines ends any looping replay.
                currentPreview = null;
                AquiferTimelineController.Instance.ResetCharacterBlendshapes();
                StopAllCoroutines();
            }
        }
    }
}
