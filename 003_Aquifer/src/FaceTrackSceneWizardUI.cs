/*
 * Drives the face-track wizard's panels and buttons. Each user action is passed to the SceneWizard
 * singleton, and SceneWizard's events are shown back in the UI. OnEnable starts a coroutine that
 * waits until flow data and timeline characters are loaded, then fills the character and mood
 * dropdowns. The creation dropdown picks microphone recording, file import or text-to-speech, and
 * these flows end in GenerateFaceTrack, which returns to the start panel. Most of the state is
 * button visibility, which Redo, the recording methods and the preview methods each rewrite. The
 * isPreviewing flag decides whether a finished preview clip leads on to the next one.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using Aquifer;
using Aquifer.Flow;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class FaceTrackSceneWizardUI : Singleton<FaceTrackSceneWizardUI>
{
    /// <summary>
    /// Inspector-assigned UI references. OnEnable and OnDisable use them without null checks, so
    /// each must be assigned.
    /// </summary>
    [SerializeField] private TMP_Dropdown moodDropDown;
    [SerializeField] private TMP_Dropdown characterDropDown;
    [SerializeField] private TMP_Dropdown faceCreationDropDown;
    [SerializeField] private Button startRecordButton;
    [SerializeField] private GameObject startPanel;
    [SerializeField] private GameObject recordPanel;
    [SerializeField] private Button uploadAudioForFaceButton;
    [SerializeField] private Button stopRecordButton;
    [SerializeField] private TMP_Text recordingTimeTMP;
    [SerializeField] private Button playAudioButton;
    [SerializeField] private Button stopAudioButton;
    [SerializeField] private Button redoButton;
    [SerializeField] private Button nextButton;
    [SerializeField] private Button backButton;
    [SerializeField] private GameObject ttsPanel;
    [SerializeField] private TMP_InputField ttsInput;
    [SerializeField] private Button ttsGenerateButton;
    [SerializeField] private Toggle ttsPreviewToggle;

    /// <summary>
    /// Filled by InitializeCharacters in the order of the selected character locations. The
    /// character dropdown index is used directly as an index into this list.
    /// </summary>
    public List<CharacterData> characterDatas = new List<CharacterData>();
    
    /// <summary>
    /// Set by StartPreview and by the TTS preview toggle, cleared by StopPreview, and read by
    /// OnPreviewAudioFinished to decide whether to play the next clip.
    /// </summary>
    bool isPreviewing;
    public IReadOnlyList<CharacterData> CharacterDatas => characterDatas;
    
    /// <summary>
    /// Returns the record panel to its state before recording. StopPreview and StopRecording both
    /// switch on the play, redo or next buttons, so the hiding calls must come after them.
    /// </summary>
    public void Redo()
    {
        recordingTimeTMP.text = "00:00";
        StopPreview();
        if (SceneWizard.Instance.IsRecording)
        {
            StopRecording();
        }
        StartStopToggle(true);
        stopAudioButton.gameObject.SetActive(false);
        playAudioButton.gameObject.SetActive(false);
        redoButton.gameObject.SetActive(false);
        nextButton.gameObject.SetActive(false);
        // Unchecks the preview toggle without invoking TTSPreview, so this neither stops audio nor
        // starts TTS generation.
        ttsPreviewToggle.SetIsOnWithoutNotify(false);
    }

    /// <summary>
    /// Shows exactly one of the start and stop recording buttons.
    /// </summary>
    public void StartStopToggle(bool startIsOn)
    {
        startRecordButton.gameObject.SetActive(startIsOn);
        stopRecordButton.gameObject.SetActive(!startIsOn);
    }
    
    /// <summary>
    /// These are the script-added listeners that OnDisable removes, so each enable holds a single
    /// set.
    /// </summary>
    void OnEnable()
    {
        StartCoroutine(InitializeCharacters());
            
        characterDropDown.onValueChanged.AddListener(OnCharacterDropDownChange);
        faceCreationDropDown.onValueChanged.AddListener(SelectCreationOption);
        uploadAudioForFaceButton.onClick.AddListener(UploadAudioForFace);
        startRecordButton.onClick.AddListener(StartRecording);
        stopRecordButton.onClick.AddListener(StopRecording);
        playAudioButton.onClick.AddListener(StartPreview);
        stopAudioButton.onClick.AddListener(StopPreview);
        nextButton.onClick.AddListener(GenerateFaceTrack);
        redoButton.onClick.AddListener(Redo);
        backButton.onClick.AddListener(GoBack);
        ttsGenerateButton.onClick.AddListener(TTSGenerate);
        ttsPreviewToggle.onValueChanged.AddListener(TTSPreview);
        
        ttsInput.onValueChanged.AddListener(ValidateTTSInput);
        // Sets the TTS controls for whatever text the field already holds, since onValueChanged
        // only fires on later edits.
        ValidateTTSInput(ttsInput.text);
        
        SceneWizard.RecordTimeUpdated += OnRecordTimeUpdated;
        SceneWizard.PreviewAudioFinished += OnPreviewAudioFinished;
        SceneWizard.ClipsChanged += OnClipsChanged;
    }

    /// <summary>
    /// RemoveAllListeners drops only listeners added from script; persistent ones set in the
    /// Inspector remain.
    /// </summary>
    void OnDisable()
    {
        characterDropDown.onValueChanged.RemoveAllListeners();
        faceCreationDropDown.onValueChanged.RemoveAllListeners();
        uploadAudioForFaceButton.onClick.RemoveAllListeners();
        startRecordButton.onClick.RemoveAllListeners();
        stopRecordButton.onClick.RemoveAllListeners();
        playAudioButton.onClick.RemoveAllListeners();
        stopAudioButton.onClick.RemoveAllListeners();
        nextButton.onClick.RemoveAllListeners();
        redoButton.onClick.RemoveAllListeners();
        backButton.onClick.RemoveAllListeners();
        ttsGenerateButton.onClick.RemoveAllListeners();
        ttsPreviewToggle.onValueChanged.RemoveAllListeners();
        ttsInput.onValueChanged.RemoveAllListeners();
        
        SceneWizard.RecordTimeUpdated -= OnRecordTimeUpdated;
        SceneWizard.PreviewAudioFinished -= OnPreviewAudioFinished;
        SceneWizard.ClipsChanged -= OnClipsChanged;
    }
    
    /// <summary>
    /// Polls once per frame until both the flow data's selected character locations and the
    /// timeline controller's characters are non-empty. It then copies the characters into
    /// characterDatas and lists the timeline characters' names in the dropdown.
    /// </summary>
    private IEnumerator InitializeCharacters()
    {
        List<CharacterLocation> characterLocations = null;
        while (characterLocations == null)
        {
            if (AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations.Count <= 0)
            {
                yield return null;
                continue;
            }

            if (AquiferTimelineController.Instance.Characters == null || AquiferTimelineController.Instance.Characters.Count <= 0)
            {
                yield return null;
                continue;
            }

            characterLocations = AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations;
        }

        // Cleared first because OnEnable reruns this coroutine, which would otherwise append the
        // same characters again.
        if (characterDatas.Count > 0)
        {
            characterDatas.Clear();
        }
            
        foreach(CharacterLocation characterLocation in characterLocations)
        {
            characterDatas.Add(characterLocation.character);
        }

        List<string> charOptions = new List<string>();
        characterDropDown.ClearOptions();
        foreach (var character in AquiferTimelineController.Instance.Characters)
        {
            charOptions.Add(character.name);
        }
        characterDropDown.AddOptions(charOptions);

        // Selects the first character explicitly, setting CurCharacterIndex to 0 and filling its
        // moods.
        OnCharacterDropDownChange(0);
    }
    
    /// <summary>
    /// Stores the chosen index on SceneWizard and rebuilds the mood dropdown from that entry's
    /// moods. The index must be within characterDatas.
    /// </summary>
    public void OnCharacterDropDownChange(int charIndex)
    {
        SceneWizard.Instance.CurCharacterIndex = charIndex;
        var moods = characterDatas[SceneWizard.Instance.CurCharacterIndex].Moods;
        List<string> moodOptions = new List<string>();
        moodDropDown.ClearOptions();
        foreach (var mood in moods)
        {
            moodOptions.Add(mood.name);
        }
        moodDropDown.AddOptions(moodOptions);
    }

    /// <summary>
    /// Hides every record control except the upload button before asking SceneWizard to import an
    /// audio file.
    /// </summary>
    public void UploadAudioForFace()
    {
        StopPreview();
        startRecordButton.gameObject.SetActive(false);
        stopRecordButton.gameObject.SetActive(false);
        stopAudioButton.gameObject.SetActive(false);
        redoButton.gameObject.SetActive(false);
        playAudioButton.gameObject.SetActive(false);
        nextButton.gameObject.SetActive(false);
        uploadAudioForFaceButton.gameObject.SetActive(true);
        SceneWizard.Instance.ImportAudioFile(null);
    }

    /// <summary>
    /// Option 0 is the resting entry and does nothing, while options 1 to 3 open the microphone,
    /// import or TTS flow. The value is reset to 0 afterwards so the same option can be picked
    /// again, because onValueChanged only fires when the value changes.
    /// </summary>
    private void SelectCreationOption(int val)
    {
        switch (val)
        {
            //mic
            case 1:
                startPanel.SetActive(false);
                recordPanel.SetActive(true);
                // Redo sets the mic layout: start button shown, and playback, redo and next
                // hidden.
                Redo();
                break;
            //import
            case 2:
                startPanel.SetActive(false);
                recordPanel.SetActive(true);
                // Import shows the layout used after a recording stops, ready for playback, redo
                // or next.
                startRecordButton.gameObject.SetActive(false);
                stopRecordButton.gameObject.SetActive(false);
                playAudioButton.gameObject.SetActive(true);
                stopAudioButton.gameObject.SetActive(false);
                redoButton.gameObject.SetActive(true);
                nextButton.gameObject.SetActive(true);
                SceneWizard.Instance.ImportAudioFile(null);
                break;
            //tts
            case 3:
                ttsPanel.SetActive(true);
                break;
        }
        // Reset back to default
        faceCreationDropDown.SetValueWithoutNotify(0);
    }

    /// <summary>
    /// Formats only the minutes and seconds components. 75 seconds shows as 01:15, while hours are
    /// not displayed, so 1 hour 5 minutes shows 05:00.
    /// </summary>
    public void OnRecordTimeUpdated(TimeSpan timeSpan)
    {
        string timeString = timeSpan.ToString(@"mm\:ss");
        recordingTimeTMP.text = timeString;
    }
    
    private void StartRecording()
    {
        // Resets SceneWizard before the new take begins.
        SceneWizard.Instance.Reset(false);
        startRecordButton.gameObject.SetActive(false);
        stopRecordButton.gameObject.SetActive(true);
        playAudioButton.gameObject.SetActive(false);
        stopAudioButton.gameObject.SetActive(false);
        // Shows 00:00 at once instead of leaving the previous time until the first
        // RecordTimeUpdated event.
        OnRecordTimeUpdated(TimeSpan.Zero);
        SceneWizard.Instance.StartRecording();
    }

    /// <summary>
    /// Stops SceneWizard's recording first, then offers play, redo and next for the finished take.
    /// </summary>
    private void StopRecording()
    {
        SceneWizard.Instance.StopRecording();
        startRecordButton.gameObject.SetActive(false);
        stopRecordButton.gameObject.SetActive(false);
        playAudioButton.gameObject.SetActive(true);
        stopAudioButton.gameObject.SetActive(false);
        redoButton.gameObject.SetActive(true);
        nextButton.gameObject.SetActive(true);
    }

    /// <summary>
    /// Starts from clip 0. With isPreviewing set, OnPreviewAudioFinished then plays the remaining
    /// clips in turn.
    /// </summary>
    private void StartPreview()
    {
        isPreviewing = true;
        SceneWizard.Instance.PlayPreviewAudio(0);
        playAudioButton.gameObject.SetActive(false);
        stopAudioButton.gameObject.SetActive(true);
    }

    /// <summary>
    /// Clearing isPreviewing makes later PreviewAudioFinished events do nothing, so no further clip
    /// starts.
    /// </summary>
    private void StopPreview()
    {
        isPreviewing = false;
        SceneWizard.Instance.StopPreviewAudio();
        playAudioButton.gameObject.SetActive(true);
        stopAudioButton.gameObject.SetActive(false);
    }

    void OnPreviewAudioFinished(int previousIndex)
    {
        if (!isPreviewing)
        {
            return;
        }
        // Wraps around the clip list. With 3 clips, finishing index 2 gives (2 + 1) % 3 = 0, so
        // playback restarts at the first clip.
        var nextIndex = (previousIndex + 1) % SceneWizard.Instance.AudioClips.Count;
        SceneWizard.Instance.PlayPreviewAudio(nextIndex);
    }

    /// <summary>
    /// Shows the total length of all clips as the record time, with null entries counting as 0
    /// seconds. Clips of 2.5 s, null and 3 s give 5.5 s, shown as 00:05.
    /// </summary>
    void OnClipsChanged()
    {
        float totalDuration = 0;
        foreach (var clip in SceneWizard.Instance.AudioClips)
        {
            totalDuration += clip?.length ?? 0;
        }
        OnRecordTimeUpdated(TimeSpan.FromSeconds(totalDuration));
    }
    
    /// <summary>
    /// Shared end of the mic, import and TTS flows. It stops any preview, has SceneWizard build the
    /// face track, then resets the UI to the start panel with the TTS panel closed.
    /// </summary>
    private void GenerateFaceTrack()
    {
        SceneWizard.Instance.StopPreviewAudio();
        SceneWizard.Instance.GenerateFaceTrack();
        // Replaces every script-added listener on the start button with a single StartRecording
        // listener.
        startRecordButton.GetComponent<Button>().onClick.RemoveAllListeners();
        startRecordButton.GetComponent<Button>().onClick.AddListener(StartRecording);
        Redo();
        startPanel.SetActive(true);
        recordPanel.SetActive(false);
        ttsPanel.SetActive(false);
    }

    public void GoBack()
    {
        recordPanel.SetActive(false);
        startPanel.SetActive(true);
        Redo();
    }

    /// <summary>
    /// When the text equals SceneWizard's last TTS input, the existing audio is reused and the face
    /// track is generated at once, without the loading panel.
    /// </summary>
    void TTSGenerate()
    {
        // Skip regenerating the file if it is already loaded
        if (string.Equals(SceneWizard.Instance.LastTTSInput, ttsInput.text))
        {
            GenerateFaceTrack();
            return;
        }
        // Must be paired with WorkEnded in the callback, which CreateTTSAudio calls also when the
        // line is refused.
        LoadingPanel.WorkStarted(this);
        // Resets SceneWizard before new audio is created, as StartRecording does.
        SceneWizard.Instance.Reset(false);
        SceneWizard.Instance.CreateTTSAudio(
            () =>
            {
                GenerateFaceTrack();
                LoadingPanel.WorkEnded(this);
            },
            ttsInput.text);
    }

    /// <summary>
    /// Callback for TTSPreview. It plays the first generated clip, so the following clips play in
    /// turn while isPreviewing is still set, and it closes the loading work opened in TTSPreview.
    /// </summary>
    void TTSPreviewCreated()
    {
        SceneWizard.Instance.PlayPreviewAudio(0);
        LoadingPanel.WorkEnded(this);
    }
    
    /// <summary>
    /// Checking the toggle always regenerates TTS audio from the current text, unlike TTSGenerate,
    /// which reuses audio when the text is unchanged. Unchecking only stops playback.
    /// </summary>
    void TTSPreview(bool previewEnabled)
    {
        isPreviewing = previewEnabled;
        if (isPreviewing)
        {
            LoadingPanel.WorkStarted(this);
            SceneWizard.Instance.Reset(false);
            SceneWizard.Instance.CreateTTSAudio(
                TTSPreviewCreated,
                ttsInput.text);
        }
        else
        {
            SceneWizard.Instance.StopPreviewAudio();
        }
    }

    /// <summary>
    /// Enables the generate button and preview toggle for any non-empty text, and text of only
    /// spaces also counts as valid.
    /// </summary>
    void ValidateTTSInput(string val)
    {
        bool valid = !string.IsNullOrEmpty(val);
        ttsGenerateButton.interactable = valid;
        ttsPreviewToggle.interactable = valid;
    }
}
