/*
 * Connects the desktop camera track to the toolbox and properties panels and fills the toolbox
 * with one entry for each camera preset. Each entry is keyed by a Vector2 of (asset index, preset
 * index). GenerateAudioFirstCameraTracks groups presets by tag, asks a camera tag state machine
 * for a timed sequence of presets, and turns that sequence into back-to-back clips through
 * AddCameraTrackData. Awake subscribes to the toolbox refresh event and OnDestroy removes that
 * handler, so the two must stay paired.
 */
using Aquifer.BelvoLio.Studio;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Aquifer.BelvoLio.Studio.UI;

namespace Aquifer.Flow.UI
{
    public class CameraTrackDesktop : CameraTrackBase
    {
        protected override void Awake()
        {
            base.Awake();
            // in order to be able to call PopulateToolboxCameraShots we need to setup a UnityAction, Action is not supported
            Singleton<ToolboxSelectionPanel>.Instance.OnToolboxRefreshed += ToolboxRefreshed;
            Singleton<SelectedTrackObjPropertiesPanel>.Instance.RegisterCameraTrack(this);
            trackButton.gameObject.SetActive(false);

            // The lambda reads TrackCharacter and ClipEndTime when the button is clicked, not when
            // Awake runs, so it picks up later changes to either.
            reseedButton.onClick.AddListener(() => {
                // The reseed regenerates only the camera tracks; body, face and expression
                // tracks are kept.
                FindObjectOfType<AutoGenerateTrack>(true).RegenerateTracks(
                GenerateBodyTrack: false,
                RegenerateFaceTrack: false,
                GenerateExpressionTrack: false,
                GenerateCameraTrack: true,
                character: characterTracksController.TrackCharacter,
                clipLength: Singleton<AquiferTimelineController>.Instance.ClipEndTime);
            });
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The singleton is tested before unsubscribing, so teardown still works when the panel
            // instance tests false.
            if (Singleton<ToolboxSelectionPanel>.Instance)
                Singleton<ToolboxSelectionPanel>.Instance.OnToolboxRefreshed -= ToolboxRefreshed;
        }

        private void ToolboxRefreshed()
        {
            PopulateToolboxCameraShots();
        }

        private void PopulateToolboxCameraShots()
        {
            Debug.Log($"{nameof(CameraTrackDesktop)}::{nameof(PopulateToolboxCameraShots)}");

            for (int m = 0; m < Singleton<CameraMgr>.Instance.CameraAssets.Count; m++)
            {
                for (int cam = 0; cam < Singleton<CameraMgr>.Instance.CameraAssets[m].CamData.Count; cam++)
                {
                    string camDataName = Singleton<CameraMgr>.Instance.CameraAssets[m].CamData[cam].cameraName;
                    // AddCameraTrackData(Vector2, ...) casts this same (m, cam) pair back to ints
                    // to look up and clone the preset.
                    Singleton<ToolboxSelectionPanel>.Instance.AddCameraShot(camDataName, new Vector2(m, cam));
                }
            }
        }

        // MA.D.A.1 - Add support for generating camera track states
        public void GenerateAudioFirstCameraTracks(float recordtime, Mood mood, List<CharacterEyeLockData> eyeLockData = null, bool? dof = null, List<TagStateMachine.DurationObject> existingTrackDurations = null)
        {
            // Clips are added through whichever CameraTrackBase FindObjectOfType returns, not
            // necessarily through this instance.
            CameraTrackBase cameraTrackBase = FindObjectOfType<CameraTrackBase>();

            // A non-positive length returns before any state machine or clip is created.
            if (recordtime <= 0.0f)
            {
                Debug.Log("invalid time!");
                return;
            }

            if (mood == null)
            {
                Debug.LogError("No mood when generating scene wizard camera track");
                return;
            }

            CameraTagStateMachine loadedCamStateMachine = AssetLoader.Instance.LoadedFlowData.CameraStateMachine;

            // if no state machine was pre-loaded, create a temp one
            bool createdTemporaryStateMachine = false;
            if (loadedCamStateMachine == null)
            {
                // A state machine created here is destroyed at the end of the method, so it does
                // not outlive this call.
                loadedCamStateMachine = ScriptableObject.CreateInstance<CameraTagStateMachine>();
                loadedCamStateMachine.SetUpBasic(null, true);

                createdTemporaryStateMachine = true;
            }

            Dictionary<int, List<TagStateMachine.DurationObject>> camTags = new Dictionary<int, List<TagStateMachine.DurationObject>>();

            try
            {
                // One empty list is seeded for each CameraTags option index from 0 to count-1, so
                // tags that no preset uses still have a key. If this loop throws, the error is
                // only logged, and the loop below still adds keys on demand.
                for (int i = 0; i < EnumeratedStringManager.Instance.GetOptionCountForCategory("CameraTags"); i++)
                {
                    camTags.Add(i, new List<TagStateMachine.DurationObject>());
                }
            }
            catch (Exception e)
            {
                Debug.Log(e);
            }

            for (int m = 0; m < Singleton<CameraMgr>.Instance.CameraAssets.Count; m++)
            {
                for (int cam = 0; cam < Singleton<CameraMgr>.Instance.CameraAssets[m].CamData.Count; cam++)
                {
                    CameraData camData = Singleton<CameraMgr>.Instance.CameraAssets[m].CamData[cam];
                    if (camData.Tags == null)
                        continue;

                    // A preset is listed under every one of its tags. For example, asset 0 preset
                    // 2 with tags {1, 3} is added to both camTags[1] and camTags[3] as (0, 2),
                    // each entry carrying its duration limits.
                    foreach (int tag in camData.Tags)
                    {
                        if (!camTags.ContainsKey(tag))
                        {
                            camTags.Add(tag, new List<TagStateMachine.DurationObject>());
                        }
                        Vector2Int data = new Vector2Int(m, cam);
                        camTags[tag].Add(new TagStateMachine.DurationObject { Duration = camData.duration, MinDuration = camData.minDuration, MaxDuration = camData.maxDuration, Object = data });
                    }
                }
            }

            // Override with existing tracks
            if (existingTrackDurations != null)
            {
                for (int i = 0; i < existingTrackDurations.Count; i++)
                {
                    // FlowLocator entries are rewritten in place to the (asset, preset) pair whose
                    // cameraName matches Name, which changes the caller's objects. If several
                    // presets match, the last one scanned wins. An entry with no match keeps its
                    // FlowLocator.
                    if (existingTrackDurations[i].Object is FlowLocator flowLocator)
                    {
                        int m = 0;
                        while (m < CameraMgr.Instance.CameraAssets.Count)
                        {
                            for (int n = 0; n < Singleton<CameraMgr>.Instance.CameraAssets[m].CamData.Count; n++)
                            {
                                CameraData camData = Singleton<CameraMgr>.Instance.CameraAssets[m].CamData[n];
                                if (string.Equals(camData.cameraName, flowLocator.Name))
                                {
                                    existingTrackDurations[i].Object = new Vector2Int(m, n);
                                }
                            }
                            m++;
                        }
                    }
                }
            }

            // Existing durations must be resolved to Vector2Int before this call; camTags keys are
            // tag ids, and mood.cameraTags selects among them.
            List<KeyValuePair<float, object>> outputTimes = loadedCamStateMachine.Generate(Singleton<AquiferTimelineController>.Instance.RandomHandle, camTags, mood.cameraTags, recordtime, true, existingTrackDurations);
            // Use the kit's default depth of field unless one is given.
            bool useDof = false;
            // When no kit data is loaded and dof is null, depth of field stays off. A non-null dof
            // always overrides the kit default.
            if (AssetLoader.Instance.LoadedKitRuntimeData != null)
            {
                useDof = AssetLoader.Instance.LoadedKitRuntimeData.shouldDefaultDofOn;
            }
            if (dof != null)
            {
                useDof = (bool)dof;
            }
            // Convert output to create camera tracks
            for (int i = 0; i < outputTimes.Count - 1; i++)
            {
                float time = outputTimes[i].Key;

                Vector2 data = (Vector2Int)outputTimes[i].Value;
                float newHighValue = outputTimes[i + 1].Key;
                cameraTrackBase.AddCameraTrackData(data, time, newHighValue - 0.01f, eyeLockData:eyeLockData, dof:useDof);
            }

            // Add the last camera track
            if (outputTimes.Count > 0)
            {
                float time = outputTimes[outputTimes.Count - 1].Key;
                Vector2 data = (Vector2Int)outputTimes[outputTimes.Count - 1].Value;
                cameraTrackBase.AddCameraTrackData(data, time, recordtime, eyeLockData:eyeLockData, dof:useDof);
            }
            else
            {
                Debug.Log("No Generated Camera tracks from state machine.");
            }

            // Only a state machine created here is destroyed, so the one held by AssetLoader is
            // left intact.
            if (createdTemporaryStateMachine)
            {
                UnityEngine.Object.Destroy(loadedCamStateMachine);
            }
        }

        public override void DeSelect(TrackObject obj)
        {
            base.DeSelect(obj);
            // The properties panel is told about the deselection after the base class has handled
            // it.
            Singleton<SelectedTrackObjPropertiesPanel>.Instance.CameraTrackObjectDeselected(obj);
        }
    }
}
