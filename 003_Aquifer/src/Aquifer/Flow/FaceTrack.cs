using System.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Networking;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Aquifer.Audio;
using Aquifer.Flow.UI;
using Aquifer.BelvoLio.Studio;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.AnimationCapture;
using Aquifer.DataSerialization;
using TMPro;
using System.Globalization;

namespace Aquifer.Flow
{
    /// <summary>
    /// Extends TimelineTrack, which supplies m_TrackObjects, the selection lists, the track-object
    /// prefab and characterTracksController. These are used throughout to place and select this
    /// track's clips.
    /// </summary>
    public class FaceTrack : TimelineTrack
    {
        #region Structs
        private struct DetectedPhrase
        {
            private string time;
            private string phrase;
        }
        #endregion

        #region fields loaded by inspector
        /// <summary>
        /// These are the UI states FlowUIManager switches between during a take: countdown, live
        /// recording, after the animation stops, after the video is recorded, while the video is
        /// processed, and the main editor view.
        /// </summary>
        [Header("Options")]
        [SerializeField] private UIStateData countdownState;
        [SerializeField] private UIStateData recordingState;
        [SerializeField] private UIStateData postRecordState;
        [SerializeField] private UIStateData postRecordVideoState;
        [SerializeField] private UIStateData processingVideoState;
        [SerializeField] private UIStateData mainState;
        [SerializeField] private Button countdown;
        [SerializeField] private Button record;
        [SerializeField] private Button pause;
        [SerializeField] private Button redoTake;
        [SerializeField] private Button resumeRecord;
        [SerializeField] private Button delete;
        [SerializeField] private Button done;
        [SerializeField] private Button doneRecord;
        [SerializeField] private Button discardVideo;
        [SerializeField] private Button sendVideo;
        [SerializeField] private Button processingDelete;
        /// <summary>
        /// The countdown digits and face-outline overlay are filled by OnCountdownUpdateHandler,
        /// and OnRecordStartHandler hides the outline once capture begins.
        /// </summary>
        [SerializeField] private Text countdownText;
        [SerializeField] private Image facePositioningOverlay;
        /// <summary>
        /// These show recorder processing progress as a fill amount from 0 to 1 and a percentage
        /// label. AddFaceData sets them to full and "Done!".
        /// </summary>
        [SerializeField] private Image processingProgress;
        [SerializeField] private Text processingProgressText;
        /// <summary>
        /// Option texts are webcam device names. The current text is handed to the recorder and
        /// must match an entry in WebCamTexture.devices, or InititateRecording refuses to start.
        /// </summary>
        [SerializeField] private Dropdown cameraSelector;
        [SerializeField] private VoiceSelectionDropdown voiceChangeDropdown;
        #endregion

        /// <summary>
        /// These are the expression buttons built by CreateMenuItems. Index i matches the
        /// character's Expressions[i] and the expressionIndex stored in FaceData.
        /// </summary>
        protected List<GameObject> menuItems = new List<GameObject>();
        private Dictionary<TrackObject, FaceData> itemsToAdd = new Dictionary<TrackObject, FaceData>();
        /// <summary>
        /// Coroutines that load converted or original audio after a voice change. SendVoiceJob
        /// stops them all before starting a new round, so an older conversion cannot overwrite a
        /// newer choice.
        /// </summary>
        private List<Coroutine> voiceJobRoutines = new List<Coroutine>();
        private Dictionary<TrackObject, float> movedFaceObjects = new Dictionary<TrackObject, float>();
        /// <summary>
        /// Static, so every FaceTrack shares it. The voice-list error dialog appears at most once
        /// however many tracks get a null voice list.
        /// </summary>
        public static bool HasDisplayedResembleError;
        /// <summary>
        /// Drives the voice AudioSource volume and the selected clip's stored audioVolume through
        /// ChangeVolume.
        /// </summary>
        public Slider audioSlider;
        public Toggle enableHeadRotation;
        /// <summary>
        /// Index of the highlighted expression button. MenuSelection greys this one before
        /// whitening the new one.
        /// </summary>
        private int currentMenuIndex;
        [SerializeField] protected RectTransform contentMenu;
        [SerializeField] protected GameObject menuItemPrefab;
        /// <summary>
        /// Filled lazily by EnsureRecorderReference. Any path that touches recorder flags or events
        /// must call that first or run after StartRecord.
        /// </summary>
        private IAnimationRecorder recorder;
        /// <summary>
        /// Live preview of the chosen webcam. CameraChanged stops and drops it before switching
        /// cameras, on deselect, and when a take starts.
        /// </summary>
        private WebCamTexture previewWebCam;
        private TrackObject tempTrack;
        public FaceData tempFaceData;
        private List<Character.VoiceOption> validCharacterVoiceOptions;
        /// <summary>
        /// Parallel to the voice dropdown's options: index 0 is InvalidVoice ("Original Voice"),
        /// and later entries are the matched voices in dropdown order. Null until voices arrive,
        /// and GetFaceAudioClip waits on that.
        /// </summary>
        public List<ResembleAIClient.ResembleVoice> voiceOptions;
        private System.Random random;
        /// <summary>
        /// Static flags shared by all face tracks. IsCountDown is true from InititateRecording
        /// until the recorder reports the start, and IsRecording is true from then until
        /// StopRecord.
        /// </summary>
        public static bool IsRecording { get; private set; }
        public static bool IsCountDown { get; private set; }
        /// <summary>
        /// Set only after voices arrived and this character had at least one valid voice to list.
        /// </summary>
        public bool HasGatheredVoices { get; private set; }

        /// <summary>
        /// Checks per second of audio in EmphasisDetection. At 10, each step covers 0.1 s, so
        /// interval bounds come in 0.1 s steps.
        /// </summary>
        private int audioResolutionScaler = 10;

        private List<DetectedPhrase> allPhrasesDetected = new List<DetectedPhrase>();
        public Dictionary<string, List<AnimationCurve>> allMoodFaces = new Dictionary<string, List<AnimationCurve>>();
        #region Track Overrides
        /// <summary>
        /// Hides the generic track button, keeps the toolbox in step with this track's clips, and
        /// starts the asynchronous voice-list request that fills the voice dropdown.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            trackButton?.gameObject?.SetActive(false);
            ToolboxSelectionPanel.Instance.OnToolboxRefreshed += OnToolboxRefreshed;
            ResembleAIClient.GetVoices(VoicesRecieved);

            // Reseeding asks the scene's AutoGenerateTrack, found even when inactive, to
            // regenerate tracks for this track's character up to the clip end time.
            reseedButton.onClick.AddListener(() =>
            {
                FindObjectOfType<AutoGenerateTrack>(true).RegenerateTracks(false, true, false, false, characterTracksController.TrackCharacter, AquiferTimelineController.Instance.ClipEndTime, null);
            });
        }

        /// <summary>
        /// Removes the toolbox handler added in Awake, so a destroyed track is not called when the
        /// toolbox refreshes.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            ToolboxSelectionPanel.Instance.OnToolboxRefreshed -= OnToolboxRefreshed;
        }

        /// <summary>
        /// Wires the take and edit buttons to their handlers. The null-conditional calls let a
        /// prefab leave any of these controls unassigned. DisableListeners must remove exactly the
        /// same set.
        /// </summary>
        protected override void EnableListeners()
        {
            record?.onClick.AddListener(StartRecord);
            pause?.onClick.AddListener(StopRecord);
            redoTake?.onClick.AddListener(RedoTake);
            resumeRecord?.onClick.AddListener(ResumeRecord);
            delete?.onClick.AddListener(OnDeleteButtonClick);
            done?.onClick.AddListener(Done);
            doneRecord?.onClick.AddListener(Done);
            discardVideo?.onClick.AddListener(DiscardVideo);
            sendVideo?.onClick.AddListener(SendVideo);
            audioSlider?.onValueChanged.AddListener(ChangeVolume);
            enableHeadRotation?.onValueChanged.AddListener(SetHeadRotationEnabled);
        }

        /// <summary>
        /// Mirror of EnableListeners, so repeated enable and disable cycles do not stack duplicate
        /// handlers.
        /// </summary>
        protected override void DisableListeners()
        {
            record?.onClick.RemoveListener(StartRecord);
            pause?.onClick.RemoveListener(StopRecord);
            redoTake?.onClick.RemoveListener(RedoTake);
            resumeRecord?.onClick.RemoveListener(ResumeRecord);
            delete?.onClick.RemoveListener(OnDeleteButtonClick);
            done?.onClick.RemoveListener(Done);
            doneRecord?.onClick.RemoveListener(Done);
            discardVideo?.onClick.RemoveListener(DiscardVideo);
            sendVideo?.onClick.RemoveListener(SendVideo);
            audioSlider?.onValueChanged.RemoveListener(ChangeVolume);
            enableHeadRotation?.onValueChanged.RemoveListener(SetHeadRotationEnabled);
        }

        private void OnToolboxRefreshed()
        {
            PopulateToolboxFaceCaptures();
        }
        /// <summary>
        /// Rebuilds this track's toolbox entries: first every default audio clip from the loaded
        /// flow data, then each non-default clip already on this track.
        /// </summary>
        private void PopulateToolboxFaceCaptures()
        {
            Debug.Log("FaceTrack::PopulateToolboxFaceCaptures");
            // Numbers only unnamed defaults, so three unnamed clips become DefaultRecording01, 02
            // and 03 even when named clips sit between them.
            int counter = 1;
            foreach (DefaultClip defaultClip in AssetLoader.Instance.LoadedFlowData.defaultAudioClips)
            {
                FaceData fd = ScriptableObject.CreateInstance<FaceData>();
                fd.audioClip = defaultClip.clip;
                fd.category = defaultClip.category;
                fd.isDefault = true;
                string clipName = defaultClip.clipName;
                if (string.IsNullOrEmpty(clipName))
                {
                    clipName = "DefaultRecording" + counter.ToString("00");
                    counter++;
                }
                fd.animationName = clipName;

                // A default with no character is credited to the first timeline character's track.
                // Otherwise the character is found by name.
                CharacterData chardata = defaultClip.character;
                var trackChar = chardata == null ? AquiferTimelineController.Instance.Characters[0].faceTrack.characterTracksController.TrackCharacter : AquiferTimelineController.Instance.Characters.Find(x => x.CharacterName == chardata.characterName).faceTrack.characterTracksController.TrackCharacter;
                string defaultCharName = trackChar.name;

                // Reuses the face-data file of a default clip already placed under the same name.
                // CreateTrackObjectDesktop generates a face file only when this path is empty.
                foreach (TrackObject trackObject in TrackObjects)
                {
                    FaceData trackObjectFaceData = trackObject.GetDataObj() as FaceData;
                    if (trackObjectFaceData.isDefault && trackObjectFaceData.animationName.Equals(clipName))
                    {
                        fd.faceDataPath = trackObjectFaceData.faceDataPath;
                        break;
                    }
                }
                ToolboxSelectionPanel.Instance.AddFaceCapture(clipName, fd, defaultClip.clip.length, defaultCharName);
            }

            // Non-default clips get a generated name when they have none, and their toolbox length
            // is the object's stop time minus start time.
            foreach (TrackObject trackObject in TrackObjects)
            {
                FaceData faceData = trackObject.Data.obj as FaceData;
                if (!faceData.isDefault)
                {
                    if (faceData.animationName == null)
                    {
                        faceData.animationName = GetClipName(faceData);
                    }
                    ToolboxSelectionPanel.Instance.AddFaceCapture(faceData.animationName, trackObject.Data.obj as FaceData, trackObject.Data.stopTime - trackObject.Data.startTime, characterTracksController.TrackCharacter.name);
                }
            }
        }

        /// <summary>
        /// Builds "&lt;character&gt;_&lt;time&gt;". With no data it uses the current time. Given
        /// data, it reads a Unix-seconds stamp from the face file name, so
        /// ".../Recording-1700000000.txt" yields 1700000000 seconds. Any other name gets today's
        /// date with a random time of day.
        /// </summary>
        private string GetClipName(FaceData data = null)
        {
            var name = this.characterTracksController.TrackCharacter.name + "_";
            string currentTime = System.DateTime.Now.ToString();
            var unixFileFormat = "";
            if (data != null)
            {
                if (data.faceDataPath != null)
                {
                    var faceData = data.faceDataPath.Split(Path.DirectorySeparatorChar);
                    unixFileFormat = faceData[faceData.Length - 1].Replace("Recording-", "");
                }
                // Only the part before the first dot is tried as a number. An empty or non-numeric
                // part, including a null faceDataPath, falls to the random-time branch.
                if (long.TryParse(unixFileFormat.Split(".")[0], out long num))
                {
                    currentTime = System.DateTimeOffset.FromUnixTimeSeconds(long.Parse(unixFileFormat.Split(".")[0])).ToString();
                }
                else
                {
                    var strDate = currentTime.Split(" ")[0];
                    var strTime = UnityEngine.Random.Range(1, 12) + ":" + UnityEngine.Random.Range(1, 60).ToString("00") + ":" + UnityEngine.Random.Range(1, 60).ToString("00");
                    var strAmPm = UnityEngine.Random.Range(0, 2) == 0 ? "AM" : "PM";
                    currentTime = strDate + " " + strTime + " " + strAmPm;
                }
            }
            // The text is reformatted to MM.dd.yyyy_HH.mm.ss. When it cannot be parsed in the
            // current culture, the suffix is empty and the name ends with "_".
            currentTime = ConvertTimeForFileName(currentTime);
            return name + currentTime;
        }

        /// <summary>
        /// Callback for the voice-list request. A null list shows the shared error once and leaves
        /// voiceOptions untouched. Otherwise it rebuilds the dropdown from the voices whose uuid
        /// matches one of the character's valid voice options.
        /// </summary>
        private void VoicesRecieved(List<ResembleAIClient.ResembleVoice> voices)
        {
            if (voices == null)
            {
                if (!HasDisplayedResembleError)
                {
                    Singleton<MessageBox>.Instance.CreateTextMessage("Audio Conversion Error", "", "An unknown error occurred while converting your audio to the character's voice. Please try again later.");
                    HasDisplayedResembleError = true;
                }
                return;
            }

            // Tracks without a voice dropdown never build voiceOptions, so GetFaceAudioClip never
            // gets past its wait for them.
            if (voiceChangeDropdown == null)
            {
                return;
            }

            // Regenerate list of valid voices based on character selection
            // First entry is always default voice
            voiceOptions = new List<ResembleAIClient.ResembleVoice>();
            voiceChangeDropdown.ClearOptions();
            voiceOptions.Add(ResembleAIClient.ResembleVoice.InvalidVoice);
            voiceChangeDropdown.AddOptions(new List<string>() { "Original Voice" });
            // A character with no valid voices keeps only the "Original Voice" entry and hides the
            // dropdown. HasGatheredVoices stays false.
            if (characterTracksController.TrackCharacter.ValidCharacterVoices == null || characterTracksController.TrackCharacter.ValidCharacterVoices.Count == 0)
            {
                voiceChangeDropdown.gameObject.SetActive(false);
                return;
            }

            voiceChangeDropdown.gameObject.SetActive(true);
            // Entries are appended in pairs to voiceOptions and the dropdown, which keeps their
            // indexes aligned. A voice matching two options is added twice, once per display name.
            foreach (ResembleAIClient.ResembleVoice voice in voices)
            {
                foreach (Character.VoiceOption voiceOption in characterTracksController.TrackCharacter.ValidCharacterVoices)
                {
                    if (voice.MatchesUuid(voiceOption.ResembleVoice))
                    {
                        voiceOptions.Add(voice);
                        voiceChangeDropdown.AddOptions(new List<string>() { voiceOption.VoiceDisplayName });
                    }
                }
            }

            // Remember current voice
            HasGatheredVoices = true;
            DetermineCurrentVoice();
        }

        /// <summary>
        /// Points the dropdown at the first clip on this track whose stored voice uuid is not the
        /// original voice and is in voiceOptions. SetValueWithoutNotify changes the dropdown
        /// without running its change listeners. With no such clip the dropdown is left as it is.
        /// </summary>
        private void DetermineCurrentVoice()
        {
            // Try to select current resemble voice that faceData uses
            // Used in case face data object was moved to another character track, or user moved a face data object between tracks
            foreach (TrackObject trackObject in TrackObjects)
            {
                if (trackObject.Data != null)
                {
                    FaceData faceData = trackObject.GetDataObj() as FaceData;
                    if (faceData != null && !ResembleAIClient.ResembleVoice.InvalidVoice.MatchesUuid(faceData.resembleVoiceUuid))
                    {
                        int matchingVoice = voiceOptions.FindIndex(x => x.MatchesUuid(faceData.resembleVoiceUuid));
                        if (matchingVoice >= 0)
                        {
                            voiceChangeDropdown.SetValueWithoutNotify(matchingVoice);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The track button path runs only the "recordFace" branch of RecordOptions.
        /// </summary>
        private void TrackButtonClicked()
        {
            RecordOptions("recordFace");
        }
        #endregion
        #region Helpers

        /// <summary>
        /// Only "recordFace" acts: it clears the selection held by the first selected track, then
        /// selects this track. The script options are accepted and ignored, and anything else is
        /// logged.
        /// </summary>
        private void RecordOptions(string option)
        {
            switch (option)
            {
                case "uploadScript":
                    {
                        break;
                    }
                case "recordScript":
                    {
                        break;
                    }
                case "recordFace":
                    {
                        if (selectedTracks.Count != 0)
                        {
                            selectedTracks[0].DeSelectAll();
                        }
                        SetSelected(true);
                        break;
                    }
                default:
                    Debug.Log("Invalid option found!");
                    break;
            }
        }

        /// <summary>
        /// Applies the volume live to the character's voice AudioSource and stores it on the first
        /// selected clip's FaceData, so it survives saving.
        /// </summary>
        private void ChangeVolume(float volume)
        {
            characterTracksController.TrackCharacter.voAudioSource.volume = volume;
            (selectedTrackObjects[0].GetDataObj() as FaceData).audioVolume = volume;
        }

        /// <summary>
        /// The toggle means "enabled", while FaceData stores the inverse as suppressHeadRotations.
        /// </summary>
        private void SetHeadRotationEnabled(bool shouldEnable)
        {
            (selectedTrackObjects[0].GetDataObj() as FaceData).suppressHeadRotations = !shouldEnable;
        }

        //Converts the track objects' audio to the selected AI voice, or restores the original audio
        public void SendVoiceJob(int selection)
        {
            // The choice is read from the dropdown's current value, and voiceOptions shares its
            // indexes.
            ResembleAIClient.ResembleVoice voiceSelected = voiceOptions[voiceChangeDropdown.value];
            // Stops the load coroutines, cancels outstanding voice jobs and clears background
            // tasks before starting over, so only the latest choice writes clip audio.
            if (voiceJobRoutines != null)
            {
                foreach (Coroutine existingRoutine in voiceJobRoutines)
                {
                    StopCoroutine(existingRoutine);
                }
            }
            voiceJobRoutines = new List<Coroutine>();
            ResembleAIClient.Instance.CancelAllJobs();
            BackgroundTaskUtility.RemoveAllTasks();
            // Choosing the original voice reloads each clip's saved source audio and marks the
            // clip as original right away. Clips without a source file on disk are skipped.
            if (voiceSelected.IsInvalid())
            {
                // If user selects default voice option we should just use the original audio file saved off
                foreach (TrackObject trackObject in TrackObjects)
                {
                    FaceData faceData = (FaceData)trackObject.GetDataObj();
                    if (!String.IsNullOrEmpty(faceData.sourceAudioDataPath) && File.Exists(faceData.sourceAudioDataPath))
                    {
                        voiceChangeDropdown.Hide();
                        voiceJobRoutines.Add(StartCoroutine(UpdateFaceDataAudio(faceData, faceData.sourceAudioDataPath)));
                        faceData.resembleVoiceUuid = voiceSelected.uuid;
                    }
                }
            }
            else
            {
                // For a real voice, each clip's source audio is sent for conversion. Only a
                // non-empty result path moves the file into the save folder, reloads the clip and
                // records the voice uuid. A failed job leaves the clip's audio and uuid as they
                // were.
                OnStartedVoiceChange?.Invoke(voiceChangeDropdown.value);
                foreach (TrackObject trackObject in TrackObjects)
                {
                    FaceData faceData = (FaceData)trackObject.GetDataObj();
                    if (!String.IsNullOrEmpty(faceData.sourceAudioDataPath) && File.Exists(faceData.sourceAudioDataPath))
                    {
                        SpeechUtility.GenerateSpeechToSpeech(voiceSelected, faceData.sourceAudioDataPath, 40f, 1, (filePath) =>
                        {
                            if (String.IsNullOrEmpty(filePath))
                            {
                                Singleton<MessageBox>.Instance.CreateTextMessage("Error", "", "Something went wrong trying to convert audio using Resemble AI, please try again");
                                return;
                            }
                            voiceJobRoutines.Add(StartCoroutine(RecievedVoiceJobResponse(faceData, filePath)));
                            faceData.resembleVoiceUuid = voiceSelected.uuid;
                        });
                    }
                }

            }
        }

        /// <summary>
        /// Raised with the dropdown index when conversion to a real voice starts.
        /// OnCompletedVoiceChange fires after each clip's audio reload, one per clip, and also when
        /// the load failed.
        /// </summary>
        public static event Action<int> OnStartedVoiceChange;
        public static event Action OnCompletedVoiceChange;

        /// <summary>
        /// Moves the converted file into the save folder under its own file name, then loads it as
        /// the clip's audio. An existing file of that name is deleted first, because File.Move will
        /// not overwrite.
        /// </summary>
        private IEnumerator RecievedVoiceJobResponse(FaceData faceData, string filePath)
        {
            string newSoundFilePath = Path.Combine(Paths.GetSaveFolderPath(), Path.GetFileName(filePath));
            if (File.Exists(newSoundFilePath))
            {
                File.Delete(newSoundFilePath);
            }
            File.Move(filePath, newSoundFilePath);
            yield return UpdateFaceDataAudio(faceData, newSoundFilePath);
        }

        private IEnumerator UpdateFaceDataAudio(FaceData faceData, string filePath)
        {
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + filePath, AudioType.WAV))
            {
                yield return www.SendWebRequest();
                if (www.isNetworkError)
                {
                    Debug.Log(www.error);
                }
                else
                {
                    faceData.audioDataPath = filePath;
                    faceData.audioClip = DownloadHandlerAudioClip.GetContent(www);
                    Debug.Log("Found AudioClip");
                }
            }
            OnCompletedVoiceChange?.Invoke();
            voiceChangeDropdown.Hide();
        }


        #endregion

        // Selects this track and the most recently created track object
        public override void SetSelected(bool changeState = true)
        {
            // On desktop, a track with a selected clip opens the face properties panel before the
            // base class changes the selection state.
            if (!PlatformUISelector.IsAquiferMobilePlatform && selectedTrackObjects.Count > 0)
            {
                SelectedTrackObjPropertiesPanel.Instance.FaceTrackObjectSelected();
            }
            base.SetSelected(changeState);
        }

        //Changes camera feed
        private void CameraChanged(int currentOption)
        {
            if (previewWebCam != null)
            {
                previewWebCam.Stop();
                previewWebCam = null;
            }

            if (CameraMgr.Instance != null)
            {
                CameraMgr.Instance.ReleaseWebCamTexture();
            }

            if (currentOption < 0)
            {
                return;
            }

            var selectedCamera = cameraSelector.options[currentOption].text;
            if (!WebCamTexture.devices.Any(x => string.Equals(x.name, selectedCamera, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // The chosen name is remembered in PlayerPrefs so PopulateCameraSelector can preselect
            // it next time. 1920x1080 at 30 fps is a request, and the device may supply something
            // else.
            PlayerPrefs.SetString("PreferredWebcam", selectedCamera);
            previewWebCam = new WebCamTexture(selectedCamera, 1920, 1080, 30);
            previewWebCam.Play();
            CameraMgr.Instance.ShowWebCamTexture(previewWebCam);
        }

        /// <summary>
        /// Lists every webcam by name, or a single placeholder entry when there are none. Because
        /// the placeholder matches no device, InititateRecording later refuses to record.
        /// </summary>
        private void PopulateCameraSelector()
        {
            cameraSelector.ClearOptions();
            var options = new List<Dropdown.OptionData>();
            foreach (var webCam in WebCamTexture.devices)
            {
                options.Add(new Dropdown.OptionData(webCam.name));
            }

            if (options.Count == 0)
            {
                cameraSelector.AddOptions(new List<Dropdown.OptionData>() { new Dropdown.OptionData("NO CAMERAS DETECTED") });
                return;
            }

            cameraSelector.AddOptions(options);

            // Prefers the remembered webcam. When it is unplugged, FindIndex returns -1 and the
            // first camera is used.
            var newValue = 0;
            if (PlayerPrefs.HasKey("PreferredWebcam"))
            {
                newValue = cameraSelector.options.FindIndex(x => string.Equals(x.text, PlayerPrefs.GetString("PreferredWebcam"), StringComparison.OrdinalIgnoreCase));
                if (newValue < 0)
                {
                    newValue = 0;
                }
            }

            // CameraChanged is called directly because EnterRecordingMode adds the dropdown
            // listener only after this runs, so setting value alone would not start the preview.
            cameraSelector.value = newValue;
            CameraChanged(newValue);
        }

        #region FaceTrack Handlers

        protected override void TrackPressed(Vector2 pos)
        {
            Debug.Log("FaceTrackPressed");
            base.TrackPressed(pos);
        }

        //Selects this track and the most recently created track object if another class calls the DeSelect function
        public override void DeSelect(TrackObject obj)
        {
            CameraChanged(-1);
            base.DeSelect(obj);
            SelectedTrackObjPropertiesPanel.Instance.FaceTrackObjectDeselected();
        }

        /// <summary>
        /// Selects this track and fills the camera picker, which then previews the chosen camera
        /// until StartRecord removes the listener.
        /// </summary>
        public void EnterRecordingMode()
        {
            TimelineTrack.SetSelectedTrackAndObject(this);
            // The webcam picker lists this machine's cameras and previews the chosen one until a take starts.
            if (cameraSelector != null)
            {
                PopulateCameraSelector();
                cameraSelector.onValueChanged.AddListener(CameraChanged);
            }
        }

        /// <summary>
        /// Re-enables track selection, returns to the main UI state and clears the selection.
        /// </summary>
        public void ExitRecordingMode()
        {
            TimelineTrack.EnableTrackSelection = true;
            FlowUIManager.Instance.SetUIState(mainState);
            TimelineTrack.SetSelectedTrackAndObject(null, null);
        }

        //Start recording expression
        public void StartRecord()
        {
            Debug.Log("Starting Record");
            // A playhead at the end grows the timeline by 10 s so the take has room; the playhead stays
            // where it was, since SetTimelineLength keeps its distance from the end on desktop.
            if (AquiferTimelineController.Instance.GetTime() >= AquiferTimelineController.Instance.TimelineLength)
            {
                float keepTime = AquiferTimelineController.Instance.GetTime();
                AquiferTimelineController.Instance.SetTimelineLength(AquiferTimelineController.Instance.TimelineLength + 10);
                AquiferTimelineController.Instance.SetTime(keepTime);
            }
            // The recorder is resolved and the preview camera released before recording, so the
            // recorder can open the device itself.
            EnsureRecorderReference();
            cameraSelector?.onValueChanged.RemoveListener(CameraChanged);
            CameraChanged(-1);
            // If overlapping with an object, move playhead to the item
            var playheadSet = false;
            float currTime = AquiferTimelineController.Instance.GetTime();
            // Pushes the start past any clip under the playhead, hopping clip to clip. On a 20 s
            // timeline a clip at 0.2–0.4 moves a 5 s playhead to 8.01 s. If another clip starts
            // there, the loop repeats.
            while (GetTrackObjectAtTime(currTime) != null)
            {
                playheadSet = true;
                currTime = GetTrackObjectAtTime(currTime).Slider.HighValue *
                    AquiferTimelineController.Instance.TimelineLength + 0.01f;
            }

            if (playheadSet)
            {
                AquiferTimelineController.Instance.SetPlayheadTime(currTime);
            }

            if (TimelineTrack.selectedTracks.Count == 0)
            {
                TimelineTrack.SetSelectedTrackAndObject(this);
            }


            // With no selected clip a new placeholder starts at the playhead, already moved past
            // any overlap. Otherwise the take goes into the clip that is already selected.
            if (TimelineTrack.selectedTrackObjects.Count == 0)
            {
                CreateTrackObject(AquiferTimelineController.Instance.GetTime() / AquiferTimelineController.Instance.TimelineLength);
            }

            InititateRecording();
        }

        private void EnsureRecorderReference()
        {
            if (recorder == null)
            {
                recorder = DeepMotionRecorder.Instance;
            }
        }

        //Stop recording expression. At this stage, the recording will only capture animation, no audio/video
        public void StopRecord()
        {
            IsRecording = false;
            recorder.OnRecordingStart -= OnRecordStartHandler;
            recorder.StopRecording();
            AquiferTimelineController.Instance.SetPlayheadTime(AquiferTimelineController.Instance.GetTime() + 0.1f);
            TimelineTrack.EnableTrackSelection = true;
            FlowUIManager.EnableStateChange = true;
            FlowUIManager.Instance.SetUIState(postRecordState);
            TimelineTrack.selectedTrackObjects[0].EnableMovement(true, false);
        }

        /// <summary>
        /// Ignores selection when no clip is selected. Otherwise it rebuilds the expression
        /// buttons, highlights the clip's stored expression (or the first one when it has no data),
        /// and syncs the volume slider to the character's voice AudioSource.
        /// </summary>
        protected override void TrackObjectSelected(TrackObject curTrackObject)
        {
            if (TimelineTrack.selectedTrackObjects.Count == 0)
            {
                return;
            }

            base.TrackObjectSelected(curTrackObject);
            CreateMenuItems();

            if (menuItems.Count > 0)
            {
                if (curTrackObject.Data.obj != null)
                {
                    MenuSelection((curTrackObject.Data.obj as FaceData).expressionIndex);
                }
                else
                {
                    MenuSelection(0);
                }
            }

            audioSlider?.SetValueWithoutNotify(characterTracksController.TrackCharacter.voAudioSource.volume);
            FlowUIManager.Instance.SetUIState(postRecordState);
            curTrackObject.EnableMovement(true, false);
        }

        /// <summary>
        /// Rebuilds one button per character expression. Destroy is deferred to the end of the
        /// frame, so childCount stays stable while the old children are removed.
        /// </summary>
        protected void CreateMenuItems()
        {
            if (contentMenu == null)
            {
                return;
            }

            var count = characterTracksController.TrackCharacter.Expressions.Length;

            if (contentMenu.childCount > 0)
            {
                for (int i = 0; i < contentMenu.childCount; i++)
                {
                    Destroy(contentMenu.GetChild(i).gameObject);
                }
            }

            menuItems.Clear();

            for (int i = 0; i < count; i++)
            {
                // Copies the loop index so each button's closure keeps its own value rather than
                // the final value of i.
                int expInd = i;
                var menuItem = Instantiate(menuItemPrefab, contentMenu);
                menuItem.GetComponent<Button>().onClick.AddListener(() => MenuItemClicked(expInd));
                menuItem.GetComponentInChildren<Text>().text = characterTracksController.TrackCharacter.Expressions[i].expressionName;
                menuItems.Add(menuItem);
            }
            // Content width is 250 per button, so 4 expressions give a 1000-unit-wide scroll area.
            contentMenu.offsetMin = new Vector2(0f, contentMenu.offsetMin.y);
            contentMenu.offsetMax = new Vector2(menuItems.Count * 250, contentMenu.offsetMax.y);
        }

        /// <summary>
        /// Stores the chosen expression on the first selected clip's FaceData, then updates the
        /// highlight.
        /// </summary>
        public void MenuItemClicked(int index)
        {
            (selectedTrackObjects[0].GetDataObj() as FaceData).expressionIndex = index;
            MenuSelection(index);
        }
        /// <summary>
        /// Greys the previously highlighted button and whitens the new one. currentMenuIndex must
        /// still be a valid index into the rebuilt menuItems.
        /// </summary>
        private void MenuSelection(int index)
        {
            var colors = menuItems[currentMenuIndex].GetComponent<Button>().colors;
            colors.normalColor = Color.grey;
            menuItems[currentMenuIndex].GetComponent<Button>().colors = colors;

            colors = menuItems[index].GetComponent<Button>().colors;
            colors.normalColor = Color.white;
            menuItems[index].GetComponent<Button>().colors = colors;
            currentMenuIndex = index;
        }

        /// <summary>
        /// Throws away the recorder's video, locks the clip, moves the playhead back to the clip's
        /// start and shrinks the clip to 0.01 of the timeline before recording again into it.
        /// </summary>
        public void RedoTake()
        {
            FlowUIManager.EnableStateChange = true;
            recorder.DiscardVideo();
            TrackObject newInstance = selectedTrackObjects[0];
            newInstance.EnableMovement(false, false);
            // Sets playhead back to beginning of track object
            AquiferTimelineController.Instance.SetPlayheadTime(newInstance.Slider.LowValue *
                                                               AquiferTimelineController.Instance.TimelineLength);
            newInstance.Slider.HighValue = newInstance.Slider.LowValue + 0.01f;
            InititateRecording();
        }

        /// <summary>
        /// Continues from the end of the selected clip. A new placeholder starts at its high value,
        /// becomes the selected clip, and InititateRecording records into it.
        /// </summary>
        public void ResumeRecord()
        {
            selectedTrackObjects[0].EnableMovement(false, false);
            AquiferTimelineController.Instance.SetPlayheadTime(selectedTrackObjects[0].Slider.HighValue *
                                                               AquiferTimelineController.Instance.TimelineLength);
            CreateTrackObject(selectedTrackObjects[0].Slider.HighValue);
            InititateRecording();
        }

        //Initiate recording sequence (common for Record and Overdub)
        public void InititateRecording()
        {
            // With no camera to record from (none detected, or the picked one unplugged), recording is
            // refused before the UI is locked.
            if (cameraSelector != null && !WebCamTexture.devices.Any(x => string.Equals(x.name, cameraSelector.options[cameraSelector.value].text, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            // The countdown state is set before FlowUIManager.EnableStateChange is turned off, so
            // it applies and then stays locked until the recorder's events switch states.
            FlowUIManager.Instance.SetUIState(countdownState);
            TimelineTrack.EnableTrackSelection = false;
            FlowUIManager.EnableStateChange = false;
            AquiferTimelineController.Instance.Stop();
            IsCountDown = true;
            recorder.OnCountdownUpdate += OnCountdownUpdateHandler;
            recorder.OnRecordingStart += OnRecordStartHandler;
            recorder.OnVideoRecorded += OnVideoRecordedHandler;
            recorder.OnProcessingProgress += OnProcessingProgress;
            recorder.OnAudioRecorded += OnAudioRecorded;

            // The recorder saves into the save folder and calls AddFaceData when processing ends.
            // The camera name passed is null when this track has no picker.
            if (cameraSelector != null)
            {
                recorder.StartRecording(Paths.GetSaveFolderPath(), AddFaceData, characterTracksController.TrackCharacter, selectedTrackObjects[0], cameraSelector.options[cameraSelector.value].text);
            }
            else
            {
                recorder.StartRecording(Paths.GetSaveFolderPath(), AddFaceData, characterTracksController.TrackCharacter, selectedTrackObjects[0], null);
            }
        }

        //Start countdown during recording
        public void OnCountdownUpdateHandler(int time, bool showFaceOutline)
        {
            if (showFaceOutline)
            {
                facePositioningOverlay.gameObject.SetActive(true);
            }

            countdownText.text = time.ToString();
        }

        //Recording starts - Create the overlay for the recording
        public void OnRecordStartHandler()
        {
            Debug.Log("Recording Started");
            recorder.OnCountdownUpdate -= OnCountdownUpdateHandler;
            IsCountDown = false;
            IsRecording = true;
            FlowUIManager.EnableStateChange = true;
            FlowUIManager.Instance.SetUIState(recordingState);
            FlowUIManager.EnableStateChange = false;
            facePositioningOverlay.gameObject.SetActive(false);
        }

        //Video recording processing is done, update the UI with new buttons
        public void OnVideoRecordedHandler()
        {
            recorder.OnVideoRecorded -= OnVideoRecordedHandler;
            FlowUIManager.EnableStateChange = true;
            FlowUIManager.Instance.SetUIState(postRecordVideoState);
            FlowUIManager.EnableStateChange = false;
        }

        /// <summary>
        /// Maps 0–100 to the fill amount, so 45 gives 0.45 and the label "45%". Tracks without a
        /// progress image ignore updates.
        /// </summary>
        public void OnProcessingProgress(int percent)
        {
            if (processingProgress == null)
            {
                return;
            }

            processingProgress.fillAmount = percent / 100f;
            processingProgressText.text = percent + "%";
        }

        // Called by the recorder once the recorded audio is available
        private void OnAudioRecorded(TrackObject trackObject, string filePath)
        {
            recorder.OnAudioRecorded -= OnAudioRecorded;

            FaceData faceData = ScriptableObject.CreateInstance<FaceData>();
            faceData.sourceAudioDataPath = filePath;
            faceData.audioDataPath = filePath;
            if (File.Exists(filePath))
            {
                StartCoroutine(GetFaceAudioClip(filePath, faceData, trackObject, AudioLoaded));
                StartCoroutine(GetAudioClipAndWaveform(trackObject, faceData.sourceAudioDataPath, faceData,
                                                        null));
            }
            else
            {
                Debug.Log("FaceTrack::AddFaceData audioClip did not exist.");
            }
        }

        /// <summary>
        /// Sets the clip's length from its audio. Starting at 0.25 with 6 s of audio on a 30 s
        /// timeline, the end is 0.25 + 6/30 = 0.45. The clip stays partial until AddFaceData brings
        /// the face data and reuses this FaceData.
        /// </summary>
        private void AudioLoaded(FaceData data, TrackObject trackObject)
        {
            // Set the track object
            float startTime = trackObject.Slider.LowValue;
            float clipLength = data.audioClip.length;
            float endTime = startTime + clipLength / AquiferTimelineController.Instance.TimelineLength;
            trackObject.SetSliderValues(startTime, endTime);

            trackObject.SetDataObj(data, true);
            trackObject.SetDataTime(startTime, endTime, true, false);
            trackObject.Data.isPartial = true; //Make the object partial now, because the video is yet to be added.
            UpdateTrackObjectPositions();
            trackObject.ValueChanged();
        }

        /// <summary>
        /// Deletes the first selected clip. Archiving and file deletion are skipped for defaults
        /// and for audio that another clip on the track still uses, so duplicated clips keep their
        /// files.
        /// </summary>
        public override void OnDeleteButtonClick()
        {
            var trackObject = selectedTrackObjects.Count == 0 ? null : selectedTrackObjects[0];
            if (trackObject)
            {
                // Only delete the files when no other track object in this track uses the same audio
                FaceData data = trackObject.Data.obj as FaceData;
                bool deleteAudio = true;

                if (!data.isDefault)
                {
                    foreach (TrackObject other in trackObject.GetTimelineTrack().TrackObjects)
                    {
                        FaceData otherData = other.Data.obj as FaceData;
                        // Don't check the object we are currently deleting against
                        if (other == trackObject || otherData == null)
                        {
                            continue;
                        }

                        // Source paths are compared when both clips have one. Otherwise the
                        // current audio paths are compared. A pair with neither shared kind of
                        // path never blocks deletion.
                        if (!string.IsNullOrEmpty(data.sourceAudioDataPath) && !string.IsNullOrEmpty(otherData.sourceAudioDataPath))
                        {
                            if (otherData.sourceAudioDataPath.Equals(data.sourceAudioDataPath))
                            {
                                deleteAudio = false;
                                break;
                            }
                        }
                        else if (!string.IsNullOrEmpty(data.audioDataPath) && !string.IsNullOrEmpty(otherData.audioDataPath))
                        {
                            if (otherData.audioDataPath.Equals(data.audioDataPath))
                            {
                                deleteAudio = false;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    deleteAudio = false;
                }

                if (deleteAudio)
                {
                    data.Archive();
                    if (File.Exists(data.faceDataPath))
                    {
                        File.Delete(data.faceDataPath);
                    }
                    if (File.Exists(data.sourceAudioDataPath))
                    {
                        File.Delete(data.sourceAudioDataPath);
                    }
                    if (File.Exists(data.audioDataPath))
                    {
                        File.Delete(data.audioDataPath);
                    }
                }
            }
            AquiferTimelineController.Instance.OnUpdateTrack(true);

            base.OnDeleteButtonClick();
        }

        private void Done()
        {
            DoneEditting();
        }

        private void DiscardVideo()
        {
            itemsToAdd.Clear();
            FlowUIManager.EnableStateChange = true;
            FlowUIManager.Instance.SetUIState(mainState);
            recorder.DiscardVideo();
            TrackObject trackObject = selectedTrackObjects[0];
            // Delete the trackobject from the timeline
            if (trackObject != null)
            {
                trackObject.Delete(false, true);
            }

            TimelineTrack.SetSelectedTrackAndObject(null, null);
            AquiferTimelineController.Instance.OnUpdateTrack(true);
        }

        /// <summary>
        /// Moves the UI to processing and hands the video to the recorder, whose completion comes
        /// back through AddFaceData. If the selected clip is currentTrackObj, the selection is
        /// cleared first.
        /// </summary>
        private void SendVideo()
        {
            FlowUIManager.EnableStateChange = true;
            FlowUIManager.Instance.SetUIState(processingVideoState);
            if(selectedTrackObjects[0] == currentTrackObj)
            {
                TimelineTrack.SetSelectedTrackAndObject(this, null);
            }
            recorder.SendVideo();
        }

        #endregion
        #region CreateTrackObj/Data

        /// <summary>
        /// Places a toolbox clip at the playhead. It returns null when several clips are selected.
        /// When the selected clip belongs to a face track of the character named targetName, that
        /// clip is deleted so the new one replaces it.
        /// </summary>
        public TrackObject CreateTrackObjectDesktop(FaceData data, float duration, string targetName, bool render = false)
        {
            float startTime = AquiferTimelineController.Instance.GetTime();
            TrackObject currItem = null;
            if (selectedTrackObjects.Count > 0)
            {
                currItem = selectedTrackObjects[0];
            }

            if (TimelineTrack.selectedTrackObjects.Count > 1)
            {
                return null;
            }

            if (currItem != null && selectedTracks[0].GetType().ToString().Equals("Aquifer.Flow.FaceTrack") &&
                selectedTracks[0].characterTracksController.TrackCharacter.name.Equals(targetName))
            {
                currItem.Delete(false, true);
            }

            float low = TrackObject.TimeToHandleConversion(startTime);
            float high = low + TrackObject.TimeToHandleConversion(duration);
            // One pass over existing face clips: an overlap puts the new start at that clip's end.
            // Playhead 3 s with 4 s duration over a 2–5 s clip gives 5–9 s. Clips later in the
            // list are not checked again after a move.
            foreach (FlowTrackData trkdata in GetTrackData())
            {
                if (trkdata.obj as FaceData != null)
                {
                    float lolimit = TrackObject.TimeToHandleConversion(trkdata.stopTime);
                    float higlimit = high * AquiferTimelineController.Instance.TimelineLength;
                    startTime = low * AquiferTimelineController.Instance.TimelineLength;
                    if ((startTime <= trkdata.stopTime && higlimit >= trkdata.startTime)
                    || (trkdata.startTime <= higlimit && trkdata.stopTime >= startTime))
                    {
                        low = lolimit;
                        high = low + TrackObject.TimeToHandleConversion(duration);
                    }
                }
            }

            Debug.Log("Create Face Track Object");
            TimelineTrack.SetSelectedTrackAndObject(this);

            //Create the track item and add it to the list
            TrackObject trackObject = Instantiate(trackObjectPrefab, gameObject.transform).GetComponentInChildren<TrackObject>();
            trackObject.SetTrack(this);

            // A non-default clip whose face file is gone is restored first, so it can be read
            // below.
            if (!File.Exists(data.faceDataPath) && !data.isDefault)
            {
                data.Restore();
            }
            FaceData localdata = ScriptableObject.CreateInstance<FaceData>();
            // A default clip with no face file gets one generated from its audio into the save
            // folder. The path is written back to its toolbox item so later placements reuse the
            // file.
            if (data.isDefault && string.IsNullOrEmpty(data.faceDataPath))
            {
                string faceDataPath = Paths.GetSaveFolderPath() + "/Animation" + data.animationName + ".txt";
                AquiferSGHelper.Instance.GenerateFaceData(characterTracksController.TrackCharacter, "Auto", faceDataPath, data.audioClip);
                localdata.faceDataPath = faceDataPath;

                for (int i = 0; i < ToolboxSelectionPanel.Instance.faceToolboxItems.Count; i++)
                {
                    if (ToolboxSelectionPanel.Instance.faceToolboxItems[i].faceCaptureName.Equals(data.animationName))
                    {
                        ToolboxSelectionPanel.Instance.faceToolboxItems[i].data.faceDataPath = faceDataPath;
                        break;
                    }
                }
            }

            int blendShapeCount;
            //Retrieve face animation data and make runtime Unity friendly animation data
            List<RuntimeFaceData> runtimeFaceData = GetRunTimeFaceData(GetFileData(data.faceDataPath), out blendShapeCount, true);

            // Copies every field into a new FaceData, so each placed clip has its own object and
            // edits to it never change the toolbox entry.
            localdata.animationName = data.animationName;
            localdata.isDefault = data.isDefault;
            if (data.animationName == null)
            {
                localdata.animationName = GetClipName();
            }

            localdata.category = data.category;
            localdata.animClip = data.animClip;
            localdata.audioClip = data.audioClip;
            localdata.audioDataPath = data.audioDataPath;
            localdata.audioVolume = data.audioVolume;
            localdata.blendShapeCount = blendShapeCount;
            localdata.expressionIndex = data.expressionIndex;
            localdata.faceDataPath = string.IsNullOrEmpty(localdata.faceDataPath) ? data.faceDataPath : localdata.faceDataPath;
            localdata.autoGenerated = data.autoGenerated;
            localdata.renderAudioOffset = data.renderAudioOffset;
            localdata.runtimeFaceAnimationData = runtimeFaceData;
            localdata.sourceAudioDataPath = data.sourceAudioDataPath;
            localdata.suppressHeadRotations = data.suppressHeadRotations;

            // When the clip would end past the timeline, the timeline grows to the clip's own
            // start (after any shift of the overlap loop) + duration + 1 s and the position is
            // worked out again.
            if (high >= 1)
            {
                startTime = low * AquiferTimelineController.Instance.TimelineLength;
                AquiferTimelineController.Instance.SetTimelineLength(startTime + duration + 1);
                low = TrackObject.TimeToHandleConversion(startTime);
                high = low + TrackObject.TimeToHandleConversion(duration);
            }

            trackObject.SetDataTime(low, high, true, false);
            trackObject.SetDataObj(localdata, true);

            // Shifts neighbouring clips that the new clip's low–high span overlaps.
            ReorderTrackObjectsFixedLength(trackObject, low, high);
            ((TextMeshProUGUI)trackObject.labelContainer.GetComponentInChildren<TextMeshProUGUI>()).text = localdata.animationName;
            StartCoroutine(trackObject.SetTargetLabelSize());

            // When not rendering, relative audio paths are resolved against the save folder.
            // Path.Combine returns the second path unchanged when it is already rooted.
            if (!render)
            {
                if (!string.IsNullOrEmpty(localdata.sourceAudioDataPath))
                {
                    localdata.sourceAudioDataPath = Path.Combine(Paths.GetSaveFolderPath(), localdata.sourceAudioDataPath);
                }

                if (!string.IsNullOrEmpty(localdata.audioDataPath))
                {
                    localdata.audioDataPath = Path.Combine(Paths.GetSaveFolderPath(), localdata.audioDataPath);
                }

                Debug.Log("face audio path" + localdata.audioDataPath);
                if (!string.IsNullOrEmpty(localdata.audioDataPath))
                {
                    StartCoroutine(LoadAudioAsync(localdata, trackObject));
                }
                else
                {
                    StartCoroutine(LoadAudioAsync(localdata, trackObject, localdata.audioClip));
                }
            }
            else
            {
                trackObject.ValueChanged();
            }

            // The waveform and emphasis points come from the source audio when it exists on disk,
            // and from the current audio otherwise.
            if (File.Exists(localdata.sourceAudioDataPath))
            {
                StartCoroutine(GetAudioClipAndWaveform(trackObject, localdata.sourceAudioDataPath, localdata,
                                                        null));
            }
            else if (File.Exists(localdata.audioDataPath))
            {
                StartCoroutine(GetAudioClipAndWaveform(trackObject, localdata.audioDataPath, localdata,
                    null));
            }
            else
            {
                Debug.Log("Audio path not found!");
            }

            TimelineTrack.SetSelectedTrackObject(trackObject);

            return trackObject;
        }

        //  Create a track object, call record, set item length to recording length, call stop record
        protected void CreateTrackObject(float low)
        {
            Debug.Log("Create Track Object");
            TimelineTrack.SetSelectedTrackAndObject(this);

            //Create the track item and add it to the list
            TrackObject trackObject = Instantiate(trackObjectPrefab, gameObject.transform).GetComponentInChildren<TrackObject>();
            trackObject.Data.isPartial = true;
            trackObject.SetTrack(this);
            m_TrackObjects.Add(trackObject);
            trackObject.Slider.LowValue = low;

            //Find track item max for this track item
            var high = 1f;

            // The placeholder ends 0.001 s before the nearest clip that starts later. On a 20 s
            // timeline with low 0.25 and a clip at 0.5, high = (10 − 0.001)/20 = 0.49995.
            foreach (TrackObject trackItem in TrackObjects)
            {
                if (trackItem.GetInstanceID() != trackObject.GetInstanceID())
                {
                    if (trackItem.Slider.LowValue > trackObject.Slider.LowValue && trackItem.Slider.LowValue < high)
                        high = (trackItem.Slider.LowValue * AquiferTimelineController.Instance.TimelineLength - 0.001f) / AquiferTimelineController.Instance.TimelineLength;
                }
            }

            // Set slider values
            trackObject.Slider.HighValue = high;
            trackObject.SetDataTime(low, high, true, false);

            // Sort track objects by slider low value
            m_TrackObjects = TrackObjects.OrderBy(x => x.Slider.LowValue).ToList();

            ((TextMeshProUGUI)trackObject.labelContainer.GetComponentInChildren<TextMeshProUGUI>()).text = "Recording...";
            StartCoroutine(trackObject.SetTargetLabelSize());
            trackObject.ValueChanged();
            TimelineTrack.SetSelectedTrackObject(trackObject, false);
        }

        /// <summary>
        /// Lays out a run of generated clips one after another from startTime. Each clip starts
        /// after its pre-clip gap, defaulting to 0, and startTime advances by gap plus length. The
        /// lists are matched by index, and faceFilePaths sets the count.
        /// </summary>
        public void AutoGenerateFaceTrack(List<string> audioFilePaths, List<string> faceFilePaths, float startTime, List<float> clipLengths, ResembleAIClient.ResembleVoice voiceSelected, Character character, List<float> preClipGaps = null,bool hasSource = true)
        {
            for (int j = 0; j < faceFilePaths.Count; j++)
            {
                TimelineTrack.SetSelectedTrackAndObject(this);
                string audioFilePath = audioFilePaths[j];
                string faceFilePath = faceFilePaths[j];
                float clipLength = clipLengths[j];
                float preClipGap = preClipGaps != null && j < preClipGaps.Count ? preClipGaps[j] : 0;

                // Entries without audio or face files place nothing but still use up their gap and
                // length, so later clips keep their timing.
                if(audioFilePath == null || faceFilePath == null)
                {
                    Debug.Log("No audio/face file, likely came from Prosody script");
                    startTime += preClipGap + clipLength;
                    continue;
                }

                movedFaceObjects.Clear();
                Dictionary<TrackObject, float> preMovedTrackDict = new Dictionary<TrackObject, float>();
                foreach (TrackObject precheckTrack in TrackObjects)
                {
                    preMovedTrackDict.Add(precheckTrack, precheckTrack.Slider.LowValue * AquiferTimelineController.Instance.TimelineLength);
                }

                // The face file path is passed so GetRunTimeFaceData can hand it on to the
                // converter.
                int blendShapeCount;
                //Retrieve face animation data and make runtime Unity friendly animation data
                List<RuntimeFaceData> runtimeFaceData = GetRunTimeFaceData(GetFileData(faceFilePath), out blendShapeCount, true, true, faceFilePath);

                FaceData localdata = null;
                localdata = ScriptableObject.CreateInstance<FaceData>();
                localdata.animationName = GetClipName();
                localdata.runtimeFaceAnimationData = runtimeFaceData;
                localdata.blendShapeCount = blendShapeCount;
                localdata.faceDataPath = faceFilePath;
                localdata.renderAudioOffset = 0;
                localdata.autoGenerated = true;

                AquiferTimelineController.Instance.ResetCharacterBlendshapes();

                // Ensures a lowercase ".wav" ending: "line3" becomes "line3.wav" and "line3.WAV"
                // becomes "line3.wav".
                if (!audioFilePath.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                    audioFilePath += ".wav";
                if (audioFilePath.EndsWith(".WAV", StringComparison.OrdinalIgnoreCase))
                {
                    audioFilePath = Path.ChangeExtension(audioFilePath, ".wav");
                }


                // Without a source, sourceAudioDataPath stays unset. Voice conversion uses that
                // path, and the waveform falls back to the current audio.
                if(hasSource)
                    localdata.sourceAudioDataPath = audioFilePath;
                localdata.audioDataPath = audioFilePath;

                TrackObject trackObject = Instantiate(trackObjectPrefab, gameObject.transform).GetComponentInChildren<TrackObject>();
                trackObject.Data.isPartial = false;
                trackObject.SetTrack(this);

                // Grows the timeline by the clip length plus one second when the clip would run
                // past the end. The first check measures from the clip's own start. The second
                // makes room after the last existing object.
                if (startTime + preClipGap + clipLength >= AquiferTimelineController.Instance.TimelineLength)
                {
                    AquiferTimelineController.Instance.SetTimelineLength(startTime + preClipGap + clipLength + 1);
                }

                if (m_TrackObjects.Count >= 1 && (m_TrackObjects[m_TrackObjects.Count - 1].Data.stopTime + clipLength) > AquiferTimelineController.Instance.TimelineLength)
                {
                    AquiferTimelineController.Instance.SetTimelineLength(AquiferTimelineController.Instance.TimelineLength + clipLength + 1);
                }

                // Handles are computed after any growth, so they are fractions of the final
                // length.
                float low = TrackObject.TimeToHandleConversion(startTime + preClipGap);
                float high = TrackObject.TimeToHandleConversion(startTime + preClipGap + clipLength);

                startTime += preClipGap + clipLength;

                trackObject.SetDataTime(low, high, true, false);
                trackObject.SetDataObj(localdata, true);


                // Check if any previously existing track objects overlap with the one being added right now
                // If so, slide them according to their overlap amount so that they line up correctly next to each other
                ReorderTrackObjectsFixedLength(trackObject, low, high);
                StartCoroutine(LoadAudioAsync(localdata, trackObject));
                ((TextMeshProUGUI)trackObject.labelContainer.GetComponentInChildren<TextMeshProUGUI>()).text = localdata.animationName;
                StartCoroutine(trackObject.SetTargetLabelSize());
                trackObject.ValueChanged();
                UpdateTrackObjectPositions();

                AquiferTimelineController.Instance.OnUpdateTrack(true);

                BackgroundTaskUtility.RemoveAllTasks();
                // A real voice is recorded on the clip before the request returns. A successful
                // conversion moves the file in and reloads the audio. Either way, the dropdown is
                // then pointed at a voice used by the track's clips.
                if (voiceSelected != null && !ResembleAIClient.ResembleVoice.InvalidVoice.MatchesUuid(voiceSelected.uuid))
                {
                    localdata.resembleVoiceUuid = voiceSelected.uuid;
                    SpeechUtility.GenerateSpeechToSpeech(voiceSelected, localdata.sourceAudioDataPath, 40f, 1, (filePath) =>
                   {
                       if (String.IsNullOrEmpty(filePath))
                       {
                           Singleton<MessageBox>.Instance.CreateTextMessage("Error", "", "Something went wrong trying to convert audio using Resemble AI, please try again by unselecting and reselecting the character voice from the voices menu");
                       }
                       else
                       {
                           voiceJobRoutines.Add(StartCoroutine(RecievedVoiceJobResponse(localdata, filePath)));
                           localdata.resembleVoiceUuid = voiceSelected.uuid;
                       }
                       DetermineCurrentVoice();
                   });
                }


                // Kept until ConfirmAutoGeneratedTrack puts the clip in the toolbox, or
                // DiscardVideo clears it.
                itemsToAdd.Add(trackObject, localdata);

                if (File.Exists(localdata.sourceAudioDataPath))
                {
                    StartCoroutine(GetAudioClipAndWaveform(trackObject, localdata.sourceAudioDataPath, localdata,
                                                            null));
                }
                else if (File.Exists(localdata.audioDataPath))
                {
                    StartCoroutine(GetAudioClipAndWaveform(trackObject, localdata.audioDataPath, localdata,
                        null));
                }
                else
                {
                    Debug.Log("Audio path not found!");
                }

                TimelineTrack.SetSelectedTrackObject(trackObject);
            }
        }

        /// <summary>
        /// Single-clip form of the list overload, without gaps or null-path skipping. The voice
        /// defaults to none, which leaves the audio unconverted.
        /// </summary>
        public void AutoGenerateFaceTrack(string audioFilePath, string faceFilePath, float startTime, float clipLength, Character character, ResembleAIClient.ResembleVoice voiceSelected=null, bool hasSource = true)
        {
            movedFaceObjects.Clear();
            Dictionary<TrackObject, float> preMovedTrackDict = new Dictionary<TrackObject, float>();
            foreach (TrackObject precheckTrack in TrackObjects)
            {
                preMovedTrackDict.Add(precheckTrack, precheckTrack.Slider.LowValue * AquiferTimelineController.Instance.TimelineLength);
            }

            TimelineTrack.SetSelectedTrackAndObject(this);
            int blendShapeCount;
            //Retrieve face animation data and make runtime Unity friendly animation data
            List<RuntimeFaceData> runtimeFaceData = GetRunTimeFaceData(GetFileData(faceFilePath), out blendShapeCount, true, true, faceFilePath);

            FaceData localdata = null;
            localdata = ScriptableObject.CreateInstance<FaceData>();
            localdata.animationName = GetClipName();
            localdata.runtimeFaceAnimationData = runtimeFaceData;
            localdata.blendShapeCount = blendShapeCount;
            localdata.faceDataPath = faceFilePath;
            localdata.renderAudioOffset = 0;
            localdata.autoGenerated = true;

            AquiferTimelineController.Instance.ResetCharacterBlendshapes();

            // Same lowercase ".wav" handling as the list overload.
            if (!audioFilePath.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                audioFilePath += ".wav";
            if (audioFilePath.EndsWith(".WAV", StringComparison.OrdinalIgnoreCase))
            {
                audioFilePath = Path.ChangeExtension(audioFilePath, ".wav");
            }

            if (hasSource)
                localdata.sourceAudioDataPath = audioFilePath;

            localdata.audioDataPath = audioFilePath;

            TrackObject trackObject = Instantiate(trackObjectPrefab, gameObject.transform).GetComponentInChildren<TrackObject>();
            trackObject.Data.isPartial = false;
            trackObject.SetTrack(this);

            // Grows the timeline to the clip's end plus 1 s. A second check adds length plus 1 s
            // when the last clip's end plus this length would pass the end.
            if (startTime + clipLength >= AquiferTimelineController.Instance.TimelineLength)
            {
                AquiferTimelineController.Instance.SetTimelineLength(startTime + clipLength + 1);
            }

            if (m_TrackObjects.Count >= 1 && (m_TrackObjects[m_TrackObjects.Count - 1].Data.stopTime + clipLength) > AquiferTimelineController.Instance.TimelineLength)
            {
                AquiferTimelineController.Instance.SetTimelineLength(AquiferTimelineController.Instance.TimelineLength + clipLength + 1);
            }

            float low = TrackObject.TimeToHandleConversion(startTime);
            float high = TrackObject.TimeToHandleConversion(startTime + clipLength);

            trackObject.SetDataTime(low, high, true, false);
            trackObject.SetDataObj(localdata, true);

            // Check if any previously existing track objects overlap with the one being added right now
            // If so, slide them according to their overlap amount so that they line up correctly next to each other
            ReorderTrackObjectsFixedLength(trackObject, low, high);
            StartCoroutine(LoadAudioAsync(localdata, trackObject));
            ((TextMeshProUGUI)trackObject.labelContainer.GetComponentInChildren<TextMeshProUGUI>()).text = localdata.animationName;
            StartCoroutine(trackObject.SetTargetLabelSize());

            trackObject.ValueChanged();
            UpdateTrackObjectPositions();

            AquiferTimelineController.Instance.OnUpdateTrack(true);

            BackgroundTaskUtility.RemoveAllTasks();
            if (voiceSelected != null && !ResembleAIClient.ResembleVoice.InvalidVoice.MatchesUuid(voiceSelected.uuid))
            {
                localdata.resembleVoiceUuid = voiceSelected.uuid;
                SpeechUtility.GenerateSpeechToSpeech(voiceSelected, localdata.sourceAudioDataPath, 40f, 1, (filePath) =>
                {
                    if (String.IsNullOrEmpty(filePath))
                    {
                        Singleton<MessageBox>.Instance.CreateTextMessage("Error", "", "Something went wrong trying to convert audio using Resemble AI, please try again by unselecting and reselecting the character voice from the voices menu");
                    }
                    else
                    {
                        voiceJobRoutines.Add(StartCoroutine(RecievedVoiceJobResponse(localdata, filePath)));
                        localdata.resembleVoiceUuid = voiceSelected.uuid;
                    }
                    DetermineCurrentVoice();
                });
            }


            itemsToAdd.Add(trackObject, localdata);

            if (File.Exists(localdata.sourceAudioDataPath))
            {
                StartCoroutine(GetAudioClipAndWaveform(trackObject, localdata.sourceAudioDataPath, localdata,
                                                        null));
            }
            else if (File.Exists(localdata.audioDataPath))
            {
                StartCoroutine(GetAudioClipAndWaveform(trackObject, localdata.audioDataPath, localdata,
                    null));
            }
            else
            {
                Debug.Log("Audio path not found!");
            }

            TimelineTrack.SetSelectedTrackObject(trackObject);
        }

        /// <summary>
        /// Blink times spaced about BlinkRate apart over clipLen. A clip no longer than BlinkRate
        /// gets one blink at its middle. Clip 10 with rate 3 gives floor(3.33) = 3 blinks near 0, 3
        /// and 6, each moved randomly by up to ±BlinkRandomOffset.
        /// </summary>
        public List<float> GenerateBlinks(Character character, float clipLen)
        {
            if (clipLen <= character.BlinkRate)
            {
                return new List<float>() { clipLen / 2F };
            }

            float count = 0.0F;
            List<float> blinksCreated = new List<float>();

            count = clipLen / character.BlinkRate;
            for (int i = 0; i < (int)count; i++)
            {
                float tempBlinkTime = character.BlinkRate * i;
                tempBlinkTime = AquiferSGHelper.getRandomFloat(tempBlinkTime - character.BlinkRandomOffset, tempBlinkTime + character.BlinkRandomOffset);
                // Blinks at or before 0 are dropped, so the first one, near 0, survives only when
                // its random offset is positive.
                if(tempBlinkTime > 0) blinksCreated.Add(tempBlinkTime);

            }
            return blinksCreated;
        }

        #region Private Helper Functions
        //formatted as: MM.dd.yyyy_HH.mm.ss
        string ConvertTimeForFileName(string currentTime)
        {
            try
            {
                // The text comes from ToString() in the current culture, so it is read back in it.
                DateTime dateTime = DateTime.Parse(currentTime, CultureInfo.CurrentCulture);
                return dateTime.ToString("MM.dd.yyyy_HH.mm.ss");
            }
            catch (FormatException)
            {
                Console.WriteLine("Invalid date and time: " + currentTime);
                return string.Empty;
            }
        }

        /// <summary>
        /// Maps NextDouble's [0, 1) onto [min, max) through the random field.
        /// </summary>
        float getRandomFloat(float min, float max)
        {
            double range = (double)max - (double)min;
            return (float)(random.NextDouble() * range + min);
        }
        #endregion

        public void ConfirmAutoGeneratedTrack()
        {
            // Confirm all items have actually been put down in their appropriate spot and add them to toolbox
            if (itemsToAdd.Count > 0)
            {

                foreach (TrackObject trackObject in itemsToAdd.Keys)
                {
                    ToolboxSelectionPanel.Instance.AddFaceCapture(itemsToAdd[trackObject].animationName, itemsToAdd[trackObject],
                        trackObject.Data.stopTime - trackObject.Data.startTime, characterTracksController.TrackCharacter.name);
                }

            }
        }

        /// <summary>
        /// Rebuilds a saved clip. When the face file is missing and not rendering, the embedded
        /// face text is written into the save folder under the saved file name, or under
        /// "Recording-&lt;Unix seconds&gt;.txt", so the clip again has a file.
        /// </summary>
        public void LoadTrackData(SerializableFaceTrackData data, bool render = false)
        {
            //Create the track item
            TrackObject trackObject = Instantiate(trackObjectPrefab, gameObject.transform).GetComponentInChildren<TrackObject>();
            trackObject.SetTrack(this);

            if (!render && !File.Exists(data.faceFilePath))
            {
                string faceFileName = Path.GetFileName(data.faceFilePath);
                if (string.IsNullOrEmpty(faceFileName))
                {
                    Debug.Log("No face file name");
                    faceFileName = "Recording-" + (new System.DateTimeOffset(System.DateTime.Now).ToUnixTimeSeconds()) + ".txt";
                }

                if (!Directory.Exists(Paths.GetSaveFolderPath()))
                {
                    Directory.CreateDirectory(Paths.GetSaveFolderPath());
                }

                string faceFilePath = Path.Combine(Paths.GetSaveFolderPath(), faceFileName);
                File.WriteAllText(faceFilePath, data.faceTxt);
                data.faceFilePath = faceFilePath;
            }
            int blendShapeCount;
            // Parsed from the saved text itself, so loading works even when the file could not be
            // written.
            List<RuntimeFaceData> runtimeFaceData = GetRunTimeFaceData(data.faceTxt, out blendShapeCount, true);

            FaceData localdata = ScriptableObject.CreateInstance<FaceData>();
            localdata.runtimeFaceAnimationData = runtimeFaceData;
            localdata.blendShapeCount = blendShapeCount;
            localdata.animationName = data.animationName;
            localdata.isDefault = data.isDefault;
            localdata.category = data.category;
            localdata.faceDataPath = data.faceFilePath;
            localdata.expressionIndex = data.expressionIndex;
            localdata.audioVolume = data.audioVolume;
            localdata.resembleVoiceUuid = data.resembleVoiceUuid;
            localdata.suppressHeadRotations = data.suppressHeadRotations;
            localdata.autoGenerated = data.autoGenerated;
            localdata.renderAudioOffset = data.renderAudioOffset;

            // Slider handles are initialised from the saved times before the data times, and the
            // list is sorted again afterwards.
            m_TrackObjects.Add(trackObject);
            trackObject.Slider.SetLowInit(TrackObject.TimeToHandleConversion(data.startTime), true);
            trackObject.Slider.SetHighInit(TrackObject.TimeToHandleConversion(data.stopTime), true);
            trackObject.SetDataTime(TrackObject.TimeToHandleConversion(data.startTime),
                                    TrackObject.TimeToHandleConversion(data.stopTime), false, false);
            trackObject.SetDataObj(localdata, true);
            trackObject.SetSelectedState(false);
            ((TextMeshProUGUI)trackObject.labelContainer.GetComponentInChildren<TextMeshProUGUI>()).text = localdata.animationName;
            StartCoroutine(trackObject.SetTargetLabelSize());
            m_TrackObjects = TrackObjects.OrderBy(x => x.Slider.LowValue).ToList();

            // Relative audio paths are resolved against the save folder. The saved default clip
            // serves as a fallback when no audio file exists.
            if (!render)
            {
                if (!string.IsNullOrEmpty(data.sourceAudioFilePath))
                {
                    localdata.sourceAudioDataPath = Path.Combine(Paths.GetSaveFolderPath(), data.sourceAudioFilePath);
                }

                if (!string.IsNullOrEmpty(data.audioFilePath))
                {
                    localdata.audioDataPath = Path.Combine(Paths.GetSaveFolderPath(), data.audioFilePath);
                }

                StartCoroutine(LoadAudioAsync(localdata, trackObject, data.defaultAudio));
            }
            else
            {
                trackObject.ValueChanged();
            }

            if (File.Exists(localdata.sourceAudioDataPath))
            {
                StartCoroutine(GetAudioClipAndWaveform(trackObject, localdata.sourceAudioDataPath, localdata,
                                                        null));
            }
            else if (File.Exists(localdata.audioDataPath))
            {
                StartCoroutine(GetAudioClipAndWaveform(trackObject, localdata.audioDataPath, localdata,
                    null));
            }
            else
            {
                Debug.Log("Waveform Error. Audio path not found!");
            }
        }


        /// <summary>
        /// Loads a clip's audio from its file when present. Otherwise it saves the given default
        /// clip as a WAV in the save folder and loads that. With neither, it only logs.
        /// ValueChanged then refreshes the clip.
        /// </summary>
        private IEnumerator LoadAudioAsync(FaceData data, TrackObject trackObject, AudioClip audioClip = null)
        {
            Debug.Log("Loading audio");
            if (File.Exists(data.audioDataPath))
            {
                Debug.Log("Using audio path: " + data.audioDataPath);
                yield return GetFaceAudioClip(data.audioDataPath, data, trackObject);
                trackObject.ValueChanged();
            }
            else if (audioClip)
            {
                // Save the default clip as a WAV file in the save folder
                Debug.Log("Using default audio clip: " + audioClip.name);
                data.audioDataPath = SaveWave.Save(audioClip.name, audioClip, Paths.GetSaveFolderPath());
                yield return GetFaceAudioClip(data.audioDataPath, data, trackObject);
                trackObject.ValueChanged();
            }
            else
            {
                Debug.Log("Audio Loading Error. Audio path and default audio not found.");
            }

            trackObject.ValueChanged();
        }

        /// <summary>
        /// Accepts either a path or the content itself: an existing file is read, and any other
        /// string is returned unchanged as face text.
        /// </summary>
        public string GetFileData(string input)
        {
            if (File.Exists(input))
            {
                string data = File.ReadAllText(input);
                return data;
            }

            return input;
        }

        /// <summary>
        /// Recorder callback when a take's face data is ready. It finishes the progress UI, parses
        /// the file and reuses the FaceData that AudioLoaded attached when there is one, so the
        /// audio paths already loaded are kept.
        /// </summary>
        public void AddFaceData(TrackObject trackObject, string filePath)
        {

            recorder.OnProcessingProgress -= OnProcessingProgress;

            FlowUIManager.EnableStateChange = true;
            processingProgress.fillAmount = 1.0f;
            processingProgressText.text = "Done!";

            int blendShapeCount;
            //Retrieve face animation data and make runtime Unity friendly animation data
            List<RuntimeFaceData> runtimeFaceData = GetRunTimeFaceData(GetFileData(filePath), out blendShapeCount, true);

            FaceData localdata = null;
            if (trackObject.Data == null || !(trackObject.Data.obj is FaceData))
            {
                localdata = ScriptableObject.CreateInstance<FaceData>();
                trackObject.SetDataObj(localdata, false);
            }
            else
            {
                localdata = trackObject.Data.obj as FaceData;
            }

            localdata.animationName = GetClipName();
            localdata.runtimeFaceAnimationData = runtimeFaceData;
            localdata.blendShapeCount = blendShapeCount;
            localdata.faceDataPath = filePath;

            // The clip's length is the latest final keyframe across all curves. With 7.5 s on a 30
            // s timeline starting at 0.1, max is 0.1 + 0.25 = 0.35.
            float min = trackObject.Slider.LowValue;
            //Max time of all keyframes
            float maxKeyFrame = localdata.runtimeFaceAnimationData.Max(x => x.animationCurve[x.animationCurve.length - 1].time);
            float max = min + maxKeyFrame / AquiferTimelineController.Instance.TimelineLength;

            // Update track object to update waveform and create new face data object
            trackObject.SetSliderValues(min, max);
            trackObject.SetDataTime(min, max, true, false);
            // Clearing the partial flag marks the take complete.
            trackObject.Data.isPartial = false;
            ((TextMeshProUGUI)trackObject.labelContainer.GetComponentInChildren<TextMeshProUGUI>()).text = localdata.animationName;
            StartCoroutine(trackObject.SetTargetLabelSize());
            UpdateTrackObjectPositions();
            trackObject.ValueChanged();
            TimelineTrack.SetSelectedTrackObject(trackObject);

            if (!PlatformUISelector.IsAquiferMobilePlatform)
            {
                ToolboxSelectionPanel.Instance.AddFaceCapture(localdata.animationName, localdata,
                trackObject.Data.stopTime - trackObject.Data.startTime, characterTracksController.TrackCharacter.name);
            }
        }

        /// <summary>
        /// Turns face text into curves bound to this character's rig. Face, head, neck and twist
        /// paths and the blend-shape prefix are found on its model. Smoothing applies only when
        /// modify is true and the recorder does not force it off. The file path is passed only when
        /// process_SG_Output is set.
        /// </summary>
        public List<RuntimeFaceData> GetRunTimeFaceData(string faceTextData, out int blendShapeCount, bool modify = false, bool process_SG_Output = false, string faceFilePath = null)
        {
            // The recorder's flags and exaggeration profile are read below, so it must be resolved
            // even outside a recording.
            EnsureRecorderReference();

            Character character = characterTracksController.TrackCharacter;
            string facePath = ModelUtils.GetFacePath(character.gameObject, character.Renderer);
            string headPath = ModelUtils.GetJointPath(character.Head, character.gameObject);
            string neckPath = ModelUtils.GetJointPath(character.Neck, character.gameObject);
            string twistPath = ModelUtils.GetJointPath(character.Twist, character.gameObject);
            string prefix = ModelUtils.GetBlendShapePrefix(character.Renderer);

            List<RuntimeFaceData> runtimeFaceData = new List<RuntimeFaceData>();
            blendShapeCount = 0;

            string faceFilePathWithFix = null;
            if (process_SG_Output && faceFilePath != null)
            {
                faceFilePathWithFix = faceFilePath;
            }

            runtimeFaceData = AnimationFileUtility.MakeRuntimeFaceDataFromTxt(faceTextData, prefix, facePath, headPath,
                                                                              neckPath, twistPath, ref blendShapeCount,
                                                                              true, !recorder.ForceDontSmooth && modify, //For facial gesture requirements
                                                                              recorder.GetAdditionalExaggerationProfile(), character, faceFilePathWithFix);

            return runtimeFaceData;
        }

        /// <summary>
        /// Loads a WAV into audioClip, which stays null on a failed request, and runs the callback.
        /// A clip with source audio then waits for voiceOptions and converts when the dropdown
        /// shows a real voice the clip does not already use.
        /// </summary>
        private IEnumerator GetFaceAudioClip(string filePath, FaceData data, TrackObject trackObject,
            UnityAction<FaceData, TrackObject> callback = null)
        {
            AudioClip clip = null;
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + filePath, AudioType.WAV))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.DataProcessingError ||
                    www.result == UnityWebRequest.Result.ProtocolError)
                {
                    Debug.Log(www.error);
                }
                else
                {
                    clip = DownloadHandlerAudioClip.GetContent(www);
                    Debug.Log("Found AudioClip");
                }
            }

            data.audioClip = clip;
            callback?.Invoke(data, trackObject);

            if (string.IsNullOrEmpty(data.sourceAudioDataPath))
                yield break;

            yield return new WaitUntil(() => voiceOptions != null);

            // Ensure voice actually matches
            ResembleAIClient.ResembleVoice voiceSelected = voiceOptions[voiceChangeDropdown.value];
            if (!voiceSelected.IsInvalid() && !voiceSelected.MatchesUuid(data.resembleVoiceUuid))
            {
                SpeechUtility.GenerateSpeechToSpeech(voiceSelected, data.sourceAudioDataPath, 40f, 1, (convertedFilePath) =>
                {
                    if (String.IsNullOrEmpty(convertedFilePath))
                    {
                        Singleton<MessageBox>.Instance.CreateTextMessage("Error", "", "Something went wrong trying to convert audio using Resemble AI, please try again");
                    }
                    else
                    {
                        voiceJobRoutines.Add(StartCoroutine(RecievedVoiceJobResponse(data, convertedFilePath)));
                        data.resembleVoiceUuid = voiceSelected.uuid;
                    }
                });
            }
        }

        /// <summary>
        /// Loads the audio into sourceClip. When that succeeds, it paints a waveform as wide as the
        /// clip's rect and 50 px tall into the track icon and stores the detected emphasis
        /// intervals on the FaceData.
        /// </summary>
        private IEnumerator GetAudioClipAndWaveform(TrackObject trackObject, string filePath, FaceData data,
            UnityAction<FaceData> callback)
        {
            // Create a waveform for the audio binary that we captured
            yield return GetWebAudioClip(filePath, data, callback, true);
            if (data.sourceClip)
            {
                Debug.Log("Creating waveform for face track object");
                var image = trackObject.GetTrackIcon();
                var widthNum = (int)trackObject.GetComponent<RectTransform>().rect.width;
                Texture2D waveform = PaintWaveformSpectrum(data.sourceClip, widthNum, 50, Color.black);
                Rect rect = new Rect(0, 0, waveform.width, waveform.height);
                image.sprite = Sprite.Create(waveform, rect, new Vector2(0.5f, 0.5f));
                var tempRect = image.GetComponent<RectTransform>();

                Dictionary<float, float> keyFrames = EmphasisDetection(data);
                data.audioEmphasisPoints = new List<FaceData.TimeInterval>();
                foreach (var key in keyFrames.Keys)
                {
                    FaceData.TimeInterval time;
                    time.startTime = key;
                    time.endTime = keyFrames[key];
                    data.audioEmphasisPoints.Add(time);
                }

                trackObject.SetDataObj(data, false);
            }
            else
            {
                Debug.Log("Failed to create waveform for face track object!");
            }
        }

        /// <summary>
        /// Picks MPEG only for an exact ".mp3" extension, WAV otherwise, and stores the result in
        /// sourceClip or audioClip as setSource says. The callback runs even when loading failed
        /// and the clip is null.
        /// </summary>
        private IEnumerator GetWebAudioClip(string filePath, FaceData data,
            UnityAction<FaceData> callback, bool setSource)
        {
            AudioClip clip = null;
            AudioType audioType = AudioType.WAV;
            string fileExtension = Path.GetExtension(filePath);
            if (fileExtension == ".mp3")
            {
                audioType = AudioType.MPEG;
            }
            Debug.Log(fileExtension);

            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + filePath, audioType))
            {
                yield return www.SendWebRequest();
                if (www.isNetworkError)
                {
                    Debug.Log(www.error);
                }
                else
                {
                    clip = DownloadHandlerAudioClip.GetContent(www);
                    Debug.Log("Found AudioClip");
                }
            }

            if (setSource)
                data.sourceClip = clip;
            else
                data.audioClip = clip;
            if (callback != null)
                callback(data);
        }

        /// <summary>
        /// Takes one sample every packSize, so 48000 samples across 200 pixels give packSize 241
        /// and up to 200 columns. Each column draws the sample's absolute value mirrored about the
        /// middle row, up to three quarters of the height each way.
        /// </summary>
        public Texture2D PaintWaveformSpectrum(AudioClip audio, int width, int height, Color col)
        {
            Color backgroundColor = Color.clear;
            Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            float[] samples = new float[audio.samples];
            float[] waveform = new float[width];
            audio.GetData(samples, 0);
            if (audio.samples > 0)
            {
                int packSize = 0;
                if (width != 0)
                {
                    packSize = (audio.samples / width) + 1;
                }
                int s = 0;
                for (int i = 0; i < audio.samples; i += packSize)
                {
                    waveform[s] = Mathf.Abs(samples[i]);
                    s++;
                }
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        tex.SetPixel(x, y, backgroundColor);
                    }
                }
                for (int x = 0; x < waveform.Length; x++)
                {
                    // With height 50 and amplitude 0.4, rows 25±15 are coloured. The "<=" still
                    // draws the centre pixel at zero amplitude.
                    for (int y = 0; y <= waveform[x] * ((float)height * .75f); y++)
                    {
                        tex.SetPixel(x, (height / 2) + y, col);
                        tex.SetPixel(x, (height / 2) - y, col);
                    }
                }
                tex.Apply();
            }
            else
            {
                Debug.Log("Error with audio! No audio samples detected!");
            }

            return tex;
        }

        /// <summary>
        /// Finds loud stretches in the source audio, with offset added to their times. The
        /// threshold is 5 times the mean absolute amplitude. Samples are checked about
        /// audioResolutionScaler times per second, and each interval runs from the first check
        /// above the threshold to the next check below it.
        /// </summary>
        public Dictionary<float, float> EmphasisDetection(FaceData data, float offset = 0f)
        {
            Dictionary<float, float> emphasisPoints = new Dictionary<float, float>();
            if (data.sourceClip.samples > 0)
            {
                float detectionSensitivity = 5.0f;
                float sampleCount = 0;
                float startTime = -1;
                float averageAmp = 0;

                // A 3 s clip at 16000 Hz has 48000 samples over 30 checks, so packSize is 1601 and
                // check 12 stands for 1.2 s.
                int packSize = data.sourceClip.samples / ((int)(audioResolutionScaler * data.sourceClip.length)) + 1;

                float[] samples = new float[data.sourceClip.samples];
                data.sourceClip.GetData(samples, 0);

                for (int i = 0; i < samples.Length; i++)
                {
                    averageAmp += Mathf.Abs(samples[i]);
                }
                averageAmp /= samples.Length;
                detectionSensitivity *= averageAmp;

                int s = 0;
                for (int i = 0; i < samples.Length; i += packSize)
                {
                    //Entering a spoken phrase
                    if (Mathf.Abs(samples[i]) > detectionSensitivity)
                    {
                        startTime = startTime == -1 ? ((1f / (float)(audioResolutionScaler) * (float)(sampleCount)) + offset) : startTime;
                    }
                    //Exiting a spoken phrase
                    else if (startTime != -1)
                    {
                        emphasisPoints.Add(startTime, ((1f / (float)(audioResolutionScaler) * (float)(sampleCount)) + offset));
                        startTime = -1;
                    }
                    // A stretch still loud at the last check is closed at that check's time.
                    if (i + packSize >= samples.Length && startTime != -1)
                    {
                        emphasisPoints.Add(startTime, ((1f / (float)(audioResolutionScaler) * (float)(sampleCount)) + offset));
                    }
                    sampleCount++;
                    s++;
                }
            }
            else
            {
                Debug.Log("Error, no waveform or audio samples detected in face data!");
            }

            return emphasisPoints;
        }

        /// <summary>
        /// Gathers emphasis intervals from every clip overlapping the window, each shifted by the
        /// clip's start. Intervals inside are kept, those crossing the start begin at it, those
        /// crossing the end stop at it, and those wholly outside are dropped.
        /// </summary>
        public Dictionary<float, float> EmphasisDetection(float startTime, float endTime)
        {
            List<TrackObject> trackObjects = GetTrackObjectsAtTimeInterval(startTime, endTime);
            Dictionary<float, float> emphasisPoints = new Dictionary<float, float>();
            if (trackObjects != null)
            {
                foreach (TrackObject trackObject in trackObjects)
                {
                    FaceData data = trackObject.GetDataObj() as FaceData;
                    var newDict = EmphasisDetection(data, trackObject.Data.startTime);
                    foreach (var key in newDict.Keys)
                    {
                        if (key >= startTime && newDict[key] <= endTime)
                        {
                            emphasisPoints.Add(key, newDict[key]);
                        }
                        else if (key < startTime && newDict[key] > startTime)
                        {
                            emphasisPoints.Add(startTime, newDict[key]);
                        }
                        else if (key < endTime && newDict[key] > endTime)
                        {
                            emphasisPoints.Add(key, endTime);
                        }
                    }
                }
            }
            return emphasisPoints;
        }

        private void SetEmote(ExpressionData data)
        {
            characterTracksController.TrackCharacter.SetExpression(data);
        }

        private ExpressionData[] GetEmoteList()
        {
            return characterTracksController.TrackCharacter.Expressions;
        }
        #endregion
    }
}
