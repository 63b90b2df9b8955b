/*
 * Tests for the flow editor's timeline tracks. Each test first calls StandInEngine.Reset, then
 * loads the editor through TestKit.LoadFlow, with an optional tweak that edits the kit before the
 * editor reads it. It drives tracks, panels and buttons directly and advances frames with
 * StandInEngine.Frame so deferred work runs before the asserts. Checks cover both the live track
 * data and the object SaveLoad.SaveFlowData returns. Watch from TestScene wraps the steps that
 * could log errors, and its list must be empty, with the messages joined into the failure text.
 * Small helpers build moods, looks and WAV files in memory, so no asset files are needed.
 */
using System.Collections.Generic;
using System.Linq;
using Aquifer.DataSerialization;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using UnityEngine;
using Xunit;
using static Scenes;
using static TestScene;

// The timeline's tracks: mood and emote, look, camera, audio, clip edits,
// balloon text, fill gaps and regenerate.
public class TimelineTests
{
    // TestKit.LoadFlow, with the kit changed before the editor loads it (a second mood, an emote, a look...).
    internal static FlowMainScene Load(System.Action<StudioKitData> tweak = null) => TestKit.LoadFlow(dress: tweak);

    /// <summary>
    /// Used only inside kit tweaks, which run before the editor loads. Changes made here therefore
    /// reach the loaded character's moods and emotes.
    /// </summary>
    static CharacterData Ava(StudioKitData kit) => kit.presetFlowData[0].selectedCharacterLocations[0].character;

    /// <summary>
    /// Appends an in-memory mood to the kit character's mood list and returns it. A test that needs
    /// a second mood beside the default can then place it by name.
    /// </summary>
    internal static Mood AddMood(StudioKitData kit, string name)
    {
        var mood = ScriptableObject.CreateInstance<Mood>();
        // The name is written to both the Unity object name and the mood's own Name field, so
        // lookups by either field find it.
        mood.name = mood.Name = name;
        // The hash is built from the UTF-8 bytes of the name, so each differently named mood gets
        // its own byte input.
        mood.MoodHash = Aquifer.BelvoLio.AssetHash.Create(System.Text.Encoding.UTF8.GetBytes(name));
        // The face asset is named after the mood plus "Face". For a mood named "Happy" that gives
        // "HappyFace", which the first test expects as the saved snippet's faceName.
        mood.BaseFace = new TextAsset("mouthSmile_L,0.8,0\n") { name = name + "Face" };
        mood.MoodFaces = new List<TextAsset>();
        Ava(kit).Moods.Add(mood);
        return mood;
    }

    // ---- mood and emote track ----

    [Fact]
    public void AMoodClipIsSavedWithItsNameTimesAndSnippetsBesideTheHiddenDefaultExpression()
    {
        // Reset has to come before Load so that tracks, saves and singletons from an earlier test
        // are gone.
        StandInEngine.Reset();
        var editor = Load(kit => AddMood(kit, "Happy"));
        Character ava = editor.Loader.LoadedCharacters[0];
        float length = editor.Timeline.TimelineLength;
        TrackObject clip = null;
        // The times passed in are fractions of the timeline, as the asserts below show. With a
        // 30-second timeline, 0.1 and 0.4 would give a clip from 3 s to 12 s.
        var errors = Watch(() => { clip = ava.expressionTrack.CreateTrackObject("Happy", 0.1f, 0.4f); StandInEngine.Frame(); });

        Assert.True(errors.Count == 0, string.Join("\n", errors));
        // Assert.Single proves that creating the clip adds exactly one entry to the character's
        // expression data.
        FlowTrackData data = Assert.Single(ava.expressionTrackData);
        Assert.Equal(0.1f * length, data.startTime, 3);
        Assert.Equal(0.4f * length, data.stopTime, 3);
        var saved = SaveLoad.SaveFlowData("Moods");
        // Only the placed clip is in allExpressionTrackData, because the hidden default expression
        // is saved apart in defaultExpressionData.
        var mood = Assert.Single(saved.allExpressionTrackData);
        Assert.Equal("Happy", mood.moodName);
        Assert.Equal(0.1f * length, mood.startTime, 3);
        Assert.Equal("HappyFace", Assert.Single(mood.layerSnippets).faceName);
        // "Calm" is the default mood of the kit's character. It is saved as its own entry even
        // though no clip of it was placed.
        Assert.Equal("Calm", Assert.Single(saved.defaultExpressionData).moodName);
        // A character with no moods, so no default mood, still loads the saved clip.
        var bare = ScriptableObject.CreateInstance<CharacterData>();
        bare.Moods = new List<Mood>();
        bare.Emotes = new List<EmoteData>();
        // Loading the saved entry against a character with empty mood and emote lists must not log
        // an error. Such a character has no default mood to fall back on.
        errors = Watch(() => { ava.expressionTrack.LoadTrackData(mood, bare); StandInEngine.Frame(); });
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        // Two entries: the clip placed at the start of the test and the one just loaded from its
        // save.
        Assert.Equal(2, ava.expressionTrackData.Count);
    }

    [Fact]
    public void AnEmoteClipWithoutLoopEventsKeepsItsLengthAndIsSavedByItsHash()
    {
        StandInEngine.Reset();
        EmoteData wave = null, bow = null;
        var editor = Load(kit =>
        {
            wave = ScriptableObject.CreateInstance<EmoteData>();
            wave.name = wave.DisplayName = "Wave";
            // The two emotes get different byte inputs so their hashes differ, and the later
            // lookup by hash can tell Bow's saved entry from Wave's.
            wave.EmoteHash = Aquifer.BelvoLio.AssetHash.Create(new byte[] { 1, 2, 3 });
            // Wave has only a face animation and Bow only a body animation, so both
            // single-animation shapes are covered.
            wave.FaceAnimation = new AnimationClip { name = "WaveFace" };
            Ava(kit).Emotes.Add(wave);
            bow = ScriptableObject.CreateInstance<EmoteData>();
            bow.name = bow.DisplayName = "Bow";
            bow.BodyAnimation = new AnimationClip { name = "BowBody" };
            bow.EmoteHash = Aquifer.BelvoLio.AssetHash.Create(new byte[] { 4, 5, 6 });
            Ava(kit).Emotes.Add(bow);
        });
        Character ava = editor.Loader.LoadedCharacters[0];
        TrackObject clip = null;
        // The clip is made from the emote asset itself, placed at fractions 0.2 to 0.5 of the
        // timeline.
        var errors = Watch(() => { clip = ava.expressionTrack.CreateTrackObjectEmote(null, wave, 0.2f, 0.5f); StandInEngine.Frame(); });

        Assert.True(errors.Count == 0, string.Join("\n", errors));
        FlowTrackData data = Assert.Single(ava.emoteTrackData);
        Assert.Equal("Wave", ((EmoteData)data.obj).DisplayName);
        // Without LoopStart/LoopEnd events the clip is fixed: its handles are gone.
        Assert.Null(clip.Slider.LowHandleRect);
        // The emote is saved among the expression entries and is identified by its hash rather
        // than by its name.
        var saved = SaveLoad.SaveFlowData("Emotes").allExpressionTrackData.Single();
        Assert.Equal(wave.EmoteHash, saved.emoteHash);
        Assert.Equal(data.startTime, saved.startTime);
        // An emote with only a body animation is added as a fixed clip too.
        errors = Watch(() => { clip = ava.expressionTrack.CreateTrackObjectEmote(null, bow, 0.6f, 0.8f); StandInEngine.Frame(); });
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        Assert.Equal("Bow", ((EmoteData)ava.emoteTrackData[1].obj).DisplayName);
        Assert.Null(clip.Slider.LowHandleRect);
        // Loaded from the save, it comes back as a fixed emote clip too.
        var savedBow = JsonUtility.FromJson<SerializableExpressionTrackData>(JsonUtility.ToJson(
            SaveLoad.SaveFlowData("Emotes").allExpressionTrackData.Single(d => d.emoteHash.Equals(bow.EmoteHash))));
        // Loading uses the timeline's character data for the first location, so the emote must be
        // found there by its hash.
        errors = Watch(() => { ava.expressionTrack.LoadTrackData(savedBow, editor.Timeline.CharacterLocations[0].character); StandInEngine.Frame(); });
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        // Two Bow clips now exist: the one placed earlier and its reloaded copy.
        Assert.Equal(2, ava.emoteTrackData.Count(d => ((EmoteData)d.obj).DisplayName == "Bow"));
    }

    [Fact]
    public void MoodTimesTypedInThePropertiesAreClampedToTheClip()
    {
        StandInEngine.Reset();
        var editor = Load(kit => AddMood(kit, "Happy"));
        Character ava = editor.Loader.LoadedCharacters[0];
        float length = editor.Timeline.TimelineLength;
        // The clip spans 0.2 to 0.6 of the timeline, so typed times are checked against those
        // bounds.
        TrackObject clip = ava.expressionTrack.CreateTrackObject("Happy", 0.2f, 0.6f);
        // The properties panel is created and pointed at the clip before wiring, so its fields act
        // on that clip.
        var props = Add<MoodProperties>("MoodProperties");
        props.trackObj = clip;
        Scenes.Wire(props);

        props.SetLowValue((0.1f * length).ToString());   // before the clip's start: kept at the start
        props.SetHighValue((0.5f * length).ToString());  // inside: taken
        StandInEngine.Frame();

        Assert.Equal(0.2f * length, clip.Data.startTime, 3);
        Assert.Equal(0.5f * length, clip.Data.stopTime, 3);
        // The times are captured as a tuple so one comparison shows that both invalid inputs left
        // both ends untouched.
        var times = (clip.Data.startTime, clip.Data.stopTime);
        props.SetLowValue("");   // a cleared field changes nothing
        props.SetHighValue("x");
        StandInEngine.Frame();
        Assert.Equal(times, (clip.Data.startTime, clip.Data.stopTime));
        props.DeleteMood();
        StandInEngine.Frame();
        // DeleteMood destroys the panel. Unity's overloaded == reports a destroyed object as null,
        // which Assert.Null would not see.
        Assert.True(props == null);
    }

    // ---- look track ----

    [Fact]
    public void ALookPickedWithTheLookClipSelectedReplacesItsDataElseANewClipIsMade()
    {
        StandInEngine.Reset();
        // Builds a look asset with a 2-second default length. A new clip made without explicit
        // times would be expected to use that length.
        LookTrackData Look(string name)
        {
            var look = ScriptableObject.CreateInstance<LookTrackData>();
            look.name = look.displayName = name;
            look.clip = new AnimationClip { name = name };
            look.defaultTrackLength = 2f;
            return look;
        }
        var editor = Load();
        Character ava = editor.Loader.LoadedCharacters[0];
        float length = editor.Timeline.TimelineLength;

        // Explicit times of 1 s to 3 s. The new clip is left selected, which makes the next call
        // replace it.
        TrackObject first = ava.lookTrack.CreateOrReplaceTrackObject(Look("Left"), ava, 1f, 3f);
        StandInEngine.Frame();
        TrackObject replaced = ava.lookTrack.CreateOrReplaceTrackObject(Look("Right"), ava);
        StandInEngine.Frame();

        // Assert.Same shows the selected clip object was reused. The asserts after it show it kept
        // the 1–3 s span instead of taking the new look's default length.
        Assert.Same(first, replaced);
        FlowTrackData data = Assert.Single(ava.lookTrackData);
        Assert.Equal("Right", ((LookTrackData)data.obj).displayName);
        Assert.Equal(1f, data.startTime, 3);
        Assert.Equal(3f, data.stopTime, 3);
        Assert.Equal("Right", SaveLoad.SaveFlowData("Looks").allLookTrackData.Single().displayName);

        // With nothing selected a new clip is made at the playhead.
        ava.lookTrack.DeSelectAll();
        // With nothing selected, the next look is placed at the playhead, here at 5 s.
        editor.Timeline.SetPlayheadTime(5f);
        ava.lookTrack.CreateOrReplaceTrackObject(Look("Up"), ava);
        StandInEngine.Frame();
        // The order shows the new clip is appended after the replaced one.
        Assert.Equal(new[] { "Right", "Up" }, ava.lookTrackData.Select(d => ((LookTrackData)d.obj).displayName));
        Assert.Equal(5f, ava.lookTrackData[1].startTime, 3);
    }

    // ---- camera track ----

    [Fact]
    public void ACameraShotSelectedInThePropertiesTogglesDepthOfFieldAndNeckLock()
    {
        StandInEngine.Reset();
        var editor = Load();
        Character ava = editor.Loader.LoadedCharacters[0];
        // The cast exposes AddCameraTrackData, which the plain camera track reference does not
        // offer.
        var cameraTrack = (CameraTrackBase)editor.Timeline.cameraTrack;
        TrackObject shot = cameraTrack.AddCameraTrackData(Vector2.zero, 0f, 4f);
        StandInEngine.Frame();
        // A new shot takes the kit's "Front" camera.
        Assert.Equal("Front", ((CameraData)Assert.Single(editor.Timeline.CamData).obj).cameraName);

        var panel = Aquifer.BelvoLio.Studio.UI.SelectedTrackObjPropertiesPanel.Instance;
        var errors = Watch(() =>
        {
            // Selecting the shot fills the panel with its settings. The frame lets that happen
            // before the toggle and dropdown are changed, so the changes apply to this shot.
            TimelineTrack.SetSelectedTrackObject(shot);
            StandInEngine.Frame();
            Get<UnityEngine.UI.Toggle>(panel, "depthOfFieldToggle").isOn = true;
            var neckLock = Get<Transform>(panel, "eyeLockContainer").GetComponentInChildren<TMPro.TMP_Dropdown>();
            neckLock.value = 4; // "Stage Left"
            StandInEngine.Frame();
        });

        Assert.True(errors.Count == 0, string.Join("\n", errors));
        var cam = (CameraData)shot.Data.obj;
        Assert.True(cam.DepthOfField);
        // Besides the shot's flag, the scene's post-processing Volume must have its DepthOfField
        // override switched on.
        Assert.True(Object.FindObjectOfType<UnityEngine.Rendering.Volume>().profile.components.OfType<UnityEngine.Rendering.Universal.DepthOfField>().Single().active);
        // Dropdown option 4 is stored as NarrowStageLeft in the shot's eye-lock entry for Ava.
        Assert.Equal(EyeLockLocation.NarrowStageLeft, cam.CharacterEyeLock.Single(e => e.characterName == "Ava").target);
        var saved = SaveLoad.SaveFlowData("Shots").allCameraTrackData.Single();
        Assert.True(saved.DepthOfField);
        Assert.Equal(0, saved.characterPresetIndex);
    }

    // The placeholder kit as served: its mood's camera tag is its one spot's, and the tags' names are looked up.
    [Fact]
    public void TheCameraTracksReseedRegeneratesItsShotsForTheFirstCharacter()
    {
        StandInEngine.Reset();
        var editor = Load();
        var cameraTrack = (CameraTrackBase)editor.Timeline.cameraTrack;
        TrackObject shot = cameraTrack.AddCameraTrackData(Vector2.zero, 0f, 4f);
        StandInEngine.Frame();
        // Every log message is collected, not only errors, because the check searches message text
        // for "Infinite loop" as well as "Exception".
        var logs = new List<string>();
        Application.LogCallback log = (message, trace, type) => logs.Add(message);
        Application.logMessageReceived += log;

        // The reseed button is pressed by invoking its onClick listeners directly.
        Get<UnityEngine.UI.Button>(cameraTrack, "reseedButton").onClick.Invoke();
        StandInEngine.Frame();

        Application.logMessageReceived -= log;
        Assert.DoesNotContain(logs, m => m.Contains("Exception") || m.Contains("Infinite loop"));
        FlowTrackData reseeded = Assert.Single(editor.Timeline.CamData);   // the one spot, for the scene's four seconds
        // Reseeding replaces the shot's data with a new object rather than editing the old one.
        Assert.NotSame(shot.Data, reseeded);
        // Times are rounded to two decimals so small float error from regenerating the shot does
        // not fail the check.
        Assert.Equal((0f, 4f), ((float)System.Math.Round(reseeded.startTime, 2), (float)System.Math.Round(reseeded.stopTime, 2)));
    }

    [Fact]
    public void PickingAnAspectSetsTheMovieCameraTextureAndTheSavedAspect()
    {
        StandInEngine.Reset();
        var editor = Load();
        var picker = Get<Aquifer.BelvoLio.Studio.UI.AspectPickerDisplay>(editor.Cameras, "aspectPicker");

        // The options backer's alpha and interactable state show whether the aspect choices are
        // open.
        var options = Get<CanvasGroup>(picker, "OptionsBacker");
        void Pick(int option)
        {
            // The options fade in over frames, so the wait on alpha reaching 1 must pass before an
            // option can be clicked.
            picker.transform.Find("Aspect").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();   // shows the options
            Assert.True(StandInEngine.RunUntil(() => options.alpha == 1f) && options.interactable);
            options.GetComponentsInChildren<UnityEngine.UI.Button>()[option].onClick.Invoke();
            Assert.False(options.interactable);   // picking hides them
        }
        // Option 1 is 9:16. The movie camera's render texture becomes 1080 by 1920, and LoadedData
        // records the aspect at once, without a save.
        Pick(1);

        Assert.Equal("9:16", SaveLoad.LoadedData.cameraAspect);
        Assert.Equal(1080, editor.Cameras.movieCamera.targetTexture.width);
        Assert.Equal(1920, editor.Cameras.movieCamera.targetTexture.height);
        Pick(2);
        // Option 2 is saved as "Square".
        Assert.Equal("Square", SaveLoad.SaveFlowData("Aspect").cameraAspect);
        // The stage view shows the overview camera, the movie view the shot.
        editor.Cameras.SetStageView();
        Assert.True(Get<Camera>(editor.Cameras, "stageCamera").enabled);
        editor.Cameras.SetMovieView();
        Assert.False(Get<Camera>(editor.Cameras, "stageCamera").enabled);
    }

    // ---- audio track ----

    static string Wav(string path, float seconds)
    {
        // Writes a 16-bit mono PCM WAV at 8000 Hz. For 1.5 s, n is 12000 samples, the data chunk
        // holds 24000 bytes and the RIFF size field is 24036.
        const int rate = 8000;
        int n = (int)(rate * seconds);
        using (var w = new System.IO.BinaryWriter(System.IO.File.Create(path)))
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk fields in order: chunk size 16, format 1 (PCM), 1 channel, the sample
            // rate, the byte rate (rate × 2), block align 2 and 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            // A sine tone of amplitude 8000 fills every sample, so the file is not silent.
            for (int i = 0; i < n; i++) w.Write((short)(8000 * System.Math.Sin(i * 0.1)));
        }
        return path;
    }

    [Fact]
    public void ImportingAudioCopiesTheFileIntoTheSaveFolderAndAddsAClipWithAWaveform()
    {
        StandInEngine.Reset();
        var editor = Load();
        string source = Wav(System.IO.Path.Combine(StandInEngine.PathUnder("imports"), "Theme.wav"), 1.5f);
        // Queues the path the file browser returns on its next open, so ImportAudio gets this file
        // without a dialog.
        SFB.StandaloneFileBrowser.NextPick = new[] { source };
        var audio = editor.Timeline.audioTrack;

        bool added = false;
        var errors = Watch(() =>
        {
            audio.ImportAudio();
            // Loading the clip and building its waveform take frames, so the test waits for both
            // before it checks anything.
            added = StandInEngine.RunUntil(() => editor.Timeline.AudioData.Count == 1 && ((AudioData)editor.Timeline.AudioData[0].obj).audioWaveform != null);
        });

        Assert.True(errors.Count == 0, string.Join("\n", errors));
        Assert.True(added);
        var clip = (AudioData)editor.Timeline.AudioData[0].obj;
        // The import copies the file into the save folder under its own name, and the clip then
        // points at the copy, not at the source.
        string copy = System.IO.Path.Combine(Aquifer.DataSerialization.Paths.GetSaveFolderPath(), "Theme.wav");
        Assert.True(System.IO.File.Exists(copy));
        Assert.Equal(copy, clip.audioDataPath);
        Assert.Equal(1.5f, clip.audioClip.length, 2);
        Assert.Equal(copy, SaveLoad.SaveFlowData("Audio").allAudioTrackData.Single().audioDataPath);
        // A muted track saves no audio.
        audio.muteButtonImage.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.Empty(SaveLoad.SaveFlowData("Audio").allAudioTrackData);
    }

    [Fact]
    public void ACancelledAudioPickAddsNothing()
    {
        StandInEngine.Reset();
        var editor = Load();
        // No pick is queued here, so the import gets no file. The frames give any deferred work
        // time to run before the check.
        editor.Timeline.audioTrack.ImportAudio();
        StandInEngine.Frames(3);
        Assert.Empty(editor.Timeline.AudioData);
    }

    // ---- clip edits ----

    static Aquifer.BelvoLio.Studio.UI.SelectedTrackObjPropertiesPanel Panel => Aquifer.BelvoLio.Studio.UI.SelectedTrackObjPropertiesPanel.Instance;

    [Fact]
    public void TypedTimesMoveTheSelectedClipAndStopAtItsNeighbour()
    {
        StandInEngine.Reset();
        var editor = Load();
        Character ava = editor.Loader.LoadedCharacters[0];
        float length = editor.Timeline.TimelineLength;
        // Two body clips at 0–2 s and 4–6 s leave a gap for the typed times to move into.
        TrackObject first = ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 0f, 2f);
        TrackObject second = ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 4f, 6f);
        TimelineTrack.SetSelectedTrackObject(second);
        // Types a time into the panel's start or stop field and leaves it.
        void Type(string field, string time)
        {
            // Setting the text and invoking onEndEdit acts as typing into the field and leaving
            // it.
            var input = Get<TMPro.TMP_InputField>(Panel, field);
            input.text = time;
            input.onEndEdit.Invoke(input.text);
        }

        Type("lowValueInput", "3");
        Assert.Equal(3f, second.Data.startTime, 3);
        // The slider stores the start as a fraction of the timeline, 3 divided by the length.
        Assert.Equal(3f / length, second.Slider.LowValue, 4);
        Type("lowValueInput", "1");   // into the first clip: stops at its end
        // Typing 1 would overlap the first clip, which ends at 2, so the start stops at 2.
        Assert.Equal(2f, second.Data.startTime, 3);

        TimelineTrack.SetSelectedTrackObject(first);
        Type("highValueInput", "5");  // past the second clip's start: stops there
        Assert.Equal(2f, first.Data.stopTime, 3);
        StandInEngine.Frame();
        // After a frame the track data still starts at 0 and 2, so the clamped edits were kept.
        Assert.Equal(new[] { 0f, 2f }, ava.bodyTrackData.Select(d => d.startTime));
    }

    [Fact]
    public void DeleteAndBackspaceRemoveTheSelectedClipsAndShiftSelectsMore()
    {
        StandInEngine.Reset();
        var editor = Load();
        Character ava = editor.Loader.LoadedCharacters[0];
        TrackObject a = ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 0f, 2f);
        TrackObject b = ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 3f, 5f);
        TrackObject c = ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 6f, 8f);
        StandInEngine.Frame();

        TimelineTrack.SetSelectedTrackObject(a);
        // Delete removes the selected clip, here the one at 0–2 s.
        Input.PressKey(KeyCode.Delete);
        StandInEngine.Frame();
        Assert.Equal(new[] { 3f, 6f }, ava.bodyTrackData.Select(d => d.startTime));

        // Shift is held across a frame so the input reads it as held, and the next selections add
        // to the selection instead of replacing it.
        Input.SetKey(KeyCode.LeftShift, true);
        StandInEngine.Frame();
        TimelineTrack.SetSelectedTrackObject(b);
        TimelineTrack.SetSelectedTrackObject(c);
        Input.SetKey(KeyCode.LeftShift, false);
        Assert.Equal(2, TimelineTrack.selectedTrackObjects.Count);
        Input.PressKey(KeyCode.Backspace);
        // Two frames let the removal of both selected clips finish before the check.
        StandInEngine.Frames(2);
        Assert.Empty(ava.bodyTrackData);
        Assert.Empty(SaveLoad.SaveFlowData("Deleted").allBodyTrackData);
    }

    [Fact]
    public void AShotDroppedOnAnotherGoesAfterItAndATooShortOneIsDeleted()
    {
        StandInEngine.Reset();
        var editor = Load();
        var cameraTrack = (CameraTrackBase)editor.Timeline.cameraTrack;
        float length = editor.Timeline.TimelineLength;
        TrackObject first = cameraTrack.AddCameraTrackData(Vector2.zero, 0f, 4f);
        // The second shot overlaps the first. The asserts show it is moved to start at the first's
        // end, keeping its 2-second length: 1–3 s becomes 4–6 s.
        TrackObject second = cameraTrack.AddCameraTrackData(Vector2.zero, 1f, 3f);
        // A 0.1-second shot is deleted. The == null check relies on Unity reporting a destroyed
        // object as null.
        TrackObject tiny = cameraTrack.AddCameraTrackData(Vector2.zero, 8f, 8.1f);
        StandInEngine.Frame();

        Assert.Equal(4f / length, second.Slider.LowValue, 4);
        Assert.Equal(6f / length, second.Slider.HighValue, 4);
        Assert.True(tiny == null);
        Assert.Equal(new[] { 0f, 4f }, editor.Timeline.CamData.Select(d => d.startTime));
        // A shot running past the timeline's end keeps its own span, and the timeline grows to a second past it.
        TrackObject late = cameraTrack.AddCameraTrackData(Vector2.zero, length - 1f, length + 2f);
        // The shot ends 2 s past the old end, and the timeline grows to 1 s beyond that, which is
        // the old length plus 3.
        Assert.Equal(length + 3f, editor.Timeline.TimelineLength, 3);
        Assert.Equal((length - 1f, length + 2f), ((float)System.Math.Round(late.Data.startTime, 2), (float)System.Math.Round(late.Data.stopTime, 2)));
    }

    [Fact]
    public void ANewTimelineLengthKeepsClipSecondsAndThePlayheadsDistanceFromTheEnd()
    {
        StandInEngine.Reset();
        var editor = Load();
        Character ava = editor.Loader.LoadedCharacters[0];
        var timeline = editor.Timeline;
        TrackObject clip = ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 2f, 4f);
        float length = timeline.TimelineLength;
        // The playhead sits 3 s before the end. After the timeline grows by 10 s it must still be
        // 3 s from the end, at the old length plus 7.
        timeline.SetPlayheadTime(length - 3f);

        timeline.SetTimelineLength(length + 10f);

        Assert.Equal(length + 7f, timeline.GetTime(), 3);
        // The clip's seconds stay the same, and only its slider fraction is recomputed against the
        // new length.
        Assert.Equal(2f / (length + 10f), clip.Slider.LowValue, 4);
        Assert.Equal(2f, clip.Data.startTime, 3);
        Assert.Equal(4f, clip.Data.stopTime, 3);
        // Snapping is on after load. Clicking the snap button turns it off.
        Assert.True(timeline.snapEnabled);
        Get<UnityEngine.UI.Image>(timeline, "snapToggle").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.False(timeline.snapEnabled);
    }

    // A character's track group closed with its toggle hides its tracks' names and takes no new clips; opened, it does.
    [Fact]
    public void AClosedCharacterTrackGroupTakesNoClipsUntilOpened()
    {
        StandInEngine.Reset();
        var editor = Load();
        Character ava = editor.Loader.LoadedCharacters[0];
        var group = UnityEngine.Object.FindObjectOfType<CharacterTracksController>();
        var open = group.transform.Find("Open").GetComponent<UnityEngine.UI.Toggle>();

        // Setting isOn fires the toggle's listeners, so the group closes without a click.
        open.isOn = false;
        Assert.False(ava.bodyTrack.transform.Find("Label").GetComponent<UnityEngine.UI.Text>().enabled);
        // A closed group's track returns null from CreateTrackObject instead of a clip.
        Assert.Null(ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 0f, 2f));
        open.isOn = true;
        Assert.NotNull(ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 0f, 2f));
    }

    // ---- balloon text ----

    // The app's balloon text writer (the start registers it with its scenes), on a flow that spawns the word or not.
    static FlowMainScene LoadWithBalloon(bool spawn, string savePath = "", string saveId = "")
    {
        // Registers the app's resources, including the balloon text writer, before the flow loads.
        FlowMainScene.RegisterResources();
        // The reopen test passes the path and id of a save so that flow is loaded from it.
        return TestKit.LoadFlow(savePath, saveId, dress: kit =>
        {
            var flow = kit.presetFlowData[0];
            flow.shouldSpawnBalloonText = spawn;
            // The spawn location is checked later against the loader's position.
            flow.BalloonSpawnLocation = new Vector3(0, 2, 1);
        });
    }

    // Types the word into the toolbox's balloon text field.
    static void TypeBalloonText(string text)
    {
        // The named member is the text inside the input field, so the field itself is taken from
        // its parent.
        var field = Get<TMPro.TMP_Text>(Aquifer.BelvoLio.Studio.UI.ToolboxSelectionPanel.Instance, "balloonTextInput").transform.parent.GetComponent<TMPro.TMP_InputField>();
        field.text = text;
        field.onEndEdit.Invoke(text);
    }

    [Fact]
    public void BalloonTextSpawnsTheWordAndItsOptionsAreSaved()
    {
        StandInEngine.Reset();
        var editor = LoadWithBalloon(true);

        var errors = Watch(() =>
        {
            TypeBalloonText("HI YOU");
            // Turning on the options toggle opens the balloon options group, which is checked to
            // be active afterwards.
            Get<UnityEngine.UI.Toggle>(Panel, "optionsToggle").isOn = true;
            Panel.scaleSlider.value = 0.5f;
            Panel.popToggle.isOn = false;
            Panel.fallingLettersToggle.isOn = true;
            Panel.floatingWordToggle.isOn = true;
            Panel.fallSpeed.value = 0.2f;
            StandInEngine.Frame();
        });

        Assert.True(errors.Count == 0, string.Join("\n", errors));
        Assert.True(Get<CanvasGroup>(Panel, "balloonTextCanvasGroup").gameObject.activeSelf);
        var loader = Aquifer.BelvoLio.Studio.UI.BalloonTextLoader.Instance;
        Assert.NotNull(loader);
        Assert.Equal(new Vector3(0, 2, 1), loader.transform.position);
        // Each letter becomes a child named after it, and the space is skipped, so "HI YOU" gives
        // five children.
        Assert.Equal(new[] { "H", "I", "Y", "O", "U" }, loader.transform.Cast<Transform>().Select(t => t.name));
        Assert.Equal(Vector3.one * 0.5f, loader.transform.localScale);
        Assert.False(loader.pop);
        // The tuple covers falling letters, floating word, floating letters, falling word and fall
        // speed, in that order.
        Assert.Equal((true, true, false, false, 0.2f), (loader.fallingLetters, loader.floatingWord, loader.floatingLetters, loader.fallingWord, loader.fallSpeed));
        var saved = SaveLoad.SaveFlowData("Balloon");
        Assert.Equal("HI YOU", saved.textBalloon);
        Assert.Equal(0.5f, saved.balloonScale);
        Assert.False(saved.pop);
    }

    [Fact]
    public void BalloonTextIsNotSpawnedWhenTheFlowHasNone()
    {
        StandInEngine.Reset();
        LoadWithBalloon(false);
        TypeBalloonText("HI");
        // With spawning off, no loader exists. The == null check also catches an object Unity has
        // destroyed.
        Assert.True(Aquifer.BelvoLio.Studio.UI.BalloonTextLoader.Instance == null);
        // The typed word is still kept on the toolbox even though nothing was spawned.
        Assert.Equal("HI", Aquifer.BelvoLio.Studio.UI.ToolboxSelectionPanel.Instance.balloonText);
    }

    // The word typed, saved from the toolbar and reopened from its save is spawned again with its scale.
    [Fact]
    public void ASavedBalloonTextIsSpawnedAgainWhenTheSaveIsReopened()
    {
        StandInEngine.Reset();
        var editor = LoadWithBalloon(true);
        TypeBalloonText("HEY");
        Panel.scaleSlider.value = 0.5f;
        editor.Save.onClick.Invoke();
        StandInEngine.Frame();
        // The path and id must be read before Reset clears the loaded data.
        string path = SaveLoad.lastSavePath, id = SaveLoad.LoadedData.id;
        StandInEngine.Reset();

        var errors = Watch(() => LoadWithBalloon(true, path, id));

        Assert.True(errors.Count == 0, string.Join("\n", errors));
        var loader = Aquifer.BelvoLio.Studio.UI.BalloonTextLoader.Instance;
        Assert.Equal(new[] { "H", "E", "Y" }, loader.transform.Cast<Transform>().Select(t => t.name));
        Assert.Equal(Vector3.one * 0.5f, loader.transform.localScale);
        // The save folder is deleted so later tests do not find this save.
        System.IO.Directory.Delete(System.IO.Path.GetDirectoryName(path), true);
    }

    // Playing pops the word (its pop time set through its slider) into FlowMain's confetti, one effect per letter;
    // stopping puts the word back.
    [Fact]
    public void PlayingPopsTheBalloonTextIntoConfettiAndStoppingPutsItBack()
    {
        StandInEngine.Reset();
        var editor = LoadWithBalloon(true);
        TypeBalloonText("HI");
        // A short pop time of 0.2 lets the pop happen within the 30 frames played below.
        Panel.popDurationSlider.value = 0.2f;
        var loader = Aquifer.BelvoLio.Studio.UI.BalloonTextLoader.Instance;

        var errors = Watch(() => { editor.Timeline.TogglePlay(); StandInEngine.Frames(30); });

        Assert.True(errors.Count == 0, string.Join("\n", errors));
        // One confetti effect per letter, so "HI" gives two.
        Assert.Equal(2, Aquifer.BelvoLio.Studio.UI.BalloonTextLoader.currentEffects.Count);
        // While popped, the word is hidden by shrinking it to zero scale.
        Assert.Equal(Vector3.zero, loader.transform.localScale);
        // Toggling play a second time stops playback, which clears the effects and restores the
        // word's scale.
        editor.Timeline.TogglePlay();
        StandInEngine.Frame();
        Assert.Empty(Aquifer.BelvoLio.Studio.UI.BalloonTextLoader.currentEffects);
        Assert.Equal(Vector3.one, loader.transform.localScale);
    }

    // ---- fill gaps and regenerate ----

    [Fact]
    public void FillGapsPutsBodyClipsBetweenTheExistingOnesAndTheSeedIsSaved()
    {
        StandInEngine.Reset();
        // The default mood is given animation tag 0 before load, so only animations tagged 0 can
        // be chosen to fill gaps.
        var editor = Load(kit => Ava(kit).defaultMood.animationTags = new List<int> { 0 });
        Character ava = editor.Loader.LoadedCharacters[0];
        // The loaded character's first animation is also tagged 0, which makes it a candidate
        // along with Nod.
        ava.AnimData[0].Tags = new List<int> { 0 };
        var nod = ScriptableObject.CreateInstance<AnimationData>();
        nod.name = nod.animationName = "Nod";
        nod.clip = new AnimationClip { name = "Nod" };
        nod.Tags = new List<int> { 0 };
        ava.AnimData.Add(nod);
        // Clips at 0–2 s and 6–8 s leave a 2–6 s gap to fill.
        ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 0f, 2f);
        ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 6f, 8f);
        StandInEngine.Frame();

        var errors = Watch(() => { editor.Timeline.transform.Find("FillGaps").GetComponent<UnityEngine.UI.Button>().onClick.Invoke(); StandInEngine.Frame(); });

        Assert.True(errors.Count == 0, string.Join("\n", errors));
        // At least one clip must lie wholly inside the 2–6 s gap.
        Assert.Contains(ava.bodyTrackData, d => d.startTime >= 2f && d.stopTime <= 6f);
        // The timeline's random seed is saved, so the fill's random choices are stored with the
        // flow.
        Assert.Equal(editor.Timeline.RandomHandle.Seed, SaveLoad.SaveFlowData("Filled").randomSeed);
    }
}
