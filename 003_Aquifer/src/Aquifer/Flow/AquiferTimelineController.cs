/*
 * Runs a singleton timeline editor. It loads saved flow data into tracks for each character plus
 * shared camera and audio tracks. It builds a PlayableGraph that drives each character's Animator
 * through a three-input layer mixer: body as the base layer, with face and look added on top. A
 * playhead time in seconds is moved by playback, sliders, swipes, arrow keys and edge scrolling,
 * and most UI values are that time divided by TimelineLength. Callers request a graph rebuild or a
 * re-evaluation through OnUpdateTrack flags, and LateUpdate services them once per frame;
 * LoadTimeline and PreviewAnimation rebuild directly. Static UnityAction events announce scale,
 * length, scroll, load and play-state changes, and coroutines load audio clips from local files.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Aquifer.BelvoLio.Studio.UI;
using UnityEngine.Animations;
using UnityEngine.Playables;
using TMPro;
using Aquifer;
using Aquifer.Flow.UI;
using Aquifer.Flow.Audio;
using Aquifer.Flow.Playables;
using Aquifer.BelvoLio;

namespace Aquifer.Flow {
/// <summary>
/// Inherits a singleton base; code in this file reaches the live instance through
/// AquiferTimelineController.Instance, as LoadTimeline does for CharacterLocations.
/// </summary>
public class AquiferTimelineController : Singleton<AquiferTimelineController> {
    /// <summary>
    /// Start resets this to 1. Update calls ScaleTracks whenever it differs from CurTimelineScale,
    /// so changing it at runtime rescales every track on the next frame.
    /// </summary>
    [RangeAttribute(1f, 2f)]
    [SerializeField] private float timelineScale = 1f; // timeline is not scaled in function, is just what other values will be calulated

    /// <summary>
    /// Screen x in pixels at or left of which Update's edge scrolling moves the playhead back 0.05
    /// s per frame while scrolling is enabled or the playhead is being dragged.
    /// </summary>
    private float leftBufferStandalone = 400f;
    /// <summary>
    /// Seconds per pixel of horizontal swipe with a mouse; touch input uses 0.01 instead. For
    /// example, a 200 px mouse swipe moves the playhead 0.1 s.
    /// </summary>
    private float scrubSpeed = 0.0005f;
    /// <summary>
    /// Seconds kept before and after the scroll position. SetQuickScroll and the playHeadMoving
    /// branch of Update clamp the playhead into that window.
    /// </summary>
    private float minOffset = 3.25f;
    private float maxOffset = 7.25f;
    /// <summary>
    /// Updated by Update only while playHeadMoving is set. SetQuickScroll declares locals with the
    /// same names and does not touch these fields.
    /// </summary>
    private float playHeadMin = -1f;
    private float playHeadMax = 100f;

    #region Properties

    /// <summary>
    /// List order is the character index. Saved track data selects its owner by this index, and
    /// CreateCharacterTracks passes the same index to each track controller.
    /// </summary>
    public List<Character> Characters {
        get { return AssetLoader.Instance.LoadedCharacters; }
    }

    /// <summary>
    /// Entries are matched to characters by characterName, never by index, whenever a character's
    /// location data is needed.
    /// </summary>
    public List<CharacterLocation> CharacterLocations {
        get { return AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations; }
    }

    private GameObject characterFlowPrefabInstance {
        get { return AquiferUIComponentLocator.Instance.characterFlowPrefabInstance; }
    }

    /// <summary>
    /// Set once in Start from the camera track's width before any rescale. ScaleTracks multiplies
    /// it by the current scale to place the tracks.
    /// </summary>
    private float OrigRectWidth { get; set; }

    private GameObject flowsPanel {
        get { return AquiferUIComponentLocator.Instance.flowsPanel; }
    }

    /// <summary>
    /// The scale that ScaleTracks last applied. Update compares it with timelineScale to detect a
    /// change.
    /// </summary>
    public float CurTimelineScale { get; set; }

    public TimelineTrack cameraTrack {
        get { return AquiferUIComponentLocator.Instance.cameraTrack; }
    }

    public AudioTrack audioTrack {
        get { return AquiferUIComponentLocator.Instance.audioTrack; }
    }

    /// <summary>
    /// Read from the camera track on every access, so each call returns the track's current data
    /// and not a cached list.
    /// </summary>
    public List<FlowTrackData> CamData {
        get { return cameraTrack.GetTrackData(); }
    }

    public List<FlowTrackData> AudioData {
        get { return audioTrack.GetTrackData(); }
    }

    /// <summary>
    /// Holds one entry per character, in Characters order, and is rebuilt by each LoadTimeline call
    /// that finds saved data.
    /// </summary>
    public List<ExpressionData> defaultExpressionDatas = new List<ExpressionData>();

    #region Snapping properties
    public bool snapEnabled { get; set; } = true;
    /// <summary>
    /// While true, OnSwipeUI stops moving the playhead. SetTime and ToggleSnap both clear it.
    /// </summary>
    private bool snapLock = false;
    private float snapLockPosition = -1;
    #endregion

    /// <summary>
    /// May hold destroyed objects; AnyTrackObjectsBusy removes them before checking.
    /// </summary>
    public List<TrackObject> BusyTrackObjects = new List<TrackObject>();

    /// <summary>
    /// Receives the tracks' new local position (x = -OrigRectWidth * scale) and the horizontal
    /// scale ratio from ScaleTracks.
    /// </summary>
    public static UnityAction<Vector3, Vector2> OnScaleTracks;
    /// <summary>
    /// Receives a 0–1 ratio: the playhead divided by length, or the scroll slider value while
    /// scrolling.
    /// </summary>
    public static UnityAction<float> OnUpdateTrackRect;
    public static UnityAction OnTimelengthChange;
    /// <summary>
    /// Start subscribes OnTimelineEndHandler. Update raises this every frame the playing playhead
    /// is past the end, until the handler stops or rewinds playback.
    /// </summary>
    public static UnityAction OnTimelinePlayEnd;
    public static UnityAction OnPlayStateChange;
    public static UnityAction OnTimelineLoaded;
    public static UnityAction OnTimelineScroll;
    public static UnityAction OnFlowQuit;
    public static UnityAction<CameraData> OnCameraChange;
    public static UnityAction<CameraData> OnCameraUpdate;

    /// <summary>
    /// Timeline length in seconds. Start replaces a value of 0 or less with 10.
    /// CalculateTimelength, SetTimelineLength, loaded durations and recording growth change it
    /// later.
    /// </summary>
    [SerializeField] private float m_TimelineLength;

    [SerializeField] private Button quitButton;
    [SerializeField] private Button exportButton;
    [SerializeField] private GameObject cameraTexturePanel;

    [Header("States")]
    [SerializeField] private UIStateData mainFlowState;
    [SerializeField] private UIStateData quitFlowState;

    /// <summary>
    /// Playhead time in seconds. On desktop, GetTime reads the playhead slider instead, so SetTime
    /// keeps that slider in step with this field.
    /// </summary>
    private float m_PlayheadTime;
    /// <summary>
    /// The single graph this controller owns. It is invalid until created, and PreviewAnimation
    /// replaces it with a one-character preview graph.
    /// </summary>
    private PlayableGraph graph;

    [SerializeField] private List<FlowTrackData> testData;

    public float TimelineLength {
        get { return m_TimelineLength; }
        private set { m_TimelineLength = value; }
    }

    // find how many track pixels there are for every real second
    // [pixels] / [seconds]
    public float TrackPixelsOverTime { get; private set; }

    /// <summary>
    /// Seconds of timeline that fit the flows panel's width; Start uses it to derive
    /// TrackPixelsOverTime.
    /// </summary>
    public const float DefaultTimeLength = 15;
    /// <summary>
    /// Seconds that CalculateTimelength adds past the last clip, except when rendering.
    /// </summary>
    private float TimeLengthPadding {
        get { return 7.5f; }
    }

    private TimeController m_timeController {
        get { return AquiferUIComponentLocator.Instance.timeController; }
    }

    private Text stageNameText {
        get { return AquiferUIComponentLocator.Instance.stageName; }
    }

    /// <summary>
    /// Returns true if the timeline is currently playing.
    /// </summary>
    public bool IsPlaying { get; private set; } = false;
    /// <summary>
    /// Ensures the swipe listener is added only once on entering the main flow state and removed
    /// only once on quitting.
    /// </summary>
    private bool IsTimelineActive { get; set; } = false;
    /// <summary>
    /// While true, most methods that move the playhead or start playback return early; TogglePlay
    /// and SetPlayheadTime still stop playback.
    /// </summary>
    public bool popUpOpen { get; set; } = false;
    public bool playHeadMoving { get; set; } = false;
    #endregion
    #region Unity Events
    /// <summary>
    /// Raises time to the largest stopTime in the list and never lowers it. A null list leaves time
    /// unchanged, so several lists can be folded into one maximum.
    /// </summary>
    private void EndTimeHelper(ref float time, IEnumerable<FlowTrackData> trackDatas) {
        if (trackDatas != null) {
            foreach (var data in trackDatas) {
                if (data.stopTime > time) {
                    time = data.stopTime;
                }
            }
        }
    }

    /// <summary>
    /// Latest stopTime over camera, audio and all five per-character lists, or 0 when every list is
    /// empty. Unlike CalculateTimelength it includes audio and adds no padding.
    /// </summary>
    public float ClipEndTime {
        get {
            float dataEndTime = 0;
            EndTimeHelper(ref dataEndTime, CamData);
            EndTimeHelper(ref dataEndTime, AudioData);
            foreach (var character in Characters) {
                EndTimeHelper(ref dataEndTime, character.bodyTrackData);
                EndTimeHelper(ref dataEndTime, character.faceTrackData);
                EndTimeHelper(ref dataEndTime, character.emoteTrackData);
                EndTimeHelper(ref dataEndTime, character.expressionTrackData);
                EndTimeHelper(ref dataEndTime, character.lookTrackData);
            }
            return dataEndTime;
        }
    }

    public RenderPipelineAsset defaultPipelineAsset;
    public RenderPipelineAsset renderPipelineAsset;

    /// <summary>
    /// Set by LoadTimeline. When true, CalculateTimelength adds no padding and lets the length
    /// shrink to the content.
    /// </summary>
    private bool isRender;
    public bool loop;
    public Image loopButtonImage;

    /// <summary>
    /// Sets the desktop flag, subscribes to UI-state and scene-load events (OnDestroy removes
    /// both), creates a random handle and tints the loop button to match loop.
    /// </summary>
    public override void Awake() {
        base.Awake();
        // This is the only place the flag is assigned, so every isDesktop branch runs once Awake
        // has run.
        isDesktop = true;

        FlowUIManager.OnUIStateChange += OnUIStateChangeHandler;
        AssetLoader.OnSceneLoaded += OnSceneLoadedHandler;

        RandomHandle = RandomUtility.CreateRandom();

        if (loopButtonImage != null) {
            if (loop) {
                loopButtonImage.color = Color.white;
            } else {

                loopButtonImage.color = Color.gray;
            }
        }
    }

    private void OnDestroy() {
        FlowUIManager.OnUIStateChange -= OnUIStateChangeHandler;
        AssetLoader.OnSceneLoaded -= OnSceneLoadedHandler;
        // Empties a static cache of mood faces so it does not outlive this controller.
        AnimationFileUtility.loadedMoodFaces.Clear();
    }

    public Aquifer.BelvoLio.RandomUtility.RandomHandle RandomHandle;

    /// <summary>
    /// The panel width at startup is treated as DefaultTimeLength seconds. For example, a 1200 px
    /// panel gives 1200 / 15 = 80 pixels per second.
    /// </summary>
    void Start() {
        // setting n to the base amount (the longest amount)
        float n = flowsPanel.GetComponent<RectTransform>().rect.width;
        Debug.Log("Width: " + n);
        // now we "scale" down other tracks to be relative to n
        TrackPixelsOverTime = n / DefaultTimeLength;

        IsTimelineActive = false;

        timelineScale = 1f;
        CurTimelineScale = timelineScale;
        // Must be read before ScaleTracks, which positions the tracks from this width.
        OrigRectWidth = cameraTrack.GetComponent<RectTransform>().sizeDelta.x; // base width of all tracks;

        // Both scales are 1 here, so listeners get a scale of (1, 1) and position x =
        // -OrigRectWidth.
        ScaleTracks();

        if (TimelineLength <= 0) {
            TimelineLength = 10;
        }

        Debug.Log("Timeline Length: " + TimelineLength);

        // Makes reaching the end during playback loop or stop, through OnTimelineEndHandler.
        OnTimelinePlayEnd += OnTimelineEndHandler;
    }

    /// <summary>
    /// SetPlayHeadStart sets this to true; this class never clears it.
    /// </summary>
    public bool resetAudioIndex = false;

    /// <summary>
    /// Overwritten every Update with whether Left Shift is held. While true, the drag-jump handler
    /// is skipped.
    /// </summary>
    public bool multiSelectEnabled = false;

    private bool isDesktop;

    public Camera uiCam;

    [SerializeField]
    private GameObject setBalloonText;
    [SerializeField]
    private GameObject setBalloonEffects;

    [SerializeField]
    private Slider quickScroll;

    public Slider desktopPlayHead;

    /// <summary>
    /// When true, CreateTimelineGraph, RebuildGraph and UpdateTrack return at once. Queued flags
    /// are then not cleared, so LateUpdate keeps retrying them each frame.
    /// </summary>
    public bool dontRebuildGraph = false;

    /// <summary>
    /// Its value is the scrolled view position as a fraction of TimelineLength; SetScrollRef and
    /// SetPlayheadTime keep it in step with the playhead.
    /// </summary>
    [SerializeField]
    private Slider scrollReference;

    public GameObject playHeadReference;
    public AudioClip foundAudio = null;

    /// <summary>
    /// While true, UpdateTrackRect reports the scroll slider value instead of the playhead ratio.
    /// Scrolling and playback set it; SetPlayheadTime clears it.
    /// </summary>
    private bool scrollUpdate = false;

    /// <summary>
    /// True only inside LoadTimeline. It disables keyboard shortcuts and stops SetTimelineLength
    /// from moving the playhead.
    /// </summary>
    public bool loading = false;

    [SerializeField]
    private Image snapToggle;

    private NatSuite.Devices.AudioDevice audioDevice;
    #endregion

    /// <summary>
    /// Loads the data for the animation flow.
    /// </summary>
    public void LoadTimeline(string path = "", bool render = false) {
        // Called with render = true, this removes length padding, and face data is loaded in
        // render mode too.
        isRender = render;
        loading = true;

        if (isDesktop) {
            snapEnabled = true;
            snapToggle.color = new Color(1f, 1f, 1f);

            stageNameText.text = AssetLoader.Instance.LoadedFlowData.DisplayName;
        }
        // Old panels must be removed before new ones are made, so cleanupObjects ends up holding
        // only this load's panels. The final count check relies on that.
        CleanupTracks();
        CreateCharacterTracks();

        // If no data comes back, every track stays empty, but the graph is still rebuilt and the
        // load events still fire.
        FlowSaveData loadedData = Aquifer.DataSerialization.SaveLoad.LoadUserData(path, this);

        if (loadedData != null) {
            // A missing or zero duration keeps the current length rather than setting it to 0.
            if (loadedData.duration > 0) {
                m_TimelineLength = loadedData.duration;
            } else {
                Debug.LogError("No duration found in loadedData, length has not been calculated");
            }

            RandomHandle = RandomUtility.CreateRandom();

            // now find what data goes to what character
            foreach (var bodyData in loadedData.allBodyTrackData) {
                Characters[bodyData.characterIndex].bodyTrack.LoadTrackData(bodyData);
            }
            foreach (var faceData in loadedData.allFaceTrackData) {
                var character = Characters[faceData.characterIndex];
                var charData = AquiferTimelineController.Instance.CharacterLocations.Find(x => x.character.characterName == character.CharacterName).character;
                character.faceTrack.LoadTrackData(faceData, isRender);
            }
            // The location entry is looked up by name and passed along so expression clips use
            // that character's settings. If no name matches, Find returns null and reading
            // .character throws.
            foreach (var expressionData in loadedData.allExpressionTrackData) {
                var character = Characters[expressionData.characterIndex];
                var charData = AquiferTimelineController.Instance.CharacterLocations.Find(x => x.character.characterName == character.CharacterName).character;
                character.expressionTrack.LoadTrackData(expressionData, charData);
            }
            foreach (var lookTrackData in loadedData.allLookTrackData) {
                var character = Characters[lookTrackData.characterIndex];
                // Look data for a character with useLookTrack off is skipped and not kept.
                if (character.useLookTrack) {
                    var charData = AquiferTimelineController.Instance.CharacterLocations.Find(x => x.character.characterName == character.CharacterName).character;
                    character.lookTrack.LoadTrackData(lookTrackData, charData, character);
                }
            }

            //intalize default overlays at 0
            defaultExpressionDatas.Clear();
            // Saved defaults are copied field by field at index i, so the saved list needs at
            // least one entry per character. Otherwise a hidden expression is generated from 0 to
            // the saved duration with the character's default mood.
            for (int i = 0; i < Characters.Count; i++) {
                if (loadedData.defaultExpressionData != null && loadedData.defaultExpressionData.Count > 0) {
                    var newData = new ExpressionData {
                        startTime = loadedData.defaultExpressionData[i].startTime,
                        layeringSeed = loadedData.defaultExpressionData[i].layeringSeed,
                        layerSnippets = loadedData.defaultExpressionData[i].layerSnippets,
                        length = loadedData.defaultExpressionData[i].length,
                        moodHash = loadedData.defaultExpressionData[i].moodHash,
                        moodName = loadedData.defaultExpressionData[i].moodName,
                        expressionName = loadedData.defaultExpressionData[i].expressionName,
                        characterIndex = loadedData.defaultExpressionData[i].characterIndex
                    };
                    defaultExpressionDatas.Add(newData);
                } else {
                    var character = Characters[i];
                    var charData = AquiferTimelineController.Instance.CharacterLocations.Find(x => x.character.characterName == character.CharacterName).character;
                    ExpressionData newHiddenData = character.expressionTrack.GenerateHiddenExpressionData(0, loadedData.duration, charData.defaultMood, character, null);
                    defaultExpressionDatas.Add(newHiddenData);
                }
            }

            foreach (var audioData in loadedData.allAudioTrackData) {
                audioTrack.LoadTrackData(audioData);
            }

            // In AR mode the camera track group is hidden and saved camera clips are not loaded.
            var isAR = loadedData.isAR;

            //Show & hide the camera tracks, and apply data at start of data
            cameraTrack.transform.parent.gameObject.SetActive(!isAR);

            // Set Balloon Text visibility based on whether its supposed to be on or off for this character
            if (isDesktop) {
                bool shouldSetBalloonTextActive = AssetLoader.Instance.LoadedFlowData.shouldSpawnBalloonText;
                setBalloonText.SetActive(shouldSetBalloonTextActive);
                setBalloonEffects.SetActive(shouldSetBalloonTextActive);
            }

            // On mobile, only the control for the current mode is shown: the AR button in AR mode,
            // the export button otherwise.
            if (Application.isMobilePlatform) {
                if (ARRecording.RecordingARController.Instance.EnableARModeBtn) {
                    ARRecording.RecordingARController.Instance.EnableARModeBtn.gameObject.SetActive(isAR);
                }
                exportButton.gameObject.SetActive(!isAR);
            }

            if (!isAR) {
                var camTrack = (CameraTrackBase)cameraTrack;

                foreach (var data in loadedData.allCameraTrackData) {
                    camTrack.LoadTrackData(data);
                }
            }

            // When there are no camera clips, or none starts exactly at 0, the first camera of the
            // first camera asset is forced on and the post-processing UI reset, so time 0 has a
            // camera view.
            if (loadedData.allCameraTrackData.Count == 0) {
                CameraData forceShowData = CameraMgr.Instance.CameraAssets[0].CamData[0];
                CameraMgr.Instance.ForceShowCamera(forceShowData);
                PostProcessingController.Instance.ResetUI();
            } else {
                bool foundCameraAtStart = false;
                foreach (var camTrack in loadedData.allCameraTrackData) {
                    if (camTrack.startTime == 0) {
                        foundCameraAtStart = true;
                        break;
                    }
                }

                if (!foundCameraAtStart) {
                    CameraData forceShowData = CameraMgr.Instance.CameraAssets[0].CamData[0];
                    CameraMgr.Instance.ForceShowCamera(forceShowData);
                    PostProcessingController.Instance.ResetUI();
                }
            }

            CameraMgr.Instance.SetAspectRatio(loadedData.cameraAspect);
        }

        // RebuildGraph only evaluates when a graph already existed; on a first load it just
        // creates one. UpdateTrack then evaluates at the current playhead in both cases.
        RebuildGraph();
        //we need to update the track in case playhead is not at 0
        UpdateTrack();

        loading = false;

        // Fired after loading is cleared, so listeners see a finished timeline.
        OnTimelengthChange?.Invoke();
        OnTimelineLoaded?.Invoke();

        UserEventTracker.ThrowUserEvent("LoadedTimeline");

        if (isDesktop) {
            // The audio-first toolbox button is shown only when exactly one character panel was
            // created.
            ToolboxSelectionPanel.Instance.audioFirstToolboxButton.gameObject.SetActive(cleanupObjects.Count == 1);
        }
    }

    private IEnumerator LoadHelper() {
        yield return new WaitForEndOfFrame();
        audioDevice.StopRunning();
    }

    /// <summary>
    /// Skipped in Render mode. The value is used as the save path, and the playhead and desktop
    /// slider are reset to 0 after loading.
    /// </summary>
    void OnSceneLoadedHandler(string value) {
        if (AppMgr.CurrentAppMode == AppMgr.AppMode.Render) {
            return;
        }
        LoadTimeline(value);
        SetPlayheadTime(0);
        if (isDesktop) {
            desktopPlayHead.value = 0;
        }
    }

    /// <summary>
    /// One entry per character: the GameObject of each CharacterTracksController. CleanupTracks
    /// destroys them, and the face and body playhead lookups search them.
    /// </summary>
    public List<GameObject> cleanupObjects = new List<GameObject>();

    /// <summary>
    /// Instantiates one track panel per character under the flows panel, initialises it with its
    /// index and makes its character trackable by the camera manager.
    /// </summary>
    private void CreateCharacterTracks() {
        for (int i = 0; i < Characters.Count; i++) {
            var createdPanel = GameObject.Instantiate(characterFlowPrefabInstance, flowsPanel.transform);

            var trackController = createdPanel.GetComponentInChildren<CharacterTracksController>();
            trackController.gameObject.SetActive(true);
            trackController.Initialize(i);
            // The camera and audio tracks, and the AR camera, belong to the first character's group (clip headers,
            // camera reseed, the AR view's character).
            if (i == 0) {
                // The first character's controller is shared by the camera track, the audio track
                // and the camera manager.
                cameraTrack.characterTracksController = audioTrack.characterTracksController = CameraMgr.Instance.characterTracksController = trackController;
            }

            cleanupObjects.Add(trackController.gameObject);
            CameraMgr.Instance.AddTrackableTransforms(trackController.TrackCharacter);

            // controls the hierarchy view (make evey new track below the last one made)
            trackController.transform.SetSiblingIndex(i);
        }

        //Set the scale of the flow panel
        var flowRect = flowsPanel.GetComponent<RectTransform>();
        // The panel grows 300 units downward for each character after the first. For example, 3
        // characters give offsetMin.y = -600, and 1 character gives 0.
        flowRect.offsetMin = new Vector2(flowRect.offsetMin.x, -((Characters.Count - 1) * 300));
        flowRect.offsetMax = new Vector2(flowRect.offsetMax.x, 0);
    }

    private bool isCleaningUp = false;
    /// <summary>
    /// Clears out all track instances.
    /// </summary>
    public void CleanupTracks() {
        isCleaningUp = true;
        // Walks backwards so RemoveAt never shifts an entry that has not been visited yet.
        for (int i = cleanupObjects.Count - 1; i >= 0; i--) {
            var obj = cleanupObjects[i];
            cleanupObjects.RemoveAt(i);
            Destroy(obj);
        }
        cameraTrack.ClearTrack();
        audioTrack.ClearTrack();
        CameraMgr.Instance.RemoveTrackableTransforms();
        // While isCleaningUp was true, rebuild requests from ClearTrack were turned into plain
        // updates by OnUpdateTrack.
        isCleaningUp = false;
    }

    /// <summary>
    /// Unlike CleanupTracks, this keeps the character panels and empties only their body, face and
    /// expression tracks (those on active objects found in the scene), then rewinds to 0.
    /// </summary>
    public void CleanupTracksFromAutoGeneration() {
        isCleaningUp = true;

        if (FindObjectsOfType<BodyTrack>() != null) {
            foreach (var track in FindObjectsOfType<BodyTrack>()) {
                track.ClearTrack();
            }
        }

        if (FindObjectsOfType<FaceTrack>() != null) {
            foreach (var track in FindObjectsOfType<FaceTrack>()) {
                track.ClearTrack();
            }
        }

        if (FindObjectsOfType<ExpressionTrack>() != null) {
            foreach (var track in FindObjectsOfType<ExpressionTrack>()) {
                track.ClearTrack();
            }
        }


        cameraTrack.ClearTrack();
        audioTrack.ClearTrack();
        CameraMgr.Instance.RemoveTrackableTransforms();
        isCleaningUp = false;

        SetPlayheadTime(0);

    }

    public void ClearCameraTrack() {
        cameraTrack.ClearTrack();
    }

    public void DeleteSelectedTrackObj() {
        // Deletion goes through the first selected track, which owns the selected objects.
        if (TimelineTrack.selectedTrackObjects.Count != 0) {
            TimelineTrack.selectedTracks[0].OnDeleteButtonClick();
        }
    }

    /// <summary>
    /// Handler for any UI state change
    /// </summary>
    void OnUIStateChangeHandler(UIStateData newState) {
        if (!IsTimelineActive && newState == mainFlowState) {
            IsTimelineActive = true;
            InputMgr.Instance.OnSwipeUI.AddListener(OnSwipeUI);

            cameraTexturePanel.SetActive(true);
        } else if (IsTimelineActive && newState == quitFlowState) {
            IsTimelineActive = false;
            InputMgr.Instance.OnSwipeUI.RemoveListener(OnSwipeUI);

            cameraTexturePanel.SetActive(false);
        }
    }

    /// <summary>
    /// Recalculates the pixels per second for every track.
    /// </summary>
    public void ScaleTracks() {
        // pixels over real seconds;
        var scale = timelineScale / CurTimelineScale;
        // The scale is the new value divided by the last applied one. For example, going from 1 to
        // 1.5 sends (1.5, 1), and with OrigRectWidth 2000 the position x becomes -3000.
        var scale2 = new Vector2(scale, 1);
        // the new amount of track pixels there are after the scale;
        CurTimelineScale = timelineScale;
        // adjust the new pos vector
        var pos = new Vector3(-OrigRectWidth * CurTimelineScale, 0, 0);
        OnScaleTracks?.Invoke(pos, scale2);
    }



    /// <summary>
    /// On desktop the time comes from the slider ratio: 0.25 on a 20 s timeline gives 5 s.
    /// </summary>
    public float GetTime() {
        if (!isDesktop) {
            return m_PlayheadTime;
        } else {
            return (desktopPlayHead.value * TimelineLength);
        }
    }

    /// <summary>
    /// Moves the playhead and shows the pose at that time. Blend shapes are zeroed first so weights
    /// from the previous pose do not remain.
    /// </summary>
    public void SetTime(float time) {
        if (popUpOpen) {
            return;
        }

        ResetCharacterBlendshapes();

        m_PlayheadTime = time;
        if (isDesktop) {
            // Stored as a ratio: 5 s of 20 s sets the slider to 0.25.
            desktopPlayHead.value = time / TimelineLength;
            m_timeController.TickTimer(m_PlayheadTime, m_TimelineLength);
        }

        // want this to happen all the time
        OnUpdateTrack(false);
        if (isDesktop) {
            UpdateTrack();
        }

        // Any explicit time change releases the snap lock.
        snapLock = false;
    }

    public void DesktopSetTime(float value) {
        if (popUpOpen) {
            return;
        }

        // The time is set only when it differs from the current time, so a slider value already
        // matching the playhead does no work.
        if (GetTime() != value * TimelineLength) {
            SetTime(value * TimelineLength);
        }
    }

    public void FocusTrackObject(TrackObject trackObject) {
        if (popUpOpen) {
            return;
        }

        if (trackObject?.Data == null) {
            return;
        }

        // Centres the playhead on the clip: start 2 and stop 6 give 4.
        SetTime((trackObject.Data.startTime + trackObject.Data.stopTime) * 0.5f);
    }

    /// <summary>
    /// The value is a scroll offset fraction. Each track moves to value × its own width, so tracks
    /// of different widths stay aligned.
    /// </summary>
    public void SetQuickScroll(float value) {
        if (popUpOpen) {
            return;
        }

        bool characterTracksActive = true;

        // Update the scroll position of all track types
        foreach (Character character in Characters) {
            if (character.useLookTrack) {
                character.lookTrack.transform.localPosition = new Vector3(value * character.lookTrack.GetComponent<RectTransform>().sizeDelta.x, character.lookTrack.transform.localPosition.y);
            }
            // A character with no body track ends the loop. Earlier characters stay moved, but
            // audio, camera and the playhead clamp are skipped.
            if (character.bodyTrack) {
                character.bodyTrack.transform.localPosition = new Vector3(value * character.bodyTrack.GetComponent<RectTransform>().sizeDelta.x, character.bodyTrack.transform.localPosition.y);
                character.faceTrack.transform.localPosition = new Vector3(value * character.faceTrack.GetComponent<RectTransform>().sizeDelta.x, character.faceTrack.transform.localPosition.y);
                if (isDesktop) {
                    character.expressionTrack.transform.localPosition = new Vector3(value * character.expressionTrack.GetComponent<RectTransform>().sizeDelta.x, character.expressionTrack.transform.localPosition.y);
                }
            } else {
                characterTracksActive = false;
                break;
            }
        }

        if (characterTracksActive) {
            audioTrack.transform.localPosition = new Vector3(value * audioTrack.GetComponent<RectTransform>().sizeDelta.x, audioTrack.transform.localPosition.y);
            cameraTrack.transform.localPosition = new Vector3(value * cameraTrack.GetComponent<RectTransform>().sizeDelta.x, cameraTrack.transform.localPosition.y);

            // Inverse of SetPlayheadTime, which sets quickScroll to 0.5 minus the scroll
            // reference.
            scrollReference.SetValueWithoutNotify(0.5f - value);

            // Keeps the playhead inside a window around the view. With value 0 and length 20, the
            // centre is 10, giving a window of 6.75 to 17.25; a playhead at 3 is pulled to 6.75.
            float playHeadMin = Mathf.Abs(value - 0.5f) * TimelineLength - minOffset < 0 ? 0f : Mathf.Abs(value - 0.5f) * TimelineLength - minOffset;
            float playHeadMax = Mathf.Abs(value - 0.5f) * TimelineLength + maxOffset > TimelineLength ? TimelineLength : Mathf.Abs(value - 0.5f) * TimelineLength + maxOffset;

            if (playHeadMin > GetTime()) {
                TimelineScrubbed?.Invoke();
                SetTime(playHeadMin);
            } else if (playHeadMax < GetTime()) {
                TimelineScrubbed?.Invoke();
                SetTime(playHeadMax);
            }
        }
    }

    /// <summary>
    /// Does nothing when no scroll slider is assigned. moveValue is a fraction of TimelineLength
    /// added to the slider value, and the slider clamps the result to its range.
    /// </summary>
    private void SetScrollRef(float moveValue) {
        if (scrollReference) {
            // set the handle rect to be at the same location as the playhead
            scrollReference.handleRect.position = playHeadReference.transform.position;

            // set the value of the scrollbar to show how much of the last screen was scrolled
            scrollReference.SetValueWithoutNotify(scrollReference.value + moveValue);

            // Quick scroll is set back from the camera track's position over its width, the same
            // ratio SetQuickScroll wrote.
            quickScroll.SetValueWithoutNotify((float)cameraTrack.transform.localPosition.x / cameraTrack.GetComponent<RectTransform>().sizeDelta.x);
        }
    }
    #region Timeline Length
    /// <summary>
    /// Finds the largest track slider value in all the timelines and resizes the timeline to be longer if it exceeds TimelineLength bounds.
    /// </summary>
    public void CalculateTimelength() {
        // Length after the last clip across face, body, expression, emote, look and camera data;
        // audio is not counted here.
        float padding = isRender ? 0 : TimeLengthPadding;
        float longestLength = 0;

        for (int i = 0; i < Characters.Count; i++) {
            Character c = Characters[i];

            // Face, body and expression lists are used without a null check; emote and look lists
            // are checked for null first.
            if (c.faceTrackData.Count > 0) {
                var trackMax = c.faceTrackData.Max(x => x.stopTime);
                if (longestLength < trackMax) {
                    longestLength = trackMax;
                }
            }
            if (c.bodyTrackData.Count > 0) {
                var trackMax = c.bodyTrackData.Max(x => x.stopTime);
                if (longestLength < trackMax) {
                    longestLength = trackMax;
                }
            }
            if (c.expressionTrackData.Count > 0) {
                var trackMax = c.expressionTrackData.Max(x => x.stopTime);
                if (longestLength < trackMax) {
                    longestLength = trackMax;
                }
            }
            if (c.emoteTrackData != null && c.emoteTrackData.Count > 0) {
                var trackMax = c.emoteTrackData.Max(x => x.stopTime);
                if (longestLength < trackMax) {
                    longestLength = trackMax;
                }
            }
            if (c.lookTrackData != null && c.lookTrackData.Count > 0) {
                var trackMax = c.lookTrackData.Max(x => x.stopTime);
                if (longestLength < trackMax) {
                    longestLength = trackMax;
                }
            }
        }

        if (CamData.Count > 0) {
            var trackMax = CamData.Max(x => x.stopTime);
            if (longestLength < trackMax) {
                longestLength = trackMax;
            }
        }

        // Outside render, the length never shrinks: with length 15 and content ending at 12 it
        // stays 15, while content ending at 20 gives 27.5. When rendering, content ending at 12
        // gives exactly 12. No content keeps the current length.
        if (longestLength <= 0 || (!isRender && longestLength < m_TimelineLength)) {
            longestLength = m_TimelineLength;
        } else {
            longestLength += padding;
        }

        // The event fires only when the length actually changes.
        if (m_TimelineLength != longestLength) {
            m_TimelineLength = longestLength;
            OnTimelengthChange?.Invoke();
        }
    }

    public void SetTimelineLength(float newTime) {
        // Keeps the time left to the end fixed. With length 20 and playhead 15 (5 s left), a new
        // length of 30 moves the playhead to 25. A new length shorter than the remainder gives a
        // negative time.
        float remainingTime = m_TimelineLength - GetTime();
        m_TimelineLength = newTime;
        OnTimelengthChange?.Invoke();
        if (isDesktop && !loading) {
            SetPlayheadTime(newTime - remainingTime);
        }
    }
    #endregion

    /// <summary>
    /// Pixels for the whole timeline: 80 px/s × 20 s = 1600 px.
    /// </summary>
    public float GetTrackPixelLength() {
        return TrackPixelsOverTime * TimelineLength;
    }

    #region Preview System
    /// <summary>
    /// Set while a preview graph runs. A second preview request returns the running duration
    /// instead of building another graph; TogglePlay and Stop clear it.
    /// </summary>
    public bool previewing = false;
    float previewStartTime = 0f;
    float previewDuration = 0f;

    public static Action TimelineScrubbed;

    /// <summary>
    /// Loops the preview: started at 10 s with duration 3.5, at 14 s of game time it returns 0.5.
    /// The preview playables take this as their clock.
    /// </summary>
    private float GetPreviewTime() {
        return (Time.time - previewStartTime) % previewDuration;
    }


    private float staticAccessorTime = 0;
    private float StaticTimeAccessor() {
        return staticAccessorTime;
    }

    public float PreviewAnimation(Character character, FlowTrackData flowTrackData) {
        List<FlowTrackData> trackDataToPreview = new List<FlowTrackData>() { flowTrackData };
        return PreviewAnimation(character, trackDataToPreview);
    }

    /// <summary>
    /// Returns the preview length in seconds, or 0 when a popup is open.
    /// </summary>
    public float PreviewAnimation(Character character, List<FlowTrackData> flowTrackDatas) {
        if (popUpOpen) {
            return 0;
        }

        if (previewing) {
            return previewDuration;
        }

        previewing = true;

        // The full graph is rebuilt and then destroyed at once, and the queued flags are cleared,
        // so LateUpdate does not swap the preview graph out this frame. The next queued rebuild,
        // such as the one Play requests, replaces it.
        RebuildGraph();

        ResetCharacterBlendshapes();
        onRebuildQueued = false;
        onUpdateTrackQueued = false;

        if (graph.IsValid()) {
            graph.Stop();
            graph.Destroy();
        }
        // create new graph specifically for this animation
        graph = PlayableGraph.Create("AquiferPlayableGraph");
        graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

        float playTime = 0;

        // Each clip can raise the length, and 0.5 s is added after every clip. Stops 2 then 3 give
        // 3.5, but stops 3 then 2 give 4.0, so the result depends on order.
        foreach (var flowTrackData in flowTrackDatas) {
            // scale playtime to the length of the longest anim
            playTime = Math.Max(playTime, flowTrackData.stopTime);
            playTime += 0.5f;
        }

        previewStartTime = Time.time;
        previewDuration = playTime;
        staticAccessorTime = GetTime();
        // Expression snippets are regenerated to span the whole preview, 0 to playTime.
        foreach (var item in flowTrackDatas.Where(item => item.obj is ExpressionData).ToList()) {
            var expressionData = item.obj as ExpressionData;
            expressionData.layerSnippets = new List<FaceLayerSnippet>();
            expressionData.layerSnippets = AquiferSGHelper.RegenerateFaceLayerSnippets(0, playTime, expressionData.moodName, 0, null);
        }

        // look
        var lookPlay = ScriptPlayable<LookTrackPlayable>.Create(graph);
        LookTrackPlayable lookPlayBehaviour = lookPlay.GetBehaviour();
        List<FlowTrackData> localLookData = flowTrackDatas?.Where(item => item.obj is LookTrackData).ToList();
        lookPlayBehaviour.Initialize(character, 0, lookPlay, graph, GetPreviewTime, localLookData);

        // body
        var bodyPlay = ScriptPlayable<BodyAnimationPlayable>.Create(graph);
        BodyAnimationPlayable bodyPlayBehaviour = bodyPlay.GetBehaviour();
        List<FlowTrackData> localBodyData = flowTrackDatas?.Where(item => item.obj is AnimationData).ToList();
        bodyPlayBehaviour.Initialize(character, 0, bodyPlay, graph, GetPreviewTime, localBodyData);
        bodyPlay.SetPropagateSetTime(true);

        // face
        var facePlay = ScriptPlayable<FaceAnimationPlayable>.Create(graph);
        FaceAnimationPlayable facePlayBehaviour = facePlay.GetBehaviour();
        facePlay.SetPropagateSetTime(true);
        List<FlowTrackData> localFaceData = flowTrackDatas?.Where(item => item.obj is EmoteData || item.obj is ExpressionData).ToList();
        facePlayBehaviour.Initialize(character, 1, facePlay, graph, localFaceData, GetPreviewTime, true);

        // layermixer
        var layerMixer = AnimationLayerMixerPlayable.Create(graph, 3);
        graph.Connect(bodyPlay, 0, layerMixer, 0);
        graph.Connect(facePlay, 0, layerMixer, 1);
        graph.Connect(lookPlay, 0, layerMixer, 2);

        layerMixer.SetLayerAdditive(1, true);
        layerMixer.SetLayerAdditive(2, true);
        layerMixer.SetInputWeight(0, 1);
        layerMixer.SetInputWeight(1, 1);
        layerMixer.SetInputWeight(2, 1);
        if (character.BodyMask != null) {
            layerMixer.SetLayerMaskFromAvatarMask((uint)0, character.BodyMask);
        }

        if (character != null) {
            // Get animator
            var animator = character.GetComponentInChildren<Animator>();
            // Link mixer and animator to output
            var output = AnimationPlayableOutput.Create(graph, "LayerMixer", animator);
            output.SetSourcePlayable(layerMixer);
        }

        // IsPlaying is not set, so Update does not advance the playhead while the preview loops.
        graph.Play();
        return playTime;
    }
    #endregion

    #region play graph creation
    /// <summary>
    /// Takes all the loaded track data and creates a playable graph with behaviours used to control character animation and timeline playback.
    /// </summary>
    private void CreateTimelineGraph() {
        // With no characters, nothing is created and the graph stays invalid, so Play and
        // UpdateTrack try again on their next call.
        if (dontRebuildGraph) {
            return;
        }

        if (Characters == null || Characters.Count <= 0) {
            return;
        }

        graph = PlayableGraph.Create("AquiferPlayableGraph");
        graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

        foreach (var character in Characters) {
            CreateCharacterGraph(character);
        }

        var firstCharacter = Characters[0];

        // Connect camera track to the output
        var cameraPlay = ScriptPlayable<CameraPlayable>.Create(graph);
        ScriptPlayableOutput.Create(graph, "CameraOutput").SetSourcePlayable(cameraPlay);

        if (CamData != null && CamData.Count > 0) {
            cameraPlay.GetBehaviour().Initialize(CamData);
        } else {
            // make sure the timeline always has something on the camera track for saving purposes
            cameraPlay.GetBehaviour().Initialize(new List<FlowTrackData>());
        }

        // An audio playable is added only when there are audio clips, playing through the
        // AudioSource on the audio track object.
        if (AudioData != null && AudioData.Count > 0) {
            var audioPlay = ScriptPlayable<AudioPlayable>.Create(graph);
            ScriptPlayableOutput.Create(graph, "AudioOutput").SetSourcePlayable(audioPlay);
            audioPlay.GetBehaviour().Initialize(audioTrack.gameObject.GetComponent<AudioSource>(), AudioData, graph);
        }
    }

    private void CreateCharacterGraph(Character localChar) {
        // Smart animations are resolved before the body playable is initialised, so it uses their
        // resolved form.
        localChar.bodyTrack.ResolveSmartAnimations();

        // body play
        var bodyPlay = ScriptPlayable<BodyAnimationPlayable>.Create(graph);
        bodyPlay.SetDuration(TimelineLength);
        BodyAnimationPlayable bodyPlayBehaviour = bodyPlay.GetBehaviour();
        // A null time source and null data, unlike the preview, which passes its own looping clock
        // and clip list.
        bodyPlayBehaviour.Initialize(localChar, 0, bodyPlay, graph, null, null);
        bodyPlay.SetPropagateSetTime(true);

        _ = CharacterLocations.Find(x => x.character.characterName == localChar.CharacterName).character;

        // face play
        var facePlay = ScriptPlayable<FaceAnimationPlayable>.Create(graph);
        FaceAnimationPlayable facePlayBehaviour = facePlay.GetBehaviour();
        facePlayBehaviour.Initialize(localChar, 1, facePlay, graph, null, null, false);

        // look behavior
        var lookPlay = ScriptPlayable<LookTrackPlayable>.Create(graph);
        lookPlay.SetDuration(TimelineLength);
        LookTrackPlayable lookPlayBehaviour = lookPlay.GetBehaviour();
        lookPlayBehaviour.Initialize(localChar, 2, lookPlay, graph, null, null);
        lookPlay.SetPropagateSetTime(true);

        // layermixer
        var layerMixer = AnimationLayerMixerPlayable.Create(graph, 3);
        // Body, look and the mixer are given the timeline length as their duration; the face
        // playable is not.
        layerMixer.SetDuration(TimelineLength);

        graph.Connect(bodyPlay, 0, layerMixer, 0);
        layerMixer.SetInputWeight(0, 1);

        graph.Connect(facePlay, 0, layerMixer, 1);
        layerMixer.SetInputWeight(1, 1);
        layerMixer.SetLayerAdditive(1, true);

        graph.Connect(lookPlay, 0, layerMixer, 2);
        layerMixer.SetInputWeight(2, 1);
        layerMixer.SetLayerAdditive(2, true);
        // Masks are applied only when both body and face masks exist; otherwise both layers affect
        // the whole rig.
        if (localChar.FaceMask != null && localChar.BodyMask != null) {
            layerMixer.SetLayerMaskFromAvatarMask((uint)0, localChar.BodyMask);
            layerMixer.SetLayerMaskFromAvatarMask((uint)1, localChar.FaceMask);
        }

        if (localChar != null) {
            // Get animator
            var animator = localChar.GetComponentInChildren<Animator>();
            // Link mixer and animator to output
            var output = AnimationPlayableOutput.Create(graph, "LayerMixer", animator);
            output.SetSourcePlayable(layerMixer);
        }
    }
    #endregion

    #region Graph Control
    /// <summary>
    /// With a popup open this can only stop playback. Either toggle ends a running preview.
    /// </summary>
    public void TogglePlay() {
        if (popUpOpen) {
            if (IsPlaying) {
                Stop();
            }
            return;
        }

        if (IsPlaying) {
            Stop();
        } else {
            Play();
        }

        if (previewing) {
            previewing = false;
        }
    }
    public void ToggleSnap() {
        snapEnabled = !snapEnabled;
        snapLock = false;
        // White means snapping is on; grey means off.
        snapToggle.color = snapEnabled ? new Color(1f, 1f, 1f) : new Color(0.5f, 0.5f, 0.5f);
    }

    /// <summary>
    /// Plays the timeline (player graph).
    /// </summary>
    public void Play() {
        if (popUpOpen) {
            return;
        }

        // A missing graph is built at once so playback has something to play.
        if (!graph.IsValid()) {
            Debug.Log("INVALID GRAPH");
            CreateTimelineGraph();
        }

        // A full rebuild is queued for LateUpdate. RebuildGraph records that the graph is playing
        // and starts the new graph again.
        OnUpdateTrack(true);
        graph.Play();
        IsPlaying = true;
        OnPlayStateChange?.Invoke();

        if (isDesktop) {
            // The playhead slider is locked while playing and unlocked by Stop.
            desktopPlayHead.interactable = false;
        }
    }

    /// <summary>
    /// Stops the timeline (player graph).
    /// </summary>
    public void Stop() {
        // Safe to call when already stopped, since the graph is only stopped if it is valid and
        // playing. Listeners are notified either way.
        if (graph.IsValid() && graph.IsPlaying()) {
            Debug.Log("Stopping");
            graph.Stop();
        }
        IsPlaying = false;
        OnPlayStateChange?.Invoke();

        if (isDesktop) {
            desktopPlayHead.interactable = true;
        }

        if (previewing) {
            previewing = false;
        }
    }
    #endregion

    /// <summary>
    /// The graph is destroyed and stays invalid until Play, RebuildGraph or UpdateTrack creates a
    /// new one.
    /// </summary>
    private void OnDisable() {
        if (graph.IsValid()) {
            graph.Destroy();
        }
    }

    private void OnClick(Vector2 pos) {
        Debug.Log("[Timeline]: OnClick = " + pos);
    }

    private void OnClickGameObject() {
    }

    private void OnLongPress(Vector2 delta, GameObject gameObject) {
        Debug.Log("[Timeline]: OnLongPress = " + delta + " Game Object = " + gameObject.name);
    }

    private void OnClickUI(Vector2 pos, GameObject gameObject) {
        Debug.Log("[Timeline]: OnClick = " + pos + " Game Object = " + gameObject.name);
    }

    /// <summary>
    /// Scrubs the playhead when swiping over the flows panel or a track.
    /// </summary>
    private void OnSwipeUI(Vector2 delta, GameObject gameObject) {
        if (popUpOpen) {
            return;
        }

        // Counts as on a track if the object has an expression, body, face, audio or camera track
        // component. A NullReferenceException during the check counts as off a track.
        bool notOnTrack;
        try {
            notOnTrack = gameObject == null
                || (!gameObject.TryGetComponent<ExpressionTrack>(out _)
                && !gameObject.TryGetComponent<BodyTrack>(out _)
                && !gameObject.TryGetComponent<FaceTrack>(out _)
                && !gameObject.TryGetComponent<AudioTrack>(out _)
                && !gameObject.TryGetComponent<CameraTrackBase>(out _));
        } catch (NullReferenceException) {
            notOnTrack = true;
        }

        // Scrubbing works only over the flows panel or a track, and only while nothing is
        // recording and AR mode is off.
        if ((gameObject != flowsPanel && notOnTrack) || !GetTimeLineandObjectsInteract()) {
            return;
        }

        if (graph.IsValid()) {
            if (TimelineTrack.selectedTracks.Count != 0) {
                TimelineTrack.selectedTracks[0].DeSelectAll();
            }

            if (graph.IsPlaying()) {
                Stop();
            }

            // A mouse delta of 100 px moves 0.05 s and a touch delta of 100 moves 1 s. Swiping
            // right moves time backwards, and the result is clamped to 0 to TimelineLength.
            float moveAmount = delta.x * (InputMgr.Instance.CurInputMode == InputMgr.InputMode.Mouse ? scrubSpeed : 0.01f);
            float time = m_PlayheadTime - moveAmount;
            time = time < 0f ? 0f : time > TimelineLength ? TimelineLength : time;

            if (m_PlayheadTime != time) {
                OnTimelineScroll.Invoke();
                // While snap-locked, the scroll view still follows the swipe but the playhead time
                // stays.
                if (!snapLock) {
                    SetTime(time);
                }

                m_timeController.TickTimer(m_PlayheadTime, m_TimelineLength);
                scrollUpdate = true;
                SetScrollRef(-moveAmount / TimelineLength);
                UpdateTrackRect();
                UpdateTrack();
            }

            if (isDesktop) {
                // At either end of the timeline, each swipe nudges quick scroll by 0.0025 in the
                // swipe's direction, so the view can keep moving once time is clamped.
                if (m_PlayheadTime == 0f || m_PlayheadTime == TimelineLength) {
                    quickScroll.value += moveAmount > 0f ? 0.0025f : -0.0025f;
                }
            }
        }
    }

    /// <summary>
    /// Sets the private m_PlayheadTime (non serializeable time value) to the value of the ratio of the scrubPosition to the length of the timeline.
    /// </summary>
    /// <param name="scrubPositionRatio"></param>
    public void OnUpdateScrubPosition(float scrubPositionRatio) {
        // A ratio of 0.5 on a 20 s timeline sets 10 s.
        SetTime(m_TimelineLength * scrubPositionRatio);
        m_timeController.TickTimer(m_PlayheadTime, m_TimelineLength);
    }

    public bool playPaused = false;

    /// <summary>
    /// Called whenever the m_PlayheadTime private variable changes.
    /// </summary>
    /// <param name="time"></param>
    public void SetPlayheadTime(float time) {
        if (popUpOpen) {
            if (IsPlaying) {
                Stop();
            }

            return;
        }

        // Unlike a scroll, this recentres the scroll view on the playhead. At 15 s of 20 s the
        // scroll reference becomes 0.75 and quick scroll -0.25, and clearing scrollUpdate makes
        // UpdateTrackRect report the playhead ratio.
        TimelineScrubbed?.Invoke();

        SetTime(time);

        m_timeController.TickTimer(m_PlayheadTime, m_TimelineLength);
        scrollUpdate = false;
        if (scrollReference) {
            scrollReference.value = time / TimelineLength;
            quickScroll.value = 0.5f - scrollReference.value;
        }

        UpdateTrackRect();
    }

    public void SetPlayheadSegmentStart() {
        // Moves the playhead to the start of the clip under it on the first selected track, or to
        // the first selected clip if none is under it.
        TimelineTrack selectedTrackObj = null;
        if (TimelineTrack.selectedTracks.Count > 0) {
            selectedTrackObj = TimelineTrack.selectedTracks[0];
        }
        if (selectedTrackObj != null) {
            TrackObject obj = selectedTrackObj.GetTrackObjectAtPlayHead();
            if (obj == null) {
                obj = TimelineTrack.selectedTrackObjects[0];
            } else {
                TimelineTrack.SetSelectedTrackObject(obj);
            }
            // If the playhead already sits on that start, it steps to the previous clip. For
            // example, at the start of clip index 2 it selects index 1 and jumps to its start.
            if (m_PlayheadTime == obj.Data.startTime) {
                var index = selectedTrackObj.TrackObjects.IndexOf(obj);
                Debug.Log(index);
                if (index >= 1) {
                    index--;
                    obj = selectedTrackObj.TrackObjects[index] as TrackObject;
                    TimelineTrack.SetSelectedTrackObject(obj);
                }
            }
            // The cast can yield null, and Unity's bool check also treats destroyed objects as
            // false, so no jump happens then.
            if (obj) {
                SetPlayheadTime(obj.Data.startTime);
            }
        }
    }

    /// <summary>
    /// Mirror of SetPlayheadSegmentStart, using stop times and stepping to the next clip.
    /// </summary>
    public void SetPlayheadSegmentEnd() {
        TimelineTrack selectedTrackObj = null;
        if (TimelineTrack.selectedTracks.Count > 0) {
            selectedTrackObj = TimelineTrack.selectedTracks[0];
        }
        if (selectedTrackObj != null) {
            TrackObject obj = selectedTrackObj.GetTrackObjectAtPlayHead();
            if (obj == null) {
                obj = TimelineTrack.selectedTrackObjects[0];
            } else {
                TimelineTrack.SetSelectedTrackObject(obj);
            }
            if (m_PlayheadTime == obj.Data.stopTime) {
                var index = selectedTrackObj.TrackObjects.IndexOf(obj);
                Debug.Log(index);
                if (index < selectedTrackObj.TrackObjects.Count - 1) {
                    index++;
                    obj = selectedTrackObj.TrackObjects[index] as TrackObject;
                    TimelineTrack.SetSelectedTrackObject(obj);
                }
            }
            if (obj) {
                SetPlayheadTime(obj.Data.stopTime);
            }
        }
    }

    public void SetPlayHeadStart() {
        SetPlayheadTime(0f);

        // When no camera clip covers time 0, the first camera is forced on.
        if (GetCurrentCamLowValue() == -1) {
            CameraData forceShowCamKillBlendingCam = CameraMgr.Instance.CameraAssets[0].CamData[0];
            CameraMgr.Instance.ForceShowCamera(forceShowCamKillBlendingCam);
        }

        resetAudioIndex = true;
    }

    public void SetPlayHeadEnd() {
        SetPlayheadTime(m_TimelineLength);
    }

    /// <summary>
    /// Each lookup returns -1 when no slider covers the playhead, so any other value means a clip
    /// is under it.
    /// </summary>
    public bool PlayheadOnAnyTrack() {
        return GetCurrentCamLowValue() != -1 || GetCurrentAudioLowValue() != -1 
            || GetCurrentFaceLowValue() != -1 || GetCurrentBodyLowValue() != -1;
    }

    /// <summary>
    /// Helper method to get specific playheads working
    /// </summary>
    /// <returns></returns>
    public float GetCurrentCamLowValue() {
        // Slider values are fractions of TimelineLength. Low 0.25 and high 0.5 on a 20 s timeline
        // cover 5 s to 10 s inclusive. The first covering slider in hierarchy order wins, and a
        // low value of 0 is a real result, distinct from -1.
        foreach (var trackSlider in cameraTrack.GetComponentsInChildren<TrackSlider>()) {
            if (GetTime() >= trackSlider.LowValue * TimelineLength && GetTime() <= trackSlider.HighValue * TimelineLength) {
                return trackSlider.LowValue;
            }
        }
        return -1;
    }

    /// <summary>
    /// Same search as GetCurrentCamLowValue, returning the covering slider's high value.
    /// </summary>
    public float GetCurrentCamHighValue() {
        foreach (var trackSlider in cameraTrack.GetComponentsInChildren<TrackSlider>()) {
            if (GetTime() >= trackSlider.LowValue * TimelineLength && GetTime() <= trackSlider.HighValue * TimelineLength) {
                return trackSlider.HighValue;
            }
        }
        return -1;
    }

    /// <summary>
    /// Same search over the audio track's sliders.
    /// </summary>
    public float GetCurrentAudioLowValue() {
        foreach (var trackSlider in audioTrack.GetComponentsInChildren<TrackSlider>()) {
            if (GetTime() >= trackSlider.LowValue * TimelineLength && GetTime() <= trackSlider.HighValue * TimelineLength) {
                return trackSlider.LowValue;
            }
        }
        return -1;
    }

    public float GetCurrentAudioHighValue() {
        foreach (var trackSlider in audioTrack.GetComponentsInChildren<TrackSlider>()) {
            if (GetTime() >= trackSlider.LowValue * TimelineLength && GetTime() <= trackSlider.HighValue * TimelineLength) {
                return trackSlider.HighValue;
            }
        }
        return -1;
    }

    /// <summary>
    /// Searches the face tracks of every character panel in cleanupObjects, in panel order.
    /// </summary>
    public float GetCurrentFaceLowValue() {
        foreach (var character in cleanupObjects) {
            foreach (var track in character.GetComponentsInChildren<FaceTrack>()) {
                foreach (var trackSlider in track.GetComponentsInChildren<TrackSlider>()) {
                    if (GetTime() >= trackSlider.LowValue * TimelineLength && GetTime() <= trackSlider.HighValue * TimelineLength) {
                        return trackSlider.LowValue;
                    }
                }
            }
        }
        return -1;
    }

    public float GetCurrentFaceHighValue() {
        foreach (var character in cleanupObjects) {
            foreach (var track in character.GetComponentsInChildren<FaceTrack>()) {
                foreach (var trackSlider in track.GetComponentsInChildren<TrackSlider>()) {
                    if (GetTime() >= trackSlider.LowValue * TimelineLength && GetTime() <= trackSlider.HighValue * TimelineLength) {
                        return trackSlider.HighValue;
                    }
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Same search over the body tracks of every character panel.
    /// </summary>
    public float GetCurrentBodyLowValue() {
        foreach (var character in cleanupObjects) {
            foreach (var track in character.GetComponentsInChildren<BodyTrack>()) {
                foreach (var trackSlider in track.GetComponentsInChildren<TrackSlider>()) {
                    if (GetTime() >= trackSlider.LowValue * TimelineLength && GetTime() <= trackSlider.HighValue * TimelineLength) {
                        return trackSlider.LowValue;
                    }
                }
            }
        }
        return -1;
    }

    public float GetCurrentBodyHighValue() {
        foreach (var character in cleanupObjects) {
            foreach (var track in character.GetComponentsInChildren<BodyTrack>()) {
                foreach (var trackSlider in track.GetComponentsInChildren<TrackSlider>()) {
                    if (GetTime() >= trackSlider.LowValue * TimelineLength && GetTime() <= trackSlider.HighValue * TimelineLength) {
                        return trackSlider.HighValue;
                    }
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Handles a request to use the final timeline again.
    /// </summary>
    /// <param name="rebuild">If true fuly rebuild the timeline, otherwise just update playhead position.</param>
    public void OnUpdateTrack(bool rebuild = true) {
        // Only sets flags, so many calls in one frame collapse into one LateUpdate pass. During
        // cleanup, a rebuild request is reduced to an update.
        if (!rebuild || isCleaningUp) {
            onUpdateTrackQueued = true;
        } else {
            onRebuildQueued = true;
        }
    }

    private bool onUpdateTrackQueued = false;
    private bool onRebuildQueued = false;
    /// <summary>
    /// When no graph exists, it is created without recomputing length or evaluating. Otherwise the
    /// graph is recreated, the length recomputed, the new graph evaluated at the playhead and
    /// playback resumed if it was running.
    /// </summary>
    private void RebuildGraph() {
        if (dontRebuildGraph) {
            return;
        }

        onRebuildQueued = false;
        if (!graph.IsValid()) {
            CreateTimelineGraph();
            return;
        }
        bool isPlaying = graph.IsPlaying();

        graph.Stop();
        graph.Destroy();

        CreateTimelineGraph();

        // Runs after the graph is built and may raise OnTimelengthChange.
        CalculateTimelength();

        graph.Evaluate(m_PlayheadTime);

        if (isPlaying) {
            graph.Play();
        }
    }

    /// <summary>
    /// Re-evaluates the graph at the playhead without advancing it, creating the graph first if
    /// needed.
    /// </summary>
    private void UpdateTrack() {
        if (dontRebuildGraph) {
            return;
        }

        onUpdateTrackQueued = false;
        if (!graph.IsValid()) {
            CreateTimelineGraph();
        }

        graph.Evaluate(m_PlayheadTime);
    }

    private void UpdateTrackRect() {
        // Playhead as a fraction of length; listeners are not notified in Render mode.
        var value = m_PlayheadTime / TimelineLength;

        if (scrollUpdate && isDesktop) {
            value = scrollReference.value;
        }
        if (AppMgr.CurrentAppMode != AppMgr.AppMode.Render) {
            OnUpdateTrackRect?.Invoke(value);
        }
    }

    /// <summary>
    /// Shortcuts need a loaded scene, no load in progress and no TMP input field focused, so typing
    /// space or backspace into a field does not trigger them.
    /// </summary>
    private bool ShortcutsActive() {
        return !AssetLoader.Instance.LoadedSceneName.Equals("") && !loading && (EventSystem.current.currentSelectedGameObject == null || EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>() == null);
    }

    /// <summary>
    /// Seconds moved per frame while an arrow key is held, so the speed depends on frame rate:
    /// about 3 s per second at 60 fps.
    /// </summary>
    private float arrowMovementSpeed = 0.05f;

    private void Update() {
        // Handle dynamic timeline scale change
        if (CurTimelineScale != timelineScale) {
            ScaleTracks();
        }

        // The Jump button (space by default) toggles playback.
        if (Input.GetButtonDown("Jump") && ShortcutsActive()) {
            TogglePlay();
        }

        if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace)) {
            if (ShortcutsActive()) {
                DeleteSelectedTrackObj();
            }
        }   

        // while holding on left arrow loop animation backwards
        if (Input.GetKey(KeyCode.LeftArrow)) {
            if (IsPlaying) {
                playPaused = true;
                TogglePlay();
            }
            float setTime = GetTime() - arrowMovementSpeed >= 0f ? GetTime() - arrowMovementSpeed : 0f;
            SetPlayheadTime(setTime);
        }

        // while holding on right arrow loop animation forwards
        if (Input.GetKey(KeyCode.RightArrow)) {
            if (IsPlaying) {
                playPaused = true;
                TogglePlay();
            }
            float setTime = GetTime() + arrowMovementSpeed <= m_TimelineLength ? GetTime() + arrowMovementSpeed : m_TimelineLength;
            SetPlayheadTime(setTime);
        }

        if (Input.GetKeyUp(KeyCode.LeftArrow) || Input.GetKeyUp(KeyCode.RightArrow)) {
            if (playPaused) {
                TogglePlay();
                playPaused = false;
            }
        }

        multiSelectEnabled = Input.GetKey(KeyCode.LeftShift);


        // check the internal play state of timeline
        if (graph.IsValid() && IsPlaying) {
            // control the playhead while it is playing;
            m_PlayheadTime += Time.deltaTime;
            if (m_PlayheadTime > m_TimelineLength) {
                OnTimelinePlayEnd.Invoke();
                Debug.Log(string.Format("playheadTime {0}", m_PlayheadTime));
            }

            if (isDesktop) {
                desktopPlayHead.SetValueWithoutNotify(m_PlayheadTime / TimelineLength);
            }

            m_timeController.TickTimer(m_PlayheadTime, m_TimelineLength);
            scrollUpdate = true;
            SetScrollRef(Time.deltaTime / TimelineLength);

            UpdateTrackRect();
        } else if (CameraTrackMobile.CreatingTrackObj || (!graph.IsValid() && FaceTrack.IsRecording) || (graph.IsValid() && !graph.IsPlaying() && FaceTrack.IsRecording)) {
            // control the playhead when recording
            m_PlayheadTime += Time.deltaTime;

            if (m_PlayheadTime >= TimelineLength) {
                m_TimelineLength = TimelineLength + 10;
                OnTimelengthChange?.Invoke();
            }

            if (isDesktop) {
                desktopPlayHead.SetValueWithoutNotify(m_PlayheadTime / TimelineLength);
            }

            m_timeController.TickTimer(m_PlayheadTime, m_TimelineLength);
            scrollUpdate = true;
            SetScrollRef(Time.deltaTime / TimelineLength);
            UpdateTrackRect();

            // Recording stops once the playhead enters a face clip other than the selected one.
            if (GetCurrentFaceLowValue() != -1) {
                if (GetCurrentFaceLowValue() != TimelineTrack.selectedTrackObjects[0].Slider.LowValue) {
                    (TimelineTrack.selectedTracks[0] as FaceTrack).StopRecord();
                }
            }
        }

        // jump handler
        if (graph.IsValid() && TimelineTrack.enableJump && TimelineTrack.selectedTrackObjects.Count <= 1 && !multiSelectEnabled) {
            Dictionary<TrackObject, int> trackObjectPositions = TimelineTrack.GetTrackObjectsPositionFromPointer();
            TrackObject overlappingObj = null;
            int jumpDirection = 0;
            if (trackObjectPositions.Count != 0) {
                bool isDraggingLeft = true;
                foreach (KeyValuePair<TrackObject, int> pair in trackObjectPositions) {
                    // found one, we need to jump over it
                    if (TimelineTrack.currentTrackObjectDirections.ContainsKey(pair.Key) && pair.Value != TimelineTrack.currentTrackObjectDirections[pair.Key] && pair.Key.priority == TimelineTrack.draggingTrackObj.priority) {
                        isDraggingLeft = false;
                        overlappingObj = pair.Key;
                        jumpDirection = pair.Value;
                        break;
                    }
                    else {
                        isDraggingLeft = true;
                    }
                }

                if (!isDraggingLeft && overlappingObj.priority == TimelineTrack.draggingTrackObj.priority) {
                    Debug.Log("Passed another track object");

                    // if jumping to the right make sure we are at least 0.0001 behind(left) of the tracks jump position, if jumping left make sure we are at least .0001 ahead(right)
                    float spaceBuffer = 0.0001f;

                    if (TimelineTrack.CheckForValidJumpZone(TimelineTrack.draggingTrackObj, overlappingObj, jumpDirection, spaceBuffer * 2)) {
                        if (jumpDirection == 1 && TimelineTrack.draggingTrackObj.Slider.LowValue < overlappingObj.Slider.LowValue) {
                            Debug.Log("Track object jumping to the right");

                            // Lands just past the other clip with the same span. Over a clip
                            // ending at 0.4, a clip of range 0.1 moves to 0.4001–0.5001.
                            TimelineTrack.JumpOverTrack(TimelineTrack.draggingTrackObj, overlappingObj.Slider.HighValue + spaceBuffer, overlappingObj.Slider.HighValue + TimelineTrack.draggingTrackObj.Slider.GetTotalRange() + spaceBuffer);
                        }
                        else if (jumpDirection == -1 && TimelineTrack.draggingTrackObj.Slider.LowValue > overlappingObj.Slider.LowValue) {
                            Debug.Log("Track object jumping to the left");

                            TimelineTrack.JumpOverTrack(TimelineTrack.draggingTrackObj, overlappingObj.Slider.LowValue - TimelineTrack.draggingTrackObj.Slider.GetTotalRange() - spaceBuffer, overlappingObj.Slider.LowValue - spaceBuffer);
                        }
                        else {
                            Debug.Log("Track objects already in correct order, skipping jump");
                        }
                    }
                    else {
                        Debug.Log("No room for moving object: skipping jump but you can continue moving to find a valid space");
                    }

                    // Recorded sides are refreshed so the same crossing does not trigger again.
                    TimelineTrack.SetTrackObjectsPositionFromPointer();
                }
            }
        }

        // scroll handler
        if (graph.IsValid()) {
            if (TimelineTrack.enableScroll || playHeadMoving) {
                float leftBuffer = leftBufferStandalone;

                if (Input.mousePosition.x >= Screen.width * 0.95) {
                    float time = m_PlayheadTime + 0.05f;
                    time = time < 0f ? 0f : time > TimelineLength ? TimelineLength : time;

                    if (m_PlayheadTime != time) {
                        OnTimelineScroll.Invoke();
                        SetTime(time);

                        m_timeController.TickTimer(m_PlayheadTime, m_TimelineLength);
                        scrollUpdate = true;
                        SetScrollRef(0.05f / TimelineLength);
                        UpdateTrackRect();

                        OnUpdateTrack(false);

                        // The drag is re-applied at the pointer so the dragged clip follows the
                        // scrolled view.
                        if (TimelineTrack.enableJump) {
                            TimelineTrack.draggingTrackObj.Slider.OnDrag(new Vector2(Input.mousePosition.x, Input.mousePosition.y));
                        }
                    }
                }
                else if (Input.mousePosition.x <= leftBuffer) {
                    float time = m_PlayheadTime - 0.05f;
                    time = time < 0f ? 0f : time > TimelineLength ? TimelineLength : time;

                    if (m_PlayheadTime != time) {
                        OnTimelineScroll.Invoke();
                        SetTime(time);

                        m_timeController.TickTimer(m_PlayheadTime, m_TimelineLength);
                        scrollUpdate = true;
                        SetScrollRef(-0.05f / TimelineLength);
                        UpdateTrackRect();

                        OnUpdateTrack(false);

                        if (TimelineTrack.enableJump && TimelineTrack.draggingTrackObj != null) {
                            TimelineTrack.draggingTrackObj.Slider.OnDrag(new Vector2(Input.mousePosition.x, Input.mousePosition.y));
                        }
                    }
                }

                // Keeps the dragged playhead in a window around the scroll view. With scroll 0.5
                // and length 20 the window is 6.75 to 17.25; a time above it goes to the top
                // bound, and a time below goes to the bottom.
                if (playHeadMoving) {
                    playHeadMin = scrollReference.value * TimelineLength - minOffset < 0 ? 0 : scrollReference.value * TimelineLength - minOffset;
                    playHeadMax = (scrollReference.value * TimelineLength + maxOffset) > TimelineLength ? TimelineLength : scrollReference.value * TimelineLength + maxOffset;
                    float newTime = GetTime() > playHeadMax ? playHeadMax : playHeadMin;

                    if (GetTime() > playHeadMax || GetTime() < playHeadMin) {
                        SetTime(newTime);
                    }
                }
            }
        }

        // During playback, blend shapes are zeroed every frame, as SetTime does on each scrub.
        if (IsPlaying && Characters != null) {
            ResetCharacterBlendshapes();
        }

        // The delete button is enabled only while clips are selected.
        SelectedTrackObjPropertiesPanel.Instance.deleteObj.interactable = TimelineTrack.selectedTrackObjects.Count > 0;
    }

    /// <summary>
    /// Zeroes every blend shape on each character's renderer, using the shared mesh's shape count.
    /// </summary>
    public void ResetCharacterBlendshapes() {
        // set all blendshapes to 0
        foreach (var character in Characters) {
            for (int i = 0; i < character.Renderer.sharedMesh.blendShapeCount; i++) {
                character.Renderer.SetBlendShapeWeight(i, 0f);
            }
        }
    }

    /// <summary>
    /// why isn't there a function for this already?!
    /// some mods actually don't have blendshape names
    /// </summary>
    public void SetBlendshapeWeightByName(SkinnedMeshRenderer skinnedMeshRenderer, string blendshapeName, float weight) {
        if (skinnedMeshRenderer == null) {
            Debug.Log("Skinned Mesh Renderer is null");
            return;
        }

        if (string.IsNullOrEmpty(blendshapeName)) {
            Debug.Log("Blenshape Name is null");
            return;
        }

        Mesh mesh = skinnedMeshRenderer.sharedMesh;
        int index = -1;

        // A mesh shape matches when its name occurs, ignoring case, inside the requested name or
        // inside "blendShape." plus it. The first match in mesh order wins, so a shorter shape
        // name that is contained in the request can match before the exact one.
        for (int i = 0; i < mesh.blendShapeCount; i++) {
            // this is a hack, don't want to touch the entire blendshape codebase
            string blendshapeNameEdited = "blendShape." + blendshapeName; // in some cases we get the full blendshape name with "blendshape."
            if (blendshapeName.IndexOf(mesh.GetBlendShapeName(i), System.StringComparison.OrdinalIgnoreCase) != -1 || blendshapeNameEdited.IndexOf(mesh.GetBlendShapeName(i), System.StringComparison.OrdinalIgnoreCase) != -1) {
                index = i;
                break;
            }
        }

        if (index != -1) {
            skinnedMeshRenderer.SetBlendShapeWeight(index, weight);
            Debug.Log($"Blendshape '{blendshapeName}' weight set to {weight}.");
        } else {
            Debug.LogWarning($"Blendshape '{blendshapeName}' not found.");
        }
    }

    /// <summary>
    /// A queued rebuild runs first, then a queued update. Both can run in the same frame, each
    /// evaluating the graph.
    /// </summary>
    private void LateUpdate() {
        if (onRebuildQueued) {
            RebuildGraph();
        }
        if (onUpdateTrackQueued) {
            UpdateTrack();
        }
    }

    /// <summary>
    /// The button is white while looping and grey otherwise.
    /// </summary>
    public void ToggleLoop() {
        if (loop) {
            loop = false;

            if (loopButtonImage != null) {
                loopButtonImage.color = Color.gray;
            }
        } else {
            if (loopButtonImage != null) {
                loopButtonImage.color = Color.white;
            }

            loop = true;
        }
    }

    /// <summary>
    /// Looping applies only in User app mode. Otherwise playback stops, leaving the playhead past
    /// the end.
    /// </summary>
    public void OnTimelineEndHandler() {
        if (AppMgr.CurrentAppMode == AppMgr.AppMode.User && loop) {
            SetPlayHeadStart();
        } else {
            Stop();
        }
    }

    /// <summary>
    /// False while a camera or face recording is running or AR mode is active; swipe scrubbing
    /// checks this.
    /// </summary>
    public bool GetTimeLineandObjectsInteract() {
        bool active = true;
        if (CameraTrackMobile.IsRecording || FaceTrack.IsRecording || CameraMgr.arModeActive) {
            active = false;
        }

        return active;
    }

    /// <summary>
    /// Unity's null check drops destroyed objects before busy states are read.
    /// </summary>
    public bool AnyTrackObjectsBusy() {
        // clear out any track objects that have been destroyed
        BusyTrackObjects = BusyTrackObjects.Where(x => x != null).ToList();

        return BusyTrackObjects.Any(x => x.IsBusy);
    }

    /// <summary>
    /// Returns the shared static list itself, so changes by the caller affect the selection.
    /// </summary>
    public List<TimelineTrack> GetSelectedTracks() {
        return TimelineTrack.selectedTracks;
    }

    public List<TrackObject> GetSelectedTrackObjects() {
        return TimelineTrack.selectedTrackObjects;
    }

    private TrackObject ObjectClosestToPlayHead() {
        float min = TimelineLength;
        TrackObject cObj = null;

        foreach (var trackObj in cameraTrack.TrackObjects) {
            float dist1 = Mathf.Abs(trackObj.Slider.LowValue - desktopPlayHead.value) ;
            float dist2 = Mathf.Abs(trackObj.Slider.HighValue - desktopPlayHead.value) ;
            if (dist1 < min || dist2 < min) {
                min = dist1 < dist2 ? dist1 : dist2;
                cObj = trackObj;
            }
        }

        foreach (var trackObj in audioTrack.TrackObjects) {
            float dist1 = Mathf.Abs(trackObj.Slider.LowValue - desktopPlayHead.value) ;
            float dist2 = Mathf.Abs(trackObj.Slider.HighValue - desktopPlayHead.value) ;

            if (dist1 < min || dist2 < min) {
                min = dist1 < dist2 ? dist1 : dist2;
                cObj = trackObj;
            }
        }

        foreach (var character in Characters) {
            foreach (var trackObj in character.faceTrack.TrackObjects) {
                float dist1 = Mathf.Abs(trackObj.Slider.LowValue - desktopPlayHead.value) ;
                float dist2 = Mathf.Abs(trackObj.Slider.HighValue - desktopPlayHead.value) ;

                if (dist1 < min || dist2 < min) {
                    min = dist1 < dist2 ? dist1 : dist2;
                    cObj = trackObj;
                }
            }

            foreach (var trackObj in character.bodyTrack.TrackObjects) {
                float dist1 = Mathf.Abs(trackObj.Slider.LowValue - desktopPlayHead.value) ;
                float dist2 = Mathf.Abs(trackObj.Slider.HighValue - desktopPlayHead.value) ;

                if (dist1 < min || dist2 < min) {
                    min = dist1 < dist2 ? dist1 : dist2;
                    cObj = trackObj;
                }
            }
        }
        return cObj;
    }

    /// <summary>
    /// Finding the corresponding audio for the face capture it was recorded with
    /// </summary>
    /// <param name="data"></param>
    public void FindAudioForFaceItems(FaceData data, ToolboxSelectionItemFaceCapture faceItem) {
        // Runs as a coroutine on this component, so it ends if the component is disabled or
        // destroyed.
        StartCoroutine(GetAudio(data, faceItem));
    }

    public void FindAudioForAudioItems(AudioData data, ToolboxSelectionItemAudio audioItem) {
        StartCoroutine(GetAudio(data, audioItem));
    }
    /// <summary>
    /// Loads the face capture's recorded audio as WAV only when the file exists; otherwise it waits
    /// one frame and ends.
    /// </summary>
    IEnumerator GetAudio(FaceData data, ToolboxSelectionItemFaceCapture faceItem) {
        Debug.Log("Loading preview audio");
        if (System.IO.File.Exists(data.audioDataPath)) {
            yield return GetFaceAudioClip(data.audioDataPath, data, null, faceItem);
        } 
        else {
            Debug.Log("Audio at " + data.audioDataPath + " can not be loaded!");
            yield return new WaitForEndOfFrame();
        }
    }

    IEnumerator GetAudio(AudioData data, ToolboxSelectionItemAudio audioItem) {
        Debug.Log("Loading preview audio");
        if (System.IO.File.Exists(data.audioDataPath)) {
            yield return GetAudioTrackClip(data.audioDataPath, audioItem);
        } 
        else {
            Debug.Log("Audio at " + data.audioDataPath + " can not be loaded!");
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// The clip stays null after a network error, and the face item's audio is still overwritten
    /// with it.
    /// </summary>
    IEnumerator GetFaceAudioClip(string filePath, FaceData data, UnityAction<FaceData, TrackObject> callback, ToolboxSelectionItemFaceCapture faceItem) {
        AudioClip clip = null;
        using (var www = UnityWebRequestMultimedia.GetAudioClip("file://" + filePath, AudioType.WAV)) {
            yield return www.SendWebRequest();

            if (www.isNetworkError) {
                Debug.Log(www.error);
            } else {
                clip = DownloadHandlerAudioClip.GetContent(www);
            }
            Debug.Log("Found AudioClip");
        }
        faceItem.faceAudio = clip;
    }

    /// <summary>
    /// Extension matching ignores case, so "Song.MP3" maps to MPEG. Any other extension maps to
    /// UNKNOWN.
    /// </summary>
    private UnityEngine.AudioType GetAudioTypeFromExtension(string filePath) {
        string extension = Path.GetExtension(filePath).ToLower();
        switch (extension) {
            case ".ogg": return AudioType.OGGVORBIS;
            case ".mp3": return AudioType.MPEG;
            case ".wav": return AudioType.WAV;
            case ".aac": return AudioType.ACC;
            case ".aiff": return AudioType.AIFF;
            case ".mod": return AudioType.MOD;
            default: return AudioType.UNKNOWN;
        }
    }

    /// <summary>
    /// Loads the audio clip from a local file and assigns it to the audio item
    /// </summary>
    /// <param name="audioFilePath"></param>
    /// <param name="audioItem"></param>
    /// <returns></returns>
    IEnumerator GetAudioTrackClip(string audioFilePath, ToolboxSelectionItemAudio audioItem) {
        AudioClip loadedAudioClip = null;

        LoadingPanel.WorkStarted(this);
        int timeout = 0;
        try {
            while (!File.Exists(audioFilePath)) {
                Debug.Log("Waiting for file to exist at " + audioFilePath);
                if (++timeout > 5) {
                    Debug.Log("Failed to find audio file at " + audioFilePath);
                    yield break;
                }
                yield return new WaitForSeconds(1f);
            }
        } finally {
            // The finally ends the loading-panel work both when the file appears and when the wait
            // gives up.
            LoadingPanel.WorkEnded(this);
        }

        AudioType clipType = GetAudioTypeFromExtension(audioFilePath);
        using (UnityWebRequest uwr = UnityWebRequestMultimedia.GetAudioClip("file://" + audioFilePath, clipType)) {
            // Need streamAudio to be false to get the accurate timestamp length
            (uwr.downloadHandler as DownloadHandlerAudioClip).streamAudio = false;
            yield return uwr.SendWebRequest();

            // On any of these errors the coroutine ends and the item's clip is left unchanged.
            if (uwr.result == UnityWebRequest.Result.ConnectionError || uwr.result == UnityWebRequest.Result.ProtocolError || uwr.result == UnityWebRequest.Result.DataProcessingError) {
                Debug.LogError(uwr.error);
                yield break;
            } else {
                var dlHandler = uwr.downloadHandler as DownloadHandlerAudioClip;
                // Polls every 0.25 s until the handler reports it is done; a null clip ends the
                // coroutine without assigning anything.
                while (!dlHandler.isDone) {
                    yield return new WaitForSeconds(0.25f);
                }
                if (dlHandler.isDone) {
                    if (dlHandler.audioClip != null) {
                        loadedAudioClip = DownloadHandlerAudioClip.GetContent(uwr);
                        Debug.Log("Found Audio Clip!");

                    } else {
                        Debug.Log("Couldn't find a valid Audio Clip");
                        yield break;
                    }
                } else {
                    Debug.Log("The download process is not completely finished.");
                }
            }
            // Reached only after a successful load, so the assigned clip is the decoded one.
            audioItem.data.audioClip = loadedAudioClip;
        }
    }
}
}
