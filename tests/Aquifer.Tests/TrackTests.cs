using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aquifer.BelvoLio;
using Aquifer.BelvoLio.Poser;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.DataSerialization;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static Scenes;
using static TestScene;

// The body animation track and face (speech) clips, in the editor of ToolboxTests.Open.
public class TrackTests : System.IDisposable
{
    // The project files and picked audio a test made stay out of the next test.
    public void Dispose() => ToolboxTests.CleanUp();

    static List<(string, float, float)> Clips(TimelineTrack track) => track.TrackObjects.Select(t => t.Data)
        .Select(d => (((AnimationData)d.obj).animationName, (float)System.Math.Round(d.startTime, 2), (float)System.Math.Round(d.stopTime, 2)))
        .OrderBy(c => c.Item2).ToList();

    // ---- body track ----

    [Fact]
    public void BodyClipsArePlacedPastOverlapsDeletedAndSavedByTheirIndex()
    {
        StandInEngine.Reset();
        var editor = ToolboxTests.Open();
        Character ava = editor.Loader.LoadedCharacters[0];
        BodyTrack body = ava.bodyTrack;
        AnimationData wave = ava.AnimData[1], shrug = ava.AnimData[2];

        var errors = Watch(() =>
        {
            body.CreateTrackObject(wave, 2f, 4f);
            body.CreateTrackObject(shrug, 3f, 4.5f);   // starts inside Wave: moved to Wave's end, length kept
            editor.Timeline.SetPlayheadTime(20f);
            body.CreateTrackObjectDesktop(wave, ava);   // nothing selected: a new clip at the playhead
            StandInEngine.Frame();
        });
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        Assert.Equal(new[] { ("Wave", 2f, 4f), ("Shrug", 4f, 5.5f), ("Wave", 20f, 22f) }, Clips(body));

        // The selected clip goes with the delete button.
        TimelineTrack.SetSelectedTrackAndObject(body, body.TrackObjects.Single(t => t.Data.startTime == 20f));
        body.OnDeleteButtonClick();
        StandInEngine.Frame();
        Assert.Equal(2, body.TrackObjects.Count);

        var saved = SaveLoad.SaveFlowData("Body").allBodyTrackData.OrderBy(b => b.startTime).ToList();
        Assert.Equal(new[] { (0, 2f, 4f, 1), (0, 4f, 5.5f, 2) }, saved.Select(b => (b.characterIndex, b.startTime, (float)System.Math.Round(b.stopTime, 2), b.animIndex)));

        // Loading takes the clip by its index; an index the character lacks falls back to its first animation.
        body.ClearTrack();
        body.LoadTrackData(saved[1]);
        body.LoadTrackData(new SerializableBodyTrackData { characterIndex = 0, startTime = 8f, stopTime = 9f, animIndex = 7, smartPoseBlackboard = new List<SerializableBlackboardEntry>() });
        Assert.Equal(new[] { ("Shrug", 4f, 5.5f), ("Idle", 8f, 9f) }, Clips(body));
    }

    // A smart animation "Point": one pose whose subpose (part 0) the blackboard key "Hand" picks from Rest and Raised;
    // each subpose holds the hips at its own offset.
    static AnimationData SmartPoint(out Subpose raised)
    {
        Subpose Sub(string name, float x)
        {
            var sub = ScriptableObject.CreateInstance<Subpose>();
            sub.name = sub.DisplayName = name;
            sub.SubposeHash = AssetHash.Create(System.Text.Encoding.UTF8.GetBytes(name));
            sub.Clip = new AnimationClip { name = name };
            sub.Clip.SetCurve("Hips", typeof(Transform), "localPosition.x", AnimationCurve.Linear(0, x, 1, x));
            return sub;
        }
        var rest = Sub("Rest", 0f);
        raised = Sub("Raised", 0.3f);
        var pose = ScriptableObject.CreateInstance<Aquifer.BelvoLio.Poser.Pose>();
        pose.DisplayName = "Point";
        pose.Subposes = new[] { rest };
        var options = ScriptableObject.CreateInstance<BlackboardObjectSet>();
        options.ObjectOptions = new List<Object> { rest, raised };
        var smart = ScriptableObject.CreateInstance<SmartAnimation>();
        smart.Blackboard = new PoserBlackboard();
        smart.Blackboard.AddKey("Hand", PoserBlackboard.ValueKind.Subpose);
        smart.Blackboard.SetObjectOptions("Hand", options);
        smart.Span = new SmartAnimationDataSpan
        {
            Mode = SmartAnimationDataSpan.DataMode.PoseSource, Pose = pose, BaseDuration = 1f,
            SubposeOverrideKeys = new[] { new SubposeKeyMapping { SubposePart = 0, Key = "Hand" } },
        };
        var anim = ScriptableObject.CreateInstance<AnimationData>();
        anim.name = anim.animationName = "Point";
        anim.smartAnimation = smart;
        return anim;
    }

    [Fact]
    public void PickingASmartClipsSubposeResolvesItIntoThePosePlayedOverTheClipAndSavesItByHash()
    {
        StandInEngine.Reset();
        Subpose raised = null;
        var editor = ToolboxTests.Open(dress: kit => kit.presetFlowData[0].selectedCharacterLocations[0].character.characterPrefab
            .GetComponent<Character>().AnimData.Add(SmartPoint(out raised)));
        // The properties panel shows a selected body clip.
        Character ava = editor.Loader.LoadedCharacters[0];
        BodyTrack body = ava.bodyTrack;
        body.OnTrackObjectSelected.AddListener(SelectedTrackObjPropertiesPanel.Instance.BodyTrackObjectSelected);

        TrackObject clip = null;
        var errors = Watch(() =>
        {
            clip = body.CreateTrackObject(ava.AnimData[3], 2f, 6f);
            TimelineTrack.SetSelectedTrackAndObject(body, clip);
            var dropdown = Get<TMPro.TMP_Dropdown>(Object.FindObjectOfType<BlackboardWidgetSubposePicker>(), "dropdown");
            Assert.Equal(new[] { "Rest", "Raised" }, dropdown.options.Select(o => o.text));
            dropdown.value = 1;
            editor.Timeline.SetPlayheadTime(4f);
            StandInEngine.Frames(3);
        });
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        // The pose spans the clip's placed length and holds the picked subpose.
        var played = Assert.Single(((AnimationData)clip.Data.obj).smartAnimation.Poses);
        Assert.Equal((0f, 4f), played.Value);
        Assert.Same(raised, played.Key.Subposes.Single());
        Assert.Equal(0.3f, ava.transform.Find("Rig/Hips").localPosition.x, 2);

        // Saved by the subpose's hash; loading picks the same subpose again.
        var saved = SaveLoad.SaveFlowData("Smart").allBodyTrackData.Single();
        Assert.Equal(("Hand", raised.SubposeHash), (saved.smartPoseBlackboard.Single().Key, saved.smartPoseBlackboard.Single().ObjectRefHash));
        body.ClearTrack();
        body.LoadTrackData(saved);
        Assert.Same(raised, ((AnimationData)body.TrackObjects.Single().Data.obj).smartAnimation.Blackboard.GetObject<Subpose>("Hand"));
    }

    [Fact]
    public void ABodyClipKeepsTheSpeechPhrasesUnderItAsEmphasisTimesFromItsStart()
    {
        StandInEngine.Reset();
        var editor = OpenWithSpeech("Phrases.txt", out string txt);
        Character ava = editor.Loader.LoadedCharacters[0];
        // 4 s of speech, loud over 0.25-0.55 s and 0.95-1.25 s: phrases at 3.3-3.6 s and 4.0-4.3 s once placed at 3 s.
        var voice = AudioClip.Create("Phrases", 32000, 1, 8000, false);
        voice.SetData(Enumerable.Range(0, 32000).Select(i => (i >= 2000 && i < 4400) || (i >= 7600 && i < 10000) ? 0.8f : 0f).ToArray(), 0);
        var data = ScriptableObject.CreateInstance<FaceData>();
        (data.animationName, data.faceDataPath, data.audioVolume) = ("Phrases", txt, 1f);
        data.audioDataPath = SaveWave.Save("Phrases", voice, Path.Combine(Application.temporaryCachePath, "picked"));
        editor.Timeline.SetPlayheadTime(3f);
        var speech = (FaceData)ava.faceTrack.CreateTrackObjectDesktop(data, 4f, ava.name).Data.obj;
        Assert.True(StandInEngine.RunUntil(() => speech.sourceClip != null));

        // The clip starts inside the first phrase: that phrase counts from the clip's start.
        TrackObject wave = ava.bodyTrack.CreateTrackObject(ava.AnimData[1], 3.4f, 6f);
        var anim = (AnimationData)wave.Data.obj;
        ava.bodyTrack.SetEmphasisData(wave, anim);
        Assert.Equal(new[] { (0f, 0.2f), (0.6f, 0.9f) },
            anim.audioEmphasisPoints.Select(p => ((float)System.Math.Round(p.Key, 2), (float)System.Math.Round(p.Value, 2))).OrderBy(p => p.Item1));
    }

    // ---- face clips ----

    const string Speech = "jawOpen,0,0\njawOpen,0.8,0.5\njawOpen,0,1\nlocalRotation,Head,0,0,0,1,0\nlocalRotation,Head,0,0.1,0,0.995,1\n";

    // The editor of ToolboxTests.Open with the take recorder, and the Speech face text written in the save folder.
    static FlowMainScene OpenWithSpeech(string name, out string txt)
    {
        var editor = ToolboxTests.Open();
        Directory.CreateDirectory(Paths.GetSaveFolderPath());
        txt = Path.Combine(Paths.GetSaveFolderPath(), name);
        File.WriteAllText(txt, Speech);
        return editor;
    }

    [Fact]
    public void AFaceTextAndItsWavBecomeAClipWithCurvesAndAudioThatSavesTheTextInline()
    {
        StandInEngine.Reset();
        var editor = OpenWithSpeech("Hello.txt", out string txt);
        Character ava = editor.Loader.LoadedCharacters[0];
        FaceTrack face = ava.faceTrack;
        string wav = ToolboxTests.Wav("Hello.wav", 1f);
        var data = ScriptableObject.CreateInstance<FaceData>();
        (data.animationName, data.faceDataPath, data.audioDataPath, data.audioVolume) = ("Hello", txt, wav, 1f);

        TrackObject clip = null;
        var errors = Watch(() =>
        {
            editor.Timeline.SetPlayheadTime(3f);
            clip = face.CreateTrackObjectDesktop(data, 1f, ava.name);
            Assert.True(StandInEngine.RunUntil(() => ((FaceData)clip.Data.obj).audioClip != null));
        });
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        var made = (FaceData)clip.Data.obj;
        Assert.Equal(("Hello", 3f, 4f), (made.animationName, clip.Data.startTime, (float)System.Math.Round(clip.Data.stopTime, 2)));
        Assert.Contains(made.runtimeFaceAnimationData, r => r.animationCurve.length == 3 && r.animationCurve.Evaluate(0.5f) > 0.7f);
        Assert.Equal(1f, made.audioClip.length, 2);

        // The properties of the selected clip: its volume and whether the head may turn.
        TimelineTrack.SetSelectedTrackAndObject(face, clip);
        face.audioSlider.value = 0.3f;
        Assert.Equal((0.3f, 0.3f), (made.audioVolume, ava.voAudioSource.volume));
        face.enableHeadRotation.isOn = true;
        face.enableHeadRotation.isOn = false;
        Assert.True(made.suppressHeadRotations);

        // Saved with the face text inline; a project opened elsewhere rebuilds the file and the clip from it.
        var saved = SaveLoad.SaveFlowData("Face").allFaceTrackData.Single();
        Assert.Equal((Speech, 0.3f, true), (saved.faceTxt, saved.audioVolume, saved.suppressHeadRotations));
        File.Delete(txt);
        face.ClearTrack();
        face.LoadTrackData(saved);
        var loaded = (FaceData)face.TrackObjects.Single().Data.obj;
        Assert.Equal(Speech, File.ReadAllText(loaded.faceDataPath));
        Assert.Equal((3f, 0.3f), (face.TrackObjects.Single().Data.startTime, loaded.audioVolume));
        Assert.NotEmpty(loaded.runtimeFaceAnimationData);
    }

    [Fact]
    public void ARecordedTakeFillsItsClipAndRenamingTheToolboxItemRenamesItsClips()
    {
        StandInEngine.Reset();
        var editor = OpenWithSpeech("Recording-1700000000.txt", out string txt);
        var edit = ToolboxItemEdit.Instance;
        Character ava = editor.Loader.LoadedCharacters[0];
        FaceTrack face = ava.faceTrack;

        // A take starts as a clip at the playhead; the recorder then hands over its face text.
        face.GetRunTimeFaceData("", out _);   // (the recorder is looked up as the track first reads face data)
        typeof(FaceTrack).GetMethod("CreateTrackObject", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(float) }, null)
            .Invoke(face, new object[] { 0f });
        var take = face.TrackObjects.Single();
        face.AddFaceData(take, txt);
        var data = (FaceData)take.Data.obj;
        Assert.Equal(txt, data.faceDataPath);
        Assert.NotEmpty(data.runtimeFaceAnimationData);
        Assert.Equal((0f, 1f), (take.Data.startTime, (float)System.Math.Round(take.Data.stopTime, 2)));   // as long as its keys
        var item = Assert.Single(ToolboxSelectionPanel.Instance.faceToolboxItems);
        Assert.Equal(data.animationName, item.itemText.text);

        item.transform.Find("Rename").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();   // the item's rename opens the popup
        Assert.True(edit.editName.activeSelf);
        edit.nameInput.text = "Greeting";
        edit.editName.transform.Find("Save").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.Equal(("Greeting", "Greeting", "Greeting"), (item.itemText.text, item.data.animationName, data.animationName));
        Assert.Null(edit.curItem);
        Assert.False(edit.editName.activeSelf);
    }

    // ---- each character's looks, moods and auto-generated body clips; a narrow clip replaced ----

    [Fact]
    public void EachCharactersLooksMoodsAndAutoGeneratedBodyClipsGoToThatCharacter()
    {
        StandInEngine.Reset();
        var peekHash = AssetHash.Create(System.Text.Encoding.UTF8.GetBytes("PeekLeft"));
        var editor = TestKit.LoadFlow(secondCharacter: "Milo", dress: kit =>
        {
            var cast = kit.presetFlowData[0].selectedCharacterLocations;
            LookTrackData Look(string name, float seconds)
            {
                var look = ScriptableObject.CreateInstance<LookTrackData>();
                (look.name, look.displayName, look.clip, look.defaultTrackLength) = (name, name, new AnimationClip { name = name }, seconds);
                return look;
            }
            Mood Mood(string name, string face)
            {
                var mood = ScriptableObject.CreateInstance<Mood>();
                (mood.name, mood.Name, mood.BaseFace, mood.MoodFaces) = (name, name, new TextAsset(face), new List<TextAsset>());
                return mood;
            }
            var peek = Look("PeekLeft", 1.2f);
            peek.lookAnimHash = peekHash;
            cast[0].character.Looks.AddRange(new[] { peek, Look("Blink", 0.8f) });
            cast[0].character.Moods.Add(Mood("Cheerful", "mouthSmile_L,0.8,0\n"));
            cast[1].character.Moods = new List<Mood> { cast[1].character.defaultMood, Mood("Stormy", "jawOpen,0.6,0\n") };
        });
        Character ava = editor.Loader.LoadedCharacters[0], milo = editor.Loader.LoadedCharacters[1];

        ToolboxTests.Drop(editor, "Ava PeekLeft", ava.lookTrack, 1f);
        ToolboxTests.Drop(editor, "Ava Cheerful", ava.expressionTrack, 3f);
        Assert.Equal(new[] { ("PeekLeft", 1f, 2.2f) }, ToolboxTests.Clips(ava.lookTrack));
        Assert.Equal(peekHash, SaveLoad.SaveFlowData("Looks").allLookTrackData.Single().lookAnimHash);
        // A clip of 100 px or less (Blink, 80 px) hides its label; dropped on, it takes the item and its name.
        ToolboxTests.Drop(editor, "Ava Blink", ava.lookTrack, 4f);
        var errors = Watch(() => ToolboxTests.Drop(editor, "Ava PeekLeft", ava.lookTrack, 4.4f));
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        Assert.Equal(("PeekLeft", 4f, 4.8f), ToolboxTests.Clips(ava.lookTrack)[1]);
        Assert.Equal("PeekLeft", ava.lookTrack.TrackObjects.Single(t => t.Data.startTime == 4f).labelContainer.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text);
        Assert.Contains(("Cheerful", 3f, 8f), ToolboxTests.Clips(ava.expressionTrack));
        editor.Timeline.SetPlayheadTime(4f);
        StandInEngine.Frame();
        Assert.True(ava.Renderer.GetBlendShapeWeight(ava.Renderer.sharedMesh.GetBlendShapeIndex("mouthSmile_L")) > 0f);

        milo.bodyTrack.CreateTrackObject(milo.AnimData[0], 5f, 7f);
        editor.Timeline.transform.Find("FillGaps").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.Contains(milo.bodyTrack.TrackObjects, t => t.Data.stopTime <= 5f);
        Get<UnityEngine.UI.Button>(milo.bodyTrack, "reseedButton").onClick.Invoke();
        Assert.NotEmpty(milo.bodyTrack.TrackObjects);
        Assert.Empty(ava.bodyTrack.TrackObjects);
        // Milo's face reseed leaves Ava's face clip as it is.
        var take = ScriptableObject.CreateInstance<FaceData>();
        (take.animationName, take.audioDataPath, take.faceDataPath) = ("Hello", ToolboxTests.Wav("Hello.wav", 1f), Path.Combine(Application.temporaryCachePath, "Hello.txt"));
        take.sourceAudioDataPath = take.audioDataPath;   // (as a recorded or wizard take has it)
        File.WriteAllText(take.faceDataPath, "jawOpen,0.5,0\n");
        TrackObject said = ava.faceTrack.CreateTrackObjectDesktop(take, 1f, ava.name);
        Assert.True(StandInEngine.RunUntil(() => ((FaceData)said.Data.obj).audioClip != null));
        Get<UnityEngine.UI.Button>(milo.faceTrack, "reseedButton").onClick.Invoke();
        StandInEngine.Frame();
        Assert.Same(said, Assert.Single(ava.faceTrack.TrackObjects));
        // Generating every track (no mood passed) gives each character an expression clip of its default mood.
        editor.Timeline.transform.Find("GenerateTracks").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        StandInEngine.Frame();
        Assert.Equal(("Calm", 0f, 5f), Assert.Single(ToolboxTests.Clips(milo.expressionTrack)));
        Assert.Equal("Calm", ((ExpressionData)Assert.Single(milo.expressionTrackData).obj).moodName);
    }

    // ---- clicking a clip ----

    // A press and release on a clip's slider selects it (the editor's cursor controller above it pauses meanwhile);
    // a press and drag that follows moves it, its length kept.
    [Fact]
    public void ClickingAClipSelectsItAndDraggingItThenMovesIt()
    {
        StandInEngine.Reset();
        var editor = ToolboxTests.Open();
        BodyTrack body = editor.Loader.LoadedCharacters[0].bodyTrack;
        TrackObject clip = body.CreateTrackObject(editor.Loader.LoadedCharacters[0].AnimData[1], 2f, 4f);
        body.DeSelectAll();
        StandInEngine.Frame();
        Vector2 at = RectTransformUtility.WorldToScreenPoint(editor.Timeline.uiCam, clip.transform.position);
        PointerEventData Pointer(float dx) => new PointerEventData(EventSystem.current) { position = at + new Vector2(dx, 0) };

        var errors = Watch(() =>
        {
            clip.Slider.OnPointerDown(Pointer(0));
            clip.Slider.OnPointerUp(Pointer(0));
            Assert.Equal(new[] { clip }, TimelineTrack.selectedTrackObjects);
            clip.Slider.OnPointerDown(Pointer(0));
            clip.Slider.OnDrag(Pointer(0));
            clip.Slider.OnDrag(Pointer(100));
            clip.Slider.OnPointerUp(Pointer(100));
            StandInEngine.Frame();
        });
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        Assert.True(clip.Data.startTime > 3f, "the clip moved right");
        Assert.Equal(2f, clip.Data.stopTime - clip.Data.startTime, 3);
    }
}
