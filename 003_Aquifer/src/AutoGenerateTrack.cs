/*
 * Builds the timeline tracks for the narration lines of a scene: face, expression, body and
 * camera, and can clear, rebuild or gap-fill them afterwards. The coroutine path first writes
 * face-data files through the helper, one per line. It then lays the lines and their optional pre-
 * and post-sequences end to end on one time axis. Next it starts face generation, waits until
 * every face clip has loaded audio, and only then builds the expression, body and camera tracks
 * over the total length. All methods act on tracks reached through the shared timeline controller,
 * the scene wizard, the characters themselves or a scene search for the track components.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aquifer;
using Aquifer.BelvoLio;
using Aquifer.Audio;
using static Aquifer.Audio.ResembleAIClient;
using Aquifer.DataSerialization;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using static SceneWizard;
using static TagStateMachine;
using UnityEngine;

/// <summary>
/// Scene component whose public methods start each generation, regeneration, gap-fill or clear
/// operation on the timeline tracks.
/// </summary>
public class AutoGenerateTrack : MonoBehaviour
{
    /// <summary>
    /// Writes one face-data file per narration line from that line's audio clip; both generation
    /// methods call it before handing the file paths to the face track.
    /// </summary>
    [SerializeField] private AquiferSGHelper sgHelper;
    public string saveFolder;
    private int currentPathIndex = 0;
    public string AudioFileName;
    /// <summary>
    /// Seconds used for a line's audio length in the coroutine when the line has no AudioClip; the
    /// face-only method uses 0 in that case.
    /// </summary>
    private const float DEFAULT_AUDIO_CLIP_LENGTH = 5f;

    /// <summary>
    /// Gives the timeline controller a fresh random handle before the coroutine starts, so
    /// generation in that run draws from a new random source.
    /// </summary>
    public void StartAutoGenerateAllTracks(System.Action onComplete, List<LineData> lineDatas,
        EyeLockLocation eyeLockLocation, bool enableDOF, ResembleVoice characterVoice)
    {
        Singleton<AquiferTimelineController>.Instance.RandomHandle = RandomUtility.CreateRandom();
        StartCoroutine(AutoGenerateAllTracks(onComplete, lineDatas, eyeLockLocation, enableDOF, characterVoice));
    }

    /// <summary>
    /// Coroutine that must be started by StartAutoGenerateAllTracks or StartCoroutine; onComplete
    /// is invoked only after every track has been generated and the face track confirmed.
    /// </summary>
    public IEnumerator AutoGenerateAllTracks(System.Action onComplete, List<LineData> lineDatas,
        EyeLockLocation eyeLockLocation, bool enableDOF, ResembleVoice characterVoice)
    {
        // Yields one fixed update before any work, then removes tracks left over from an earlier
        // auto-generation run.
        yield return new WaitForFixedUpdate();
        Singleton<AquiferTimelineController>.Instance.CleanupTracksFromAutoGeneration();
        Character character = Singleton<SceneWizard>.Instance.Characters[0];
        if (character == null)
        {
            Debug.Log("Unable to find character to auto generate with.");
            yield return null;
        }

        // Character data comes from the scene wizard's list when it has any entries; otherwise it
        // falls back to the first entry of the face-track wizard UI's list.
        CharacterData charData;
        if (Singleton<SceneWizard>.Instance.CharacterDatas.Count != 0)
            charData = Singleton<SceneWizard>.Instance.CharacterDatas[0];
        else
            charData = Singleton<FaceTrackSceneWizardUI>.Instance.characterDatas[0];

        if (charData == null)
        {
            Debug.Log("Unable to find character data to auto generate with.");
            yield return null;
        }

        // ElementAtOrDefault returns null when PickedMoodIndex is outside the Moods list, so an
        // out-of-range index or a null entry both fall back to the default mood.
        Mood curMood = charData.Moods.ElementAtOrDefault(Singleton<SceneWizard>.Instance.PickedMoodIndex) ?? charData.defaultMood;
        if (curMood == null)
        {
            Debug.Log("Character doesnt have default mood!");
            yield return null;
        }

        // An empty or null line list ends the coroutine here, and onComplete is never invoked on
        // this path.
        if (lineDatas == null || lineDatas.Count <= 0)
        {
            Debug.Log("AutoGenerateAllTracks got no lines to generate with!");
            yield break;
        }


        // Each face-data path is built as the save folder plus Recording{line}-{unix seconds}.txt.
        // Lines processed within the same second share a timestamp, so the line index keeps their
        // names apart.
        List<string> FilePathList = new List<string>();
        for (var lineNum = 0; lineNum < lineDatas.Count; lineNum++)
        {
            var sourceAudioFolderPath = Paths.GetSaveFolderPath();
            var sourceAudioFileName = string.Format("Recording{0}-{1}", lineNum,
                new System.DateTimeOffset(System.DateTime.Now).ToUnixTimeSeconds());

            FilePathList.Add(sourceAudioFolderPath + "/" + sourceAudioFileName + ".txt");
            sgHelper.GenerateFaceData(character, "Auto", FilePathList[lineNum], lineDatas[lineNum].AudioClip);
        }

        var faceTrack = FindObjectOfType<FaceTrack>();

        // Builds one eye-lock entry for every character on the timeline, and all of them share the
        // same target location.
        var eyeLockData = new List<CharacterEyeLockData>();
        foreach (var chara in Singleton<AquiferTimelineController>.Instance.Characters)
        {
            var thisEyeLockData = new CharacterEyeLockData();
            thisEyeLockData.characterName = chara.CharacterName;
            thisEyeLockData.target = eyeLockLocation;
            eyeLockData.Add(thisEyeLockData);
        }

        // A line with no clip counts as DEFAULT_AUDIO_CLIP_LENGTH seconds. Aggregate on the next
        // line needs at least one element, which the empty-list check above guarantees.
        List<float> audioTrackLengths = lineDatas
            .Select(x => x.AudioClip != null ? x.AudioClip.length : DEFAULT_AUDIO_CLIP_LENGTH).ToList();
        
        // calculate total clip length
        var totalClipLength = audioTrackLengths.Aggregate((x, y) => x + y);
        // totalInRoomTime is the running position on the shared time axis. clipStartTimesInRoom
        // gets one value per line: that line's own pre-sequence solo time plus the previous line's
        // post-sequence solo time.
        float totalInRoomTime = 0;
        List<float> clipStartTimesInRoom = new List<float>();
        List<DurationObject> bodyTrackSequenceData = new List<DurationObject>();
        List<DurationObject> cameraTrackSequenceData = new List<DurationObject>();
        for (int i = 0; i < lineDatas.Count; i++)
        {
            float preSequenceInRoomTime = 0f;
            var preSequence = lineDatas[i].PreSequence;
            if (lineDatas[i].PreSequence != null)
            {
                float preSequenceSoloTime =
                    (preSequence.Animation?.ClipLength ?? 0f) + preSequence.AnimationStartOffset;
                float preSequenceCameraDuration = preSequence.CameraDuration + preSequence.CameraStartOffset;
                float preSequenceMaxLength = Mathf.Max(preSequenceSoloTime, preSequenceCameraDuration);

                // The pre-sequence's SoloDuration is what advances the timeline; the animation and
                // camera offsets only shift where their entries start inside that span.
                preSequenceInRoomTime += preSequence.SoloDuration;
                if (preSequence.Animation?.clip != null)
                {
                    bodyTrackSequenceData.Add(new DurationObject()
                    {
                        Object = preSequence.Animation,
                        StartTime = totalInRoomTime + preSequence.AnimationStartOffset,
                        Duration = preSequence.Animation.ClipLength
                    });
                }

                // A camera asset takes priority over a static locator. A locator entry lasts
                // CameraDuration, while a camera entry uses the camera's own duration.
                if (preSequence.Camera != null)
                {
                    cameraTrackSequenceData.Add(new DurationObject()
                    {
                        Object = preSequence.Camera, StartTime = totalInRoomTime + preSequence.CameraStartOffset,
                        Duration = preSequence.Camera.duration
                    });
                }
                else if (preSequence.CameraStaticLocator != null)
                {
                    cameraTrackSequenceData.Add(new DurationObject()
                    {
                        Object = preSequence.CameraStaticLocator,
                        StartTime = totalInRoomTime + preSequence.CameraStartOffset,
                        Duration = preSequence.CameraDuration
                    });
                }

                // Solo time is added to both the running position and the total length, so later
                // entries and the final track length both include it.
                totalInRoomTime += preSequence.SoloDuration;
                totalClipLength += preSequence.SoloDuration;
            }

            // The previous line's post-sequence is placed after this line's pre-sequence, just
            // before this line's audio. The last line's post-sequence is never placed.
            var postSequence = i > 0 ? lineDatas[i - 1].PostSequence : null;
            if (postSequence != null)
            {
                float postSequenceSoloTime =
                    (postSequence.Animation?.ClipLength ?? 0f) + postSequence.AnimationStartOffset;
                float postSequenceCameraDuration = postSequence.CameraDuration + postSequence.CameraStartOffset;
                float postSequenceMaxLength = Mathf.Max(postSequenceSoloTime, postSequenceCameraDuration);

                // This adds to the same per-line offset as the pre-sequence, so the value stored
                // below covers both sequences.
                preSequenceInRoomTime += postSequence.SoloDuration;
                if (postSequence.Animation?.clip != null)
                {
                    bodyTrackSequenceData.Add(new DurationObject()
                    {
                        Object = postSequence.Animation,
                        StartTime = totalInRoomTime + postSequence.AnimationStartOffset,
                        Duration = postSequence.Animation.ClipLength
                    });
                }

                if (postSequence.Camera != null)
                {
                    cameraTrackSequenceData.Add(new DurationObject()
                    {
                        Object = postSequence.Camera, StartTime = totalInRoomTime + postSequence.CameraStartOffset,
                        Duration = postSequence.Camera.duration
                    });
                }
                else if (postSequence.CameraStaticLocator != null)
                {
                    cameraTrackSequenceData.Add(new DurationObject()
                    {
                        Object = postSequence.CameraStaticLocator,
                        StartTime = totalInRoomTime + postSequence.CameraStartOffset,
                        Duration = postSequence.CameraDuration
                    });
                }

                totalInRoomTime += postSequence.SoloDuration;
                totalClipLength += postSequence.SoloDuration;
            }

            clipStartTimesInRoom.Add(preSequenceInRoomTime);
            totalInRoomTime += audioTrackLengths[i];
        }

        // Face clips are placed starting at time 0 using the per-line audio lengths and offsets.
        // The wait that follows blocks until every face track object holds FaceData with an audio
        // clip. That keeps the body and camera tracks from being generated before the face audio
        // exists.
        faceTrack.AutoGenerateFaceTrack(lineDatas.Select(x => x.AudioFilePath).ToList(), FilePathList, 0,
            audioTrackLengths, characterVoice, character, clipStartTimesInRoom, true);

        // wait for face track generation
        yield return new WaitUntil(() =>
            faceTrack.TrackObjects.All(x => x.Data != null && x.GetDataObj() is FaceData &&
                                            (x.GetDataObj() as FaceData).audioClip != null));

        // An expression track is generated only when the picked mood differs from the character's
        // default mood. It spans the whole length and uses not-speaking times from
        // AnimationFileUtility.
        if (curMood != charData.defaultMood)
        {
            FindObjectOfType<ExpressionTrack>()
                .AutoGenerateExpressionTrack(0, totalClipLength, curMood, character,
                    AnimationFileUtility.GetNotSpeakingTimes());
        }

        // body track generation
        FindObjectOfType<BodyTrack>()
            .GenerateAudioFirstBodyTracks(character, curMood, totalClipLength,
                lineDatas.Select(x => x.WordTimings).ToList(), bodyTrackSequenceData);

        // camera track generation
        FindObjectOfType<CameraTrackDesktop>().GenerateAudioFirstCameraTracks(totalClipLength,
            curMood, eyeLockData, enableDOF, null);

        // apply face track changes to corresponding data model
        faceTrack.ConfirmAutoGeneratedTrack();

        // The null-conditional call lets callers pass no completion callback.
        onComplete?.Invoke();
    }

    // Auto generate face track based on narration line
    public void AutoGenerateFaceTrack(List<LineData> lineDatas, bool isTTS = false)
    {
        // Stops before any file generation if the shared communication state reports a failure.
        if (SG_Singleton<SGComState>.Instance.SGComFailed)
        {
            Debug.Log(" SG Com has failed!!");
            return;
        }

        // The character is chosen by the scene wizard's current index into the timeline
        // controller's character list.
        Character character = Singleton<Aquifer.Flow.AquiferTimelineController>.Instance
            .Characters[Singleton<SceneWizard>.Instance.CurCharacterIndex];

        if (lineDatas == null || lineDatas.Count <= 0)
        {
            Debug.Log("AutoGenerateAllTracks got no lines to generate with!");
            return;
        }

        List<string> FilePathList = new List<string>();
        // Face-data files are written with the same naming scheme as the coroutine, and this
        // happens before the character check further down.
        for (var lineNum = 0; lineNum < lineDatas.Count; lineNum++)
        {
            var sourceAudioFolderPath = Paths.GetSaveFolderPath();
            var sourceAudioFileName = string.Format("Recording{0}-{1}", lineNum,
                new System.DateTimeOffset(System.DateTime.Now).ToUnixTimeSeconds());

            FilePathList.Add(sourceAudioFolderPath + "/" + sourceAudioFileName + ".txt");
            sgHelper.GenerateFaceData(character, "Auto", FilePathList[lineNum], lineDatas[lineNum].AudioClip);
        }


        if (character == null)
        {
            Debug.Log("Character not found!");
            return;
        }

        // Picks the face track whose controller's character name matches this character. When
        // several match, the last one found wins.
        FaceTrack[] tracks = FindObjectsOfType<FaceTrack>();
        FaceTrack faceTrack = null;
        foreach (FaceTrack track in tracks)
        {
            if (string.Equals(track.characterTracksController.TrackCharacter.name, character.name))
            {
                faceTrack = track;
            }
        }

        if (faceTrack == null)
        {
            Debug.Log("Face track not found");
            return;
        }

        // Stays at 0 when the timeline controller singleton is absent; otherwise clips start at
        // the playhead.
        float currentTimelineTime = 0;

        if (Singleton<AquiferTimelineController>.Instance != null)
        {
            currentTimelineTime = Singleton<AquiferTimelineController>.Instance.GetTime();
        }

        // A line with no clip gets length 0 here. The final flag is the inverse of isTTS, and no
        // voice is passed.
        faceTrack.AutoGenerateFaceTrack(lineDatas.Select(x => x.AudioFilePath).ToList(),
            FilePathList, currentTimelineTime, lineDatas.Select(x => x.AudioClip != null ? x.AudioClip.length : 0f).ToList(),
            ResembleVoice.InvalidVoice, character, null, !isTTS);

        faceTrack.ConfirmAutoGeneratedTrack();
    }

    /// <summary>
    /// Rebuilds tracks for every character to a common length, which is the latest face-track stop
    /// time across all characters.
    /// </summary>
    public void GenerateTracks()
    {
        float maxFaceTrackStop = 0;
        foreach (Character character in Singleton<AquiferTimelineController>.Instance.Characters)
        {
            foreach (FlowTrackData trackData in character.faceTrackData)
            {
                if (trackData.stopTime > maxFaceTrackStop)
                    maxFaceTrackStop = trackData.stopTime;
            }
        }

        // The camera track is a single scene-wide object, so camera generation is requested only
        // for the last character. Body, face and expression are rebuilt for each character.
        for (int i = 0; i < Singleton<AquiferTimelineController>.Instance.Characters.Count; i++)
        {
            Character character = Singleton<AquiferTimelineController>.Instance.Characters[i];
            if (i != Singleton<AquiferTimelineController>.Instance.Characters.Count - 1)
            {
                RegenerateTracks(true, true, true, false, character, maxFaceTrackStop);
            }
            else
            {
                RegenerateTracks(true, true, true, true, character, maxFaceTrackStop);
            }
        }
    }

    /// <summary>
    /// Runs gap filling for each character over the whole timeline length.
    /// </summary>
    public void FillGapsClicked()
    {
        for (int i = 0; i < Singleton<AquiferTimelineController>.Instance.Characters.Count; i++)
        {
            Character character = Singleton<AquiferTimelineController>.Instance.Characters[i];
            FillGapsBetweenTracks(true, true, true, character, 0, Singleton<AquiferTimelineController>.Instance.TimelineLength);
        }
    }

    /// <summary>
    /// Regenerates the chosen tracks for one character over clipLength seconds. newMood, when
    /// given, replaces the character's default mood for expression, body and camera generation.
    /// </summary>
    public void RegenerateTracks(bool GenerateBodyTrack, bool RegenerateFaceTrack, bool GenerateExpressionTrack,
        bool GenerateCameraTrack, Character character, float clipLength, Mood newMood = null)
    {
        if (character == null)
        {
            Debug.Log("Character is null!");
        }

        // Body and camera are cleared first according to their flags; the face track is cleared
        // separately below and only when it is regenerated.
        ClearTracks(false, GenerateBodyTrack, GenerateCameraTrack, character);

        Singleton<AquiferTimelineController>.Instance.RandomHandle = RandomUtility.CreateRandom();
        FaceTrack faceTrack = character.faceTrack;
        BodyTrack bodyTrack = character.bodyTrack;
        ExpressionTrack exrpessionTrack = character.expressionTrack;
        CameraTrackDesktop cameraTrack = FindObjectOfType<CameraTrackDesktop>();
        // Face track data is fetched here, before the face clear below. The loop then rebuilds
        // each clip from its stored audio path, face-data path, start time and clip length.
        List<FlowTrackData> trackData = faceTrack.GetTrackData();
        // Character data is looked up by matching character name in the controller's character
        // locations.
        CharacterData charData = Singleton<AquiferTimelineController>.Instance.CharacterLocations
            .Find(x => x.character.characterName == character.CharacterName)
            .character;
        Mood defaultMood = newMood != null ? newMood : charData.defaultMood;

        if (RegenerateFaceTrack)
        {
            Debug.Log("Clearing and regenerating face!");
            ClearTracks(true, false, false, character);
            foreach (var track in trackData)
            {
                FaceData data = track.obj as FaceData;
                faceTrack.AutoGenerateFaceTrack(data.sourceAudioDataPath, data.faceDataPath, track.startTime, data.audioClip.length, character);
            }
        }

        // The expression track is skipped when no mood is available, even if its flag is set.
        if (GenerateExpressionTrack && defaultMood != null)
        {
            exrpessionTrack.AutoGenerateExpressionTrack(0, clipLength, defaultMood, character);
        }

        if (GenerateBodyTrack)
        {
            bodyTrack.GenerateAudioFirstBodyTracks(character, defaultMood, clipLength, null, null);
        }

        // The camera track is found by scene search rather than taken from the character, so every
        // call acts on the same camera track.
        if (GenerateCameraTrack)
        {
            cameraTrack.GenerateAudioFirstCameraTracks(clipLength, defaultMood);
        }
    }

    /// <summary>
    /// Scans the body and camera track data for spans not covered by any earlier clip and generates
    /// tracks there, using the character's default mood.
    /// </summary>
    public void FillGapsBetweenTracks(bool FillBodyTrack, bool FillExpressionTrack, bool FillCameraTrack,
        Character character, float startTime, float stopTime)
    {
        if (character == null)
        {
            Debug.Log("Character is null!");
        }


        // Character data here comes from the asset loader's loaded flow data, not from the
        // timeline controller as in RegenerateTracks.
        CharacterData charData = Singleton<AssetLoader>.Instance.LoadedFlowData.selectedCharacterLocations
            .Find(x => x.character.characterName == character.CharacterName)
            .character;
        if (charData == null)
        {
            Debug.Log("Unable to find character data to get default mood!");
        }

        FaceTrack faceTrack = FindObjectOfType<FaceTrack>();
        BodyTrack bodyTrack = character.bodyTrack;
        ExpressionTrack exrpessionTrack = FindObjectOfType<ExpressionTrack>();
        CameraTrackDesktop cameraTrack = FindObjectOfType<CameraTrackDesktop>();

        if (FillBodyTrack)
        {
            List<FlowTrackData> bodyTrackData = bodyTrack.GetTrackData();
            float lastStopTime = 0;
            foreach (var track in bodyTrackData)
            {
                // lastStopTime holds the furthest stop time seen so far. A clip starting after it
                // marks a gap; for clips stopping at 4 and then starting at 6, the gap is 4 to 6.
                // Generation is then called with the gap's end time, 6.
                if (track.startTime > lastStopTime)
                {
                    Debug.LogFormat("Gap found! start: {0} Stop: {1}  Create body track here", lastStopTime, track.startTime);
                    character.bodyTrack.GenerateAudioFirstBodyTracks(character, charData.defaultMood, track.startTime);

                }
                // Taking the maximum keeps a short clip that sits inside an earlier long clip from
                // moving the covered end backwards.
                lastStopTime = track.stopTime > lastStopTime ? track.stopTime : lastStopTime;
            }
        }

        // Camera gaps are found the same way, using the scene's single camera track.
        if (FillCameraTrack)
        {
            List<FlowTrackData> cameraTrackData = cameraTrack.GetTrackData();
            float lastStopTime = 0;
            foreach (var track in cameraTrackData)
            {
                if (track.startTime > lastStopTime)
                {
                    Debug.LogFormat("Gap found! start: {0} Stop: {1}  Create camera track here", lastStopTime, track.startTime);
                    cameraTrack.GenerateAudioFirstCameraTracks(track.startTime, charData.defaultMood);
                }

                lastStopTime = track.stopTime > lastStopTime ? track.stopTime : lastStopTime;
            }
        }
    }

    /// <summary>
    /// Clears every face and body track found in the scene, plus the camera track.
    /// </summary>
    public void ClearTracks()
    {
        foreach (var t in FindObjectsOfType<FaceTrack>())
        {
            t.ClearTrack();
        }

        foreach (var t in FindObjectsOfType<BodyTrack>())
        {
            t.ClearTrack();
        }

        FindObjectOfType<CameraTrackDesktop>().ClearTrack();
    }

    /// <summary>
    /// Clears one character's face and body tracks; the shared camera track is cleared only when
    /// asked.
    /// </summary>
    public void ClearTracks(Character character, bool clearCamera = false)
    {
        character.faceTrack.ClearTrack();
        character.bodyTrack.ClearTrack();
        if (clearCamera)
            FindObjectOfType<CameraTrackDesktop>().ClearTrack();
    }

    /// <summary>
    /// Clears the selected tracks for the given character, or for the timeline's first character
    /// when none is passed.
    /// </summary>
    public void ClearTracks(bool clearFace, bool clearBody, bool clearCamera, Character character = null)
    {
        Character ch = character == null
            ? Singleton<AquiferTimelineController>.Instance.Characters[0]
            : character;

        // Returns early with a log message when all three flags are false, so nothing is cleared.
        if (!clearFace && !clearBody && !clearCamera)
        {
            Debug.Log("Nothing to do! Set a parameter to true, or pass no parameter to clear tracks.");
            return;
        }

        if (clearFace)
        {
            ch.faceTrack.ClearTrack();
        }

        if (clearBody)
        {
            ch.bodyTrack.ClearTrack();
        }

        if (clearCamera)
        {
            FindObjectOfType<CameraTrackDesktop>().ClearTrack();
        }
    }
}
