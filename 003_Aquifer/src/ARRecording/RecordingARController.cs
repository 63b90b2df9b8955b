/*
 * Runs an augmented-reality mode that lifts the current animated character out of its normal
 * camera view, places it on a detected plane, lets a two-finger pinch resize it, and records the
 * timeline playing as an MP4 with no audio, app audio or microphone audio. Init wires every button
 * to a handler, and ToggleARMode saves the character's transform and light values before tweening
 * the camera view to full screen and entering StartMode. SwitchState moves through a fixed table
 * of allowed transitions, running OnExitState for the old state and OnEnterState for the new one,
 * while Update calls OnProcessState each frame once AR mode is active. Light range and intensity
 * follow the character's scale, computed from the snapshot taken on entry. A take builds a
 * recorder, a camera input and an audio source in RecordStart, and StopRecord finishes the file,
 * saves it and enters DoneMode; leaving AR mode restores the camera view, the lights and the
 * character.
 */
using System.Collections;
using System.Collections.Generic;
using Aquifer;
using Aquifer.Flow;
using DG.Tweening;
using NatSuite.Devices;
using NatSuite.Recorders;
using NatSuite.Recorders.Clocks;
using NatSuite.Recorders.Inputs;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.XR.ARFoundation;
using System.Linq;

namespace ARRecording
{
    /// <summary>
    /// A single scene controller reached through Singleton. Init must run before any button is
    /// pressed, since it fills enumDatas, uiCamera and the saved camera-texture layout that the
    /// exit path restores.
    /// </summary>
    public class RecordingARController : Singleton<RecordingARController>
    {
        #region INSPECTOR_VARS        
        //Object References
        [SerializeField] private Canvas recordingARCanvas = default;
        /// <summary>
        /// Rect that shows the character camera in the normal flow; on AR entry it is centred and
        /// stretched to screen size, then hidden once that tween ends.
        /// </summary>
        [SerializeField] private RectTransform cameraTexture = default;
        /// <summary>
        /// Faded out and made non-interactive while AR mode is on, then faded back in on exit.
        /// </summary>
        [SerializeField] private CanvasGroup flowPanel = default;
        /// <summary>
        /// Each of these groups belongs to one ARRecordState: OnEnterState fades it in and turns on
        /// interaction and raycast blocking, and OnExitState reverses all three.
        /// </summary>
        [SerializeField] private CanvasGroup startMode = default;
        [SerializeField] private CanvasGroup placementMode = default;
        [SerializeField] private CanvasGroup sizingMode = default;
        [SerializeField] private CanvasGroup playRecordMode = default;
        [SerializeField] private CanvasGroup doneMode = default;
        /// <summary>
        /// Shown while the placement raycast finds no plane, as a prompt to keep scanning the area.
        /// </summary>
        [SerializeField] private GameObject mapAreaPanel = default;
        /// <summary>
        /// Instantiated once under the character's parent and must carry a CharacterLatcher, which
        /// holds the character as CharacterToLatch.
        /// </summary>
        [SerializeField] private GameObject handlePrefab = default;
        /// <summary>
        /// Switched on by ToggleARLight when StartMode is entered, and off by ResetLightingConfig.
        /// </summary>
        [SerializeField] private GameObject aRDirectionalLight = default;
        /// <summary>
        /// Renders into captureTexture; CameraInput records its frames from this camera.
        /// </summary>
        [SerializeField] private Camera captureCamera = default;
        /// <summary>
        /// Marks the plane hit where the character will land, and is shown only while that hit lies
        /// within the allowed distance.
        /// </summary>
        [SerializeField] private GameObject placementIndicator = default;

        [Header("Buttons")]
        [SerializeField] private Button enableARModeBtn = default;
        [SerializeField] private Button backBtn = default;
        [SerializeField] private Button gotIt = default;
        [SerializeField] private Button placementBtn = default;
        [SerializeField] private Button sizingBtn = default;
        [SerializeField] private Button startRecordBtn = default;
        [SerializeField] private Button stopRecordBtn = default;
        [SerializeField] private Button doneBtn = default;
        [SerializeField] private Button redoBtn = default;
        [SerializeField] private Button playBtn = default;
        /// <summary>
        /// Jump the playhead straight to the end or to the start of the timeline.
        /// </summary>
        [SerializeField] private Button skipFWD = default;
        [SerializeField] private Button skipRWD = default;
        /// <summary>
        /// Hold buttons that scrub the playhead through OnHold, which is assigned in Init.
        /// </summary>
        [SerializeField] private ButtonHoldHandler rewindBtn = default;
        [SerializeField] private ButtonHoldHandler fastForwardBtn = default;
        /// <summary>
        /// Picks MicOnly or AppOnly audio for the next take through MicToggle.
        /// </summary>
        [SerializeField] private Toggle micToggleBtn = default;

        [Header("Config Values")]
        [SerializeField] private Vector2 scaleMinMax = default;
        /// <summary>
        /// Amount of scale change per second of pinching, since the pinch code multiplies it by
        /// Time.deltaTime.
        /// </summary>
        [SerializeField] private float scaleChangeRate = 0;
        /// <summary>
        /// Timeline time moved per second of scrubbing, again multiplied by Time.deltaTime.
        /// </summary>
        [SerializeField] private float scrubRate = 0;
        [SerializeField] private float lightIntensityFactor = default;
        /// <summary>
        /// Added to the plane hit while previewing, so the character hovers at this offset until
        /// placement is confirmed.
        /// </summary>
        [SerializeField] private Vector3 placementPreviewOffset = default;
        /// <summary>
        /// Distance along the AR camera's forward axis at which the character first appears on
        /// entry.
        /// </summary>
        [SerializeField] private float forwardDistFrmCamera = 3f;
        /// <summary>
        /// Valid plane hits must be farther than minDistFromCamera and no farther than
        /// maxDistFromCamera; with 2 and 15, a hit at exactly 2 is rejected and one at 15 is
        /// accepted.
        /// </summary>
        [SerializeField] private float minDistFromCamera = 2f;
        [SerializeField] private float maxDistFromCamera = 15f;
        [SerializeField] private float placementDetectThreshold = 0.1f;
        /// <summary>
        /// Scale given to the character on AR entry, and also the first factor passed to
        /// SetLightingConfig.
        /// </summary>
        [SerializeField] private float characterDefaultScale = 0.5f;

        [Header("PlayBtn Images")]
        [SerializeField] private Sprite playSprite = default;
        [SerializeField] private Sprite pauseSprite = default;

        [Header("Light Data")]
        [Tooltip("This bool keeps the character lights enabled while AR Light estimation is active")]
        [SerializeField] private bool combineCharacterARLight = false;
        [Tooltip("This bool enables updation of the light according to the attribute values set in inspector")]
        [SerializeField] private bool updateLightsFrmInspector = false;
        /// <summary>
        /// Rebuilt on every AR entry from the character's child lights, so inspector contents are
        /// replaced; it stays index-aligned with orgCharacterLightDatas.
        /// </summary>
        [SerializeField] private List<CharacterLight> characterLights = default;

        [Header("Output Video Configurations")]
        [SerializeField] private AudioType recordingType = default;
        /// <summary>
        /// Frame rate passed to every MP4Recorder this class creates.
        /// </summary>
        [SerializeField] private int recordVideoFrameRate = default;
        [SerializeField] private int recordAudioSampleRate = default;
        [SerializeField] private int recordAudioChannelCount = default;
        /// <summary>
        /// Source of app audio for AudioInput when a take records the app's sound.
        /// </summary>
        [SerializeField] private AudioListener appAudioListener = default;
        #endregion
        #region PRIVATE_PROPERTIES
        /// <summary>
        /// Current step of the AR flow; it changes only inside SwitchState.
        /// </summary>
        private ARRecordState currentState;

        //For storing original Camera rect transform
        private Vector3 originalCameraTexRectPos;
        private Vector2 originalCameraTexRectDimensions;
        private Vector2 originalCameraTexRectPivots;
        private Vector2 originalCameraTexRectAnchorsMin;
        private Vector2 originalCameraTexRectAnchorsMax;

        private bool arModeActive = false;
        /// <summary>
        /// Every value of ARRecordState; its Length is the upper bound BackToOldState checks before
        /// stepping back.
        /// </summary>
        private System.Array enumDatas;

        //For ScenePlacement
        private Camera uiCamera = default;
        /// <summary>
        /// Camera returned by CameraMgr on entry; it drives the plane raycasts and the direction
        /// the character faces.
        /// </summary>
        private Camera arCamera = default;
        private bool raycastDetectedCharacter = false;
        private Touch touchInput = default;
        private RaycastHit characterHandleHit = default;
        private Vector2 startPos = default;
        private Vector2 endPos = default;
        private Vector2 posDelta = default;
        /// <summary>
        /// Created on the first entry and reused afterwards; it is hidden, not destroyed, on exit.
        /// </summary>
        private CharacterLatcher handleGO = default;
        /// <summary>
        /// Path of the last finished take: RedoRecording deletes that file, and SaveVideo clears
        /// the path so the file is kept.
        /// </summary>
        private string videoCachePath = string.Empty;

        //For Recording
        private RenderTexture captureTexture = default;
        private bool isRecording = default;
        private ARCameraBackground aRCameraBackground = default;
        private bool isTouching = default;
        /// <summary>
        /// Pose of the last accepted plane hit, shared by the placement methods.
        /// </summary>
        private Pose placementPos = default;

        //For Character data storing
        private Vector3 characterOrgPosition = default;
        private Vector3 characterOrgScale = default;
        private Quaternion characterOrgrotation;

        //Light
        private List<LightData> orgCharacterLightDatas = default;

        //For animated character data finalisation
        private float touchStartTime = default;
        private float touchEndTime = default;
        /// <summary>
        /// Set by the gotIt button, read by FixedCharacterARPositioning to start the landing tween,
        /// and cleared when SizingMode is exited.
        /// </summary>
        private bool placeCharacter = false;
        /// <summary>
        /// True while the one-second landing tween runs, so default placement does not move the
        /// character mid-tween.
        /// </summary>
        private bool isAnimatePlacing = false;

        //For recording        
        private MP4Recorder currentVideoRecorder = default;
        private CameraInput currentCameraInput = default;
        private AudioInput currentAudioInput = default;
        private AudioDevice currentAudioDevice = default;
        private IClock currentRecordClock = default;
        #endregion
        #region PUBLIC_PROPERTIES
        public Button EnableARModeBtn => enableARModeBtn;
        /// <summary>
        /// Set true after the first full AR entry and never reset in this class.
        /// </summary>
        [HideInInspector] public bool _bHasUsedArMode;
        #endregion
        #region MONOBEHAVIOUR_METHODS

        /// <summary>
        /// Each call adds another copy of every click listener, so a second call would make each
        /// button fire its handler twice.
        /// </summary>
        public void Init()
        {
            enumDatas = System.Enum.GetValues(typeof(ARRecordState));
            uiCamera = recordingARCanvas.worldCamera;
            //Storing original Camera rect transform, restored when AR mode closes
            originalCameraTexRectPos = cameraTexture.anchoredPosition3D;
            originalCameraTexRectDimensions = cameraTexture.sizeDelta;
            originalCameraTexRectPivots = cameraTexture.pivot;
            originalCameraTexRectAnchorsMin = cameraTexture.anchorMin;
            originalCameraTexRectAnchorsMax = cameraTexture.anchorMax;

            enableARModeBtn.onClick.AddListener(ToggleARMode);
            backBtn.onClick.AddListener(BackToOldState);
            // Only raises a flag; the landing move starts in a later frame, when
            // FixedCharacterARPositioning sees it with a valid plane hit.
            gotIt.onClick.AddListener(() => placeCharacter = true);
            // SwitchState checks these requests against its transition table and ignores any that
            // it does not allow.
            placementBtn.onClick.AddListener(() => SwitchState(ARRecordState.SizingMode));
            sizingBtn.onClick.AddListener(() => SwitchState(ARRecordState.PlayRecordMode));
            startRecordBtn.onClick.AddListener(RecordStart);
            stopRecordBtn.onClick.AddListener(StopRecord);
            doneBtn.onClick.AddListener(SaveVideo);
            redoBtn.onClick.AddListener(RedoRecording);
            playBtn.onClick.AddListener(PlayPause);
            skipFWD.onClick.AddListener(() => SkipFWDRWD(true));
            skipRWD.onClick.AddListener(() => SkipFWDRWD(false));
            // Assigning OnHold replaces any delegate already stored there.
            rewindBtn.OnHold = () => Scrub(false);
            fastForwardBtn.OnHold = () => Scrub(true);
            micToggleBtn.onValueChanged.AddListener(MicToggle);
        }
        #endregion
        #region ENABLE_AR_MODE_RELATED
        /// <summary>
        /// Enters AR mode when it is off and leaves it when it is on. Entry finishes inside the
        /// size tween's callback, so arModeActive stays false, and Update does nothing, for the
        /// first 0.5 s.
        /// </summary>
        public void ToggleARMode()
        {
            // AR mode only starts or stops when the loaded flow is marked as AR; otherwise the
            // call changes nothing.
            if (Singleton<AssetLoader>.Instance.LoadedFlowData.isAR)
            {
                // The enable button is visible only while AR mode is off: it hides on entry and shows again on exit.
                enableARModeBtn.gameObject.SetActive(arModeActive);
                if (!arModeActive)
                { //Setup AR Mode
                    //Pause timeline for ease of placement
                    if (Singleton<AquiferTimelineController>.Instance.IsPlaying)
                    {
                        Singleton<AquiferTimelineController>.Instance.TogglePlay();
                    }
                    // The playhead returns to the start on every entry, whatever time the flow had
                    // reached.
                    Singleton<AquiferTimelineController>.Instance.SetPlayHeadStart();
                    //Storing character's lighting info
                    characterLights = new List<CharacterLight>();
                    // GetComponentsInChildren without an includeInactive argument skips lights on
                    // inactive objects, so those lights are neither scaled nor restored.
                    Light[] lights = CameraMgr.Instance.GetCurrentCharacter().transform.GetComponentsInChildren<Light>();
                    for (int i = 0; i < lights.Length; i++)
                    {
                        characterLights.Add(new CharacterLight(lights[i]));
                    }
                    // Must follow the list build, because the light methods index both lists with
                    // the same i and need equal lengths.
                    CreateLightingData();

                    //Storing character's different values
                    characterOrgPosition = CameraMgr.Instance.GetCurrentCharacter().transform.position;
                    characterOrgrotation = CameraMgr.Instance.GetCurrentCharacter().transform.rotation;
                    characterOrgScale = CameraMgr.Instance.GetCurrentCharacter().transform.localScale;

                    //Tween the UI                    
                    flowPanel.DOFade(0, 0.25f);
                    flowPanel.interactable = false;
                    // With pivot and anchors both at the centre, a zero anchored position centres
                    // the rect and sizeDelta becomes its real size, so the tween below fills the
                    // screen.
                    Vector2 point = new Vector2(0.5f, 0.5f);
                    //Position and pivot changes
                    cameraTexture.pivot = point;
                    cameraTexture.anchorMax = point;
                    cameraTexture.anchorMin = point;
                    cameraTexture.DOAnchorPos3D(Vector3.zero, 0.25f).SetEase(Ease.Linear);
                    //Dimensions change
                    cameraTexture.DOSizeDelta(new Vector2(Screen.width, Screen.height), 0.5f).SetEase(Ease.Linear).OnComplete(() =>
                    {
                        cameraTexture.gameObject.SetActive(false);
                        //CameraMgr ARMode -> true
                        arCamera = recordingARCanvas.worldCamera = CameraMgr.Instance.ToggleARCamToDisplay(true);
                        // Looked up once on the AR camera, then cached for both enabling on entry
                        // and disabling on exit.
                        if (aRCameraBackground == null)
                        {
                            aRCameraBackground = arCamera.GetComponent<ARCameraBackground>();
                        }
                        aRCameraBackground.enabled = true;
                        // The canvas draws above other canvases while AR is on; exit sets the
                        // order back to -1.
                        recordingARCanvas.sortingOrder = 1;

                        //Asset placing
                        if (handleGO == null)
                        {
                            // Only the first entry instantiates the handle; later entries
                            // re-initialise the same CharacterLatcher on the current character.
                            handleGO = Instantiate(handlePrefab, CameraMgr.Instance.GetCurrentCharacter().transform.parent).GetComponent<CharacterLatcher>();
                        }
                        handleGO.gameObject.SetActive(true);
                        handleGO.Init(CameraMgr.Instance.GetCurrentCharacter().transform);
                        handleGO.CharacterToLatch.localScale = Vector3.one * characterDefaultScale;
                        // Puts the character a fixed distance in front of the camera, for example
                        // 3 units along its forward axis, until a plane is found.
                        handleGO.CharacterToLatch.transform.position = arCamera.transform.position + (arCamera.transform.forward * forwardDistFrmCamera);
                        //Light setting
                        SetLightingConfig(handleGO.CharacterToLatch.localScale.x);
                        if (captureTexture == null)
                        {
                            captureTexture = new RenderTexture(Screen.width, Screen.height, 1);
                        }
                        captureCamera.targetTexture = captureTexture;


                        //Switch state
                        SwitchState(ARRecordState.StartMode);
                        arModeActive = true;
                        _bHasUsedArMode = true;
                    });
                }
                else
                { //Reset to NonAR Mode
                  //Set back light
                    arModeActive = false;
                    // Restores each light's stored range, intensity and colour, and hides the AR
                    // directional light.
                    ResetLightingConfig();
                    aRCameraBackground.enabled = false;
                    // Every state except None may move to None, which fades out whichever panel is
                    // showing.
                    SwitchState(ARRecordState.None);
                    //Camera stuff
                    CameraMgr.Instance.ToggleARCamToDisplay(false);
                    cameraTexture.gameObject.SetActive(true);
                    recordingARCanvas.worldCamera = uiCamera;

                    //Tween the UI                    
                    flowPanel.DOFade(1, 0.25f);
                    flowPanel.interactable = true;
                    //Position and pivot changes
                    cameraTexture.pivot = originalCameraTexRectPivots;
                    cameraTexture.anchorMax = originalCameraTexRectAnchorsMax;
                    cameraTexture.anchorMin = originalCameraTexRectAnchorsMin;
                    cameraTexture.DOAnchorPos3D(originalCameraTexRectPos, 0.25f).SetEase(Ease.Linear);
                    //Dimensions change
                    cameraTexture.DOSizeDelta(originalCameraTexRectDimensions, 0.5f).SetEase(Ease.Linear);
                    recordingARCanvas.sortingOrder = -1;

                //Reset character
                handleGO.CharacterToLatch.SetPositionAndRotation(characterOrgPosition, characterOrgrotation);
                handleGO.CharacterToLatch.localScale = characterOrgScale;
                // The handle is hidden but kept, so the next entry reuses it.
                handleGO.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Turns the character to face the AR camera. Zeroing the quaternion's x and z parts keeps only
    /// the turn about the vertical axis, so the character stays upright when the camera looks down
    /// at it.
    /// </summary>
    private void DefaultCharacterPlacement()
    {
        Quaternion q = Quaternion.LookRotation((arCamera.transform.position - handleGO.CharacterToLatch.transform.position), Vector3.up);
        q.x = q.z = 0f;
        handleGO.CharacterToLatch.transform.rotation = q;
    }
    #endregion
    #region UI STATE_SWITCHING
    /// <summary>
    /// Asks for the enum value one below the current state when its index is above 1 and within
    /// enumDatas; from index 0 or 1 it toggles AR mode instead. For example, index 3 requests index
    /// 2, which SwitchState may still refuse.
    /// </summary>
    private void BackToOldState()
    {
        var idx = (int)currentState;
        if ((idx > 1) && (idx < enumDatas.Length))
        {
            idx -= 1;
            SwitchState((ARRecordState)idx);
        }
        else
        {
            ToggleARMode();
        }
    }

    /// <summary>
    /// Runs the switch after a delay through a coroutine, so the transition is checked against the
    /// state at switch time, not at call time; StartCoroutine needs this object to be active.
    /// </summary>
    public void WaitAndSwitchState(ARRecordState newState, float delay)
    {
        StartCoroutine(WaitStateSwitch(newState, delay));
    }

    private IEnumerator WaitStateSwitch(ARRecordState newState, float delay)
    {
        yield return new WaitForSeconds(delay);
        SwitchState(newState);
    }

    /// <summary>
    /// Changes state only when the table below allows the pair. No state may switch to itself, and
    /// None may go only to StartMode.
    /// </summary>
    public void SwitchState(ARRecordState newState)
    {
        //if there is chance of raycast detecting wrongful touch, stop switching state
        if (raycastDetectedCharacter && (currentState != ARRecordState.StartMode && currentState != ARRecordState.PlayRecordMode))
        {
            return;
        }
        var oldToNewPossible = false;
        switch (currentState)
        {
            case ARRecordState.None:
                oldToNewPossible = newState == ARRecordState.StartMode;
                break;
            case ARRecordState.StartMode:
                oldToNewPossible = newState == ARRecordState.SizingMode || newState == ARRecordState.None;
                break;
            case ARRecordState.SizingMode:
                oldToNewPossible = newState == ARRecordState.PlayRecordMode || newState == ARRecordState.StartMode || newState == ARRecordState.None;
                break;
            case ARRecordState.PlayRecordMode:
                oldToNewPossible = newState == ARRecordState.DoneMode || newState == ARRecordState.SizingMode || newState == ARRecordState.None;
                break;
            case ARRecordState.DoneMode:
                oldToNewPossible = newState == ARRecordState.SizingMode || newState == ARRecordState.StartMode || newState == ARRecordState.PlayRecordMode || newState == ARRecordState.None;
                break;
        }
        if (oldToNewPossible)
        {//Valid transitions
            // Exit runs before currentState changes, so OnExitState still receives the old state.
            OnExitState(currentState);
            currentState = newState;
            OnEnterState(currentState);
        }
    }

    /// <summary>
    /// Fades in the new state's panel and enables its interaction. Start, sizing and play modes
    /// also turn off the handle's interaction.
    /// </summary>
    private void OnEnterState(ARRecordState stateEnter)
    {
        Debug.Log($"RecordingARController::OnEnterState {stateEnter.ToString()}");
        switch (stateEnter)
        {
            case ARRecordState.StartMode:
                handleGO.ToggleInteraction(false);
                // The AR light is switched on, and the character lights are handled by
                // ToggleARLight, every time StartMode is entered.
                ToggleARLight(true);
                backBtn.gameObject.SetActive(true);
                mapAreaPanel.SetActive(true);
                startMode.DOFade(1f, 0.25f);
                startMode.interactable = true;
                startMode.blocksRaycasts = true;
                break;

            case ARRecordState.SizingMode:
                handleGO.ToggleInteraction(false);
                sizingMode.DOFade(1f, 0.25f);
                sizingMode.interactable = true;
                sizingMode.blocksRaycasts = true;
                mapAreaPanel.SetActive(false);
                break;
            case ARRecordState.PlayRecordMode:
                handleGO.ToggleInteraction(false);
                // Setting isOn fires onValueChanged only when the value changes, so
                // MicToggle(false) is also called directly; that makes AppOnly the audio type even
                // when the toggle was already off.
                micToggleBtn.isOn = false;
                MicToggle(false);
                // Refreshes the timeline buttons at once instead of waiting for the next frame.
                ToggleTimelineControls();
                startRecordBtn.gameObject.SetActive(true);
                stopRecordBtn.gameObject.SetActive(false);
                playRecordMode.DOFade(1f, 0.25f);
                playRecordMode.interactable = true;
                playRecordMode.blocksRaycasts = true;
                break;
            case ARRecordState.DoneMode:
                doneMode.DOFade(1, 0.25f);
                doneMode.interactable = true;
                doneMode.blocksRaycasts = true;
                break;
        }
    }

    /// <summary>
    /// Fades out the old state's panel and disables its interaction and raycast blocking.
    /// </summary>
    private void OnExitState(ARRecordState stateExit)
    {
        Debug.Log($"RecordingARController::OnExitState {stateExit.ToString()}");
        switch (stateExit)
        {
            case ARRecordState.StartMode:
                handleGO.ToggleInteraction(false);
                mapAreaPanel.SetActive(false);
                startMode.DOFade(0f, 0.25f);
                startMode.interactable = false;
                startMode.blocksRaycasts = false;
                break;

            case ARRecordState.SizingMode:
                // Clearing the flag makes a return to StartMode wait for another gotIt press
                // before the landing tween runs.
                placeCharacter = false;
                sizingMode.DOFade(0f, 0.25f);
                sizingMode.interactable = false;
                sizingMode.blocksRaycasts = false;
                break;
            case ARRecordState.PlayRecordMode:
                playRecordMode.DOFade(0f, 0.25f);
                playRecordMode.interactable = false;
                playRecordMode.blocksRaycasts = false;
                break;
            case ARRecordState.DoneMode:
                doneMode.DOFade(0f, 0.25f);
                doneMode.interactable = false;
                doneMode.blocksRaycasts = false;
                break;
        }
    }

    /// <summary>
    /// Per-frame work for the current state: tracking the plane in StartMode, handling the pinch in
    /// SizingMode, and in PlayRecordMode refreshing timeline buttons and, if enabled, pushing light
    /// values.
    /// </summary>
    private void OnProcessState()
    {
        switch (currentState)
        {
            case ARRecordState.StartMode:
                SetPlacementPos(ARPlacementConfig.Default);
                break;

            case ARRecordState.SizingMode:
                ProcesesPinchSizing();
                break;
            case ARRecordState.PlayRecordMode:
                ToggleTimelineControls();
                if (updateLightsFrmInspector)
                {
                    UpdateLightingValues();
                }
                break;
        }
    }
    /// <summary>
    /// arModeActive turns true only after the entry tween finishes and false at the very start of
    /// exit, so this work never runs mid-transition.
    /// </summary>
    private void Update()
    {
        if (arModeActive)
        {
            OnProcessState();
        }
    }
    #endregion
    #region PROCESSES
    /// <summary>
    /// varianceInDistances is added to the frame's change in finger distance before the comparison
    /// with 1 pixel; minPinchSpeed is the speed in pixels per second that both fingers must exceed.
    /// </summary>
    [SerializeField] private float varianceInDistances = default;
    [SerializeField] private float minPinchSpeed = default;

    /// <summary>
    /// Default placement follows the plane under a fixed screen point unless the landing tween is
    /// running. Sizing placement raycasts at the handle's own screen position. Both end by turning
    /// the handle toward the camera.
    /// </summary>
    private void SetPlacementPos(ARPlacementConfig aRPlacementConfig)
    {
        switch (aRPlacementConfig)
        {
            case ARPlacementConfig.Default:
                if (!isAnimatePlacing)
                {
                    DefaultCharacterPlacement();
                    FixedCharacterARPositioning();
                }
                break;
            case ARPlacementConfig.Sizing:
                Vector2 screenPoint = arCamera.WorldToScreenPoint(handleGO.transform.position);
                CharacterARPositioning(screenPoint, true);
                break;
            default:
                break;
        }
        handleGO.transform.LookAt(arCamera.transform);
    }

    /// <summary>
    /// Raycasts against planes at viewport (0.5, 0.25), horizontally centred and a quarter of the
    /// way up from the bottom, and takes the last hit in the list. It ends in one of three
    /// outcomes: no plane, a plane outside the distance range, or a valid plane that is either
    /// previewed or, once confirmed, landed on.
    /// </summary>
    private void FixedCharacterARPositioning()
    {
        List<ARRaycastHit> arRaycastHits = new List<ARRaycastHit>();
        Vector2 screenPoint = arCamera.ViewportToScreenPoint(new Vector3(0.5f, 0.25f));
        CameraMgr.Instance.GetARRaycastManager().Raycast(screenPoint, arRaycastHits, TrackableType.Planes);
        if (arRaycastHits.Count > 0)
        {
            mapAreaPanel.SetActive(false);
            placementPos = arRaycastHits.Last().pose;
            float distFromCamera = Vector3.Distance(placementPos.position, arCamera.transform.position);
            if (distFromCamera > minDistFromCamera && distFromCamera <= maxDistFromCamera)
            {
                if (placeCharacter)
                {
                    // isAnimatePlacing stops SetPlacementPos from calling this method again, and
                    // gotIt is disabled, until the one-second move ends.
                    isAnimatePlacing = true;
                    gotIt.interactable = false;
                    handleGO.CharacterToLatch.transform.DOMove(placementPos.position, 1f).OnComplete(() =>
                    {
                        placementIndicator.gameObject.SetActive(false);
                        Quaternion q = Quaternion.LookRotation((arCamera.transform.position - handleGO.CharacterToLatch.transform.position), Vector3.up);
                        q.x = q.z = 0f;
                        handleGO.CharacterToLatch.transform.rotation = q;
                        // The switch to sizing waits until the character has landed and turned to
                        // face the camera.
                        SwitchState(ARRecordState.SizingMode);
                        isAnimatePlacing = false;
                    });
                }
                else
                {
                    gotIt.interactable = true;
                    placementIndicator.SetActive(true);
                    placementIndicator.transform.position = placementPos.position;
                    // The preview follows the plane each frame, with the character held at the
                    // preview offset above the indicator.
                    handleGO.CharacterToLatch.transform.position = placementPos.position + placementPreviewOffset;
                }
            }
            else
            {
                gotIt.interactable = false;
                placementIndicator.gameObject.SetActive(false);
            }
        }
        else
        {
            // No plane is under the screen point, so confirmation is disabled and the scanning
            // prompt is shown.
            gotIt.interactable = false;
            placementIndicator.gameObject.SetActive(false);
            mapAreaPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Moves the character to the plane hit under screenPoint if the hit lies within the distance
    /// range, then faces it toward the camera. With fixYClipping, only the height comes from the
    /// hit: a character at (1, 0.4, 5) with a hit at (1.2, 0, 5.1) moves to (1, 0, 5).
    /// </summary>
    private void CharacterARPositioning(Vector2 screenPoint, bool fixYClipping = false)
    {
        List<ARRaycastHit> arRaycastHits = new List<ARRaycastHit>();
        CameraMgr.Instance.GetARRaycastManager().Raycast(screenPoint, arRaycastHits, TrackableType.Planes);
        if (arRaycastHits.Count > 0)
        {
            placementPos = arRaycastHits.Last().pose;

            var distFromCamera = Vector3.Distance(placementPos.position, arCamera.transform.position);
            if (distFromCamera > minDistFromCamera && distFromCamera <= maxDistFromCamera)
            {
                Vector3 posToMove = placementPos.position;
                if (fixYClipping)
                {
                    posToMove.x = handleGO.CharacterToLatch.transform.position.x;
                    posToMove.z = handleGO.CharacterToLatch.transform.position.z;
                }
                handleGO.CharacterToLatch.transform.position = posToMove;
                Quaternion q = Quaternion.LookRotation((arCamera.transform.position - handleGO.CharacterToLatch.transform.position), Vector3.up);
                q.x = q.z = 0f;
                handleGO.CharacterToLatch.transform.rotation = q;
            }
        }
    }

    /// <summary>
    /// Handles a pinch only in frames where both fingers report Moved. It compares the current
    /// finger distance with last frame's distance and steps the scale by a fixed rate per second,
    /// so how far the fingers move does not change the size of the step.
    /// </summary>
    private void ProcesesPinchSizing()
    {
        if (Input.touchCount == 2) //pinch actions
        {
            if (Input.GetTouch(0).phase == TouchPhase.Moved)
            { //movement actions
                if (Input.GetTouch(1).phase == TouchPhase.Moved)
                { //movement actions                  
                    //calculate current distances                    
                    Vector2 firstTouchDist = Input.GetTouch(0).position - Input.GetTouch(1).position;
                    //calculate past distances
                    Vector2 pastTouchDist = Input.GetTouch(0).position - Input.GetTouch(0).deltaPosition - (Input.GetTouch(1).position - Input.GetTouch(1).deltaPosition);

                    // With varianceInDistances at 0, a change of -3 or even 0 pixels counts as
                    // shrinking, and only a change above 1 pixel counts as growing.
                    var actualDelta = firstTouchDist.magnitude - pastTouchDist.magnitude;
                    // Finger speeds in pixels per second; a step happens only when both speeds
                    // pass minPinchSpeed, so a slow or one-finger drag changes nothing.
                    var mag1 = Input.GetTouch(0).deltaPosition.magnitude / Input.GetTouch(0).deltaTime;
                    var mag2 = Input.GetTouch(1).deltaPosition.magnitude / Input.GetTouch(1).deltaTime;

                    var currentCharScale = handleGO.CharacterToLatch.localScale;
                    if (actualDelta + varianceInDistances <= 1)
                    {
                        if (mag1 > minPinchSpeed && mag2 > minPinchSpeed)
                        {
                            // For example, a rate of 0.5 at 60 frames per second changes the scale
                            // by about 0.0083 per frame.
                            currentCharScale -= Vector3.one * scaleChangeRate * Time.deltaTime;
                        }
                    }
                    else if (actualDelta + varianceInDistances > 1)
                    {
                        if (mag1 > minPinchSpeed && mag2 > minPinchSpeed)
                        {
                            currentCharScale += Vector3.one * scaleChangeRate * Time.deltaTime;
                        }
                    }

                    // Clamped on x, then copied to y and z to keep the scale uniform; with
                    // scaleMinMax (0.2, 2), a value of 2.1 becomes 2.
                    currentCharScale.x = Mathf.Clamp(currentCharScale.x, scaleMinMax.x, scaleMinMax.y);
                    currentCharScale.y = currentCharScale.z = currentCharScale.x;
                    handleGO.CharacterToLatch.localScale = currentCharScale;

                    SetLightingConfig(currentCharScale.x);
                }
            }
        }
    }

    private void SetSizing(Vector3 posDelta)
    {
        if (isTouching && raycastDetectedCharacter)
        {
            var currentCharScale = handleGO.CharacterToLatch.localScale;
            currentCharScale += Vector3.one * (scaleChangeRate * Mathf.Clamp(posDelta.x + posDelta.y, -1f, 1f));
            currentCharScale.x = Mathf.Clamp(currentCharScale.x, scaleMinMax.x, scaleMinMax.y);
            currentCharScale.y = currentCharScale.z = currentCharScale.x;
            handleGO.CharacterToLatch.localScale = currentCharScale;
            SetPlacementPos(ARPlacementConfig.Sizing);
            SetLightingConfig(currentCharScale.x);
        }
    }

    #endregion
    #region LIGHTING
    /// <summary>
    /// Scales each light from its stored original: range times the factor and intensity times the
    /// factor squared. For example, range 10 and intensity 2 at factor 0.5 become 5 and 0.5.
    /// </summary>
    private void SetLightingConfig(float changeFactor)
    {
        for (int i = 0; i < characterLights.Count; i++)
        {
            characterLights[i].SetLightData(orgCharacterLightDatas[i].Range * changeFactor, orgCharacterLightDatas[i].Intensity * Mathf.Pow(changeFactor, 2));
        }
    }

    /// <summary>
    /// Writes every stored original value back to its light and turns the AR directional light off.
    /// </summary>
    private void ResetLightingConfig()
    {
        for (int i = 0; i < characterLights.Count; i++)
        {
            characterLights[i].SetLightData(true, orgCharacterLightDatas[i].Range, orgCharacterLightDatas[i].Intensity, orgCharacterLightDatas[i].Color);
        }
        aRDirectionalLight.gameObject.SetActive(false);
    }

    /// <summary>
    /// Snapshots each light's values as LightData in the same order as characterLights; note that
    /// the constructor takes intensity before range.
    /// </summary>
    private void CreateLightingData()
    {
        orgCharacterLightDatas = new List<LightData>();
        for (int i = 0; i < characterLights.Count; i++)
        {
            LightData data = new LightData(characterLights[i].intensity, characterLights[i].range, characterLights[i].color);
            orgCharacterLightDatas.Add(data);
        }
    }

    #endregion

    #region RECORDING TIMELINE
    /// <summary>
    /// Toggles playback, then picks the button sprite from the state that results.
    /// </summary>
    private void PlayPause()
    {
        Singleton<AquiferTimelineController>.Instance.TogglePlay();
        if (Singleton<AquiferTimelineController>.Instance.IsPlaying)
        {
            playBtn.GetComponent<Image>().sprite = pauseSprite;
        }
        else
        {
            playBtn.GetComponent<Image>().sprite = playSprite;
        }
    }

    /// <summary>
    /// Moves the playhead by scrubRate times the frame time; with a rate of 2 at 60 frames per
    /// second that is about 0.033 per call. No clamp is applied here.
    /// </summary>
    private void Scrub(bool isFwd)
    {
        float time = Singleton<AquiferTimelineController>.Instance.GetTime();
        if (isFwd)
        {
            time += scrubRate * Time.deltaTime;
        }
        else
        {
            time -= scrubRate * Time.deltaTime;
        }
        Singleton<AquiferTimelineController>.Instance.SetPlayheadTime(time);
    }

    /// <summary>
    /// True sends the playhead to the end of the timeline, false sends it to the start.
    /// </summary>
    private void SkipFWDRWD(bool isFwd)
    {
        if (isFwd)
        {
            Singleton<AquiferTimelineController>.Instance.SetPlayHeadEnd();
        }
        else
        {
            Singleton<AquiferTimelineController>.Instance.SetPlayHeadStart();
        }
    }

    /// <summary>
    /// Uses playhead progress from 0 to 1: between the ends, all four skip and scrub buttons work;
    /// at 0 or below, the backward ones are disabled; at 1 or above, the forward ones are. A
    /// zero-length timeline gives NaN, which matches no branch and leaves the buttons unchanged.
    /// </summary>
    private void ToggleTimelineControls()
    {
        var time = Singleton<AquiferTimelineController>.Instance.GetTime() / Singleton<AquiferTimelineController>.Instance.TimelineLength;
        if (time > 0f && time < 1f)
        {
            //Buttons
            var rewBtnIComp = rewindBtn.GetComponent<Button>();
            var fwdBtnIComp = fastForwardBtn.GetComponent<Button>();
            skipFWD.interactable = skipRWD.interactable = fwdBtnIComp.interactable = rewBtnIComp.interactable = true;
        }
        else if (time <= 0f)
        {
            var rewBtnIComp = rewindBtn.GetComponent<Button>();
            skipRWD.interactable = rewBtnIComp.interactable = false;
            var fwdBtnIComp = fastForwardBtn.GetComponent<Button>();
            skipFWD.interactable = fwdBtnIComp.interactable = true;
        }
        else if (time >= 1f)
        {
            var rewBtnIComp = rewindBtn.GetComponent<Button>();
            skipRWD.interactable = rewBtnIComp.interactable = true;
            var fwdBtnIComp = fastForwardBtn.GetComponent<Button>();
            skipFWD.interactable = fwdBtnIComp.interactable = false;
        }
    }
    #endregion
    #region RECORDING
    /// <summary>
    /// Swaps the start and stop buttons and hides Back so the take cannot be left midway, starts
    /// playback if it is paused, and then builds the recorder.
    /// </summary>
    private void RecordStart()
    {
        stopRecordBtn.gameObject.SetActive(true);
        startRecordBtn.gameObject.SetActive(false);
        backBtn.gameObject.SetActive(false);
        if (!Singleton<AquiferTimelineController>.Instance.IsPlaying)
        {
            PlayPause();
        }
        InitRecorder(recordingType);
    }


    /// <summary>
    /// Each take gets a fresh RealtimeClock. The camera input is created last because it needs the
    /// recorder that the audio configuration has just built.
    /// </summary>
    private void InitRecorder(AudioType audioType)
    {
        isRecording = true;
        currentRecordClock = new RealtimeClock();
        switch (audioType)
        {
            case AudioType.None:
                VideoRecorderConfig(false, false);
                break;
            case AudioType.AppOnly:
                VideoRecorderConfig(true, false);
                break;
            case AudioType.MicOnly:
                VideoRecorderConfig(true, true);
                break;
        }
        currentCameraInput = new CameraInput(currentVideoRecorder, currentRecordClock, captureCamera);
    }

    /// <summary>
    /// Queries the current audio device and builds an MP4Recorder at screen size. Microphone
    /// recording uses the device's own sample rate and channel count, and any other case uses app
    /// audio or no audio.
    /// </summary>
    private void VideoRecorderConfig(bool isAudioInput = false, bool isMicEnabled = false)
    {
        var device_query = new MediaDeviceQuery(MediaDeviceCriteria.AudioDevice);
        currentAudioDevice = device_query.current as AudioDevice;
        // With no microphone (none present or permission denied) the take records the app's audio.
        if (isMicEnabled && currentAudioDevice != null)
        {
            Debug.Log($"mic on recordVideoFramerate = {recordVideoFrameRate}, sampleRate = {currentAudioDevice.sampleRate}, channelCount = {currentAudioDevice.channelCount}");
            currentVideoRecorder = new MP4Recorder(Screen.width, Screen.height, recordVideoFrameRate, currentAudioDevice.sampleRate, currentAudioDevice.channelCount);
            currentAudioDevice.StartRunning((sampleBuffer, _) =>
            {
                // Each microphone buffer is stamped with the shared clock so it lines up with the
                // camera frames.
                currentVideoRecorder.CommitSamples(sampleBuffer, currentRecordClock.timestamp);
            });
        }
        else
        {
            Debug.Log($"mic off recordVideoFramerate = {recordVideoFrameRate}, sampleRate = {currentAudioDevice?.sampleRate}, channelCount = {currentAudioDevice?.channelCount}");
            // App audio is taken from the scene's audio listener at the engine's output rate and
            // channels. Without it, a sample rate of 0 and 0 channels creates a video-only MP4.
            currentVideoRecorder = new MP4Recorder(Screen.width, Screen.height, recordVideoFrameRate,
                isAudioInput ? AudioSettings.outputSampleRate : 0, isAudioInput ? (int)AudioSettings.speakerMode : 0);
            if (isAudioInput)
            {
                currentAudioInput = new AudioInput(currentVideoRecorder, currentRecordClock, appAudioListener);
            }
        }
    }

    /// <summary>
    /// Only clears the stored device reference; StopRecord is where a running device is stopped.
    /// </summary>
    public void Dispose()
    {
        currentAudioDevice = null;
    }

    /// <summary>
    /// True picks MicOnly and false picks AppOnly, so this method never chooses AudioType.None.
    /// </summary>
    public void MicToggle(bool micState)
    {
        recordingType = micState ? AudioType.MicOnly : AudioType.AppOnly;
    }

    /// <summary>
    /// Pauses playback and stops and disposes every input before FinishWriting, so no frames or
    /// samples reach a recorder that is finishing. It then saves the file through MediaSaver and
    /// enters DoneMode.
    /// </summary>
    private async void StopRecord()
    {
        if (Singleton<AquiferTimelineController>.Instance.IsPlaying)
        {
            PlayPause();
        }
        isRecording = false;
        if (currentVideoRecorder != null)
        {
            if (currentAudioDevice != null)
            {
                currentAudioDevice.StopRunning();
                currentAudioDevice = null;
            }
            currentCameraInput.Dispose();
            currentCameraInput = null;
            if (currentAudioInput != null)
            {
                currentAudioInput.Dispose();
            }
        }
        // The path is kept so that RedoRecording can delete this take.
        var path = videoCachePath = await currentVideoRecorder.FinishWriting();
        currentVideoRecorder = null;
        VideoCreator.MediaSaver.SaveVideo(path);
        SwitchState(ARRecordState.DoneMode);
    }

    /// <summary>
    /// Clearing the path keeps the saved file, and ToggleARMode then leaves AR mode because
    /// arModeActive is still true.
    /// </summary>
    private void SaveVideo()
    {
        videoCachePath = string.Empty;
        ToggleARMode();
    }

    /// <summary>
    /// File.Exists returns false for an empty path, so a take already kept or deleted is not
    /// touched. DoneMode to PlayRecordMode is an allowed transition, and entering it resets the
    /// microphone toggle.
    /// </summary>
    private void RedoRecording()
    {
        if (System.IO.File.Exists(videoCachePath))
        {
            System.IO.File.Delete(videoCachePath);
        }
        backBtn.gameObject.SetActive(true);
        videoCachePath = string.Empty;
        SwitchState(ARRecordState.PlayRecordMode);
    }
    #endregion
    #region ARLIGHT
    /// <summary>
    /// The character lights stay on when combineCharacterARLight is set, otherwise they take the
    /// opposite of state: for example, state true with combining off gives character lights off and
    /// the AR light on.
    /// </summary>
    private void ToggleARLight(bool state)
    {
        Debug.Log("ToggleARLight " + state);
        ToggleCharacterLights(combineCharacterARLight ? combineCharacterARLight : !state);
        aRDirectionalLight.gameObject.SetActive(state);
    }

    /// <summary>
    /// Activates or deactivates each character light's GameObject rather than the Light component
    /// itself.
    /// </summary>
    private void ToggleCharacterLights(bool state)
    {
        Debug.Log("ToggleCharacterLights " + state);
        for (int i = 0; i < characterLights.Count; i++)
        {
            characterLights[i].light.gameObject.SetActive(state);
        }
    }

    /// <summary>
    /// Runs every frame in PlayRecordMode when updateLightsFrmInspector is set, letting each
    /// CharacterLight apply its own values.
    /// </summary>
    private void UpdateLightingValues()
    {
        for (int i = 0; i < characterLights.Count; i++)
        {
            characterLights[i].UpdateLight();
        }
    }

    #endregion
}
}
