/*
 * Drives the studio's properties panel for the one selected timeline track object, and for
 * balloon-text options. Tracks call the per-kind Selected and Deselected methods; camera and audio
 * tracks do this through events hooked up by RegisterCameraTrack and RegisterAudioTrack. Each
 * handler reads the object's data, sets the header and passes DisplayedControlsFlags to
 * SetDisplayedControls, which clears eye lock rows, hides every section and reactivates the
 * requested ones. BaseTrackObjectSelected then shows or hides the whole panel, and shows it only
 * for a single selection. Edits flow back the other way: time inputs rescale seconds to the
 * slider's 0–1 range, the volume slider and eye lock dropdowns write into the current data object,
 * and balloon controls write straight into BalloonTextLoader.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aquifer.BelvoLio.Poser;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using DG.Tweening;

namespace Aquifer.BelvoLio.Studio.UI
{
    /// <summary>
    /// Awake fetches this CanvasGroup to fade and lock the whole panel, so Unity adds one whenever
    /// this component is added.
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class SelectedTrackObjPropertiesPanel : Singleton<SelectedTrackObjPropertiesPanel>
    {
        /// <summary>
        /// The whole panel's group. ToggleCanvasGroup changes only its alpha and interactable
        /// state, so the parent GameObject is activated and deactivated separately to fully show or
        /// hide the panel.
        /// </summary>
        private CanvasGroup _propertyPanelCanvasGroup;
        
        [SerializeField] private TextMeshProUGUI panelHeaderText;
        
        [Header("Generic Track Object Properties")]
        [SerializeField] private CanvasGroup timesCanvasGroup;
        /// <summary>
        /// The start and stop fields are kept empty and show the current times as placeholder text,
        /// which SetInputValues sets.
        /// </summary>
        [SerializeField] private TMP_InputField lowValueInput;
        [SerializeField] private TMP_InputField highValueInput;
        
        [Header("CameraShot Properties")]
        [SerializeField] private CanvasGroup cameraPropertiesCanvasGroup;
        [SerializeField] private Toggle depthOfFieldToggle;
        [SerializeField] private GameObject multiCharContainer;
        [SerializeField] private Transform eyeLockContainer;
        [SerializeField] private GameObject eyeLockPrefab;
        /// <summary>
        /// Per-character neck lock rows built by CameraTrackObjectSelected. SetDisplayedControls
        /// destroys and clears them on every call, so the rows are rebuilt for each camera
        /// selection.
        /// </summary>
        private List<GameObject> eyeLockObjects = new List<GameObject>();

        [Header("Body Track Properties")]
        [SerializeField] private CanvasGroup bodyPropertiesCanvasGroup;
        [SerializeField] private Transform blackboardPropertiesParent;

        [Header("Face Track Properties")]
        [SerializeField] private CanvasGroup facePropertiesCanvasGroup;

        [Header("Mood Track Properties")]
        [SerializeField] private CanvasGroup moodPropertiesCanvasGroup;
        
        [Header("Audio Track Properties")]
        [SerializeField] private CanvasGroup audioPropertiesCanvasGroup;
        public Slider volumeSlider;
        /// <summary>
        /// Last volume read from volumeSlider and copied into the current audio data.
        /// </summary>
        public float curVolume;

        [Header("Look Track Properties")]
        [SerializeField] private CanvasGroup LookPropertiesCanvasGroup;
        
        [SerializeField] private CanvasGroup balloonTextCanvasGroup;
        [SerializeField] private Toggle optionsToggle;
        [Header("3D Text Properties")]
        public float balloonScale = 1f;
        public Toggle fallingLettersToggle;
        public Toggle fallingWordToggle;
        public Toggle floatingLettersToggle;
        public Toggle floatingWordToggle;
        public Toggle popToggle;
        public Slider fallSpeed;
        public Slider scaleSlider;
        public Slider powerSliderH;
        public Slider powerSliderV;
        public Slider speedSliderH;
        public Slider speedSliderV;
        public Slider popDurationSlider;

        [Header("Track Object Tools")]
        public Button splitObj;
        public Button deleteObj;
        
        private CameraTrackDesktop _cameraTrack;
        /// <summary>
        /// Camera data of the selected shot. The depth of field and eye lock listeners write to it
        /// and do nothing while it is null.
        /// </summary>
        private CameraData _curCameraData;
        private AnimationData _curAnimData;
        private LookTrackData _curLookTrackData;
        private FaceData _curFaceData;
        private ExpressionData _curExpressionData;
        private AudioTrack _audioTrack;
        /// <summary>
        /// Audio data that the volume slider writes into. AudioTrackObjectSelected sets it.
        /// </summary>
        private AudioData _curAudioData;
        private float saveMoodTime;
        /// <summary>
        /// Copied from the first character's expression track when a mood object is selected.
        /// </summary>
        private float snippetBuffer;
        /// <summary>
        /// Widgets for the selected body animation's blackboard entries. The list is cleared, and
        /// their GameObjects destroyed, on each body selection.
        /// </summary>
        private List<BlackboardWidget> blackboardWidgets;
        
        public override void Awake()
        {
            base.Awake();
            
            _propertyPanelCanvasGroup = GetComponent<CanvasGroup>();
            // The panel starts transparent and non-interactive until a track object is selected.
            ToggleCanvasGroup(_propertyPanelCanvasGroup, false);
            
            // Acts only while a camera shot is selected. It stores the choice on the shot and also
            // applies it to post-processing at once, so the view matches the data.
            depthOfFieldToggle.onValueChanged.AddListener(_ =>
            {
                if (_curCameraData != null)
                {
                    _curCameraData.DepthOfField = depthOfFieldToggle.isOn;
                    Singleton<PostProcessingController>.Instance.ToggleDOF(depthOfFieldToggle.isOn);
                }
            });
            
            // Each balloon default is assigned before its listener is added, so these assignments
            // don't fire the handlers and nothing is pushed to BalloonTextLoader during Awake.
            scaleSlider.value = 1;
            scaleSlider.onValueChanged.AddListener(_ =>
            {
                onScaleSliderChanged();
            });

            powerSliderH.value = 3.50f;
            powerSliderH.onValueChanged.AddListener(_ =>
            {
                OnPowerHSliderChanged();
            });

            powerSliderV.value = 0.0075f;
            powerSliderV.onValueChanged.AddListener(_ =>
            {
                OnPowerVSliderChanged();
            });

            speedSliderH.value = 5f;
            speedSliderH.onValueChanged.AddListener(_ =>
            {
                OnSpeedHSliderChanged();
            });

            speedSliderV.value = 0.90f;
            speedSliderV.onValueChanged.AddListener(_ =>
            {
                OnSpeedVSliderChanged();
            });

            popToggle.isOn = true;
            popToggle.onValueChanged.AddListener(_ =>
            {
                OnPopToggleChanged();
            });

            popDurationSlider.value = 3;
            popDurationSlider.onValueChanged.AddListener(_ =>
            {
                OnPopDurationSliderChanged();
            });

            // The parent is hidden, not just this object. BaseTrackObjectSelected and
            // OpenBalloonTextOptions reactivate it.
            transform.parent.gameObject.SetActive(false);

            // Sets the initial volume 
            volumeSlider.value = 100;

            // Added after the initial value, so the default of 100 doesn't reach
            // OnAudioSliderChanged, which writes into _curAudioData and needs a selected audio
            // object.
            volumeSlider.onValueChanged.AddListener(_ =>
            {
                OnAudioSliderChanged();
            });

            blackboardWidgets = new List<BlackboardWidget>();
        }

        /// <summary>
        /// Keeps balloonScale in step with the slider even when no BalloonTextLoader exists. The
        /// other balloon handlers below write only when a loader exists and keep no local copy.
        /// </summary>
        private void onScaleSliderChanged()
        {
            balloonScale = scaleSlider.value;
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.SetBalloonScale(scaleSlider.value);   
            }
        }

        private void OnPowerHSliderChanged()
        {
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.bobPowerHorizontal = powerSliderH.value;
            }
        }

        private void OnPowerVSliderChanged()
        {
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.bobPowerVertical = powerSliderV.value;
            }
        }

        private void OnSpeedHSliderChanged()
        {
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.bobSpeedHorizontal = speedSliderH.value;
            }
        }

        private void OnSpeedVSliderChanged()
        {
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.bobSpeedVertical = speedSliderV.value;
            }
        }

        private void OnPopToggleChanged()
        {
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.pop = popToggle.isOn;
            }
        }

        private void OnPopDurationSliderChanged()
        {
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.popDuration = popDurationSlider.value;
            }
        }

        /// <summary>
        /// FloatingLetters, FloatingWord, FallingLetters, FallingWord and SetFallSpeed pass their
        /// value straight to BalloonTextLoader when an instance exists and ignore it otherwise.
        /// </summary>
        public void FloatingLetters(bool state)
        {
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.floatingLetters = state;
            }
        }

        public void FloatingWord(bool state)
        {
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.floatingWord = state;
            }
        }

        public void FallingLetters(bool state)
        {
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.fallingLetters = state;
            }
        }

        public void FallingWord(bool state)
        {
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.fallingWord = state;
            }
        }

        public void SetFallSpeed(float value)
        {
            if (BalloonTextLoader.Instance)
            {
                BalloonTextLoader.Instance.fallSpeed = value;
            }
        }

        /// <summary>
        /// Rebuilds layouts at the end of the frame, after the panel's children have been activated
        /// and sized.
        /// </summary>
        void OnEnable()
        {
            UpdateLayouts(true);
        }

        /// <summary>
        /// Pushes the slider value into the current audio data, hands that data to the first
        /// selected track object and then notifies it. This depends on AudioTrackObjectSelected
        /// having set _curAudioData and on an object still being selected.
        /// </summary>
        void OnAudioSliderChanged()
        {
            curVolume = volumeSlider.value;
            _curAudioData.audioVolume = curVolume;
            TimelineTrack.selectedTrackObjects[0].SetDataObj(_curAudioData, false);
            TimelineTrack.selectedTrackObjects[0].ValueChanged();
        }
        
        /// <summary>
        /// With exactly one object selected, the slider is loaded from the object's audio data and
        /// the header combines the character's GameObject name with the clip name.
        /// </summary>
        public void AudioTrackObjectSelected(TrackObject trackObject)
        {
            if (Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Count == 1)
            {
                Debug.Log("SelectedTrackObjPropertiesPanel::AudioTrackObjectSelected");
                AudioData data = trackObject.GetDataObj() as AudioData;
                // Assigned before the slider: setting volumeSlider.value fires
                // OnAudioSliderChanged when the value differs, and that handler must write into
                // the new object rather than the previous one.
                _curAudioData = data;
                volumeSlider.value = data.audioVolume;
                panelHeaderText.text = $"{trackObject.GetTimelineTrack().characterTracksController.TrackCharacter.name} - {data.audioName}";
                SetDisplayedControls(DisplayedControlsFlags.Audio);
            }
            // Called whatever the selection count, so a multi-selection hides the panel instead of
            // leaving the previous object's controls showing.
            BaseTrackObjectSelected();
        }

        public void AudioTrackObjectDeselected(TrackObject trackObject)
        {
            Debug.Log("SelectedTrackObjPropertiesPanel::AudioTrackObjectDeselected");
            BaseTrackObjectDeselected();
        }

        /// <summary>
        /// Reads the track and object from TimelineTrack's static selection lists, not from a
        /// parameter, so those lists must already hold the new selection.
        /// </summary>
        public void BodyTrackObjectSelected()
        {
            if (Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Count == 1)
            {
                Debug.Log("SelectedTrackObjPropertiesPanel::BodyTrackObjectSelected");
                BodyTrack bodyTrack = (BodyTrack)TimelineTrack.selectedTracks[0];
                TrackObject bodyTrackObject = TimelineTrack.selectedTrackObjects[0];
                _curAnimData =  (AnimationData)bodyTrackObject.GetDataObj();
                panelHeaderText.text = $"{bodyTrack.characterTracksController.TrackCharacter.CharacterName} {_curAnimData.animationName}";

                // Unity defers Destroy to the end of the frame, so the old widgets linger until
                // then. The list is cleared right away so it tracks only the new widgets.
                foreach (Transform child in blackboardPropertiesParent)
                {
                    Destroy(child.gameObject);
                }
                blackboardWidgets.Clear();

                // Only animations with a smart animation get blackboard widgets; Unity's bool
                // check also treats a destroyed object as absent.
                if (_curAnimData.smartAnimation)
                {
                    _curAnimData.smartAnimation.Resolve(true);
                    foreach (BlackboardKey entry in _curAnimData.smartAnimation.Blackboard)
                    {
                        PoserBlackboard.ValueKind entryKind = _curAnimData.smartAnimation.Blackboard.GetEntryKind(entry);
                        // Creates one widget per blackboard key. The poser config picks the prefab
                        // by the entry's value kind, and the widget is bound to the character, the
                        // track object, the blackboard and the key.
                        GameObject widgetGo = Instantiate(
                            PoserManager.Instance.Config.GetDefaultBlackboardWidget(entryKind),
                            blackboardPropertiesParent);
                        BlackboardWidget widget = widgetGo.GetComponent<BlackboardWidget>();
                        widget.Initialize(bodyTrack.characterTracksController.TrackCharacter, bodyTrackObject,
                            _curAnimData.smartAnimation.Blackboard, entry);
                        blackboardWidgets.Add(widget);
                    }
                }
                // Times | Body is 1 | 16 = 17, so the time inputs and the body section are shown.
                SetDisplayedControls(DisplayedControlsFlags.Times | DisplayedControlsFlags.Body);
            }
            BaseTrackObjectSelected();
        }

        public void LookTrackObjectDeselected()
        {
            Debug.Log("SelectedTrackObjPropertiesPanel::LookTrackObjectDeselected");
            BaseTrackObjectDeselected();
        }

        /// <summary>
        /// Same flow as body selection: the track and object come from TimelineTrack's static
        /// lists, and the time inputs are shown with the look section.
        /// </summary>
        public void LookTrackObjectSelected()
        {
            if (Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Count == 1)
            {
                Debug.Log("SelectedTrackObjPropertiesPanel::LookTrackObjectSelected");
                LookTrack look = (LookTrack) TimelineTrack.selectedTracks[0];
                TrackObject lookTrackObj = TimelineTrack.selectedTrackObjects[0];
                _curLookTrackData = lookTrackObj.GetDataObj() as LookTrackData;
                panelHeaderText.text = $"{look.characterTracksController.TrackCharacter.CharacterName} {_curLookTrackData.displayName}";
                SetDisplayedControls(DisplayedControlsFlags.Times | DisplayedControlsFlags.Look);
            }
            BaseTrackObjectSelected();
        }
        
        public void BodyTrackObjectDeselected()
        {
            Debug.Log("SelectedTrackObjPropertiesPanel::BodyTrackObjectDeselected");
            BaseTrackObjectDeselected();
        }

        /// <summary>
        /// Face objects pass hasProperties as false, so BaseTrackObjectSelected hides the panel
        /// even for a single selection. The Face flag also hides it inside SetDisplayedControls.
        /// </summary>
        public void FaceTrackObjectSelected()
        {
            if (Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Count == 1)
            {
                Debug.Log("SelectedTrackObjPropertiesPanel::FaceTrackObjectSelected");
                panelHeaderText.text = $"Face Track";
                TrackObject faceTrackObj = TimelineTrack.selectedTrackObjects[0];
                _curFaceData = faceTrackObj.GetDataObj() as FaceData;
                
                SetDisplayedControls(DisplayedControlsFlags.Face);
            }
            BaseTrackObjectSelected(false);
        }

        public void FaceTrackObjectDeselected()
        {
            Debug.Log("SelectedTrackObjPropertiesPanel::FaceTrackObjectDeselected");
            BaseTrackObjectDeselected();
        }
        
        /// <summary>
        /// snippetBuffer comes from the first character in the controller, not from the character
        /// that owns the selected object.
        /// </summary>
        public void MoodTrackObjectSelected()
        {
            if (Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Count == 1)
            {
                Debug.Log("SelectedTrackObjPropertiesPanel::MoodTrackObjectSelected");
                AquiferTimelineController controller = Singleton<AquiferTimelineController>.Instance;
                snippetBuffer = controller.Characters[0].expressionTrack.snippetBuffer;
                TrackObject selectedMoodTrackObj = TimelineTrack.selectedTrackObjects[0];
                _curExpressionData = selectedMoodTrackObj.GetDataObj() as ExpressionData;

                string name = _curExpressionData.moodName;
                // An empty mood name returns before BaseTrackObjectSelected, so the header,
                // sections and visibility stay as the previous selection left them.
                if (string.IsNullOrEmpty(name) == true)
                {
                    Debug.Log("Mood Name is Null!");
                    return;
                }
                panelHeaderText.text = $"{selectedMoodTrackObj.GetTimelineTrack().characterTracksController.TrackCharacter.name} - {name}";
                SetDisplayedControls(DisplayedControlsFlags.Times | DisplayedControlsFlags.Mood);
            }
            BaseTrackObjectSelected();
        }
        
        /// <summary>
        /// Emotes reuse the Mood section. The header uses the emote's display name.
        /// </summary>
        public void EmoteTrackObjectSelected()
        {
            if (Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Count == 1)
            {
                Debug.Log("SelectedTrackObjPropertiesPanel::EmoteTrackObjectSelected");
                TrackObject selectedMoodTrackObj = TimelineTrack.selectedTrackObjects[0];
                EmoteData data = selectedMoodTrackObj.GetDataObj() as EmoteData;
                panelHeaderText.text = $"{selectedMoodTrackObj.GetTimelineTrack().characterTracksController.TrackCharacter.name} - {data.DisplayName}";

                // Only variable-length emotes get the time inputs; fixed-length ones show just the
                // Mood section.
                if (!data.fixedLength)
                {
                    SetDisplayedControls(DisplayedControlsFlags.Times | DisplayedControlsFlags.Mood);
                }
                else
                {
                    SetDisplayedControls(DisplayedControlsFlags.Mood);
                }
            }
            BaseTrackObjectSelected();
        }

        public void MoodTrackObjectDeselected()
        {
            Debug.Log("SelectedTrackObjPropertiesPanel::MoodTrackObjectDeselected");
            BaseTrackObjectDeselected();
        }
        
        /// <summary>
        /// Subscribes the panel to the camera track's selection events. OnDestroy unsubscribes
        /// through _cameraTrack, so it expects this method to have been called.
        /// </summary>
        public void RegisterCameraTrack(CameraTrackDesktop track)
        {
            _cameraTrack = track;
            _cameraTrack.OnTrackObjectSelected += CameraTrackObjectSelected;
            _cameraTrack.OnTrackObjectDeSelected += CameraTrackObjectDeselected;
        }
        
        /// <summary>
        /// Subscribes to the audio track's selection events; AudioTrackObjectSelected and
        /// AudioTrackObjectDeselected receive the object.
        /// </summary>
        public void RegisterAudioTrack(AudioTrack track)
        {
            _audioTrack = track;
            _audioTrack.OnTrackObjectSelected += AudioTrackObjectSelected;
            _audioTrack.OnTrackObjectDeSelected += AudioTrackObjectDeselected;
        }

        /// <summary>
        /// For a single selection, this works out the camera data type, sets the header, syncs
        /// depth of field and then builds one neck lock row per character in the controller.
        /// </summary>
        private void CameraTrackObjectSelected(TrackObject trackObject)
        {
	        if (Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Count == 1)
	        {
		        Debug.Log("SelectedTrackObjPropertiesPanel::CameraTrackObjectSelected");
            
		        // Clear any old data
		        foreach (var o in eyeLockObjects)
		        {
			        Destroy(o);
		        }
		        eyeLockObjects.Clear();

		        // Set the header text
		        var dataType = trackObject.GetDataObj().GetType();
		        // Types are compared by full name. Anything that is neither static nor character
		        // camera data is treated as FPSCameraData.
		        if (dataType.ToString().Equals(typeof(StaticCameraData).ToString()))
		        {
			        StaticCameraData staticData = (StaticCameraData) trackObject.GetDataObj();
			        _curCameraData = staticData;
			        panelHeaderText.text = $"{staticData.cameraName}";
		        }
		        else if (dataType.ToString().Equals(typeof(CharacterCameraData).ToString()))
		        {
			        CharacterCameraData characterCamData = (CharacterCameraData) trackObject.GetDataObj();
			        _curCameraData = characterCamData;
			        panelHeaderText.text = $"{characterCamData.cameraName}";   
		        }
		        else
		        {
			        FPSCameraData fpsCamData = (FPSCameraData) trackObject.GetDataObj();
			        _curCameraData = fpsCamData;

			        // Use the name of the predefined camera whose duration
			        // is closest to the duration of this camera.
			        var err = 100f;
			        string camname = "";
			        foreach (var asset in Singleton<CameraMgr>.Instance.CameraAssets)
			        {
				        for (int i = 0; i < asset.CamData.Count; i++)
				        {
					        var camData = asset.CamData[i];
					        if (Mathf.Abs(camData.duration - fpsCamData.duration) < err)
					        {
						        err = Mathf.Abs(camData.duration - fpsCamData.duration);
						        camname = camData.cameraName;
					        }
				        }
			        }

			        panelHeaderText.text = camname;
		        }

			    // Each branch above set _curCameraData. Setting isOn fires the toggle's listener
			    // when the value changes, which writes the same value back and calls ToggleDOF, so
			    // post-processing follows the selected shot.
			    depthOfFieldToggle.isOn = _curCameraData.DepthOfField;
		        // SetDisplayedControls destroys everything in eyeLockObjects, so it has to run
		        // before the rows below are created.
		        SetDisplayedControls(DisplayedControlsFlags.Times | DisplayedControlsFlags.Camera);

		        // Each iteration's listener captures its own character, dropdown and index map, so
		        // each row changes only its own character's lock.
		        foreach (var character in Singleton<AquiferTimelineController>.Instance.Characters)
		        {
			        //Instantiate a new EyeLock option Prefab
			        GameObject newEyeLockOption = Instantiate(eyeLockPrefab, eyeLockContainer);

			        //Set the header text for the option
			        newEyeLockOption.GetComponentInChildren<TextMeshProUGUI>().text = $"{character.CharacterName} Neck Lock:";

			        //Find the eye lock dropdown component on the prefab
			        TMP_Dropdown dropdownOptions = newEyeLockOption.GetComponentInChildren<TMP_Dropdown>();
			        
			        //Add available eye locks for each character on the scene
			        List<string> eyeLocks = new List<string>
			        {
				        "None", "Camera", "Left Of Camera", "Right Of Camera", "Stage Left", "Stage Right"
			        };
			        // The listener maps any dropdown index below IndexedAvailableEyeLocks.Count to
			        // that list's entry at the same index, so these fixed options are read as
			        // lining up with that list.
			        dropdownOptions.AddOptions(eyeLocks);
			        // Maps a dropdown index to the marker added there. Each marker's index is the
			        // option count just before it is appended: with six options already present,
			        // the first marker gets 6 and the next gets 7.
			        Dictionary<int, EyeLockMarker> poiIndices = new Dictionary<int, EyeLockMarker>();
			        foreach (KeyValuePair<EyeLockLocation, EyeLockMarker> customEyeLockOptions in EyeLockMarker.GetAvailableMarkers())
			        {
				        //Create a new option in the dropdown for each available option
				        string option = customEyeLockOptions.Value.DisplayName;
				        poiIndices.Add(dropdownOptions.options.Count,customEyeLockOptions.Value);
				        dropdownOptions.AddOptions(new List<string> {option});
			        }

			        //Check it this character has a existing lock on this snippet
			        var hasData = false;
			        // existingData is a struct local. Only target is set up front; characterName
			        // is filled in when a match is found.
			        CharacterEyeLockData existingData;
			        existingData.target = EyeLockLocation.None;
			        // The first entry whose name matches this character wins.
			        foreach (CharacterEyeLockData data in _curCameraData.CharacterEyeLock)
			        {
				        if (data.characterName.Equals(character.CharacterName))
				        {
					        hasData = true;
					        existingData.characterName = character.CharacterName;
					        existingData.target = data.target;
					        break;
				        }
			        }

			        //Apply the value of the existing eye lock to the view
			        if (hasData)
			        {
				        // A built-in target selects the option at its index in
				        // IndexedAvailableEyeLocks. Otherwise the first marker at that location is
				        // chosen, and if none matches, the dropdown value is left unchanged.
				        if (PostProcessingController.IndexedAvailableEyeLocks.Contains(existingData.target))
				        {
					        dropdownOptions.value = PostProcessingController.IndexedAvailableEyeLocks.IndexOf(
						        existingData.target);
				        }
				        else
				        {
					        var availableMarkers =
						        poiIndices.Where(x => x.Value.Location == existingData.target);
					        if (availableMarkers.Any())
					        {
						        dropdownOptions.value = availableMarkers.First().Key;
					        }
				        }
			        }
			        else
			        {
				        //apply default value to old snippets that doesn't have any existing eye locks
				        dropdownOptions.value = 0;
			        }

			        dropdownOptions.onValueChanged.AddListener(a =>
			        {
				        if (_curCameraData != null)
				        {
					        // We want different eyelocks on a per-avatar, per-snippet basis. 
					        // That way, for instance, the camera can be locked on Character 0's 
					        // neck while Character 1's neck is locked on the camera in an adjacent snippet.
					        // To preserve the ability to have eyelocks persist across adjacent
					        // snippets with the same camera, first check for an existing marker
					        // created via the eyelock options dropdown, then check for a predefined
					        // eyelock option, and otherwise report an error and do nothing.
					        if (poiIndices.ContainsKey(dropdownOptions.value))
					        {
						        // Marker indices are checked first because they sit past the fixed
						        // options.
						        Singleton<PostProcessingController>.Instance.SetEyeLock(character,
							        poiIndices[dropdownOptions.value].Location);
					        }
					        else if (dropdownOptions.value < PostProcessingController.IndexedAvailableEyeLocks.Count)
					        {
						        // Protect against an empty Indexed value for the case of 0 available
						        // eyelocks. 
						        Singleton<PostProcessingController>.Instance.SetEyeLock(character,
							        PostProcessingController.IndexedAvailableEyeLocks[dropdownOptions.value]);
					        }
					        else
					        {
						        // Reached when the index is neither a marker nor inside
						        // IndexedAvailableEyeLocks, for example a fixed option past the
						        // end of a shorter list. No lock is changed.
						        Debug.LogError("Error assigning eye lock target");
					        }
				        }
			        });
 
			        //count each new prefab added to the scene
			        eyeLockObjects.Add(newEyeLockOption);
					}
			}
            // Runs for any selection count, so a multi-selection hides the panel.
            BaseTrackObjectSelected();
            // With multi-select off, the layout is rebuilt one frame late so the newly
            // instantiated eye lock rows are measured.
            if (!Singleton<AquiferTimelineController>.Instance.multiSelectEnabled)
            {
            	UpdateLayouts(true);
            }
        }

        public void CameraTrackObjectDeselected(TrackObject trackObject)
        {
            Debug.Log("SelectedTrackObjPropertiesPanel::CameraTrackObjectDeselected");
            BaseTrackObjectDeselected();
        }
        
        /// <summary>
        /// Only the first selected track is asked to deselect its objects, and this happens before
        /// the balloon options are shown or hidden.
        /// </summary>
        public void BalloonOptionsToggle(bool state)
        {
            if (TimelineTrack.selectedTracks.Count > 0)
            {
                TimelineTrack.selectedTracks[0].DeSelectAll();
            }
            
            //show/hide the options in the canvas
            if (state)
            {
                OpenBalloonTextOptions();
            }
            else
            {
                CloseBalloonTextOptions();
            }
        }

        /// <summary>
        /// Unlike track selections, this shows the panel without the single-selection check in
        /// BaseTrackObjectSelected and without refreshing the time inputs.
        /// </summary>
        private void OpenBalloonTextOptions()
        {
            Debug.Log("Open Balloon Text Options");
            panelHeaderText.text = $"Balloon Options";
            SetDisplayedControls(DisplayedControlsFlags.Balloon);
            transform.parent.gameObject.SetActive(true);
            ToggleCanvasGroup(_propertyPanelCanvasGroup, true);
        }
        
        /// <summary>
        /// Closing reuses the deselect path. That path hides every section and, if multi-select
        /// leaves one object selected, shows that object's properties again.
        /// </summary>
        private void CloseBalloonTextOptions()
        {
            Debug.Log("Close Balloon Text Options");
            BaseTrackObjectDeselected();
        }

        /// <summary>
        /// Converts typed seconds to the slider's normalised position by dividing by the timeline
        /// length, so 15 on a 60-second timeline gives 0.25; the current high value is kept.
        /// float.Parse throws a FormatException on text that isn't a number.
        /// </summary>
        public void SetLowValue(string value)
        {
            AquiferTimelineController controller = Singleton<AquiferTimelineController>.Instance;
            float numValue = float.Parse(value) / controller.TimelineLength;
            TimelineTrack.selectedTrackObjects[0].SetSliderValues(numValue,
                TimelineTrack.selectedTrackObjects[0].Slider.HighValue);
            // The placeholders are reread at the end of the frame, after the slider update.
            StartCoroutine(SetInputValues());
        }
        
        /// <summary>
        /// Keeps the new end from passing the start of the next object on the same track, and
        /// lengthens the timeline when an end that isn't blocked lies beyond it.
        /// </summary>
        public void SetHighValue(string value)
        {
            bool valueLimited = false;
            float numValue = float.Parse(value);
            float sliderValue = numValue / Singleton<AquiferTimelineController>.Instance.TimelineLength; 
            List<TrackSlider> trackSliders = TimelineTrack.selectedTrackObjects[0].GetTimelineTrack().GetTrackSliders();
            // Sorting by start puts the track's objects in time order, so the selected object's
            // successor is the next element.
            trackSliders = trackSliders.OrderBy(x => x.LowValue).ToList();
            int selectedTrackObjIndex = trackSliders.FindIndex(x => x == TimelineTrack.selectedTrackObjects[0].Slider);
            // With -1, both the clamp and the extension are skipped, but the typed value is still
            // applied below.
            if (selectedTrackObjIndex == -1)
            {
                Debug.Log("Slider not found in list, unable to check for blocking track objects!");
            }
            else
            {
                //check next slider in the list (if it exists) to see if it blocks this attempted action
                if (trackSliders.Count-1 >= selectedTrackObjIndex+1 && sliderValue > trackSliders[selectedTrackObjIndex+1].LowValue)
                {
                    // For example, on a 60-second timeline, typing 30 gives 0.5. If the next
                    // object starts at 0.4, the end is clamped to 0.4, numValue becomes 24 and no
                    // extension happens.
                    sliderValue = trackSliders[selectedTrackObjIndex + 1].LowValue;
                    numValue = sliderValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    valueLimited = true;
                }
                if (!valueLimited)
                {
                    //extend the timeline if this value is outside of the timeline
                    if (numValue > Singleton<AquiferTimelineController>.Instance.TimelineLength)
                    {
                        // For example, typing 75 on a 60-second timeline with nothing after this
                        // object gives a slider value of 1.25 and extends the timeline to 75.
                        Singleton<AquiferTimelineController>.Instance.SetTimelineLength(numValue);
                    }
                }
            }
            // Keeps the current start and applies the end, which may have been clamped.
            TimelineTrack.selectedTrackObjects[0].SetSliderValues(TimelineTrack.selectedTrackObjects[0].Slider.LowValue,
                sliderValue);
            StartCoroutine(SetInputValues());
        }

        /// <summary>
        /// The last step of each Selected handler. It shows the panel only when the object has
        /// properties and exactly one object is selected; otherwise it blanks the time inputs and
        /// hides the panel.
        /// </summary>
        private void BaseTrackObjectSelected(bool hasProperties = true)
        {
            if (hasProperties && Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Count == 1)
            {
                // The parent is activated before StartCoroutine, because Unity cannot start a
                // coroutine on an inactive object.
                transform.parent.gameObject.SetActive(true);
                StartCoroutine(SetInputValues());
                ToggleCanvasGroup(_propertyPanelCanvasGroup, true);   
            }
            else
            {
                lowValueInput.SetTextWithoutNotify("");
                highValueInput.SetTextWithoutNotify("");
                ToggleCanvasGroup(_propertyPanelCanvasGroup, false);
                transform.parent.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Hides everything first. Then, when multi-select is on and exactly one object is still
        /// selected, it dispatches on the data object's type name to the matching Selected handler
        /// so that object's properties come back.
        /// </summary>
        public void BaseTrackObjectDeselected()
        {
            lowValueInput.SetTextWithoutNotify("");
            highValueInput.SetTextWithoutNotify("");
            SetDisplayedControls(DisplayedControlsFlags.None);
            ToggleCanvasGroup(_propertyPanelCanvasGroup, false);
            transform.parent.gameObject.SetActive(false);
            // Guards the dispatch for calls made when no controller instance exists.
            if (Singleton<AquiferTimelineController>.Instance != null)
            {
                if (Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Count == 1)
                {
                    if (Singleton<AquiferTimelineController>.Instance.multiSelectEnabled)
                    {
                        TrackObject trackObject = Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects()[0];
                        // Matching is by full type name string, so these cases must spell the
                        // Aquifer.Flow names exactly; any other type only logs.
                        switch (trackObject.GetDataObj().GetType().ToString())
                        {
                            case "Aquifer.Flow.FPSCameraData":
                                CameraTrackObjectSelected(trackObject);
                                break;
                            case "Aquifer.Flow.CharacterCameraData":
                                CameraTrackObjectSelected(trackObject);
                                break;
                            case "Aquifer.Flow.StaticCameraData":
                                CameraTrackObjectSelected(trackObject);
                                break;
                            case "Aquifer.Flow.AnimationData":
                                BodyTrackObjectSelected();
                                break;
                            case "Aquifer.Flow.FaceData":
                                FaceTrackObjectSelected();
                                break;
                            case "Aquifer.Flow.ExpressionData":
                                MoodTrackObjectSelected();
                                break;
                            case "Aquifer.Flow.EmoteData":
                                EmoteTrackObjectSelected();
                                break;
                            case "Aquifer.Flow.AudioData":
                                AudioTrackObjectSelected(trackObject);
                                break;
                            default:
                                Debug.Log("Track Object Type Error");
                                break;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Refreshes only while the panel's parent is active, since a coroutine can't be started on
        /// an inactive object.
        /// </summary>
        public void UpdateInputValues()
        {
            {
                if (transform.parent.gameObject.activeSelf)
                {
	                StartCoroutine(SetInputValues());
                }
            }
        }
        
        /// <summary>
        /// Waits until the end of the frame, blanks both fields, then shows the selected object's
        /// start and stop times as placeholder text, so the fields display the current values until
        /// something is typed.
        /// </summary>
        private IEnumerator SetInputValues()
        {
	        yield return new WaitForEndOfFrame();
	        lowValueInput.SetTextWithoutNotify("");
	        highValueInput.SetTextWithoutNotify("");
	        // Stops early when there is no selection list or its first slot is null; the fields
	        // are left blank.
	        if (TimelineTrack.selectedTrackObjects == null || TimelineTrack.selectedTrackObjects[0] == null) yield break;
            lowValueInput.placeholder.GetComponent<TextMeshProUGUI>().text = TimelineTrack.selectedTrackObjects[0].Data.startTime.ToString();
            highValueInput.placeholder.GetComponent<TextMeshProUGUI>().text = TimelineTrack.selectedTrackObjects[0].Data.stopTime.ToString();
        }

        /// <summary>
        /// Only alpha and interactable change, and blocksRaycasts is left as it is, so the parent's
        /// active state is what fully removes the panel.
        /// </summary>
        void ToggleCanvasGroup(CanvasGroup cg, bool bOn)
        {
            cg.alpha = bOn ? 1 : 0;
            cg.interactable = bOn;
        }

        /// <summary>
        /// Every call first destroys the eye lock rows and hides all sections, then turns on the
        /// sections named by the flags, so callers must pass the complete set they want.
        /// </summary>
        private void SetDisplayedControls(DisplayedControlsFlags enabledControls)
        {
            // Clear any old data
            foreach (GameObject o in eyeLockObjects)
            {
                Destroy(o);
            }

            eyeLockObjects.Clear();

            timesCanvasGroup.gameObject.SetActive(false);
            cameraPropertiesCanvasGroup.gameObject.SetActive(false);
            bodyPropertiesCanvasGroup.gameObject.SetActive(false);
            facePropertiesCanvasGroup.gameObject.SetActive(false);
            moodPropertiesCanvasGroup.gameObject.SetActive(false);
            audioPropertiesCanvasGroup.gameObject.SetActive(false);
            balloonTextCanvasGroup.gameObject.SetActive(false);
            LookPropertiesCanvasGroup.gameObject.SetActive(false);
            // Split stays disabled unless the Face flag turns it back on below.
            splitObj.interactable = false;

            if (enabledControls.HasFlag(DisplayedControlsFlags.Times))
            {
                timesCanvasGroup.gameObject.SetActive(true);
            }

            if (enabledControls.HasFlag(DisplayedControlsFlags.Camera))
            {
                cameraPropertiesCanvasGroup.gameObject.SetActive(true);
            }

            if (enabledControls.HasFlag(DisplayedControlsFlags.Body))
            {
                bodyPropertiesCanvasGroup.gameObject.SetActive(true);
            }
            
            // Face resets and hides the whole panel. The recursive call with None repeats the
            // reset and disables split again, and then split is enabled, so after a face selection
            // splitObj ends interactable while the panel is hidden.
            if (enabledControls.HasFlag(DisplayedControlsFlags.Face))
            {
                lowValueInput.SetTextWithoutNotify("");
                highValueInput.SetTextWithoutNotify("");
                SetDisplayedControls(DisplayedControlsFlags.None);
                ToggleCanvasGroup(_propertyPanelCanvasGroup, false);
                transform.parent.gameObject.SetActive(false);
                splitObj.interactable = true;
            }
            
            if (enabledControls.HasFlag(DisplayedControlsFlags.Mood))
            {
                moodPropertiesCanvasGroup.gameObject.SetActive(true);
            }
            
            // Emote resets and hides the panel the same way as Face but leaves split disabled.
            // Checks for later flags still run after the recursive call returns.
            if(enabledControls.HasFlag(DisplayedControlsFlags.Emote))
            {
                lowValueInput.SetTextWithoutNotify("");
                highValueInput.SetTextWithoutNotify("");
                SetDisplayedControls(DisplayedControlsFlags.None);
                ToggleCanvasGroup(_propertyPanelCanvasGroup, false);
                transform.parent.gameObject.SetActive(false);
            }

            if (enabledControls.HasFlag(DisplayedControlsFlags.Audio))
            {
                audioPropertiesCanvasGroup.gameObject.SetActive(true);
            }
            
            // The options toggle is set without notifying, so syncing it doesn't run its change
            // handlers.
            if (enabledControls.HasFlag(DisplayedControlsFlags.Balloon))
            {
                balloonTextCanvasGroup.gameObject.SetActive(true);
                optionsToggle.SetIsOnWithoutNotify(true);
            }
            else
            {
                optionsToggle.SetIsOnWithoutNotify(false);
            }

            if (enabledControls.HasFlag(DisplayedControlsFlags.Look))
            {
                LookPropertiesCanvasGroup.gameObject.SetActive(true);
            }

            // Immediate rebuild, so the newly activated sections resize in this frame.
            UpdateLayouts();
        }

        /// <summary>
        /// Removes the camera handlers so the camera track's events stop reaching this panel.
        /// </summary>
        private void OnDestroy()
        {
            _cameraTrack.OnTrackObjectSelected -= CameraTrackObjectSelected;
            _cameraTrack.OnTrackObjectDeSelected -= CameraTrackObjectDeselected;
        }

        /// <summary>
        /// Rebuilds each direct child's layout and then the scroll view content, and expects a
        /// ScrollRect somewhere under this panel. With withDelay, the same work is deferred to the
        /// end of the frame through DelayUpdateLayouts.
        /// </summary>
        public void UpdateLayouts(bool withDelay = false)
        {
            if (!withDelay)
            {
                foreach (Transform child in transform)
                {
                    RectTransform childTransform = child.GetComponent<RectTransform>();
                    LayoutRebuilder.ForceRebuildLayoutImmediate(childTransform);
                }

                LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponentInChildren<ScrollRect>().content
                    .GetComponent<RectTransform>());   
            }
            else
            {
	            StartCoroutine(DelayUpdateLayouts());
            }
        }
        
        /// <summary>
        /// The same rebuild as the immediate branch, run at the end of the frame, when instantiated
        /// rows and activated sections have their sizes.
        /// </summary>
        private IEnumerator DelayUpdateLayouts()
        {
	        yield return new WaitForEndOfFrame();
	        foreach (Transform child in transform)
	        {
		        RectTransform childTransform = child.GetComponent<RectTransform>();
		        LayoutRebuilder.ForceRebuildLayoutImmediate(childTransform);
	        }

	        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponentInChildren<ScrollRect>().content
		        .GetComponent<RectTransform>());
        }
        
        /// <summary>
        /// Bit flags, one per section, combined with | and tested with HasFlag. For example, Times
        /// | Camera is 1 | 2 = 3, which shows the time inputs and the camera section; None (0)
        /// shows nothing.
        /// </summary>
        private enum DisplayedControlsFlags
        {
            None = 0,
            Times = 1 << 0,
            Camera = 1 << 1,
            Audio = 1 << 2,
            Face = 1 << 3,
            Body = 1 << 4,
            Mood = 1 << 5,
            Balloon = 1 << 6,
            Emote = 1 << 7,
            Look = 1 << 8,
        }
    }
}
