using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Aquifer.Audio;
using static Aquifer.Audio.ResembleAIClient;
using Aquifer.DataSerialization;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using SFB;
using UnityEngine.Serialization;

/// <summary>
/// Class for handling the Scene Wizard
/// </summary>
public class SceneWizard : Singleton<SceneWizard>
{

    /// <summary>
    /// Data related to for a line
    /// </summary>
    public class LineData
    {
        /// <summary>
        /// The file path for the line data
        /// </summary>
        public string AudioFilePath;
        /// <summary>
        /// the Face file path for the line file stored
        /// </summary>
        public string FaceFilePath;
        /// <summary>
        /// The Audio Clip for the line data
        /// </summary>
        public AudioClip AudioClip;
        /// <summary>
        /// The pre-roll for the line data.
        /// </summary>
        public ProsodyPreSequence PreSequence;
        /// <summary>
        /// The post-roll for this line data.
        /// </summary>
        public ProsodyPostSequence PostSequence;
        /// <summary>
        /// The name for this line data.
        /// </summary>
        public string LineName;
        /// <summary>
        /// An alternate string used for display on in the line
        /// </summary>
        public string LineAltDisplayText;
        /// <summary>
        /// This listing contains every spoken word, with timing.
        /// </summary>
        public List<WordTiming> WordTimings = new List<WordTiming>();

        /// <summary>
        /// Clears Audio File Path, Face File Path, Audio Clip, Word Timings, Pre and Post Sequences
        /// data for the Line Data
        /// </summary>
        public void Clear()
        {
            AudioFilePath = null;
            FaceFilePath = null;
            AudioClip = null;
            WordTimings.Clear();
            PreSequence = null;
            PostSequence = null;
        }
    }

    // Testing Wizard and all of it's Component references.
    // Universal SceneWizard API References
    [Space]
    [Header("Script and Component References: ")]
    [SerializeField]
    AquiferSGHelper sgHelper;
    [SerializeField]
    AudioSource audioSource;
    [SerializeField]
    AudioRecorder audioRecorder;
    [SerializeField]
    AutoGenerateTrack autoGenerateTrack;
    [SerializeField]
    AudioFirstUI audioFirstUI;
    [SerializeField]
    ProsodyScriptUI scriptUI;

    // Universal Scene Wizard UI References
    [Space]
    [Header("Universal Scene Wizard UI References: ")]
    [SerializeField]
    private GameObject micWarningPanel, audioWarningPanel, audioFormatPanel, audioSizePanel;
    [SerializeField]
    private GameObject AutoGenToolboxButton;
    [SerializeField]
    private FaceTrackSceneWizardUI toolboxUI;

    // Keep track of the current state of the Line Data
    LineData currentLine;

    /// <summary>
    /// TTS/Recorded Line Data.
    /// Get the recording, audio, postsequence, and prosequence data for each line.
    /// </summary>
    List<LineData> lineDatas = new List<LineData>();

    // Recording and File Path Variables
    [Space]
    [Header("Recording and File Path Variables")]
    public string saveFolder;
    public string FaceDatafileName;
    public string AudioFileName;
    public bool recording = false;
    public int CurCharacterIndex = 0;
    public string LastTTSInput;
    [Space]
    [Header("Only works in editor, for debug purposes.")]
    [SerializeField]
    public List<Mood> DebugMoods = new List<Mood>();

    public IReadOnlyList<Character> Characters => characters;
    public IReadOnlyList<CharacterData> CharacterDatas => characterDatas;
    public IReadOnlyList<AudioClip> AudioClips => lineDatas.Select(x => x.AudioClip).ToList();
    public bool IsRecording => isRecording;
    public bool HasAllCharacterVoices => characters.All(c => c.faceTrack.HasGatheredVoices);
    public AudioFirstUI AudioFirst => audioFirstUI;
    // The index of the mood picked for auto-generate among the first character's moods (-1: its default mood).
    public int PickedMoodIndex { get; private set; } = -1;

    [Space]
    private int currentPathIndex = 0;
    /// <summary>
    /// Gathered character info of the first Characters selected in the Cast
    /// </summary>
    List<Character> characters = new List<Character>();
    List<CharacterData> characterDatas = new List<CharacterData>();
    /// <summary>
    /// Chosen Voice to Apply to all Audio Recordings if Multiple lines are individually recorded
    /// </summary>
    Aquifer.Audio.ResembleAIClient.ResembleVoice characterVoice;
    Coroutine previewAudioRoutine;

    // recording information
    private bool isRecording = false;
    private float recordingTime = 0f;

    public static Action<TimeSpan> RecordTimeUpdated;
    public static Action<int> PreviewAudioFinished;
    /// <summary>
    /// Event that is invoked when there is no active recording and the files have changed.
    /// </summary>
    public static Action ClipsChanged;

    /// <summary>
    /// The stored Voices from Resemble AI
    /// </summary>
    /// <param name="voices"></param>
    private void VoicesRecieved(List<ResembleVoice> voices)
    {
        // The voice is reset before the reply is checked, so a failed request leaves InvalidVoice
        // and not an older voice.
        characterVoice = ResembleVoice.InvalidVoice;
        if (voices == null)
        {
            //do this only if we don't have a reason!
            if (FaceTrack.HasDisplayedResembleError == false)
            {
                MessageBox.Instance.CreateTextMessage("Audio Conversion Error", "", "An unknown error occurred while converting your audio to the character’s voice. Please try again later.");
                FaceTrack.HasDisplayedResembleError = true;
            }
            return;
        }

        //see which voice to use, there should only be one valid voice option right now. If there is more than one, we'll have to figure out which one to use!
        foreach (ResembleVoice v in voices)
        {
            // Matching always uses the first character's voice options, even when more than one
            // character is cast.
            foreach (Character.VoiceOption voiceOption in characters[0].ValidCharacterVoices)
            {
                if (v.MatchesUuid(voiceOption.ResembleVoice))
                {
                    //this is the right one
                    characterVoice = v;
                    // This break only leaves the inner loop, so if several voices match, the last
                    // match in the list wins.
                    break;
                }
            }
        }
    }

    // This Awake handles the state of the Scene Wizard when opened for the first time.
    public override void Awake()
    {
        audioSource.clip = null;
        micWarningPanel.SetActive(false);
        audioWarningPanel.SetActive(false);
        audioFormatPanel.SetActive(false);
        AutoGenToolboxButton.GetComponent<Button>().interactable = true;
        base.Awake();
    }

    /// <summary>
    /// Start the Sequence for opening Audio First.
    /// </summary>
    public void StartOpenAudioFirst() { StartCoroutine(OpenAudioFirst()); }
    /// <summary>
    ///  Close Audio First UI
    /// </summary>
    public void CloseAudioFirst() { audioFirstUI.gameObject.SetActive(false); }
    /// <summary>
    /// Opens AudioFirstUI
    /// </summary>
    public IEnumerator OpenAudioFirst()
    {
        //Wait for edited cast information
        List<CharacterLocation> characterLocations = null;
        // This waits one frame at a time until both the cast selection and the timeline characters
        // exist, and it has no time limit.
        while (characterLocations == null)
        {
            if (AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations.Count <= 0)
            {
                yield return null;
            }
            else
            {
                var castUI = AquiferTimelineController.Instance.Characters;
                if (castUI == null || castUI.Count <= 0)
                {
                    yield return null;
                }
                else
                {
                    characterLocations = AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations;
                }
            }
        }

        if (characterDatas.Count > 0)
            characterDatas.Clear();

        //Collect the characters from the cast data
        foreach (var cl in characterLocations)
        {
            characterDatas.Add(cl.character);
        }

        if (characters.Count > 0)
            characters.Clear();

        //Collect the character prefab from the cast data
        //check the character
        foreach (var chara in characterDatas)
        {
            var searchCharacter = chara.characterPrefab.GetComponent<Character>();
            // First throws if no timeline character has the prefab's name, which stops this
            // coroutine.
            var foundCharacter = AquiferTimelineController.Instance.Characters.First(x => String.Equals(searchCharacter.name, x.name));

            // Characters are kept unique by name, so two cast slots that share a prefab count as
            // one character.
            if (!characters.Any(x => String.Equals(foundCharacter.name, x.name)))
            {
                characters.Add(foundCharacter);
            }
        }

        ResembleAIClient.GetVoices(VoicesRecieved);

        // With more than one distinct character the button is disabled and the coroutine ends
        // before the Audio First UI is shown.
        if (Singleton<SceneWizard>.Instance.Characters.Count > 1)
        {
            AutoGenToolboxButton.GetComponent<Button>().interactable = false;
            yield break;
        }
        else
        {
            AutoGenToolboxButton.GetComponent<Button>().interactable = true;
        }

        audioFirstUI.gameObject.SetActive(true);
        scriptUI.gameObject.SetActive(false);
        audioFirstUI.InitializeAudioFirst();
    }
    /// <summary>
    /// This function handles the logic for changing the UI when in Prosody Script.
    /// </summary>
    /// <param name="templateName">Selected Template Name</param>
    public void StartOpenScript(string templateName = "") { StartCoroutine(OpenScript(templateName)); }
    /// <summary>
    /// The Coroutine for opening the Prosody Script UI.
    /// </summary>
    /// <param name="templateName">Selected Template Name</param>
    public IEnumerator OpenScript(string templateName)
    {
        //Wait for edited cast information
        List<CharacterLocation> characterLocations = null;
        while (characterLocations == null)
        {
            if (AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations.Count <= 0)
            {
                yield return null;
            }
            else
            {
                var castUI = AquiferTimelineController.Instance.Characters;
                if (castUI == null || castUI.Count <= 0)
                {
                    yield return null;
                }
                else
                {
                    characterLocations = AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations;
                }
            }
        }

        if (characterDatas.Count > 0)
            characterDatas.Clear();

        //Collect the characters from the cast data
        foreach (var cl in characterLocations)
        {
            characterDatas.Add(cl.character);
        }

        if (characters.Count > 0)
            characters.Clear();

        //Collect the character prefab from the cast data
        //check the character
        foreach (var chara in characterDatas)
        {
            var searchCharacter = chara.characterPrefab.GetComponent<Character>();
            // First throws if no timeline character has the prefab's name, which stops this
            // coroutine.
            var foundCharacter = AquiferTimelineController.Instance.Characters.First(x => String.Equals(searchCharacter.name, x.name));

            // Characters are kept unique by name, so two cast slots that share a prefab count as
            // one character.
            if (!characters.Any(x => String.Equals(foundCharacter.name, x.name)))
            {
                characters.Add(foundCharacter);
            }
        }

        ResembleAIClient.GetVoices(VoicesRecieved);

        audioFirstUI.gameObject.SetActive(false);
        scriptUI.gameObject.SetActive(true);
        scriptUI.SetTitle(templateName);
        scriptUI.ItemSetup(lineDatas);
    }

    public List<string> GetMics()
    {
        return audioRecorder.GetMics();
    }

    public void SetMic(string micName)
    {
        audioRecorder.SetCurrentMic(micName);
        Debug.Log("setting mic to : " + micName);
    }

    private void Update()
    {
        if (isRecording)
        {
            recordingTime += Time.deltaTime;
            UpdateTimeDisplay(recordingTime);
        }
    }

    private void UpdateTimeDisplay(float time)
    {
        TimeSpan span = TimeSpan.FromSeconds(time);
        RecordTimeUpdated?.Invoke(span);
    }

    public void StartRecording()
    {
        // A failed mic lookup is treated as having no microphone, and recording does not start.
        try
        {
            audioRecorder.GetCurrentMic();
        }
        catch (Exception)
        {
            Debug.Log("No microphone was found!");
            micWarningPanel.SetActive(true);
            return;
        }

        string fullSaveFolder = Paths.GetSaveFolderPath();
        if (!Directory.Exists(fullSaveFolder))
        {
            Directory.CreateDirectory(fullSaveFolder);
        }

        isRecording = true;
        // The index plus Unix seconds keeps names unique across quick recordings made within the
        // same second.
        FaceDatafileName = String.Format("Recording{0}-{1}", currentPathIndex, new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds());
        string fileNameFace = fullSaveFolder + "/" + FaceDatafileName + ".txt";
        AudioFileName = String.Format("RecordedAudio{0}-{1}", currentPathIndex, new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds());
        string fileNameAudio = fullSaveFolder + "/" + AudioFileName;
        // The index only goes up here and is set back to 0 by Reset.
        currentPathIndex++;

        // The recorder appends ".wav" to the path it is given, so the line points at that file.
        currentLine = new LineData { AudioFilePath = fileNameAudio + ".wav", FaceFilePath = fileNameFace, };
        audioRecorder.StartRecording(fileNameAudio);
    }


    public void StopRecording()
    {
        isRecording = false;
        audioRecorder.StopRecording();
        // The clip is loaded from the path chosen at start, so StartRecording must have run first.
        CreateAudioClip(currentLine.AudioFilePath);
    }

    /// <summary>
    /// Clear Recorded Tracks and All Variables stored in the Scene Wizard.
    /// <param name="cleanupTracks"> If this is set to true, we will clear the Tiemline Tab of all character data.</param>
    /// </summary>
    public void Reset(bool cleanupTracks = true)
    {
        Debug.Log("Scene Wizard: Reset");
        AquiferTimelineController.Instance.Stop();
        if (cleanupTracks)
        {
            AquiferTimelineController.Instance.CleanupTracksFromAutoGeneration();
        }

        RecordTimeUpdated?.Invoke(TimeSpan.Zero);

        // The recording index restarts at 0, so later file names depend on the Unix seconds part
        // for uniqueness.
        currentPathIndex = 0;
        isRecording = false;
        recordingTime = 0f;
        

        audioSource.Stop();
        audioSource.clip = null;

        LastTTSInput = "";

        currentLine = null;

        lineDatas.Clear();
        ClipsChanged?.Invoke();
    }

    public void CreateAudioClip(string wavFilePath)
    {
        StartCoroutine(LoadAudioClipInternal(wavFilePath));
    }

    public void AddEmptyAudioClipPlaceholder(ProsodyPreSequence preSequence = null, ProsodyPostSequence postSequence = null, string lineName = "", string lineDisplayText = "")
    {
        lineDatas.Add(new LineData { PreSequence = preSequence, PostSequence = postSequence, LineName = lineName, LineAltDisplayText = lineDisplayText });
    }

    public IEnumerator LoadAudioClip(string wavFilePath, List<WordTiming> wordTimings, ProsodyPreSequence preSequence, ProsodyPostSequence postSequence, string lineName = "", string lineDisplayText = "")
    {
        currentLine = new LineData { AudioFilePath = wavFilePath, WordTimings = wordTimings, PreSequence = preSequence, PostSequence = postSequence, LineName = lineName, LineAltDisplayText = lineDisplayText };

        yield return StartCoroutine(LoadAudioClipInternal(wavFilePath));
    }

    public IEnumerator UpdateAudioClip(LineData lineData, string wavFilePath)
    {
        currentLine = lineData;

        yield return StartCoroutine(LoadAudioClipInternal(wavFilePath));
    }

    /// <summary>
    /// Returns a Audio Clip from a file found at a specific path
    /// </summary>
    /// <param name="filePath">File Path to the audio clip</param>
    /// <param name="clipCallback">Returned clip</param>
    /// <returns></returns>
    IEnumerator ReadAudioFileAtPath(string filePath, Action<AudioClip> clipCallback)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            yield break;
        }

        AudioClip foundAudioClip = null;
        using (UnityWebRequest uwr = UnityWebRequestMultimedia.GetAudioClip("file://" + filePath, AudioType.WAV))
        {
            ((DownloadHandlerAudioClip)uwr.downloadHandler).streamAudio = false;
            yield return uwr.SendWebRequest();
            if (uwr.result == UnityWebRequest.Result.ConnectionError || uwr.result == UnityWebRequest.Result.DataProcessingError || uwr.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.LogError(uwr.error);
                yield break;
            }

            DownloadHandlerAudioClip dlHandler = (DownloadHandlerAudioClip)uwr.downloadHandler;

            // With streaming off the handler is usually done once the request returns, so this
            // loop is only a fallback that checks every quarter second.
            while (!dlHandler.isDone)
            {
                yield return new WaitForSeconds(0.25f);
            }

            foundAudioClip = DownloadHandlerAudioClip.GetContent(uwr);
        }

        clipCallback?.Invoke(foundAudioClip);
    }

    /// <summary>
    /// Check for the valid size of the audio file
    /// </summary>
    /// <param name="filePath">File Path to the audio clip</param>
    /// <param name="fileOkCallback">Bool if file is valid</param>
    /// <returns></returns>
    IEnumerator CheckAudioFile(string filePath, Action<bool, string, string> fileOkCallback)
    {
        AudioClip audioClip = null;
        // The callback only fires on a successful load, so audioClip stays null after any request
        // error, and the file is refused.
        yield return StartCoroutine(ReadAudioFileAtPath(filePath, (clip) =>
        {
            audioClip = clip;
        }));
        if (audioClip == null)
        {
            fileOkCallback?.Invoke(false, "Audio File Error", filePath + " could not be loaded as audio. Please select a different audio file.");
            yield break;
        }

        //Audio Clip can't be above the 50 MB file size limit
        int fileSize = audioClip.samples * audioClip.channels; //get sample count
        // The division happens before the multiply, so any count under 1,000,000 yields 0 MB; e.g.
        // 600,000 stereo frames = 1,200,000 samples gives 1 * 2 = 2 MB, which is compared against
        // the 50 MB limit.
        int fileSizeMB = fileSize / (1000 * 1000) * sizeof(short);
        if (fileSizeMB >= 50)       //convert and see if we're over the limit
        {
            fileOkCallback?.Invoke(false, "Audio File Size Limit", filePath + " exceeds the 50 MB file size limit. Please select a smaller audio file.");
            yield break;
        }
        //Audio Clips must be under 1 Min length
        if (audioClip.length > 60.0f)
        {
            fileOkCallback?.Invoke(false, "Audio File Length Limit", filePath + " could not be loaded because it is longer than 60 seconds. Please reduce the length of the file and try again.");
            yield break;
        }

        fileOkCallback?.Invoke(true, null, null);
    }

    /// <summary>
    /// Internal Coroutine for loading an audio clip to Scene Wizard
    /// </summary>
    /// <param name="wavFilePath"> The file path to the .wav version of the recorded file before conversion</param>
    IEnumerator LoadAudioClipInternal(string wavFilePath)
    {

        int timeout = 0;
        while (!File.Exists(wavFilePath))
        {
            Debug.Log("Waiting for wav file to exist at " + wavFilePath);

            // The file is polled once a second, so a missing file fails after about five seconds
            // and the warning panel is shown.
            if (++timeout > 5)
            {
                Debug.Log("Failed to find audio file at " + wavFilePath);
                ResetUIOnly();
                audioWarningPanel.SetActive(true);
                yield break;
            }
            yield return new WaitForSeconds(1);
        }

        AudioClip foundAudioClip = null;
        yield return ReadAudioFileAtPath(wavFilePath, (clip) =>
        {
            foundAudioClip = clip;
        });

        if (foundAudioClip != null)
        {
            // ConvertToMono returns null on failure, so after this line a failed conversion leaves
            // the line with no clip, not the original stereo one.
            if(foundAudioClip.channels > 1)
            {
                foundAudioClip = ConvertToMono(foundAudioClip);
            }

            LastTTSInput = "";

            // currentLine must be set before this coroutine starts; every caller sets it first,
            // and StopRecording relies on StartRecording having set it.
            currentLine.AudioClip = foundAudioClip;
            // An existing line being re-recorded through UpdateAudioClip is already in the list,
            // so it is updated in place and not added again.
            if (!lineDatas.Contains(currentLine))
            {
                lineDatas.Add(currentLine);
            }

            ClipsChanged?.Invoke();

            Debug.Log("Found Audio Clip!");

            StopPreviewAudio();
        }
        else
        {
            ResetUIOnly();
            Debug.Log("Couldn't find a valid Audio Clip");
        }
    }

    /// <summary>
    /// Helper function for Resetting Screen Only. We use this for when an invalid .wav or audio clip voice is found.
    /// </summary>
    public void ResetUIOnly()
    {
        audioFirstUI.SetUIState(AudioFirstUI.UIState.Begin);
        toolboxUI.GoBack();
    }

    public void ImportAudioFile(string filePath = null)
    {
        StartCoroutine(ImportAudioFileInternal(filePath));
    }

    /// <summary>
    /// Copy Wav file to save folder directory with meaningful but unique name.
    /// </summary>
    /// <param name="sourceFilePath"></param>
    /// <returns></returns>
    string CopyWavFileToSaveDir(string sourceFilePath)
    {
        string fullSaveFolder = Paths.GetSaveFolderPath();
        if (!Directory.Exists(fullSaveFolder))
        {
            Directory.CreateDirectory(fullSaveFolder);
        }

        // Every character outside letters, digits, underscore and hyphen is removed, so a name
        // like "my take (2)" becomes "mytake2"; a name made only of other characters becomes just
        // the timestamp.
        string newFileName = Regex.Replace(Path.GetFileNameWithoutExtension(sourceFilePath), "[^a-zA-Z0-9_-]+", "", RegexOptions.Compiled);
        newFileName += "_" + new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
        newFileName += ".wav";
        string destinationFilePath = Path.Combine(fullSaveFolder, newFileName);

        // Two imports of the same name within one second share the file, and the later one is kept.
        File.Copy(sourceFilePath, destinationFilePath, true);
        Debug.Log($"Copied audio file from \"{sourceFilePath}\" to \"{destinationFilePath}\"");

        return destinationFilePath;
    }

    IEnumerator ImportAudioFileInternal(string filePath)
    {
        LoadingPanel.WorkStarted(this);

        try
        {
            // Importing replaces every existing line rather than adding to them.
            lineDatas.Clear();
            ClipsChanged?.Invoke();

            string[] filePaths = null;
            if (filePath == null)
            {
                ExtensionFilter[] extensions = { new ExtensionFilter("wav", "wav") };
                filePaths = StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
            }
            else
            {
                filePaths = new string[] { filePath };
            }

            // This check runs before the null check below, so a null result from the file panel
            // would throw here first.
            if (filePaths.Length == 0 && filePath == null)
            {
                //didn't pick a file, go back to previous step
                ResetUIOnly();
                yield break;
            }

            if (filePaths == null && filePath == null)
            {
                ResetUIOnly();
                yield break;
            }

            //there should only be one, anyways
            foreach (string path in filePaths)
            {
                Debug.Log("User Picked file path : " + path);

                // An empty path counts as a cancelled pick and the loop moves on.
                if (path.Equals(""))
                {
                    ResetUIOnly();
                    continue;
                }

                bool isAudioFileOk = false;
                yield return StartCoroutine(CheckAudioFile(path, (result, title, msg) =>
                {
                    isAudioFileOk = result;
                    if (!result)
                    {
                        DialogPopup.Instance.Show(title, msg, "Ok");
                    }
                }));

                if (isAudioFileOk == false)
                {
                    ResetUIOnly();
                    continue;
                }

                string wavFilePath = CopyWavFileToSaveDir(path);
                currentLine = new LineData { AudioFilePath = wavFilePath };
                yield return StartCoroutine(LoadAudioClipInternal(wavFilePath));
            }
        }
        finally
        {
            // This runs even on an early yield break, so the loading panel is always released.
            LoadingPanel.WorkEnded(this);
        }
    }

    IEnumerator RecievedTTSResponse(Action onCreated, string resultName, string filePath)
    {
        string ttsAudioPath = null;
        AudioClip ttsAudioClip = null;
        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + filePath, AudioType.WAV))
        {
            yield return www.SendWebRequest();
            // Only network errors are checked here, so other failures still go to GetContent.
            if (www.isNetworkError)
            {
                Debug.Log(www.error);
            }
            else
            {
                ttsAudioClip = DownloadHandlerAudioClip.GetContent(www);
                ttsAudioPath = SaveWave.Save(resultName, ttsAudioClip, Paths.GetSaveFolderPath());//Saved into Global Debug Path
                Debug.Log("Found AudioClip");
            }
        }

        if (ttsAudioClip != null && !string.IsNullOrEmpty(ttsAudioPath))
        {
            //after some experience with TTS, we've found that they can create double-sounding voices if it thinks it's listening to more than one voice
            //for example, "Stop! Think about your friends!" can become "Fourth, Think about your friends." due to the AI thinking the "Stop" is a
            //separate lines. The easiest solution was to just only send in convertible text, and the result comes in as the intended result.
            lineDatas.Add(new LineData { AudioClip = ttsAudioClip, AudioFilePath = ttsAudioPath });
        }
        else
        {
            LastTTSInput = "";
        }
        onCreated?.Invoke();
    }

    /// <summary>
    /// TTS Workflow
    /// </summary>
    /// <param name="onCreated"></param>
    /// <param name="inputText"></param>
    public void CreateTTSAudio(Action onCreated, string inputText)
    {
        //input text has been moved to the prosody script UI instead of the AudioFirst one
        // CurCharacterIndex is the face wizard's pick among the timeline's characters.
        Character ttsCharacter = AquiferTimelineController.Instance.Characters[CurCharacterIndex];//ttsCharacter is the A/B Character

        LastTTSInput = inputText;//need this for animation tweaking in the Face Capture UI

        //anything below was what was done to generate the TTS Audio
        if (ttsCharacter.faceTrack.voiceOptions.Count > 1)
        {
            //get the synthetic voice
            ResembleVoice ttsVoice = ttsCharacter.faceTrack.voiceOptions[1];
            SpeechUtility.ClearPregeneratedSpeechData();

            //register our pregenerates if any
            if (ttsCharacter.PregeneratedSpeech != null)
            {
                SpeechUtility.RegisterPregeneratedSpeechData(ttsCharacter.PregeneratedSpeech);
            }

            SpeechUtility.GenerateTextToSpeech(ttsVoice, inputText,
                                                60f, 1,
                                                (filePath) =>
                                                {
                                                    // On an empty path (a refused line) onCreated is still
                                                    // called, so the caller's work ends.
                                                    if (string.IsNullOrEmpty(filePath))
                                                    {
                                                        Debug.Log("Error Occured");
                                                        onCreated?.Invoke();
                                                        return;
                                                    }
                                                    StartCoroutine(RecievedTTSResponse(onCreated, "TTS" + ttsCharacter.name + "_" + new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString(), filePath));
                                                });
        }
        else
        {
            //no TTS available!
            onCreated?.Invoke();
        }
    }

    public void StopPreviewAudio()
    {
        audioSource.Stop();
        // Volume is set to 0 as well as stopping, and PlayPreviewAudio restores it.
        audioSource.volume = 0;
        audioSource.loop = false;
        if (previewAudioRoutine != null)
        {
            StopCoroutine(previewAudioRoutine);
        }
    }

    public void PlayPreviewAudio(int previewIndex)
    {
        if (previewAudioRoutine != null)
        {
            StopCoroutine(previewAudioRoutine);
        }

        // AudioSource volume is clamped to the range 0 to 1, so 100 plays at full volume.
        audioSource.volume = 100;
        audioSource.loop = false;
        previewAudioRoutine = StartCoroutine(AudioPlayBackHelper(previewIndex));

    }

    IEnumerator AudioPlayBackHelper(int previewIndex)
    {
        // previewIndex must be a valid index into lineDatas and that line must have a clip, or
        // this throws.
        AudioClip currentClip = lineDatas[previewIndex].AudioClip;
        audioSource.clip = currentClip;
        // Waiting one frame after assigning the clip lets the source pick it up before Play.
        yield return new WaitForEndOfFrame();
        audioSource.Play();
        // Play time is taken from the clip length, not from the source, so stopping early through
        // StopPreviewAudio also skips the finished event.
        yield return new WaitForSeconds(currentClip.length);
        audioSource.Stop();
        PreviewAudioFinished?.Invoke(previewIndex);
    }

    /// <summary>
    /// Converts an audio clip with more than one channel to just have one mono channel.
    /// </summary>
    /// <param name="srcClip"></param>
    public AudioClip ConvertToMono(AudioClip srcClip)
    {
        if (srcClip == null)
        {
            Debug.LogError("ConvertToMono: Source AudioClip is null. Conversion aborted.");
            return null;
        }

        // A mono clip returns null instead of the clip, so callers must only call this with two or
        // more channels.
        if (srcClip.channels < 2)
        {
            Debug.LogWarning("ConvertToMono: AudioClip is already mono. No conversion needed.");
            return null;
        }

        try
        {
            // Get sample data from clip
            int totalSamples = srcClip.samples * srcClip.channels;
            float[] srcSampleData = new float[totalSamples];
            srcClip.GetData(srcSampleData, 0);

            Debug.Log($"ConvertToMono: Retrieved {totalSamples} samples from the source AudioClip.");

            // Create new mono stream
            AudioClip mono = AudioClip.Create("MonoFileConversion_" + new System.DateTimeOffset(System.DateTime.Now).ToUnixTimeSeconds().ToString(), srcClip.samples, 1, srcClip.frequency, false);

            float[] monoSampleData = new float[srcClip.samples];

            // Average out the channels for each sample
            int srcClipIndex = 0;
            //convert to a mono source file
            for (int i = 0; i < monoSampleData.Length; ++i)
            {
                float acc = 0;
                for (int o = 0; o < srcClip.channels; ++o)
                {
                    // The source data is interleaved by frame, so this index walks channel by
                    // channel and ends at samples * channels.
                    acc += srcSampleData[srcClipIndex++];
                }

                // Averaging keeps the mean of the channels at each frame; e.g. left 0.6 and right
                // -0.2 become 0.2.
                monoSampleData[i] = acc / srcClip.channels;
            }

            // This is required as the codec requires a peak amplitude <= 1.0f or >= -1.0f
            float maxAmp = 0.0f;
            for (int i = 0; i < monoSampleData.Length; ++i)
            {
                maxAmp = Mathf.Max(maxAmp, Mathf.Abs(monoSampleData[i]));
            }

            // A silent clip has a peak of zero, and skipping this step avoids dividing by zero and
            // filling the data with NaN.
            if (maxAmp > 0.0f)
            {
                Debug.Log($"ConvertToMono: Normalizing audio data with max amplitude {maxAmp}.");
                for (int i = 0; i < monoSampleData.Length; ++i)
                {
                    // Every converted clip is scaled so its loudest sample lands on exactly 1.0,
                    // so quiet recordings get louder too; e.g. a peak of 0.5 doubles every sample.
                    monoSampleData[i] /= maxAmp;
                }
            }
            else
            {
                Debug.LogWarning("ConvertToMono: Max amplitude is zero. Normalization skipped.");
            }

            // Set the sample data for the new AudioClip. This now has one channel
            mono.SetData(monoSampleData, 0);
            Debug.Log("ConvertToMono: Mono data set to the new AudioClip.");

            // Update references in lineDatas to use the new AudioClip
            if (lineDatas != null)
            {
                bool referencesFound = false;
                for (int lineDataIndex = 0; lineDataIndex < lineDatas.Count; ++lineDataIndex)
                {
                    // Only entries holding this exact clip instance are swapped, so a clip not yet
                    // added to lineDatas, as in LoadAudioClipInternal, is left unchanged here.
                    if (lineDatas[lineDataIndex].AudioClip == srcClip)
                    {
                        lineDatas[lineDataIndex].AudioClip = mono;
                        referencesFound = true;
                        Debug.Log($"ConvertToMono: Updated AudioClip reference in lineDatas at index {lineDataIndex}.");
                    }
                }

                if (!referencesFound)
                {
                    Debug.LogWarning("ConvertToMono: No references to the source AudioClip were found in lineDatas.");
                }
            }
            else
            {
                Debug.LogWarning("ConvertToMono: lineDatas is null or not initialized.");
            }

            ClipsChanged?.Invoke();
            Debug.Log("ConvertToMono: ClipsChanged event invoked.");

            return mono;
        }
        catch (Exception ex)
        {
            Debug.LogError($"ConvertToMono: An error occurred during conversion - {ex.Message}");
            return null;
        }
    }

    public void StartAutoGenerate(EyeLockLocation eyeLockLocation, bool dofEnabled, int moodIndex = -1)
    {
        LoadingPanel.WorkStarted(this);
        PickedMoodIndex = moodIndex;
        // characterVoice may still be InvalidVoice if the voice request has not returned or
        // failed.
        autoGenerateTrack.StartAutoGenerateAllTracks(AutoGenerateCompleted, lineDatas, eyeLockLocation, dofEnabled, characterVoice);
    }

    private void AutoGenerateCompleted()
    {
        LoadingPanel.WorkEnded(this);
        StartCoroutine(DelayPlay());

        if (TimelineTrack.selectedTracks.Count > 0)
        {
            TimelineTrack.selectedTracks[0].DeSelectAll();
        }
    }

    public void GenerateFaceTrack()
    {
        autoGenerateTrack.AutoGenerateFaceTrack(lineDatas, false);
    }

    /// <summary>
    /// Wait until the Generation of the FaceTrack is finished before starting Play.
    /// </summary>
    /// <returns></returns>
    private IEnumerator DelayPlay()
    {
        yield return new WaitForEndOfFrame();
        // Playback waits until every loading job has ended, not only this generation.
        yield return new WaitUntil(() => !LoadingPanel.IsLoading());
        // Reset(false) clears the wizard state but keeps the generated tracks; it stops the
        // timeline, so it runs before playback starts.
        Reset(false);
        AquiferTimelineController.Instance.SetPlayHeadStart();
        AquiferTimelineController.Instance.Play();
    }

}
