using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.DataSerialization;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Scenes;
using static TestScene;

// The editor's toolbox, AI search and Quick Create, drag and drop onto the tracks, a face take dropped on its track.
public class ToolboxTests : System.IDisposable
{
    // The project files and picked audio a test made stay out of the next test.
    public void Dispose() => ToolboxTests.CleanUp();

    // A body clip that moves the hips sideways over its length.
    internal static AnimationData Anim(string name, float seconds, params string[] tags)
    {
        var anim = ScriptableObject.CreateInstance<AnimationData>();
        anim.name = anim.animationName = name;
        anim.clip = new AnimationClip { name = name };
        anim.clip.SetCurve("Hips", typeof(Transform), "localPosition.x", AnimationCurve.Linear(0, 0, seconds, 0.5f));
        anim.searchTags = tags.ToList();
        return anim;
    }

    // The editor with the kit's character Ava dressed with a few assets of each kind, loaded as the dashboard does.
    internal static FlowMainScene Open(string kitName = "Kit", System.Action<StudioKitData> dress = null) => TestKit.LoadFlow(kitName: kitName, dress: kit =>
    {
        var data = kit.presetFlowData[0].selectedCharacterLocations[0].character;
        var ava = data.characterPrefab.GetComponent<Character>();
        ava.AnimData.Add(Anim("Wave", 2f, "greeting", "hand"));
        ava.AnimData.Add(Anim("Shrug", 1.5f, "doubt"));
        var happy = ScriptableObject.CreateInstance<Mood>();
        happy.name = happy.Name = "Happy";
        happy.BaseFace = new TextAsset("mouthSmile_L,0.8,0\n");
        happy.MoodFaces = new List<TextAsset>();
        happy.searchTags = new List<string> { "joy", "smile" };
        data.Moods.Add(happy);
        var wink = ScriptableObject.CreateInstance<EmoteData>();
        wink.name = wink.DisplayName = "Wink";
        wink.FaceAnimation = new AnimationClip { name = "Wink" };
        wink.FaceAnimation.SetCurve("Face", typeof(SkinnedMeshRenderer), "blendShape.eyeBlink_L", AnimationCurve.Linear(0, 0, 0.5f, 100f));
        wink.searchTags = new List<string> { "flirt" };
        data.Emotes.Add(wink);
        var glance = ScriptableObject.CreateInstance<LookTrackData>();
        glance.name = glance.displayName = "GlanceUp";
        glance.clip = new AnimationClip { name = "GlanceUp" };
        glance.clip.SetCurve("Face", typeof(SkinnedMeshRenderer), "blendShape.eyeLookUp_L", AnimationCurve.Linear(0, 0, 1f, 100f));
        glance.searchTags = new List<string> { "eyes" };
        data.Looks.Add(glance);
        dress?.Invoke(kit);
    });

    static ToolboxSelectionPanel Toolbox => ToolboxSelectionPanel.Instance;

    // The labels of the items the toolbox shows.
    static List<string> Shown() => Toolbox.allToolboxItems.Where(i => i.activeSelf).Select(i => i.GetComponent<ToolboxSelectionItem>().itemText.text).OrderBy(t => t).ToList();

    static Toggle Tool(string name) => Get<Toggle>(Toolbox, name + "ToolboxToggle");

    static GameObject Item(string label) => Toolbox.allToolboxItems.Single(i => i.GetComponent<ToolboxSelectionItem>().itemText.text == label);

    // Types into the toolbox's search field and leaves it.
    static void Search(string text)
    {
        Toolbox.searchBar.text = text;
        Toolbox.searchBar.onEndEdit.Invoke(text);
    }

    // ---- toolbox ----

    [Fact]
    public void TheToolboxListsTheFlowsAssetsAndEachToolShowsItsOwn()
    {
        StandInEngine.Reset();
        var editor = Open();
        Assert.False(Toolbox.gameObject.activeSelf);
        Assert.True(Tool("animation").gameObject.activeInHierarchy);   // the tools show while the panel is hidden

        Tool("animation").isOn = true;
        Assert.True(Toolbox.gameObject.activeSelf);
        Assert.Equal(new[] { "Idle", "Shrug", "Wave" }, Shown());
        Assert.Equal("Body Animations", Toolbox.title.text);

        Tool("animation").isOn = false;
        Tool("mood").isOn = true;   // opens on the expressions tab
        StandInEngine.Frame();
        Assert.Equal(new[] { "Ava Happy" }, Shown());
        Get<Button>(Toolbox, "tab1").onClick.Invoke();   // modifiers
        StandInEngine.Frame();
        Assert.Equal(new[] { "Ava Wink" }, Shown());

        Tool("mood").isOn = false;
        Tool("look").isOn = true;
        Assert.Equal(new[] { "Ava GlanceUp" }, Shown());
        Tool("look").isOn = false;
        Tool("camera").isOn = true;
        Assert.Equal(new[] { "Front" }, Shown());

        // The audio tool's import button copies the picked file into the project and lists it.
        Tool("camera").isOn = false;
        Tool("audio").isOn = true;
        Assert.Empty(Shown());
        SFB.StandaloneFileBrowser.NextPick = new[] { Wav("Rain.wav", 1f) };
        Get<Button>(Toolbox, "audioImport").onClick.Invoke();
        Assert.True(StandInEngine.RunUntil(() => Toolbox.allToolboxItems.Count == 8));
        Toolbox.ToolboxFilterAudio();
        Assert.Equal(new[] { "Rain.wav" }, Shown());

        Toolbox.ToolboxFilterNone();
        Assert.Equal(8, Shown().Count);
    }

    [Fact]
    public void KeywordSearchMatchesNamesAndTagsAndResetShowsTheToolsItemsAgain()
    {
        StandInEngine.Reset();
        Open();
        Tool("animation").isOn = true;

        Search("SHR");   // a name, in any case
        Assert.Equal(new[] { "Shrug" }, Shown());
        Search("hand");   // a tag
        Assert.Equal(new[] { "Wave" }, Shown());

        Toolbox.transform.Find("ClearSearch").GetComponent<Button>().onClick.Invoke();
        Assert.Equal("", Toolbox.searchBar.text);
        Assert.Equal(new[] { "Idle", "Shrug", "Wave" }, Shown());

        // Another tool's items stay hidden whatever they match.
        Search("a");
        Assert.DoesNotContain("Ava Happy", Shown());
    }

    [Fact]
    public void HoveringABodyAnimationPreviewsItOnTheCharacter()
    {
        StandInEngine.Reset();
        var editor = Open();
        Tool("animation").isOn = true;
        Transform hips = editor.Loader.LoadedCharacters[0].transform.Find("Rig/Hips");
        float rest = hips.localPosition.x;
        var wave = Item("Wave").GetComponent<ToolboxSelectionItemBodyAnim>();

        wave.OnPointerEnter(new PointerEventData(EventSystem.current));
        Assert.True(editor.Timeline.previewing);
        StandInEngine.Frames(20);
        System.Console.WriteLine("HIPS " + rest + " " + hips.localPosition.x);
        Assert.NotEqual(rest, hips.localPosition.x);
        Assert.Equal("Wave", Toolbox.previewContainer.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);

        wave.OnPointerExit(new PointerEventData(EventSystem.current));
        StandInEngine.Frame();
        Assert.False(editor.Timeline.previewing);
        Assert.Equal(0, Toolbox.previewContainer.childCount);
    }

    // ---- AI search and Quick Create ----

    [Fact]
    public void AiSearchShowsTheAnimationsWhoseTagsTheServiceFoundAfterTheTextFilterHidesThem()
    {
        StandInEngine.Reset();
        Open();
        Tool("animation").isOn = true;
        var errors = Aquifer.Tests.SpeechTests.Errors();

        // No name or tag holds the words as typed, so the text filter hides every item at once; the "search" prompt's
        // answer (the tag "greeting") comes back frames later and shows Wave again.
        Search("a friendly greeting");
        Assert.Empty(Shown());
        Assert.True(StandInEngine.RunUntil(() => Shown().Count > 0, 10));
        Assert.Equal(new[] { "Wave" }, Shown());
        Assert.Empty(errors);

        // A search that the service fails, not for the sign-in, hides the loading indicator again.
        FailTheChatService(() =>
        {
            Search("a friendly wave");
            Assert.True(Get<GameObject>(Toolbox, "_loadIndicator").activeSelf);
            StandInEngine.Frames(5);
        });
        Assert.False(Get<GameObject>(Toolbox, "_loadIndicator").activeSelf);
    }

    // The chat service's callable answers Unavailable, as over a broken network, while the action runs.
    static void FailTheChatService(System.Action action)
    {
        Firebase.Functions.FunctionsHost.Register("getAiResponseFromPrompt",
            (data, caller) => throw new Firebase.Functions.FunctionsException(Firebase.Functions.FunctionsErrorCode.Unavailable, "UNAVAILABLE"));
        try { action(); }
        finally { StandIn.Backend.Install(); }
    }

    [Fact]
    public void QuickCreatePlacesTheSuggestedClipsOnTheCharactersTracksAtThePlayhead()
    {
        StandInEngine.Reset();
        var editor = Open();
        var manager = QuickCreateManager.Instance;
        editor.Ui.QuickCreateToggle.GetComponent<Toggle>().isOn = true;
        Assert.True(Toolbox.QuickCreatePanel.activeInHierarchy);   // shown, beside the hidden toolbox panel
        editor.Timeline.SetPlayheadTime(2f);

        Get<TMPro.TMP_InputField>(manager, "searchInput").text = "wave hello with a big smile";
        Get<Button>(manager, "searchButton").onClick.Invoke();
        Assert.True(StandInEngine.RunUntil(() => !manager.loadingSearch));
        var suggestion = Assert.Single(manager.instantiatedQuickCreateItems).GetComponent<QuickCreateItem>();
        Assert.True(editor.Timeline.previewing);   // it plays on the character at once
        suggestion.GetComponentInChildren<Button>().onClick.Invoke();   // its add button

        Character ava = editor.Loader.LoadedCharacters[0];
        FlowTrackData body = Assert.Single(ava.bodyTrack.TrackObjects).Data;
        Assert.Equal("Wave", ((AnimationData)body.obj).animationName);
        Assert.Equal((2f, 4f), (body.startTime, body.stopTime));
        FlowTrackData mood = ava.expressionTrack.TrackObjects.Select(t => t.Data).Single(d => d.obj is ExpressionData e && e.moodName == "Happy");
        Assert.Equal(2f, mood.startTime, 2);
        Assert.False(editor.Timeline.previewing);
        Assert.Empty(manager.instantiatedQuickCreateItems);

        // A request that the service fails, not for the sign-in, ends loading with the connection warning.
        FailTheChatService(() =>
        {
            Get<TMPro.TMP_InputField>(manager, "searchInput").text = "wave hello";
            Get<Button>(manager, "searchButton").onClick.Invoke();
            Assert.True(StandInEngine.RunUntil(() => !manager.loadingSearch));
        });
        Assert.StartsWith("Oops! Something went wrong!", Get<TMPro.TMP_Text>(manager, "warningText").text);
    }

    [Fact]
    public void TheQuickCreateToggleShowsForFlowsThatEnableItOrSprinkleKits()
    {
        System.Action<StudioKitData> noQuickCreate = kit => kit.presetFlowData[0].quickCreateEnabled = false;
        StandInEngine.Reset();
        var editor = Open(dress: noQuickCreate);
        Assert.False(editor.Ui.QuickCreateToggle.activeSelf);

        StandInEngine.Reset();
        editor = Open();
        Assert.True(editor.Ui.QuickCreateToggle.activeSelf);

        StandInEngine.Reset();
        editor = Open("SprinkleKit", noQuickCreate);
        Assert.True(editor.Ui.QuickCreateToggle.activeSelf);
    }

    // ---- drag and drop ----

    // Drags a toolbox item with the mouse and lets go over the track at the given time.
    internal static void Drop(FlowMainScene editor, string label, TimelineTrack track, float seconds)
    {
        var corners = new Vector3[4];
        track.GetComponent<RectTransform>().GetWorldCorners(corners);
        var at = new Vector3(Mathf.Lerp(corners[0].x, corners[2].x, seconds / editor.Timeline.TimelineLength), (corners[0].y + corners[2].y) / 2, corners[0].z);
        Input.SetMousePosition(editor.Timeline.uiCam.WorldToScreenPoint(at));
        Input.SetMouseButton(0, true);
        var item = Item(label);
        var drag = item.GetComponent<DragDrop>();
        var pointer = new PointerEventData(EventSystem.current) { pointerDrag = item };
        drag.OnBeginDrag(pointer);
        drag.OnDrag(pointer);
        drag.OnEndDrag(pointer);
        Input.SetMouseButton(0, false);
        StandInEngine.Frame();
    }

    internal static List<(string, float, float)> Clips(TimelineTrack track) => track.TrackObjects.Select(t => t.Data)
        .Select(d => (d.obj is AnimationData a ? a.animationName : d.obj is ExpressionData e ? e.moodName : d.obj is EmoteData m ? m.DisplayName
            : d.obj is LookTrackData l ? l.displayName : d.obj is CameraData c ? c.cameraName : d.obj is AudioData s ? s.audioName : d.obj?.GetType().Name,
            (float)System.Math.Round(d.startTime, 2), (float)System.Math.Round(d.stopTime, 2))).OrderBy(c => c.Item2).ToList();

    [Fact]
    public void DroppingEachKindOfItemOnItsTrackAddsAClipWhereItIsLetGo()
    {
        StandInEngine.Reset();
        var editor = Open();
        Character ava = editor.Loader.LoadedCharacters[0];
        int hidden = ava.expressionTrack.TrackObjects.Count;   // the character's hidden default mood

        Drop(editor, "Wave", ava.bodyTrack, 6f);
        Drop(editor, "Ava Happy", ava.expressionTrack, 12f);
        Drop(editor, "Ava Wink", ava.expressionTrack, 20f);
        Drop(editor, "Ava GlanceUp", ava.lookTrack, 3f);
        Drop(editor, "Front", editor.Timeline.cameraTrack, 9f);
        SFB.StandaloneFileBrowser.NextPick = new[] { Wav("Rain.wav", 1f) };
        Get<Button>(Toolbox, "audioImport").onClick.Invoke();   // lists Rain.wav, with a first clip at the playhead
        Assert.True(StandInEngine.RunUntil(() => Toolbox.allToolboxItems.Count == 8));
        Drop(editor, "Rain.wav", editor.Timeline.audioTrack, 15f);

        Assert.Equal(new[] { ("Wave", 6f, 8f) }, Clips(ava.bodyTrack));
        Assert.Contains(("Happy", 12f, 17f), Clips(ava.expressionTrack));
        Assert.Contains(("Wink", 20f, 20.5f), Clips(ava.expressionTrack));
        Assert.Equal(hidden + 2, ava.expressionTrack.TrackObjects.Count);
        Assert.Equal(new[] { ("GlanceUp", 3f, 3.5f) }, Clips(ava.lookTrack));
        Assert.Equal("Front", Assert.Single(Clips(editor.Timeline.cameraTrack)).Item1);
        Assert.Equal(new[] { ("Rain.wav", 0f, 1f), ("Rain.wav", 15f, 16f) }, Clips(editor.Timeline.audioTrack));
        // The dragged copies are gone and the toolbox still lists each item once.
        Assert.Equal(8, Toolbox.allToolboxItems.Count(i => i != null));
    }

    [Fact]
    public void DroppingOverAClipReplacesItInItsPlace()
    {
        StandInEngine.Reset();
        var editor = Open();
        Character ava = editor.Loader.LoadedCharacters[0];
        Drop(editor, "Wave", ava.bodyTrack, 6f);
        TrackObject wave = ava.bodyTrack.TrackObjects.Single();

        // Held over the clip, no preview clip is added beside it; let go, the item takes its place and span.
        var corners = new Vector3[4];
        ava.bodyTrack.GetComponent<RectTransform>().GetWorldCorners(corners);
        Input.SetMousePosition(editor.Timeline.uiCam.WorldToScreenPoint(new Vector3(Mathf.Lerp(corners[0].x, corners[2].x, 7f / editor.Timeline.TimelineLength), 0, 0)));
        Input.SetMouseButton(0, true);
        var shrug = Item("Shrug").GetComponent<DragDrop>();
        var pointer = new PointerEventData(EventSystem.current) { pointerDrag = shrug.gameObject };
        shrug.OnBeginDrag(pointer);
        shrug.OnDrag(pointer);
        Assert.Single(ava.bodyTrack.TrackObjects);   // no second clip while over one
        shrug.OnEndDrag(pointer);
        Input.SetMouseButton(0, false);
        StandInEngine.Frame();

        Assert.Equal(new[] { ("Shrug", 6f, 8f) }, Clips(ava.bodyTrack));
    }

    // ---- face clips from the toolbox ----

    [Fact]
    public void DroppingAFaceItemOnTheFaceTrackAddsItsSpeechClipWhereItIsLetGo()
    {
        StandInEngine.Reset();
        var editor = Open();
        Character ava = editor.Loader.LoadedCharacters[0];
        // A take listed in the toolbox, as a finished recording lists it: its face text and its audio.
        Directory.CreateDirectory(Paths.GetSaveFolderPath());
        var take = ScriptableObject.CreateInstance<FaceData>();
        (take.animationName, take.faceDataPath, take.audioDataPath, take.audioVolume) =
            ("Hello", Path.Combine(Paths.GetSaveFolderPath(), "Hello.txt"), Wav("Hello.wav", 1f), 1f);
        File.WriteAllText(take.faceDataPath, "jawOpen,0,0\njawOpen,0.8,0.5\njawOpen,0,1\n");
        Toolbox.AddFaceCapture("Hello", take, 1f, ava.name);

        // The preview starts at the playhead and is moved to where the item is let go.
        editor.Timeline.SetPlayheadTime(20f);
        Drop(editor, "Hello", ava.faceTrack, 10f);

        var clip = Assert.Single(ava.faceTrack.TrackObjects);
        var made = (FaceData)clip.Data.obj;
        Assert.Equal(("Hello", 10f, 11f), (made.animationName, (float)System.Math.Round(clip.Data.startTime, 2), (float)System.Math.Round(clip.Data.stopTime, 2)));
        Assert.Contains(made.runtimeFaceAnimationData, r => r.animationCurve.length == 3);
        Assert.True(StandInEngine.RunUntil(() => made.audioClip != null));
        Assert.Single(Toolbox.faceToolboxItems);

        // An imported face with a source audio path is listed beside the take that has none.
        var imported = ScriptableObject.CreateInstance<FaceData>();
        imported.animationName = "Bye";
        imported.audioDataPath = imported.sourceAudioDataPath = Wav("Bye.wav", 1f);
        Toolbox.AddFaceCapture("Bye", imported, 1f, ava.name);
        Assert.Equal(2, Toolbox.faceToolboxItems.Count);

        // Placed at the playhead on a clip near the end, as a drag places its preview, the clip goes after that one and
        // the timeline grows from its own start.
        float length = editor.Timeline.TimelineLength;
        editor.Timeline.SetPlayheadTime(length - 1.5f);
        TrackObject first = ava.faceTrack.CreateTrackObjectDesktop(take, 1f, ava.name);
        ava.faceTrack.DeSelectAll();
        TrackObject second = ava.faceTrack.CreateTrackObjectDesktop(take, 1f, ava.name);
        StandInEngine.Frame();
        Assert.Equal((System.Math.Round(first.Data.stopTime, 2), length + 1.5f), (System.Math.Round(second.Data.startTime, 2), editor.Timeline.TimelineLength));
    }

    internal static void CleanUp()
    {
        foreach (string folder in new[] { Path.Combine(Application.persistentDataPath, TestKit.Uid), Path.Combine(Application.temporaryCachePath, "picked") })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    // A 16-bit PCM WAV with a tone, in the temp folder.
    internal static string Wav(string name, float seconds)
    {
        int rate = 8000, frames = (int)(seconds * rate);
        var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(name), frames, 1, rate, false);
        clip.SetData(Enumerable.Range(0, frames).Select(i => 0.4f * Mathf.Sin(i * 0.05f)).ToArray(), 0);
        string path = SaveWave.Save(Path.GetFileNameWithoutExtension(name), clip, Path.Combine(Application.temporaryCachePath, "picked"));
        string wanted = Path.Combine(Path.GetDirectoryName(path), name);
        if (path != wanted) File.Move(path, wanted, true);
        return wanted;
    }

    // ---- the character and category filters under the search, and the category "All" ----

    [Fact]
    public void TheCharacterAndCategoryFiltersKeepHidingUnderTheSearchAndAllClearsTheCategory()
    {
        StandInEngine.Reset();
        TestKit.LoadFlow(secondCharacter: "Milo", dress: kit =>
        {
            var cast = kit.presetFlowData[0].selectedCharacterLocations;
            var clap = Anim("Clap", 1f, "hands");
            clap.FilterCategory = 1;
            cast[0].character.characterPrefab.GetComponent<Character>().AnimData.Add(clap);
            cast[1].character.characterPrefab.GetComponent<Character>().AnimData.Add(Anim("Jog", 2f, "run"));
            var wink = ScriptableObject.CreateInstance<EmoteData>();
            (wink.name, wink.DisplayName, wink.searchTags) = ("wink_emote", "Wink", new List<string>());
            cast[0].character.Emotes.Add(wink);   // the cast shares one emote list
        });
        Tool("animation").isOn = true;
        Assert.Equal(new[] { "Clap", "Idle", "Idle", "Jog" }, Shown());

        Toolbox.characterDropdown.value = 2;   // Milo, with the search empty
        Assert.Equal(new[] { "Idle", "Jog" }, Shown());
        Toolbox.characterDropdown.value = 0;
        Toolbox.categoryDropdown.value = Toolbox.categoryDropdown.options.FindIndex(o => o.text == "Category #1");
        Assert.Equal(new[] { "Clap" }, Shown());

        Toolbox.categoryDropdown.value = 0;   // All
        Assert.Equal(-1, Toolbox.BodyAnimationFilterCategory);
        Assert.Equal(new[] { "Clap", "Idle", "Idle", "Jog" }, Shown());

        // An emote whose asset name differs from its display name is listed once for each character.
        Tool("animation").isOn = false;
        Tool("mood").isOn = true;
        Get<Button>(Toolbox, "tab1").onClick.Invoke();   // modifiers
        StandInEngine.Frame();
        Assert.Equal(new[] { "Ava Wink", "Milo Wink" }, Shown());
    }
}
