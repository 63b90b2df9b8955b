/*
 * Runs a recording panel for an audio-first scene wizard. It moves the panel's buttons through
 * three UI states and passes clicks for recording, preview, upload and auto-generation to the
 * SceneWizard singleton. It also mirrors the wizard's record-time, preview-finished and clip-count
 * events into the panel. OnEnable wires the button listeners and event subscriptions, and
 * OnDisable removes them. InitializeAudioFirst prepares the panel: it resets it, fills the mic and
 * mood dropdowns, and sets defaults for depth of field and eye lock. Update makes the record
 * button's background pulse while a first take is being recorded.
 */
using System;
using System.Collections.Generic;
using NatSuite.Devices;
using Aquifer.Flow;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class AudioFirstUI : MonoBehaviour
{
    /// <summary>
    /// The scale the pulsing record background lerps toward; Update picks a new one only after the
    /// current scale reaches it exactly. originalScale is restored when recording is not under way.
    /// </summary>
    private Vector3 targetScale = new Vector3(1, 1, 1);
    private Vector3 originalScale = new Vector3(1, 1, 1);

    /// <summary>
    /// Begin shows only the start-record control. IsRecording disables close and upload.
    /// FinishedRecording shows playback, redo and auto-generate, and rebinds start-record to
    /// ResumeRecording.
    /// </summary>
    public enum UIState
    {
        Begin,
        IsRecording,
        FinishedRecording
    }

    

    [Space, Header("UI References: "), SerializeField] private GameObject MainPanel;
    [SerializeField] private GameObject AutoGenerateButton; //Button in the main panel
    [SerializeField] private GameObject leavingWarningPanel;
    [SerializeField] private GameObject leaveConfirmButton;
    [SerializeField] private GameObject UploadButton; //Button in the main panel for uploading an audio file  
    [SerializeField] private GameObject recordButtonBackground;
    [SerializeField] private GameObject redoButton;
    [SerializeField] private GameObject doneButton;
    [SerializeField] private GameObject closeButton;
    [SerializeField] private GameObject playAudioButton;
    [SerializeField] private GameObject stopAudioButton;
    [SerializeField] private TMP_Dropdown moodDropDown;
    [SerializeField] private TMP_Dropdown micDropDown;
    [SerializeField] private TMP_Dropdown eyeLockDropDown;
    [SerializeField] private Toggle dofToggle;
    [SerializeField] private TMP_Text clipCount;
    [SerializeField] private TMP_Text recordingTimeTMP;

    [SerializeField] private Color recordTextColor;
    [SerializeField] private GameObject startRecordButton;
    [SerializeField] private GameObject stopRecordButton;

    [SerializeField] private List<GameObject> panels;

    /// <summary>
    /// Set by StartPreview and cleared by StopPreview; OnPreviewAudioFinished checks it to decide
    /// whether to play the next clip.
    /// </summary>
    private bool isPreviewing;


    /// <summary>
    /// Only Begin and FinishedRecording rebind the start-record button. Begin binds StartRecording,
    /// which resets the wizard first. FinishedRecording binds ResumeRecording, which keeps earlier
    /// clips. IsRecording leaves listeners as they are.
    /// </summary>
    public void SetUIState(UIState state)
    {
        switch (state)
        {
            case UIState.Begin:

                MainPanel.SetActive(true);

                AutoGenerateButton.gameObject.SetActive(false);
                stopAudioButton.gameObject.SetActive(false);
                playAudioButton.gameObject.SetActive(false);
                redoButton.gameObject.SetActive(false);

                startRecordButton.SetActive(true);
                stopRecordButton.SetActive(false);

                closeButton.GetComponent<Button>().interactable = true;
                UploadButton.GetComponent<Button>().interactable = true;

                // Removing before adding means repeated Begin calls leave the close button with a
                // single handler instead of stacking duplicates.
                closeButton.GetComponent<Button>().onClick.RemoveAllListeners();
                closeButton.GetComponent<Button>().onClick.AddListener(LeavingWarningPanel);

                startRecordButton.GetComponent<Button>().onClick.RemoveAllListeners();
                startRecordButton.GetComponent<Button>().onClick.AddListener(StartRecording);
                
                

                break;
            case UIState.IsRecording:

                startRecordButton.SetActive(false);
                stopRecordButton.SetActive(true);
                playAudioButton.gameObject.SetActive(false);
                stopAudioButton.gameObject.SetActive(false);
                redoButton.gameObject.SetActive(false);
                AutoGenerateButton.SetActive(false);
                

                closeButton.GetComponent<Button>().interactable = false;
                UploadButton.GetComponent<Button>().interactable = false;
                break;
            case UIState.FinishedRecording:

                startRecordButton.SetActive(true);
                stopRecordButton.SetActive(false);
                playAudioButton.gameObject.SetActive(true);
                stopAudioButton.gameObject.SetActive(false);
                redoButton.gameObject.SetActive(true);
                AutoGenerateButton.SetActive(true);

                closeButton.GetComponent<Button>().interactable = true;
                UploadButton.GetComponent<Button>().interactable = true;

                startRecordButton.GetComponent<Button>().onClick.RemoveAllListeners();
                startRecordButton.GetComponent<Button>().onClick.AddListener(ResumeRecording);

                break;
        }
    }
    public void Reset(bool cleanupTracks = true)
    {
        Debug.Log("Scene Wizard Panel: Reset");
        AquiferTimelineController.Instance.Stop();
        
        if (cleanupTracks)
        {
            AquiferTimelineController.Instance.CleanupTracksFromAutoGeneration();
        }

        foreach (var panel in panels)
        {
            panel.SetActive(false);
        }
        panels[0].SetActive(true);

        SceneWizard.Instance.StopPreviewAudio();
        OnRecordTimeUpdated(TimeSpan.Zero);
        SetUIState(UIState.Begin);
    }

    /// <summary>
    /// Deactivating this object triggers OnDisable, which unwires every listener and event that
    /// OnEnable added.
    /// </summary>
    private void Close()
    {
        MainPanel.SetActive(false);
        leavingWarningPanel.SetActive(false);
        gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Each listener added here is paired with a RemoveAllListeners or event unsubscribe in
    /// OnDisable, so repeated enable and disable cycles do not stack handlers.
    /// </summary>
    private void OnEnable()
    {
        // The new value is ignored because SetMic reads the current selection itself.
        micDropDown.onValueChanged.AddListener(val =>
        {
            SetMic();
        });
        doneButton.GetComponent<Button>().onClick.AddListener(Close);
        redoButton.GetComponent<Button>().onClick.AddListener(() => Reset(true));
        playAudioButton.GetComponent<Button>().onClick.AddListener(StartPreview);
        stopAudioButton.GetComponent<Button>().onClick.AddListener(StopPreview);
        startRecordButton.GetComponent<Button>().onClick.AddListener(StartRecording);
        stopRecordButton.GetComponent<Button>().onClick.AddListener(StopRecording);
        UploadButton.GetComponent<Button>().onClick.AddListener(UploadAudio);
        
        AutoGenerateButton.SetActive(false);
        AutoGenerateButton.GetComponent<Button>().onClick.AddListener(StartAutoGenerate);

        closeButton.GetComponent<Button>().onClick.AddListener(LeavingWarningPanel);
        leaveConfirmButton.GetComponent<Button>().onClick.AddListener(Close);

        SceneWizard.RecordTimeUpdated += OnRecordTimeUpdated;
        SceneWizard.PreviewAudioFinished += OnPreviewAudioFinished;
        SceneWizard.ClipsChanged += OnClipsChanged;
    }

    private void OnDisable()
    {
        micDropDown.onValueChanged.RemoveAllListeners();
        doneButton.GetComponent<Button>().onClick.RemoveAllListeners();
        redoButton.GetComponent<Button>().onClick.RemoveAllListeners();
        playAudioButton.GetComponent<Button>().onClick.RemoveAllListeners();
        stopAudioButton.GetComponent<Button>().onClick.RemoveAllListeners();
        startRecordButton.GetComponent<Button>().onClick.RemoveAllListeners();
        stopRecordButton.GetComponent<Button>().onClick.RemoveAllListeners();
        UploadButton.GetComponent<Button>().onClick.RemoveAllListeners();
        AutoGenerateButton.GetComponent<Button>().onClick.RemoveAllListeners();
        closeButton.GetComponent<Button>().onClick.RemoveAllListeners();
        leaveConfirmButton.GetComponent<Button>().onClick.RemoveAllListeners();
        
        SceneWizard.RecordTimeUpdated -= OnRecordTimeUpdated;
        SceneWizard.PreviewAudioFinished -= OnPreviewAudioFinished;
        SceneWizard.ClipsChanged -= OnClipsChanged;
    }

    public void SetMic()
    {
        // Passes the displayed option text as the mic name, so the dropdown's options must be the
        // names returned by GetMics.
        SceneWizard.Instance.SetMic(micDropDown.options[micDropDown.value].text);
    }

    public void PopulateMicDropDown()
    {
        // If querying or filling the mics throws, the exception is only logged and the dropdown
        // keeps its old options.
        try
        {
            var tempMic = SceneWizard.Instance.GetMics();
            micDropDown.ClearOptions();
            micDropDown.AddOptions(tempMic);
        }
        catch (Exception)
        {
            Debug.Log("Problem finding mic!");
        }
    }

    /// <summary>
    /// Returns before any reset when no characters exist. Reset(false) keeps existing timeline
    /// tracks.
    /// </summary>
    public void InitializeAudioFirst()
    {
        if (SceneWizard.Instance.Characters.Count <= 0)
        {
            Debug.Log("No Characters Found!!!");
            return;
        }
        
        Reset(false);
        PopulateMicDropDown();
        var options = new List<string>();

        //pull in the first character's moods
        if (SceneWizard.Instance.CharacterDatas[0].Moods.Count > 0)
        {
            // Moods come only from the first character's data. The selected dropdown index is
            // later passed to StartAutoGenerate as the mood. With no moods, the dropdown keeps its
            // previous options.
            var moods = SceneWizard.Instance.CharacterDatas[0].Moods;
            moodDropDown.ClearOptions();
            foreach (var mood in moods)
            {
                options.Add(mood.Name);
            }
            moodDropDown.AddOptions(options);
        }
        else
        {
            Debug.Log("No moods found!");
        }

        var assetLoader = AssetLoader.Instance;
        if (assetLoader.LoadedKitRuntimeData != null)
        {
            dofToggle.SetIsOnWithoutNotify(assetLoader.LoadedKitRuntimeData.shouldDefaultDofOn);
        }
        // The dropdown value is an index into IndexedAvailableEyeLocks, the same list
        // StartAutoGenerate uses to turn it back into an eye lock, so the dropdown's options must
        // follow that order.
        eyeLockDropDown.SetValueWithoutNotify(PostProcessingController.IndexedAvailableEyeLocks.IndexOf(EyeLockLocation.TowardsCamera));

    }

    /// <summary>
    /// Does anything only while no clips exist. Random.Range with ints excludes the upper bound, so
    /// speed is 0 to 19 and is redrawn each frame. At 60 fps with speed 10, the lerp factor is
    /// about 0.167, so the scale closes about a sixth of the remaining gap per frame.
    /// </summary>
    public void Update()
    {
        if(SceneWizard.Instance.AudioClips.Count == 0 )
        {
            if(SceneWizard.Instance.IsRecording)
            {
                var speed = UnityEngine.Random.Range(0, 20);

                if((recordButtonBackground.transform.localScale - targetScale) == Vector3.zero)
                {
                    var randomNumber = UnityEngine.Random.Range(.8f, 1.5f);
                    targetScale = new Vector3(randomNumber, randomNumber, randomNumber);
                }

                recordButtonBackground.transform.localScale = Vector3.Lerp(recordButtonBackground.transform.localScale, targetScale, Time.deltaTime * speed);
            }
            else
            {
                // While idle with no clips, this forces the start-record button visible and the
                // background to its resting scale every frame.
                stopRecordButton.gameObject.SetActive(false);
                startRecordButton.gameObject.SetActive(true);
                recordButtonBackground.transform.localScale = originalScale;
            }
        }
    }

    public void OnRecordTimeUpdated(TimeSpan timeSpan)
    {
        // The colon is escaped as TimeSpan custom formats require. 75 seconds shows "01:15". Hours
        // are not shown, so 1h05m shows "05:00".
        var timeString = timeSpan.ToString("mm\\:ss");
        recordingTimeTMP.text = timeString;
    }

    private void StartRecording()
    {
        // Clears the wizard's state before recording so the take starts fresh, unlike
        // ResumeRecording.
        SceneWizard.Instance.Reset(false);
        SetUIState(UIState.IsRecording);
        OnRecordTimeUpdated(TimeSpan.Zero);
        SceneWizard.Instance.StartRecording();
    }

    private void StopRecording()
    {
        SceneWizard.Instance.StopRecording();
            
        SetUIState(UIState.FinishedRecording);
    }

    /// <summary>
    /// Stopping the preview first clears isPreviewing, so a finishing clip does not start the next
    /// one during recording. The wizard is not reset, so earlier clips remain.
    /// </summary>
    private void ResumeRecording()
    {
        StopPreview();
        SetUIState(UIState.IsRecording);
        SceneWizard.Instance.StartRecording();
    }

    public void LeavingWarningPanel()
    {
        leavingWarningPanel.SetActive(true);
    }

    public void StartAutoGenerate()
    {
        Reset(true);
        SceneWizard.Instance.StopPreviewAudio();
        SceneWizard.Instance.StartAutoGenerate(PostProcessingController.IndexedAvailableEyeLocks[eyeLockDropDown.value], dofToggle.isOn, moodDropDown.value);
        Close();
    }

    private void StartPreview()
    {
        isPreviewing = true;
        // Preview always begins with the first clip; later clips are chained by
        // OnPreviewAudioFinished.
        SceneWizard.Instance.PlayPreviewAudio(0);
        playAudioButton.SetActive(false);
        stopAudioButton.SetActive(true);
    }

    private void StopPreview()
    {
        isPreviewing = false;
        SceneWizard.Instance.StopPreviewAudio();
        playAudioButton.SetActive(true);
        stopAudioButton.SetActive(false);
    }

    /// <summary>
    /// Plays the clips in a loop until the preview is stopped. With 3 clips, when index 2 finishes,
    /// (2+1) % 3 = 0 replays the first clip.
    /// </summary>
    private void OnPreviewAudioFinished(int previousIndex)
    {
        if (isPreviewing == false)
        {
            return;
        }
        var index = (previousIndex + 1) % SceneWizard.Instance.AudioClips.Count;
        SceneWizard.Instance.PlayPreviewAudio(index);
    }

    private void OnClipsChanged()
    {
        clipCount.text = $"Clips recorded: {SceneWizard.Instance.AudioClips.Count}";
    }
    /// <summary>
    /// Resets the panel while keeping tracks, then switches to FinishedRecording so the playback
    /// and auto-generate controls show before the wizard imports the file.
    /// </summary>
    private void UploadAudio()
    {
        Reset(false);
        SetUIState(UIState.FinishedRecording);
        SceneWizard.Instance.ImportAudioFile(null);

    }
}
