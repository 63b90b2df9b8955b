/*
 * Drives the mobile camera track of the timeline. It builds a carousel of preset, custom and
 * recently used cameras from the CameraMgr assets, and it puts a chosen camera on the selected
 * track object or creates a new one. It also runs three AR recording flows: a single static
 * snapshot, a multi-snapshot dolly sequence and free-hand movement. Each recording flow first
 * moves the playhead past any camera clip at the current time and waits one frame. The dolly and
 * free-hand flows then create or shrink a track object and start CameraRecorder; while
 * CreatingTrackObj is set, Update plays the timeline and stretches that object's end to the
 * playhead. DoneRecord names the result, stores it as a custom camera on the first asset and
 * resizes the track object, with the first entry of TimelineTrack.selectedTrackObjects treated
 * throughout as the working object.
 */
using ARRecording;
using DALVEBEX.TransformCapture;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aquifer.Flow.UI
{
    using Aquifer.CameraCapture;
    using Aquifer.DataSerialization;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public class CameraTrackMobile : CameraTrackBase
    {
        #region Variables

        /// <summary>
        /// Every button built by CreateMenuItems, in creation order across the preset carousel, the
        /// custom list and the recent list; MenuSelection indexes into it by position and matches
        /// entries by GameObject name.
        /// </summary>
        protected List<GameObject> menuItems = new List<GameObject>();

        /// <summary>
        /// Position in menuItems of the currently highlighted entry; MenuSelection greys this entry
        /// before it highlights the new match.
        /// </summary>
        private int currentMenuIndex;
        /// <summary>
        /// Asset index whose recent list should receive recentCameraDetails, with -1 meaning
        /// nothing is pending. It is set only when a preset camera is picked, and
        /// AddToRecentlyUsedCams and SetToRecordStartState reset it to -1.
        /// </summary>
        private int recentUsedCamAssetIndex = -1;
        private RecentCameraDetails recentCameraDetails;

        /// <summary>
        /// Static flags read outside this class. CreatingTrackObj makes Update grow the selected
        /// track object every frame. Both flags are set when CameraRecorder reports that recording
        /// began, and cleared when the flow stops or returns to edit.
        /// </summary>
        public static bool IsRecording { get; private set; }
        public static bool CreatingTrackObj { get; private set; }
        private ProcCameraData CurProcCameraData { get; set; }
        private CameraData CurCameraData { get; set; }
        /// <summary>
        /// Unity instance ID of the last selected track object, used by Cleanup to find that object
        /// again in m_TrackObjects.
        /// </summary>
        private int CurTrackObjID { get; set; }

        /// <summary>
        /// UI states handed to FlowUIManager.SetUIState as the flow moves between editing, picking
        /// a record mode, recording, naming the result and advanced settings.
        /// </summary>
        [Header("Options")]
        [SerializeField] private UIStateData editState = null;
        [SerializeField] private UIStateData cameraRecordSelect = null;
        [SerializeField] private UIStateData cameraRecordStart = null;
        [SerializeField] private UIStateData postRecordState = null;
        [SerializeField] private UIStateData advancedRecordSettings = null;

        [SerializeField] private Button delete = null;
        [SerializeField] private Button addCamera = null;
        [SerializeField] private Button doneAdvancedSettings = null;
        [SerializeField] private Button openAdvancedSettings = null;
        [SerializeField] private Button takeSnapshot = null;
        [SerializeField] private Button snapshotRecordStart = null;
        [SerializeField] private Button snapshotRecordInstance = null;
        [SerializeField] private Button moveRecordButton = null;

        [Header("Recording")]
        [SerializeField] private InputField recordingName = null;
        [SerializeField] private Text recordingNameErrorLabel = null;
        [SerializeField] private Text countdownText = null;
        [SerializeField] private Text snapshotCount = null;
        [SerializeField] private Button recordStart = null;
        [SerializeField] private Button recordStop = null;
        [SerializeField] private Button dollyDone = null;
        [SerializeField] private Button doneRecord = null;
        [SerializeField] private Button ResetARPosition = null;

        [SerializeField] protected RectTransform contentMenu = null;
        [SerializeField] protected GameObject customCameraScrollView = null;
        [SerializeField] protected GameObject recentlyUsedCameraScrollView = null;
        [SerializeField] protected RectTransform customCameraContentHolder = null;
        [SerializeField] protected RectTransform recentlyUsedCameraContentHolder = null;
        [SerializeField] protected GameObject menuItemPrefab = null;

        [SerializeField] private Button cameraRecordBackBtn = null;

        /// <summary>
        /// One tab of the record-mode selector; TabClick colors both text labels and activates the
        /// tabActivateObj entries only for the chosen tab.
        /// </summary>
        [Serializable]
        private class TabData
        {
            public Text tabText;
            public Text cloneTabText;
            public Button tabBtn;
            public GameObject[] tabActivateObj;
        }
        [SerializeField] private List<TabData> tabDatas;

        [SerializeField] private Color tabSelectColor = Color.white;

        /// <summary>
        /// Mode of the running recording; Update and OnCameraRecordComplete branch on it, and
        /// StopRecord sets it back to None.
        /// </summary>
        private CameraRecordType currentRecordType = CameraRecordType.None;
        /// <summary>
        /// Capture handed back by CameraRecorder in OnCameraRecordComplete; DoneRecord reads it
        /// later to count snapshots and take the recorded duration.
        /// </summary>
        private CaptureContainer recentCaptureContainer;
        private bool createdPresetTrackObj = false;
        /// <summary>
        /// True while a dolly or free-hand flow owns the selection, so TrackObjectSelected does not
        /// switch the UI back to the edit state.
        /// </summary>
        private bool startedCamFlow = false;
        private float shelfPosition = 0;

        /// <summary>
        /// Pose and duration captured by SnapshotInstanceRecord. When isSnapshotCreate is true,
        /// DoneRecord builds a static camera from these values instead of reading
        /// recentCaptureContainer.
        /// </summary>
        private bool isSnapshotCreate = false;
        private Vector3 snapshotPosition;
        private Vector3 snapshotRotation;
        private float snapshotDuration;
        #endregion


        #region Methods

        protected override void Awake()
        {
            // The AR recording controller is initialized before the base Awake runs.
            RecordingARController.Instance.Init();

            base.Awake();
        }

        protected override void EnableListeners()
        {
            // Every listener added here has a matching removal in DisableListeners, so the two
            // methods must be changed together.
            delete.onClick.AddListener(OnDeleteButtonClick);

            addCamera.onClick.AddListener(SetToEditState);

            takeSnapshot.onClick.AddListener(TakeSnapshot);

            recordStart.onClick.AddListener(SetToRecordStartState);
            recordStop.onClick.AddListener(StopRecord);
            dollyDone.onClick.AddListener(StopRecord);
            doneRecord.onClick.AddListener(DoneRecord);

            snapshotRecordStart.onClick.AddListener(StartDollyRecord);
            snapshotRecordInstance.onClick.AddListener(StartSnapShotRecord);
            moveRecordButton.onClick.AddListener(StartFreeHandRecord);

            ResetARPosition.onClick.AddListener(ResetARPos);

            cameraRecordBackBtn.onClick.AddListener(BackToEditState);

            // A lambda cannot be removed later with RemoveListener because a new delegate instance
            // would not match, so DisableListeners clears these two buttons with
            // RemoveAllListeners.
            doneAdvancedSettings.onClick.AddListener(() =>
            {
                ToggleAdvancedSettings(false);
            });
            openAdvancedSettings.onClick.AddListener(() =>
            {
                ToggleAdvancedSettings(true);
            });

            //// New rules for tabs and tabs data
            TabsBinderUnbinder(true);
        }

        protected override void DisableListeners()
        {
            delete.onClick.RemoveListener(OnDeleteButtonClick);

            addCamera.onClick.RemoveListener(SetToEditState);

            takeSnapshot.onClick.RemoveListener(TakeSnapshot);

            recordStart.onClick.RemoveListener(SetToRecordStartState);
            recordStop.onClick.RemoveListener(StopRecord);
            dollyDone.onClick.RemoveListener(StopRecord);
            doneRecord.onClick.RemoveListener(DoneRecord);

            snapshotRecordStart.onClick.RemoveListener(StartDollyRecord);
            snapshotRecordInstance.onClick.RemoveListener(StartSnapShotRecord);
            moveRecordButton.onClick.RemoveListener(StartFreeHandRecord);

            ResetARPosition.onClick.RemoveListener(ResetARPos);

            cameraRecordBackBtn.onClick.RemoveListener(BackToEditState);

            // RemoveAllListeners also drops any other runtime listener that was added to these two
            // buttons.
            doneAdvancedSettings.onClick.RemoveAllListeners();
            openAdvancedSettings.onClick.RemoveAllListeners();

            //// New rules for tabs and tabs data
            TabsBinderUnbinder(false);
        }

        protected override void TrackPressed(Vector2 pos)
        {
            base.TrackPressed(pos);
        }

        public override void DoneEditting()
        {
            base.DoneEditting();

            // Adds the preset camera chosen during this edit, if one is pending, to its asset's
            // recent list.
            AddToRecentlyUsedCams();
        }

        /// <summary>
        /// Appends the pending recentCameraDetails to CameraAssets[recentUsedCamAssetIndex]. It
        /// creates the list on first use and skips an entry that Contains already finds. The index
        /// is then reset to -1, so later calls do nothing until another preset is picked;
        /// CreateMenuItems shows these entries in the recent list.
        /// </summary>
        private void AddToRecentlyUsedCams()
        {
            if (recentUsedCamAssetIndex > -1)
            {
                if(Singleton<CameraMgr>.Instance.CameraAssets[recentUsedCamAssetIndex].RecentCameraData == null)
                {
                    Singleton<CameraMgr>.Instance.CameraAssets[recentUsedCamAssetIndex].RecentCameraData = new List<RecentCameraDetails>();
                }
                if(!Singleton<CameraMgr>.Instance.CameraAssets[recentUsedCamAssetIndex].RecentCameraData.Contains(recentCameraDetails))
                {
                    Singleton<CameraMgr>.Instance.CameraAssets[recentUsedCamAssetIndex].RecentCameraData.Add(recentCameraDetails);
                }
                recentUsedCamAssetIndex = -1;
            }
        }

        /// <summary>
        /// Entry point when the user selects a clip on this track: it rebuilds the menu, makes the
        /// clip movable, loads its camera and highlights it.
        /// </summary>
        protected override void TrackObjectSelected(TrackObject curTrackObject)
        {
            // Nothing is set up while no track object is selected.
            if (TimelineTrack.selectedTrackObjects.Count == 0)
            {
                return;
            }

            CreateMenuItems();

            CurTrackObjID = curTrackObject.GetInstanceID();
            curTrackObject.EnableMovement(true, true);
            // The data object of a camera track object is treated as CameraData; a different type
            // here would throw on the cast.
            CurCameraData = (CameraData)curTrackObject.GetDataObj();
            MenuSelection();

            // During a dolly or free-hand flow the UI stays in its record state. Otherwise it
            // enters edit and subscribes OnEditStateChange, which Cleanup removes again.
            if (!startedCamFlow)
            {
                FlowUIManager.Instance.SetUIState(editState);
                FlowUIManager.OnUIStateChange += OnEditStateChange;
            }

            base.TrackObjectSelected(curTrackObject);
        }

        /// <summary>
        /// Rebuilds all camera buttons from scratch. It clears the three containers, then for each
        /// asset adds preset cameras to the carousel, custom cameras to the custom list and recent
        /// cameras to the recent list. Finally it sizes the carousel to the item count.
        /// </summary>
        protected void CreateMenuItems()
        {
            int assetCount = Singleton<CameraMgr>.Instance.CameraAssets.Count;

            //// Destroy all items in carousel
            if (contentMenu.transform.childCount > 0)
            {
                // Destroy is deferred to the end of the frame, so childCount does not shrink while
                // this loop runs and every child is reached.
                for (int i = 0; i < contentMenu.transform.childCount; i++)
                {
                    Destroy(contentMenu.transform.GetChild(i).gameObject);
                }
            }

            if (customCameraScrollView.activeSelf)
            {
                //// Destroy all items in common contents
                for (int i = 1; i < customCameraContentHolder.transform.childCount; i++)
                {
                    // Starting at index 1 keeps the first child of the custom holder. Both lower
                    // holders are cleared only while their scroll view is active.
                    Destroy(customCameraContentHolder.transform.GetChild(i).gameObject);
                }
            }

            if (recentlyUsedCameraScrollView.activeSelf)
            {
                //// Destroy all items in common contents
                for (int i = 0; i < recentlyUsedCameraContentHolder.transform.childCount; i++)
                {
                    Destroy(recentlyUsedCameraContentHolder.transform.GetChild(i).gameObject);
                }
            }
            // The old GameObjects were destroyed above; only the references are dropped here.
            menuItems.Clear();

            for (int a = 0; a < assetCount; a++)
            {
                //// making copy so the reference isn't changing for all buttons in the listener
                int camList = a;

                for (int i = 0; i < Singleton<CameraMgr>.Instance.CameraAssets[a].CamData.Count; i++)
                { 
                    //// making copy so the reference isn't changing for all buttons in the listener
                    int camIndex = i;

                    //// Instatiate the camera item gui prefab
                    GameObject cameraMenuItem = GameObject.Instantiate(menuItemPrefab, contentMenu);

                    //// Add a click listener
                    cameraMenuItem.GetComponent<Button>().onClick.AddListener(() => MenuItemClicked(new Vector2(camList, camIndex), false));

                    string name = Singleton<CameraMgr>.Instance.CameraAssets[a].CamData[i].cameraName;

                    //// Show the camera name
                    cameraMenuItem.GetComponentInChildren<Text>().text = name;
                    cameraMenuItem.name = name;
                    // Index is the sum of the asset and camera positions, e.g. asset 1, camera 2
                    // gives 3.
                    Singleton<CameraMgr>.Instance.CameraAssets[a].CamData[i].Index = camList + camIndex;
                    //// Add the menu item
                    menuItems.Add(cameraMenuItem);
                }

                //// Add Custom Camera Menu
                List<CameraData> customItems = Singleton<CameraMgr>.Instance.CameraAssets[a].CustomCameraData;
                if (customItems != null && customItems.Count > 0)
                {
                    // Walking backwards lists custom cameras in reverse of their stored order, so
                    // the last one stored appears first.
                    for (int i = customItems.Count - 1; i >= 0; i--)
                    {
                        //// making copy so the reference isn't changing for all buttons in the listener
                        int camIndex = i;

                        //// Instatiate the camera item gui prefab
                        GameObject cameraMenuItem = GameObject.Instantiate(menuItemPrefab, customCameraContentHolder);

                        //// Add a click listener
                        cameraMenuItem.GetComponent<Button>().onClick.AddListener(() => MenuItemClicked(new Vector2(camList, camIndex), true));

                        string name = customItems[i].cameraName;

                        //// Show the camera name
                        cameraMenuItem.GetComponentInChildren<Text>().text = name;
                        cameraMenuItem.name = name;
                        // Color index 1 marks custom entries apart from presets; recent entries
                        // that point at a custom camera get the same color below.
                        cameraMenuItem.GetComponentInChildren<PaletteColorSetter>().SetColorIndex(1);
                        //// Add the menu item
                        menuItems.Add(cameraMenuItem);
                    }
                }
                List<RecentCameraDetails> recentItems = Singleton<CameraMgr>.Instance.CameraAssets[a].RecentCameraData;
                if(recentItems != null && recentItems.Count > 0)
                {
                    for (int i = recentItems.Count - 1; i >= 0; i--)
                    {
                        //// Instatiate the camera item gui prefab
                        GameObject cameraMenuItem = GameObject.Instantiate(menuItemPrefab, recentlyUsedCameraContentHolder);
                        // A recent entry stores a list index and a custom flag, not the camera
                        // itself.
                        RecentCameraDetails cameraDetail = Singleton<CameraMgr>.Instance.CameraAssets[a].RecentCameraData[i];
                        //// making copy so the reference isn't changing for all buttons in the listener
                        int recentCamIndex = cameraDetail.listIndex;
                        bool recentIsCustom = cameraDetail.isCustom;

                        //// Add a click listener
                        cameraMenuItem.GetComponent<Button>().onClick.AddListener(() => MenuItemClicked(new Vector2(camList, recentCamIndex), recentIsCustom));
                        // The label is looked up with the same index and flag the click passes on,
                        // so MenuItemClicked resolves the same list and camera.
                        string circularStr = cameraDetail.isCustom ? Singleton<CameraMgr>.Instance.CameraAssets[a].CustomCameraData[cameraDetail.listIndex].cameraName : Singleton<CameraMgr>.Instance.CameraAssets[a].CamData[cameraDetail.listIndex].cameraName;
                        //// Show the camera name
                        cameraMenuItem.GetComponentInChildren<Text>().text = circularStr;
                        // The prefix gives recent items names that differ from the plain camera
                        // names MenuSelection compares against.
                        cameraMenuItem.name = "Recent_" + circularStr;
                        if (cameraDetail.isCustom)
                        {
                            cameraMenuItem.GetComponentInChildren<PaletteColorSetter>().SetColorIndex(1);
                        }
                        //// Add the menu item
                        menuItems.Add(cameraMenuItem);
                    }
                }

            }
            // Only the right edge depends on content: 250 units per item across all three lists,
            // e.g. 6 items give a width of 1500.
            contentMenu.offsetMin = new Vector2(0, contentMenu.offsetMin.y);
            contentMenu.offsetMax = new Vector2(menuItems.Count * 250, contentMenu.offsetMax.y);
        }

        /// <summary>
        /// vecIndex.x is the asset index and vecIndex.y the index into CamData, or into
        /// CustomCameraData when customCamera is true. The chosen camera goes onto the first
        /// selected track object, or onto a new 7.5 second object at the playhead when none is
        /// selected, and is then highlighted.
        /// </summary>
        public void MenuItemClicked(Vector2 vecIndex, bool customCamera)
        {
            // Eye lock and depth of field carry over from the current camera; with no current
            // camera, the values of a fresh CameraData are used.
            var tempCurData = new CameraData();
            if (CurCameraData != null)
            {
                tempCurData = CurCameraData;
            }

            if (customCamera)
            {
                CurCameraData = Singleton<CameraMgr>.Instance.CameraAssets[(int)vecIndex.x].CustomCameraData[(int)vecIndex.y];
                // Custom picks are not added to the recent list.
                recentUsedCamAssetIndex = -1;
            }
            else
            {
                // For presets, a playhead at or past the end extends the timeline by 7.5 seconds
                // so the clip fits, e.g. time 20 with length 20 gives 27.5.
                if (Singleton<AquiferTimelineController>.Instance.GetTime() >= Singleton<AquiferTimelineController>.Instance.TimelineLength)
                {
                    Singleton<AquiferTimelineController>.Instance.SetTimelineLength(Singleton<AquiferTimelineController>.Instance.GetTime() + 7.5f);
                }
                CurCameraData = Singleton<CameraMgr>.Instance.CameraAssets[(int)vecIndex.x].CamData[(int)vecIndex.y];
                // CurCameraData refers to the asset's own entry, so this duration and the two
                // settings copied below are written into that entry.
                CurCameraData.duration = 7.5f;
                recentCameraDetails = new RecentCameraDetails(false, (int)vecIndex.y);
                recentUsedCamAssetIndex = (int)vecIndex.x;
            }
            CurCameraData.CharacterEyeLock = tempCurData.CharacterEyeLock;
            CurCameraData.DepthOfField = tempCurData.DepthOfField;

            //// flow mode irrespective of touch selected track object
            TrackObject cObj = null;
            if (TimelineTrack.selectedTrackObjects.Count > 0)
            {
                cObj = TimelineTrack.selectedTrackObjects[0];
            }
            if (cObj != null)
            {
                cObj.SetDataObj(CurCameraData, false);
            }
            else // Create a new track
            {
                Debug.Log("CameraTrack:Create Track Object");

                // The TrackObject component sits on a child of the instantiated prefab, which is
                // parented under this track.
                cObj = Instantiate(trackObjectPrefab, this.gameObject.transform).GetComponentInChildren<TrackObject>();

                // Times are converted to slider handle units; high lies 7.5 seconds after the
                // playhead in the same units.
                float low = TrackObject.TimeToHandleConversion(Singleton<AquiferTimelineController>.Instance.GetTime());
                float high = low + TrackObject.TimeToHandleConversion(7.5f);

                cObj.SetTrack(this);
                cObj.SetDataObj(CurCameraData, false);
                cObj.SetDataTime(low, high, true);

                TimelineTrack.SetSelectedTrackObject(cObj, true);

                // Reorders the track's objects around the new span before the change is announced
                // through ValueChanged.
                ReorderTrackObjects(cObj, low, high, false);

                cObj.ValueChanged();

                createdPresetTrackObj = true;
            }

            MenuSelection();
        }

        /// <summary>
        /// Greys the previously highlighted item, then highlights the first item whose name equals
        /// the current camera name. If none matches, currentMenuIndex keeps its old value and
        /// nothing is highlighted.
        /// </summary>
        private void MenuSelection()
        {
            var curMenuSelection = CurCameraData.cameraName;

            //// Reset the previously highlighted menu item
            ColorBlock colorBlock = menuItems[currentMenuIndex].GetComponent<Button>().colors;
            colorBlock.normalColor = Color.grey;
            menuItems[currentMenuIndex].GetComponent<Button>().colors = colorBlock;

            for (int i = 0; i < menuItems.Count; i++)
            {
                if (menuItems[i].name == curMenuSelection)
                {
                    colorBlock = menuItems[i].GetComponent<Button>().colors;
                    colorBlock.normalColor = Color.white;
                    menuItems[i].GetComponent<Button>().colors = colorBlock;

                    currentMenuIndex = i;
                    return;
                }
            }
        }

        private void Cleanup()
        {
            // The object is found again by instance ID; Unity's bool conversion is false for a
            // destroyed object, so movement is disabled only on a live one.
            TrackObject obj = m_TrackObjects.FirstOrDefault(x => x.GetInstanceID() == CurTrackObjID);

            if (obj)
            {
                obj.EnableMovement(false, true);
            }

            // Ends the subscription made by TrackObjectSelected or SetToEditState.
            FlowUIManager.OnUIStateChange -= OnEditStateChange;
        }

        private void OnEditStateChange(UIStateData newState)
        {
            // Moving into record select keeps the clip editable, so no cleanup happens.
            if (newState == cameraRecordSelect)
            {
                return;
            }

            if (newState != editState)
            {
                Cleanup();
            }
        }

        /// <summary>
        /// Creates a new selected track object 7.5 seconds long at the playhead, holding a static
        /// camera at the movie camera's current position and rotation. CreateSnapshotTrack then
        /// replaces this data and resizes the object.
        /// </summary>
        public void CreateNewSnapshotTrackObject()
        {
            Debug.Log("CameraTrack:Create Snapshot Track Object");

            var cObj = Instantiate(trackObjectPrefab, this.gameObject.transform).GetComponentInChildren<TrackObject>();
            float low = TrackObject.TimeToHandleConversion(Singleton<AquiferTimelineController>.Instance.GetTime());
            float high = low + TrackObject.TimeToHandleConversion(7.5f);
            cObj.SetTrack(this);
            StaticCameraData staticCameraData = StaticCameraData.CreateInstance<StaticCameraData>();
            staticCameraData.position = Singleton<CameraMgr>.Instance.movieCamera.transform.position;
            staticCameraData.rotation = Singleton<CameraMgr>.Instance.movieCamera.transform.rotation.eulerAngles;
            staticCameraData.duration = CameraRecorder.Instance.staticRecordDuration;
            cObj.SetDataObj(staticCameraData, false);
            cObj.SetDataTime(low, high, true);
            TimelineTrack.SetSelectedTrackObject(cObj, false);
            ReorderTrackObjects(cObj, low, high, false);
            cObj.ValueChanged();
        }

        /// <summary>
        /// Clears a spot at the playhead before recording a dolly sequence. While
        /// GetCurrentCamLowValue is not -1f, it jumps to 0.01 seconds past the normalized high
        /// value scaled by TimelineLength, e.g. high 0.5 with length 20 gives 10.01, and repeats
        /// the check.
        /// </summary>
        private void StartDollyRecord()
        {
            if(Singleton<AquiferTimelineController>.Instance.GetCurrentCamLowValue() != -1f)
            {
                do
                {
                    Singleton<AquiferTimelineController>.Instance.SetTime(Singleton<AquiferTimelineController>.Instance.GetCurrentCamHighValue() * Singleton<AquiferTimelineController>.Instance.TimelineLength + 0.01f);
                }
                while (Singleton<AquiferTimelineController>.Instance.GetCurrentCamLowValue() != -1f);
                // The playhead display is moved to wherever the time loop stopped.
                Singleton<AquiferTimelineController>.Instance.SetPlayheadTime(Singleton<AquiferTimelineController>.Instance.GetTime());
            }
            StartCoroutine(DelayStartDolly());
        }

        /// <summary>
        /// After a frame, the timeline is extended by 2 seconds if the playhead is at the end. The
        /// flow is then marked as running, the selection is cleared when zero or one object is
        /// selected, a track object is created or reused, and recording starts.
        /// </summary>
        private IEnumerator DelayStartDolly()
        {
            yield return new WaitForEndOfFrame();
            if (Singleton<AquiferTimelineController>.Instance.GetTime() >= Singleton<AquiferTimelineController>.Instance.TimelineLength)
            {
                Singleton<AquiferTimelineController>.Instance.SetTimelineLength(Singleton<AquiferTimelineController>.Instance.GetTime() + 2f);
            }
            startedCamFlow = true;
            if (TimelineTrack.selectedTrackObjects.Count == 0 || TimelineTrack.selectedTrackObjects.Count == 1)
            {
                TimelineTrack.SetSelectedTrackAndObject(this, null, false);
            }
            CreateConfigTrackObj();
            SnapshotSequenceRecord();
            // Tabs and advanced settings stay locked until SetToRecordStartState unlocks them
            // again.
            ToggleCameraTrackButtons(false);
        }

        /// <summary>
        /// Same playhead step as StartDollyRecord, but for the single static snapshot flow.
        /// </summary>
        private void StartSnapShotRecord()
        {
            if (Singleton<AquiferTimelineController>.Instance.GetCurrentCamLowValue() != -1f)
            {
                do
                {
                    Singleton<AquiferTimelineController>.Instance.SetTime(Singleton<AquiferTimelineController>.Instance.GetCurrentCamHighValue() * Singleton<AquiferTimelineController>.Instance.TimelineLength + 0.01f);
                }
                while (Singleton<AquiferTimelineController>.Instance.GetCurrentCamLowValue() != -1f);
                Singleton<AquiferTimelineController>.Instance.SetPlayheadTime(Singleton<AquiferTimelineController>.Instance.GetTime());
            }
            StartCoroutine(DelayStartSnapShot());
        }

        /// <summary>
        /// Extends by 7.5 seconds, the length of a static clip, and creates no track object yet;
        /// CreateSnapshotTrack creates it only after DoneRecord.
        /// </summary>
        private IEnumerator DelayStartSnapShot()
        {
            yield return new WaitForEndOfFrame();
            if (Singleton<AquiferTimelineController>.Instance.GetTime() >= Singleton<AquiferTimelineController>.Instance.TimelineLength)
            {
                Singleton<AquiferTimelineController>.Instance.SetTimelineLength(Singleton<AquiferTimelineController>.Instance.GetTime() + 7.5f);
            }
            SnapshotInstanceRecord();
        }

        /// <summary>
        /// Same playhead step as StartDollyRecord, for free-hand recording.
        /// </summary>
        private void StartFreeHandRecord()
        {
            if (Singleton<AquiferTimelineController>.Instance.GetCurrentCamLowValue() != -1f)
            {
                do
                {
                    Singleton<AquiferTimelineController>.Instance.SetTime(Singleton<AquiferTimelineController>.Instance.GetCurrentCamHighValue() * Singleton<AquiferTimelineController>.Instance.TimelineLength + 0.01f);
                }
                while (Singleton<AquiferTimelineController>.Instance.GetCurrentCamLowValue() != -1f);
                Singleton<AquiferTimelineController>.Instance.SetPlayheadTime(Singleton<AquiferTimelineController>.Instance.GetTime());
            }
            StartCoroutine(DelayStartFreehand());
        }

        /// <summary>
        /// Mirrors DelayStartDolly, but starts free-hand movement recording through MoveRecord.
        /// </summary>
        private IEnumerator DelayStartFreehand()
        {
            yield return new WaitForEndOfFrame();
            if (Singleton<AquiferTimelineController>.Instance.GetTime() >= Singleton<AquiferTimelineController>.Instance.TimelineLength)
            {
                Singleton<AquiferTimelineController>.Instance.SetTimelineLength(Singleton<AquiferTimelineController>.Instance.GetTime() + 2f);
            }
            startedCamFlow = true;
            if (TimelineTrack.selectedTrackObjects.Count == 0 || TimelineTrack.selectedTrackObjects.Count == 1)
            {
                TimelineTrack.SetSelectedTrackAndObject(this, null, false);
            }
            CreateConfigTrackObj();
            MoveRecord();
            ToggleCameraTrackButtons(false);
        }

        /// <summary>
        /// Deselects to an empty selection on this track, rebuilds the menu and enters the edit
        /// state with OnEditStateChange subscribed.
        /// </summary>
        private void SetToEditState()
        {
            TimelineTrack.SetSelectedTrackAndObject(this, null, true);
            CreateMenuItems();
            FlowUIManager.Instance.SetUIState(editState);
            FlowUIManager.OnUIStateChange += OnEditStateChange;
        }

        /// <summary>
        /// Opens the record-mode selector on its third tab (index 2 in tabDatas), readies
        /// CameraRecorder and unlocks every mode button and tab.
        /// </summary>
        private void SetToRecordStartState()
        {
            recentUsedCamAssetIndex = -1;
            FlowUIManager.Instance.SetUIState(cameraRecordSelect);
            TabClick(2);
            CameraRecorder.Instance.ReadyRecording();

            cameraRecordBackBtn.gameObject.SetActive(true);

            snapshotRecordStart.interactable = true;
            snapshotRecordInstance.interactable = true;
            moveRecordButton.interactable = true;
            ToggleCameraTrackButtons(true);
        }

        private void ToggleCameraTrackButtons(bool isActive)
        {
            openAdvancedSettings.interactable = isActive;
            foreach (TabData obj in tabDatas)
            {
                obj.tabBtn.interactable = isActive;
            }
        }

        /// <summary>
        /// Prepares the object a recording will grow. With nothing selected, it creates a
        /// static-camera object whose span is only 0.01 handle units from the playhead, and Update
        /// then stretches it. Otherwise the first selected object is reused: the playhead moves to
        /// its start and it shrinks to the same tiny span.
        /// </summary>
        private void CreateConfigTrackObj()
        {
            if (TimelineTrack.selectedTrackObjects.Count == 0)
            {
                Debug.Log("CameraTrack:Create Track Object");

                float low = TrackObject.TimeToHandleConversion(Singleton<AquiferTimelineController>.Instance.GetTime());
                float high = low + 0.01f;

                var cObj = Instantiate(trackObjectPrefab, this.gameObject.transform).GetComponentInChildren<TrackObject>();
                cObj.SetTrack(this);
                StaticCameraData staticCameraData = StaticCameraData.CreateInstance<StaticCameraData>();
                staticCameraData.position = Singleton<CameraMgr>.Instance.movieCamera.transform.position;
                staticCameraData.rotation = Singleton<CameraMgr>.Instance.movieCamera.transform.rotation.eulerAngles;
                staticCameraData.duration = CameraRecorder.Instance.staticRecordDuration;
                cObj.SetDataObj(staticCameraData, false);
                cObj.SetDataTime(low, high, true);
                TimelineTrack.SetSelectedTrackObject(cObj, true);
                ReorderTrackObjects(cObj, low, high, false);
                cObj.ValueChanged();
            }
            else
            {
                TrackObject cObj = TimelineTrack.selectedTrackObjects[0];
                // LowValue is normalized, so it is scaled by the timeline length, e.g. 0.25 with
                // length 20 places the playhead at 5 seconds.
                Singleton<AquiferTimelineController>.Instance.SetPlayheadTime((cObj.Slider.LowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength));
                float high = cObj.Slider.LowValue + 0.01f;
                cObj.SetHighTime(high);
                TimelineTrack.SetSelectedTrackObject(cObj, true);
                cObj.ValueChanged();
            }
        }

        /// <summary>
        /// Records after capturing one sanpshot in a static position
        /// </summary>
        private void SnapshotInstanceRecord()
        {
            // No recording is started here: the AR pose is stored and the UI jumps straight to
            // naming the result.
            isSnapshotCreate = true;
            snapshotPosition = Singleton<CameraMgr>.Instance.GetARPosition();
            snapshotRotation = Singleton<CameraMgr>.Instance.GetARRotation();
            snapshotDuration = CameraRecorder.Instance.staticRecordDuration;

            FlowAsset asset = Singleton<CameraMgr>.Instance.CameraAssets[0];
            // The suggested name ends with one more than the first asset's custom camera count,
            // e.g. 3 custom cameras give 4, or 1 when there is no list.
            int custom_cam_count = asset.CustomCameraData != null ? asset.CustomCameraData.Count + 1 : 1;
            recordingName.text = "AR Static " + characterTracksController.TrackCharacter.name+" "+ custom_cam_count.ToString();
            // The AR camera display is turned off before moving on to postRecordState.
            Singleton<CameraMgr>.Instance.ToggleARCamToDisplay(false);
            FlowUIManager.Instance.SetUIState(postRecordState);
        }

        /// <summary>
        /// Starts a snapshot sequence recording
        /// </summary>
        private void SnapshotSequenceRecord()
        {
            snapshotCount.text = "0";
            SetRecordstate(CameraRecordType.SnapShot);
            takeSnapshot.gameObject.SetActive(true);
            snapshotCount.gameObject.SetActive(true);
            // Stopping is blocked until TakeSnapshot counts at least two snapshots.
            recordStop.interactable = dollyDone.interactable = false;
        }

        /// <summary>
        /// used to record free hand movement
        /// </summary>
        private void MoveRecord()
        {
            // Free-hand mode can be stopped at any time, and the back button is hidden while it
            // runs.
            SetRecordstate(CameraRecordType.ARRecord);
            recordStop.interactable = true;
            takeSnapshot.gameObject.SetActive(false);
            snapshotCount.gameObject.SetActive(false);
            cameraRecordBackBtn.gameObject.SetActive(false);
        }

        /// <summary>
        /// Locks the three mode buttons and starts CameraRecorder in the save folder with
        /// OnCameraRecordComplete as its completion callback.
        /// </summary>
        private void SetRecordstate(CameraRecordType recordType)
        {
            currentRecordType = recordType;
            snapshotRecordInstance.interactable = false;
            snapshotRecordStart.interactable = false;
            moveRecordButton.interactable = false;
            // OnRecordStartHandler removes the countdown subscription; StopRecord and
            // BackToEditState remove the start subscription.
            CameraRecorder.OnCountdownUpdate += OnCountdownUpdateHandler;
            CameraRecorder.OnRecordingStart += OnRecordStartHandler;
            CameraRecorder.Instance.StartRecording(Paths.GetSaveFolderPath(), OnCameraRecordComplete);
        }

        public void TakeSnapshot()
        {
            Debug.Log("CameraTrack:Take snapshot");
            Singleton<CameraMgr>.Instance.TakeSnapshot();
            // The counter shows the number of snapshots in CameraMgr's current recording.
            snapshotCount.text = Singleton<CameraMgr>.Instance.GetCurrentRecording().snapshots.Count.ToString();
            // Two snapshots are the minimum before the dolly sequence can be stopped.
            if (Singleton<CameraMgr>.Instance.GetCurrentRecording().snapshots.Count >= 2)
            {
                recordStop.interactable = dollyDone.interactable = true;
            }
        }

        private void ResetARPos()
        {
            // Resets the AR origin to the stage and then resets the AR record camera.
            Singleton<CameraMgr>.Instance.ResetAROriginToStage();
            Singleton<CameraMgr>.Instance.ResetARRecordCamera();
        }

        public void StopRecord()
        {
            ////stop the loop and move the playhead till the end of the track object
            Singleton<AquiferTimelineController>.Instance.loop = true;
            // Looping was forced off by Update while recording; it is turned back on before
            // playback stops.
            Singleton<AquiferTimelineController>.Instance.Stop();

            isSnapshotCreate = false;

            // Clearing this flag stops Update from growing the track object further.
            CreatingTrackObj = false;
            CameraRecorder.OnRecordingStart -= OnRecordStartHandler;

            TrackObject cObj = null;
            if (TimelineTrack.selectedTrackObjects.Count > 0)
            {
                cObj = TimelineTrack.selectedTrackObjects[0];
            }
            // Re-allows UI state changes that OnRecordStartHandler locked, so postRecordState can
            // be entered below.
            FlowUIManager.EnableStateChange = true;
            CameraRecorder.Instance.StopRecording();
            TimelineTrack.EnableTrackSelection = true;
            // The playhead moves to the end of the recorded clip, e.g. high 0.6 with length 20
            // puts it at 12 seconds.
            Singleton<AquiferTimelineController>.Instance.SetPlayheadTime(cObj.Slider.HighValue * Singleton<AquiferTimelineController>.Instance.TimelineLength);
            FlowAsset asset = Singleton<CameraMgr>.Instance.CameraAssets[0];
            int custom_cam_count = asset.CustomCameraData != null ? asset.CustomCameraData.Count + 1 : 1;
            // The suggested name follows the same numbering as SnapshotInstanceRecord, with an "AR
            // Move" prefix.
            recordingName.text = "AR Move" + " " + characterTracksController.TrackCharacter.name + " " + custom_cam_count.ToString();
            FlowUIManager.Instance.SetUIState(postRecordState);
            cObj.EnableMovement(true, false);
            createdPresetTrackObj = false;
            currentRecordType = CameraRecordType.None;

        }

        /// <summary>
        /// Validates the name from postRecordState, then finishes either the static snapshot flow
        /// or a recorded flow. A non-empty name already used by a custom camera on the first asset
        /// is rejected with an error message, and so is an empty name.
        /// </summary>
        private void DoneRecord()
        {
            if (!string.IsNullOrEmpty(recordingName.text))
            {
                if (Singleton<CameraMgr>.Instance.CameraAssets[0].CustomCameraData != null && Singleton<CameraMgr>.Instance.CameraAssets[0].CustomCameraData.Any(x => x.cameraName.Equals(recordingName.text)))
                {
                    recordingNameErrorLabel.text = "Recording With Same Name Exists !";
                    return;
                }
                // A recorded capture with one snapshot is stored with false as the second
                // argument, and one with more than one snapshot with true. The new camera is
                // placed on the selected object with the capture's duration.
                if (!isSnapshotCreate && recentCaptureContainer.snapshots.Count == 1)
                {
                    CameraData newData = Singleton<CameraMgr>.Instance.CameraAssets[0].AddRecordedARCamera(recentCaptureContainer, false, recordingName.text);
                    SetCameraData(newData, recentCaptureContainer.timeline.duration);
                }
                else if (!isSnapshotCreate && recentCaptureContainer.snapshots.Count > 1)
                {
                    CameraData newData = Singleton<CameraMgr>.Instance.CameraAssets[0].AddRecordedARCamera(recentCaptureContainer, true, recordingName.text);
                    SetCameraData(newData, recentCaptureContainer.timeline.duration);
                }
            }
            else
            {
                recordingNameErrorLabel.text = "Please Provide Recording Name !";
                return;
            }
            // Reached only with a valid name; it picks how the track object is finalized.
            if(isSnapshotCreate)
            {
                CreateSnapshotTrack();
            }
            else
            {
                CreateRecordTrack();
            }
        }

        /// <summary>
        /// Creates the snapshot track object, stores the static camera under the chosen name on the
        /// first asset, and sizes the object to staticRecordDuration. It then parks the playhead at
        /// the clip's stopTime, returns to edit and completes editing.
        /// </summary>
        private void CreateSnapshotTrack()
        {
            CreateNewSnapshotTrackObject();
            CameraData data = Singleton<CameraMgr>.Instance.CameraAssets[0].AddStaticARCamera(snapshotPosition, snapshotRotation, snapshotDuration, recordingName.text);
            SetCameraData(data, CameraRecorder.Instance.staticRecordDuration);
            TimelineTrack.selectedTrackObjects[0].EnableMovement(true, false);
            Singleton<AquiferTimelineController>.Instance.SetPlayheadTime(TimelineTrack.selectedTrackObjects[0].Data.stopTime);
            AddToRecentlyUsedCams();
            TimelineTrack.EnableTrackSelection = true;
            BackToEditState();
            DoneEditting();
        }

        /// <summary>
        /// Renames the camera on the first selected object, locks its movement, clears the
        /// selection and input fields, and ends editing.
        /// </summary>
        private void CreateRecordTrack()
        {
            IsRecording = startedCamFlow = false;
            TrackObject cObj = null;
            if (TimelineTrack.selectedTrackObjects.Count > 0)
            {
                cObj = TimelineTrack.selectedTrackObjects[0];
            }

            if (cObj != null)
            {
                (cObj.Data.obj as CameraData).cameraName = recordingName.text;
                // Movement is disabled before the selection is cleared below.
                cObj.EnableMovement(false, false);
            }

            // The selection is cleared before DoneEditting runs.
            TimelineTrack.SetSelectedTrackAndObject(this, null, true);
            AddToRecentlyUsedCams();
            currentTrackObj = null;
            recordingName.text = string.Empty;
            recordingNameErrorLabel.text = string.Empty;
            DoneEditting();
        }



        /// <summary>
        /// Runs when CameraRecorder begins capturing. State changes are opened just long enough to
        /// enter cameraRecordStart, then locked so the UI stays in the recording state until
        /// StopRecord re-enables them.
        /// </summary>
        public void OnRecordStartHandler()
        {
            Debug.Log("CameraTrack:Recording Started");
            CameraRecorder.OnCountdownUpdate -= OnCountdownUpdateHandler;
            // Setting CreatingTrackObj starts the per-frame growth in Update.
            CreatingTrackObj = IsRecording = true;
            FlowUIManager.EnableStateChange = true;
            FlowUIManager.Instance.SetUIState(cameraRecordStart);
            FlowUIManager.EnableStateChange = false;
            snapshotCount.text = Singleton<CameraMgr>.Instance.GetCurrentRecording().snapshots.Count.ToString();
        }

        /// <summary>
        /// While recording, it keeps the timeline playing without looping and stretches the first
        /// selected object's end to the normalized playhead. If another object is reached, it takes
        /// a last snapshot in snapshot mode, sets the end and stops recording. Past the end, the
        /// timeline grows by 2 seconds instead.
        /// </summary>
        private void Update()
        {
            if (CreatingTrackObj)
            {
                //// To keep it timeline is always looping. But for lease when in record mode
                Singleton<AquiferTimelineController>.Instance.loop = false;

                // Play is called every frame while this flag is set.
                Singleton<AquiferTimelineController>.Instance.Play();

                TrackObject cObj = null;
                if (TimelineTrack.selectedTrackObjects.Count > 0)
                {
                    cObj = TimelineTrack.selectedTrackObjects[0];
                }

                if (cObj != null)
                {
                    // Normalized playhead, e.g. time 12 with length 20 gives 0.6.
                    float newTime = Singleton<AquiferTimelineController>.Instance.GetTime() / Singleton<AquiferTimelineController>.Instance.TimelineLength;

                    if (newTime <= 1f)
                    {
                        // The clip may keep growing over empty time or over itself; any other
                        // object at the playhead ends the recording.
                        TrackObject cOverlap = GetTrackObjectAtCurrentTime();
                        if (cOverlap == null || cOverlap == cObj)
                        {
                            cObj.SetHighTime(newTime);
                            cObj.Data.isPartial = false;
                        }
                        else
                        {
                            if(currentRecordType.Equals(CameraRecordType.SnapShot))
                            {
                                TakeSnapshot();
                            }
                            cObj.SetHighTime(newTime);
                            StopRecord();
                        }
                    }
                    else
                    {
                        // The object is not stretched on this frame; the longer timeline brings
                        // the normalized time back under 1 on a later frame.
                        Singleton<AquiferTimelineController>.Instance.SetTimelineLength(Singleton<AquiferTimelineController>.Instance.TimelineLength + 2f);
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides the countdown's parent panel according to state and displays the
        /// remaining count.
        /// </summary>
        public void OnCountdownUpdateHandler(int time, bool state)
        {
            countdownText.transform.parent.gameObject.SetActive(state);
            countdownText.text = time.ToString();
        }

        /// <summary>
        /// Completion callback given to CameraRecorder.StartRecording. Only a snapshot-mode capture
        /// with exactly one snapshot is stored right away, with an empty name.
        /// </summary>
        public void OnCameraRecordComplete(CaptureContainer cameraCap)
        {
            CameraData newData = null;
            if(currentRecordType != CameraRecordType.ARRecord)
            {
                if (currentRecordType == CameraRecordType.SnapShot)
                {
                    if(cameraCap.snapshots.Count == 1)
                    {
                        newData = Singleton<CameraMgr>.Instance.CameraAssets[0].AddRecordedARCamera(cameraCap, true, string.Empty);
                        SetCameraData(newData, cameraCap.timeline.duration);
                    }
                }
            }
            // Every capture is kept for DoneRecord, whatever the mode.
            recentCaptureContainer = cameraCap;
        }

        /// <summary>
        /// Returns the file's text when input names an existing file, otherwise input itself.
        /// </summary>
        private string GetFileData(string input)
        {
            if (System.IO.File.Exists(input))
            {
                return System.IO.File.ReadAllText(input);
            }
            return input;
        }

        /// <summary>
        /// Puts data on the first selected track object, keeping its start and setting its end from
        /// duration.
        /// </summary>
        protected void SetCameraData(CameraData data, float duration)
        {
            TrackObject cObj = null;
            if (TimelineTrack.selectedTrackObjects.Count > 0)
            {
                cObj = TimelineTrack.selectedTrackObjects[0];
            }

            float lowValue = cObj.Slider.LowValue;
            float timelineDuration = duration;
            // The end is the start plus duration as a fraction of the timeline, e.g. low 0.25, 5
            // seconds with length 20 gives 0.5.
            float highValue = (lowValue + timelineDuration / Singleton<AquiferTimelineController>.Instance.TimelineLength);
            cObj.SetSliderValues(lowValue, highValue);
            cObj.SetDataObj(data, true);
            cObj.SetDataTime(lowValue, highValue, true);
            cObj.Data.isPartial = false;
            // The other objects on the track are repositioned after the resize.
            UpdateTrackObjectPositions();
        }
        /// <summary>
        /// Abandons or ends a recording flow and restores editing. It clears all flow flags,
        /// returns the camera to flow, clears the recorder and re-enables UI state changes and
        /// track selection. It then frees the selected object for movement, deselects, saves any
        /// pending recent camera and rebuilds the menu.
        /// </summary>
        private void BackToEditState()
        {
            createdPresetTrackObj = false;
            CreatingTrackObj = IsRecording = startedCamFlow = false;
            Singleton<CameraMgr>.Instance.TransitionToFlow();
            CameraRecorder.OnRecordingStart -= OnRecordStartHandler;
            FlowUIManager.EnableStateChange = true;
            CameraRecorder.Instance.ClearRecord();
            TimelineTrack.EnableTrackSelection = true;
            // Enters the edit state only after EnableStateChange is turned back on above.
            FlowUIManager.Instance.SetUIState(editState);

            TrackObject cObj = null;
            if (TimelineTrack.selectedTrackObjects.Count > 0)
            {
                cObj = TimelineTrack.selectedTrackObjects[0];
            }

            if (cObj != null)
            {
                cObj.EnableMovement(true, false);
            }
            TimelineTrack.SetSelectedTrackAndObject(this, null, false);
            AddToRecentlyUsedCams();
            CreateMenuItems();
            currentTrackObj = null;
        }

        /// <summary>
        /// Closing advanced settings returns to cameraRecordSelect, not to the previous state.
        /// </summary>
        private void ToggleAdvancedSettings(bool activate)
        {
            if(activate)
            {
                FlowUIManager.Instance.SetUIState(advancedRecordSettings);
            }
            else
            {
                FlowUIManager.Instance.SetUIState(cameraRecordSelect);
            }

        }

        /// <summary>
        /// With bind true it adds a click listener to every tab; with false it clears all runtime
        /// listeners from each tab button.
        /// </summary>
        private void TabsBinderUnbinder(bool bind)
        {
            for (int i = 0; i < tabDatas.Count; i++)
            {
                if(bind)
                {
                    // The index is copied so each listener keeps its own tab number instead of
                    // sharing the loop variable.
                    int index = i;
                    tabDatas[i].tabBtn.onClick.AddListener(() =>
                    {
                        TabClick(index);
                    });
                }
                else
                {
                    tabDatas[i].tabBtn.onClick.RemoveAllListeners();
                }
            }
        }

        /// <summary>
        /// The selected tab's labels take tabSelectColor and the others white, and only the
        /// selected tab's objects are active; an index outside the list deselects every tab.
        /// </summary>
        private void TabClick(int tabIndex)
        {
            for (int i = 0; i < tabDatas.Count; i++)
            {
                tabDatas[i].tabText.color = tabDatas[i].cloneTabText.color = (i == tabIndex) ? tabSelectColor : Color.white;
                for(int j=0;j< tabDatas[i].tabActivateObj.Length; j++)
                {
                    tabDatas[i].tabActivateObj[j].gameObject.SetActive(i == tabIndex);
                }
            }
        }
        #endregion
    }
}
