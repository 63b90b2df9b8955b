/*
 * Turns an audio clip into recorded face animation data for a character, and lays out timed
 * face-layer snippets for a character mood. GenerateFaceData makes a temporary copy of the
 * character, adds a player component to it and starts ProcessAudioFile. That wrapper runs the step
 * coroutine and always destroys the copy afterwards. The steps open an engine session, feed mono
 * audio through unmanaged memory, tick the engine until it reports no samples left, then record
 * blendshapes to the output path and publish it in newFaceFilePath. The two
 * RegenerateFaceLayerSnippets overloads fill the static mood cache from the loaded flow data when
 * it is empty, then build either randomly spaced snippets or one base-face snippet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Aquifer.BelvoLio;
using ZenveTor;


/// <summary>
/// Lifetime follows the component. Enabling starts API initialisation once, guarded by a static
/// flag, and disabling ends any session and shuts the APIs down.
/// </summary>
public class AquiferSGHelper : Singleton<AquiferSGHelper>
{
    public SceneWizard sceneWizard;
    public GameObject sgCharacter;
    /// <summary>
    /// The static caches below are shared by every instance and rebuilt together by
    /// SetCharacterDataOnLoad.
    /// </summary>
    public static List<Character> characters = new List<Character>();
    public GameObject loadedcharacter;
    public static List<Aquifer.Flow.CharacterData> characterDatas = new List<Aquifer.Flow.CharacterData>();
    /// <summary>
    /// Static, so a value set here is seen by every instance.
    /// </summary>
    public static Aquifer.Flow.CharacterData characterData = null;
    /// <summary>
    /// Set by GenerateFaceData so the step coroutine can read the character's SGConfig when it
    /// starts a session.
    /// </summary>
    public static Character curCharacter = null;
    public static List<Mood> allMoods = new List<Mood>();
    public static List<Aquifer.Flow.EmoteData> allEmotes = new List<Aquifer.Flow.EmoteData>();
    private SG_Player sgPlayer;
    private string currentMood;
    /// <summary>
    /// Static, so only one initialisation runs per enable; OnDisable clears it so the next enable
    /// initialises again.
    /// </summary>
    private static bool sgApiInitialized = false;
    /// <summary>
    /// Auto-reset, so each Set releases at most one waiting thread; OnDisable signals it during
    /// cleanup.
    /// </summary>
    EventWaitHandle audioInputWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
    /// <summary>
    /// True from GenerateFaceData until recording finishes or audio input fails twice; callers can
    /// poll it to know processing is still running.
    /// </summary>
    public bool loading = false;
    /// <summary>
    /// Assigned only after a face file has been recorded, so a caller can compare it with its
    /// requested path to detect completion.
    /// </summary>
    public string newFaceFilePath = null;
    public AudioClip audioFormatCheck = null;

    /// <summary>
    /// With no key cached, the coroutine waits frame by frame for the key check task to complete
    /// and does not call InitialiseAPIs itself. With a key already cached, it initialises the APIs
    /// directly.
    /// </summary>
    IEnumerator InitSG()
    {
        if (string.IsNullOrEmpty(Aquifer.Firebase.AuthorizationService.SgKey))
        {
            var checkSgKeyTask = Aquifer.Firebase.AuthorizationService.Instance.CheckSgKeyAsync();
            yield return new WaitUntil(() => checkSgKeyTask.IsCompleted);
        }
        else
        {
            SG_Singleton<SGComState>.Instance.InitialiseAPIs();
        }
    }

    public void Setup()
    {
        if (!sgApiInitialized)
        {
            StartCoroutine(InitSG());
            // The flag is set right after the coroutine starts, not when it finishes, so a second
            // Setup during the key check does nothing.
            sgApiInitialized = true;
        }
    }

    public void OnEnable()
    {
        Setup();
    }

    public void OnDisable()
    {
        // Reset runs first, so an open session ends before OnDestroy and ShutDownAPIs release the
        // engine.
        Reset();
        Debug.Log("Cleaning up resources");
        audioInputWaitHandle.Set();
        SG_Singleton<SGComState>.Instance.OnDestroy();
        SG_Singleton<SGComState>.Instance.ShutDownAPIs();
        sgApiInitialized = false;
    }

    public void Reset()
    {
        // A non-zero engine handle is the only sign used here that a session is open.
        if (SG_Singleton<SGComState>.Instance.mEngineHandle != System.IntPtr.Zero)
        {
            SG_Singleton<SGComState>.Instance.EndSession();
        }

        loadedcharacter = null;
        Destroy(sgCharacter);
        sgCharacter = null;
        sgPlayer = null;
    }

    /// <summary>
    /// Rebuilds all three static caches from scratch, so calling it again replaces the previous
    /// data instead of adding to it.
    /// </summary>
    private static void SetCharacterDataOnLoad(List<Aquifer.Flow.CharacterLocation> characterLocations)
    {
        if (characterDatas.Count > 0)
        {
            characterDatas.Clear();
        }
        if (characters.Count > 0)
        {
            characters.Clear();
        }
        if (allMoods.Count > 0)
        {
            allMoods.Clear();
        }

        foreach (Aquifer.Flow.CharacterLocation characterLocation in characterLocations)
        {
            // Each location contributes its character data in list order, so characterDatas
            // matches characterLocations one to one.
            characterDatas.Add(characterLocation.character);
        }

        foreach (var characterData in characterDatas)
        {
            // Reads the Character component from the prefab asset itself, not from a scene
            // instance.
            Character tempChar = characterData.characterPrefab.GetComponent<Character>();

            bool dup = false;
            if (characters.Count > 0)
            {
                foreach (Character character in characters)
                {
                    dup = string.Equals(character.name, tempChar.name);
                }

                if (!dup)
                {
                    characters.Add(tempChar);
                }
            }

            List<Mood> moods = new List<Mood>();
            // Appends every Mood of every character data to allMoods, which the snippet generators
            // then search by name or hash.
            foreach (var cdata in characterDatas)
            {
                moods = cdata.Moods;
                if (moods.Count > 0)
                {
                    foreach (var mood in moods)
                    {
                        allMoods.Add(mood);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Looks up a mood by name, filling the caches on first use. Returns null when no character
    /// locations are loaded, when no moods exist, or when no mood has that name. Otherwise it
    /// returns a snippet list covering startTime to endTime.
    /// </summary>
    public static List<Aquifer.Flow.FaceLayerSnippet> RegenerateFaceLayerSnippets(float startTime, float endTime, string moodName = null, int seed = 0, List<Aquifer.Flow.FaceLayerSnippet> existingFaceSnippets = null)
    {
        List<Aquifer.Flow.FaceLayerSnippet> faceSnippets = new List<Aquifer.Flow.FaceLayerSnippet>();

        if (allMoods.Count <= 0)
        {
            if (Aquifer.Flow.AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations.Count > 0)
            {
                SetCharacterDataOnLoad(Aquifer.Flow.AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations);
            }
            else
            {
                Debug.Log("No Character Data loaded!");
                return null;
            }
            if (allMoods.Count <= 0)
            {
                Debug.Log("List of Moods is empty!");
                return null;
            }
        }

        var moodSearch = allMoods.Find(x => x.Name == moodName);
        if (moodSearch == null)
        {
            Debug.Log("MOOD NOT FOUND: " + moodName);
            return null;
        }

        if (moodSearch.randomizeLayering)
        {
            // randomizedlayerRateMax is used as the gap between snippets; zero or negative falls
            // back to 1.5 seconds.
            var timeBuffer = moodSearch.randomizedlayerRateMax;
            if (timeBuffer <= 0)
            {
                timeBuffer = 1.5f;
            }

            var currentTime = startTime;
            // The snippet count is fixed here from the gap alone, while each step also adds a
            // random length. Example: start 0, end 10, gap 1.5 gives (int)(10/1.5) = 6 snippets,
            // whose last one can end past endTime.
            var amountToSnippetOut = (int)((endTime - currentTime) / timeBuffer);

            // Keep any existing face snippets if they are around for the requested duration;
            if (existingFaceSnippets != null && existingFaceSnippets.Count > 0)
            {
                // This modifies the caller's list in place, dropping snippets that start after
                // endTime.
                existingFaceSnippets.RemoveAll(faceSnippet => faceSnippet.startTime > endTime);

                if (existingFaceSnippets.Count > 0)
                {
                    faceSnippets = existingFaceSnippets;
                    // New snippets resume one gap after the last kept snippet ends, and they are
                    // appended to the caller's own list. Example: last start 4, length 2, gap 1.5
                    // gives currentTime 7.5, and with end 10 that is (int)(2.5/1.5) = 1 more
                    // snippet.
                    currentTime = existingFaceSnippets[existingFaceSnippets.Count - 1].startTime + existingFaceSnippets[existingFaceSnippets.Count - 1].length + timeBuffer;
                    amountToSnippetOut = (int)((endTime - currentTime) / timeBuffer);

                    // we already have full coverage, return existing snippets
                    if (currentTime >= endTime || amountToSnippetOut <= 0)
                    {
                        return existingFaceSnippets;
                    }
                }
            }

            for (var i = 0; i < amountToSnippetOut; ++i)
            {
                var subLength = getRandomFloat(moodSearch.minLayerSnippetLength, moodSearch.maxLayerSnippetLength);

                Aquifer.Flow.FaceLayerSnippet tempSnippet = new Aquifer.Flow.FaceLayerSnippet();
                tempSnippet.startTime = currentTime;
                tempSnippet.length = subLength;
                // Face choice and the random lengths both draw from the timeline controller's
                // RandomHandle, so they follow that controller's random state.
                var index = RandomUtility.GenerateInt(Aquifer.Flow.AquiferTimelineController.Instance.RandomHandle, 0, moodSearch.MoodFaces.Count);
                tempSnippet.faceName = moodSearch.MoodFaces[index].name;
                tempSnippet.moodName = moodSearch.Name;
                tempSnippet.blendSpeed = moodSearch.blendSpeed;
                // When intensity is not randomised it is fixed at 1.0.
                if (moodSearch.RandomizeIntensity)
                {
                    tempSnippet.intensity = getRandomFloat(moodSearch.minRandomIntensity, moodSearch.maxRandomIntensity);
                }
                else
                {
                    tempSnippet.intensity = 1.0f;
                }
                faceSnippets.Add(tempSnippet);
                currentTime += subLength + timeBuffer;
            }
        }
        else
        {
            // A mood without randomised layering gets one snippet spanning the whole range with
            // its base face; intensity is not set on this path.
            Aquifer.Flow.FaceLayerSnippet tempSnippet = new Aquifer.Flow.FaceLayerSnippet();
            tempSnippet.startTime = startTime;
            tempSnippet.length = endTime - startTime;
            tempSnippet.faceName = moodSearch.BaseFace.name;
            tempSnippet.moodName = moodSearch.Name;
            tempSnippet.blendSpeed = moodSearch.blendSpeed;
            faceSnippets.Add(tempSnippet);
        }

        return faceSnippets;
    }

    /// <summary>
    /// Same layout as the name-based overload, but the mood is the first whose MoodHash equals
    /// moodHash. An empty hash or no match returns null. Random mode here always uses a fixed 1.5
    /// second gap and takes no existing snippets to merge.
    /// </summary>
    public static List<Aquifer.Flow.FaceLayerSnippet> RegenerateFaceLayerSnippets(float startTime, float endTime, AssetHash moodHash, int seed = 0)
    {
        List<Aquifer.Flow.FaceLayerSnippet> faceSnippets = new List<Aquifer.Flow.FaceLayerSnippet>();

        if (allMoods.Count <= 0)
        {
            if (Aquifer.Flow.AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations.Count > 0)
            {
                SetCharacterDataOnLoad(Aquifer.Flow.AssetLoader.Instance.LoadedFlowData.selectedCharacterLocations);
            }
            else
            {
                Debug.Log("No Character Data loaded!");
                return null;
            }
            if (allMoods.Count <= 0)
            {
                Debug.Log("List of Moods is empty!");
                return null;
            }
        }

        if (moodHash.IsEmpty)
        {
            Debug.Log("Invalid Mood Hash");
            return null;
        }

        IEnumerable<Mood> query = allMoods.Where(x => x.MoodHash.Equals(moodHash));
        Mood moodSearch;
        if (query.Count() > 0)
        {
            moodSearch = query.First();
        }
        else
        {
            Debug.Log("No Moods found with given hash.");
            return null;
        }

        if (moodSearch.randomizeLayering)
        {
            var timeBuffer = 1.5f;

            var currentTime = startTime;
            var amountToSnippetOut = (int)((endTime - currentTime) / timeBuffer);

            for (var i = 0; i < amountToSnippetOut; ++i)
            {
                var subLength = getRandomFloat(moodSearch.minLayerSnippetLength, moodSearch.maxLayerSnippetLength);

                Aquifer.Flow.FaceLayerSnippet tempSnippet = new Aquifer.Flow.FaceLayerSnippet();
                tempSnippet.startTime = currentTime;
                tempSnippet.length = subLength;
                var index = RandomUtility.GenerateInt(Aquifer.Flow.AquiferTimelineController.Instance.RandomHandle, 0, moodSearch.MoodFaces.Count);
                tempSnippet.faceName = moodSearch.MoodFaces[index].name;
                tempSnippet.moodName = moodSearch.Name;
                tempSnippet.blendSpeed = moodSearch.blendSpeed;
                if (moodSearch.RandomizeIntensity)
                {
                    tempSnippet.intensity = getRandomFloat(moodSearch.minRandomIntensity, moodSearch.maxRandomIntensity);
                }
                else
                {
                    tempSnippet.intensity = 1.0f;
                }
                faceSnippets.Add(tempSnippet);
                currentTime += subLength + timeBuffer;
            }
        }
        else
        {
            Aquifer.Flow.FaceLayerSnippet tempSnippet = new Aquifer.Flow.FaceLayerSnippet();
            tempSnippet.startTime = startTime;
            tempSnippet.length = endTime - startTime;
            tempSnippet.faceName = moodSearch.BaseFace.name;
            tempSnippet.moodName = moodSearch.Name;
            tempSnippet.blendSpeed = moodSearch.blendSpeed;
            faceSnippets.Add(tempSnippet);
        }

        return faceSnippets;
    }

    /// <summary>
    /// Shared by both overloads, so every random value comes from the same timeline random handle.
    /// </summary>
    public static float getRandomFloat(float min, float max)
    {
        return RandomUtility.GenerateFloat(Aquifer.Flow.AquiferTimelineController.Instance.RandomHandle, min, max);
    }

    /// <summary>
    /// Returns right away after starting the coroutine; progress shows through loading and
    /// newFaceFilePath. On a failed check nothing is instantiated and loading is left unchanged.
    /// </summary>
    public void GenerateFaceData(Character character, string SG_Mood, string outputFilePath, AudioClip clip)
    {
        if (SG_Singleton<SGComState>.Instance.SGComFailed)
        {
            Debug.Log(" SG Com Failed!!");
            return;
        }

        if (character == null)
        {
            Debug.Log("Invalid Character, can't generate SG face data");
            return;
        }

        if (clip == null)
        {
            Debug.Log("no audio clip! call CreateAudioClip or pass in as parameter!");
            return;
        }

        currentMood = SG_Mood;
        loading = true;

        loadedcharacter = character.gameObject;
        // The engine drives this copy, so the original character object is left untouched.
        sgCharacter = Instantiate(loadedcharacter);
        sgCharacter.gameObject.name = "sgCharacter";
        sgPlayer = sgCharacter.AddComponent<SG_Player>();
        sgPlayer.mAvatarRoot = sgCharacter.gameObject;

        curCharacter = character;
        StartCoroutine(ProcessAudioFile(outputFilePath, clip));
    }

    public IEnumerator ProcessAudioFile(string outputFilePath, AudioClip clip)
    {
        // The character's copy goes when the attempt ends, with face data or without (a refused
        // licence stops it on the way).
        GameObject copy = sgCharacter;
        // The copy is captured before the steps run, because the steps set sgCharacter to null on
        // success and the finally block must still find the object to destroy.
        IEnumerator steps = ProcessAudioFileSteps(outputFilePath, clip);
        try
        {
            while (steps.MoveNext())
            {
                yield return steps.Current;
            }
        }
        finally
        {
            Destroy(copy);
        }
    }

    IEnumerator ProcessAudioFileSteps(string outputFilePath, AudioClip clip)
    {
        if (sgCharacter == null)
        {
            Debug.Log("SG Character is null!!");
            yield return null;
        }

        // Ends any session left open by an earlier attempt before a new one starts.
        if (SG_Singleton<SGComState>.Instance.mEngineHandle != System.IntPtr.Zero)
        {
            SG_Singleton<SGComState>.Instance.EndSession();
        }

        // Only a warning; processing continues at the clip's own rate.
        if (clip.frequency > 48000)
        {
            Debug.Log("The sample rate / frequency for this audio clip is higher than 48kHz, which is the highest sample rate supported by SG com. ");
        }

        if (currentMood == null)
        {
            Debug.Log("No Mood found!");
            // With no mood, both the mood and the sample rate passed to the session are null.
            SG_Singleton<SGComState>.Instance.StartSession(sgCharacter, clip.length, null, null, curCharacter.SGConfig);
        }
        else
        {
            Debug.Log("starting SG using : " + currentMood + " as the mood, sample rate : " + clip.frequency.ToString());
            SG_Singleton<SGComState>.Instance.StartSession(sgCharacter, clip.length, currentMood, clip.frequency, curCharacter.SGConfig);
        }

        string saveFolderPath = Aquifer.DataSerialization.Paths.GetSaveFolderPath();

        // Makes sure the save folder exists before recording starts.
        if (!Directory.Exists(saveFolderPath))
        {
            Directory.CreateDirectory(saveFolderPath);
        }

        sgPlayer.initForFileProcessing();

        if (SG_Singleton<SGComState>.Instance.mEngineHandle != System.IntPtr.Zero)
        {
            // Copy the audio content into unmanaged memory. The engine takes one channel, so the
            // interleaved channels of each frame are averaged.
            float[] interleaved = new float[clip.samples * clip.channels];
            clip.GetData(interleaved, 0);
            float[] samples = new float[clip.samples];
            // Each interleaved value adds its share to its frame. Example: stereo [L0, R0, L1, R1]
            // gives samples[0] = L0/2 + R0/2 and samples[1] = L1/2 + R1/2.
            for (int i = 0; i < interleaved.Length; i++)
            {
                samples[i / clip.channels] += interleaved[i] / clip.channels;
            }

            // Size in bytes, 4 per float sample, is what SG_COM_InputAudio receives as the length.
            int dataSize = samples.Length * sizeof(float);
            // Freed once the ticks have processed it, or when the input fails.
            IntPtr managedData = System.Runtime.InteropServices.Marshal.AllocHGlobal(dataSize);
            System.Runtime.InteropServices.Marshal.Copy(samples, 0, managedData, samples.Length);

            // Any non-zero result counts as failure, and the input is retried once with the same
            // buffer.
            SG_COM.SG_COM_Error result = SG_COM.SG_COM_InputAudio(SG_Singleton<SGComState>.Instance.mEngineHandle, managedData, (uint)dataSize);
            if ((int)result != 0)
            {
                Debug.Log("[SGCOM] : Failed to input audio: " + result);
                SG_Singleton<SGComState>.Instance.LogException(result);

                Debug.Log("Trying again!");
                result = SG_COM.SG_COM_InputAudio(SG_Singleton<SGComState>.Instance.mEngineHandle, managedData, (uint)dataSize);
                if ((int)result != 0)
                {
                    Debug.Log("[SGCOM] : Failed to input audio: " + result);
                    SG_Singleton<SGComState>.Instance.LogException(result);

                    Debug.Log("Failed again!!!");
                    // After a second failure the attempt ends without writing a face file.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(managedData);
                    SG_Singleton<SGComState>.Instance.EndSession();
                    loading = false;
                    yield break;
                }
            }

            System.Int32 timelineOffset = 0;
            // Starting at 1 makes the loop run at least once. It stops when a tick reports a
            // sample offset of zero or less. Tick errors are logged but do not end the loop.
            System.Int32 sampleOffset = 1;
            while (sampleOffset > 0)
            {
                SG_COM.SG_COM_Error oResult = SG_COM.SG_COM_ProcessTick(SG_Singleton<SGComState>.Instance.mEngineHandle, out timelineOffset, out sampleOffset);

                if (oResult != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
                {
                    Debug.Log("[SGCOM] : Failed to process frame: " + oResult);
                    SG_Singleton<SGComState>.Instance.LogException(oResult);
                }
            }
            System.Runtime.InteropServices.Marshal.FreeHGlobal(managedData);

            // process rest of clip in game but not rendered...
            bool complete = false;
            sgPlayer.StartRecording(outputFilePath);
            // ProcessBlendshapes is called repeatedly within the same frame until it reports
            // completion, so recording of the rest of the clip finishes before the coroutine
            // resumes.
            while (!complete)
            {
                complete = sgPlayer.ProcessBlendshapes();
            }
            sgPlayer.StopRecording();
            // process over, clean up
            Debug.Log("Face Data Generated!");
            // Clears blendshape values on the timeline's characters once recording is done.
            Aquifer.Flow.AquiferTimelineController.Instance.ResetCharacterBlendshapes();

            loading = false;

            if (SG_Singleton<SGComState>.Instance.mEngineHandle != System.IntPtr.Zero)
            {
                SG_Singleton<SGComState>.Instance.EndSession();
            }

            // The fields are cleared here, while the wrapper's finally block still destroys the
            // copy it captured.
            sgCharacter = null;
            sgPlayer = null;

            newFaceFilePath = outputFilePath;
        }
    }
}
