/*
 * Runs the editor scene FlowMain through its main paths: loading a kit and flow, the messages for
 * a missing kit or flow, saving a project, validating and opening saved data, writing a flow's
 * default save, and quitting. Tests record UI state changes through the static
 * FlowUIManager.OnUIStateChange event and remove the handler in finally, because the event
 * outlives each test. Field and Get read private TMP_Text, Button and GameObject fields by name,
 * and Watch gathers errors logged while an action runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Aquifer.DataSerialization;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Scenes;
using static TestScene;

// The editor: load a flow, save it, open a saved project, quit.
public class EditorTests
{
    /// <summary>
    /// Returns the text of the named private TMP_Text field, or null when that field is not set.
    /// </summary>
    static string Field(object target, string name) => Get<TMP_Text>(target, name)?.text;

    // The editor opened on a kit and flow of the dashboard's choosing; returns once the dashboard state is shown again.
    static FlowMainScene OpenMissing(string flowName, string kitName, List<UIStateData> states)
    {
        TestScene.SignIn(TestKit.Uid);
        TestKit.LoadKit();
        var editor = TestKit.FlowMain();
        editor.Loader.LoadKitAndFlow(flowName, kitName, "", "");
        Assert.True(StandInEngine.RunUntil(() => states.Contains(editor.DashboardState)));
        return editor;
    }

    // ---- load a flow ----

    [Fact]
    public void LoadingAFlowSpawnsTheStageAndCharactersAndRaisesOnSceneLoaded()
    {
        StandInEngine.Reset();
        FlowMainScene editor = null;
        // Errors logged during the whole load are collected, and the assertion prints them all if
        // any appear.
        var errors = Watch(() => editor = TestKit.LoadFlow());

        Assert.True(errors.Count == 0, string.Join("\n", errors));
        Assert.True(editor.Loaded);
        Assert.Equal("Intro", editor.Loader.LoadedFlowData.name);
        Assert.Equal("Stage", editor.Loader.LoadedSceneName);
        Assert.NotNull(editor.Loader.LoadedStage);
        Character ava = Assert.Single(editor.Loader.LoadedCharacters);
        Assert.Equal("Ava", ava.CharacterName);
        Assert.True(ava.gameObject.activeInHierarchy);
        Assert.NotNull(ava.GetComponentInChildren<AnimationEventReceiver>());
        // The stage's camera at the flow's locator is the first camera asset; the timeline has the character's tracks.
        Assert.Equal("Front", editor.Cameras.CameraAssets[0].CamData[0].cameraName);
        // The timeline keeps a single cleanup object, the character's tracks controller, and the
        // BodyTrack under it is the very one the character uses.
        Assert.Same(ava.bodyTrack, editor.Timeline.cleanupObjects.Single().GetComponent<CharacterTracksController>().GetComponentInChildren<BodyTrack>());
    }

    [Fact]
    public void OpeningAFlowOfAMissingKitShowsStudioKitNotFoundAndTheDashboard()
    {
        StandInEngine.Reset();
        var states = new List<UIStateData>();
        FlowUIManager.OnUIStateChange += states.Add;
        try
        {
            var editor = OpenMissing("Intro", "NoSuchKit", states);

            // The kit's name, not the flow's, goes into the info text, and nothing is loaded.
            Assert.Equal("StudioKit not found", Field(editor.Message, "desktopTitle"));
            Assert.Equal("NoSuchKit", Field(editor.Message, "desktopInfo"));
            Assert.False(editor.Loaded);
        }
        finally { FlowUIManager.OnUIStateChange -= states.Add; }
    }

    [Fact]
    public void OpeningAMissingFlowShowsFlowNotFoundAndItsExitLeavesTheEditor()
    {
        StandInEngine.Reset();
        var states = new List<UIStateData>();
        FlowUIManager.OnUIStateChange += states.Add;
        try
        {
            var editor = OpenMissing("NoSuchFlow", "Kit", states);

            Assert.Equal("Flow Not Found", Field(editor.Message, "desktopTitle"));
            Assert.Equal("NoSuchFlow", Field(editor.Message, "desktopInfo"));
            Assert.False(editor.Loaded);
            // The message's exit button leaves the editor for the scene selection (the state FlowMain opened on too).
            states.Clear();
            Get<Button>(editor.Message, "exit").onClick.Invoke();
            Assert.True(StandInEngine.RunUntil(() => states.Contains(editor.NewSceneState)));
        }
        finally { FlowUIManager.OnUIStateChange -= states.Add; }
    }

    // ---- save ----

    // The user has no saves of earlier tests: a save made within the same second as this test's would share its id and folder.
    static void NoSaves()
    {
        string saves = Path.Combine(Application.persistentDataPath, TestKit.Uid);
        if (Directory.Exists(saves)) Directory.Delete(saves, true);
    }

    [Fact]
    public void SaveWritesTheProjectUnderTheUsersFlowFolderWithAStrippedName()
    {
        StandInEngine.Reset();
        NoSaves();
        var editor = TestKit.LoadFlow();
        Character ava = editor.Loader.LoadedCharacters[0];
        // One body clip from 0 to 2 s on the character's first animation gives the save a track to
        // write.
        ava.bodyTrack.CreateTrackObject(ava.AnimData[0], 0f, 2f);
        // The space, # and ! are stripped, so the save name becomes MyScene2.
        editor.Loader.LoadedFlowSaveName = "My Scene #2!";

        var errors = Watch(() => { editor.Save.onClick.Invoke(); StandInEngine.Frame(); });

        Assert.True(errors.Count == 0, string.Join("\n", errors));
        FlowSaveData saved = SaveLoad.LoadedData;
        // The id is fourteen digits; the file sits at uid/Kit_Intro/id/, named as the stripped
        // save name followed by the id.
        Assert.Matches(new Regex("^[0-9]{14}$"), saved.id);
        string file = Path.Combine(Application.persistentDataPath, TestKit.Uid, "Kit_Intro", saved.id, "MyScene2" + saved.id + ".RenderSave");
        Assert.Equal(file, SaveLoad.lastSavePath);
        var json = ScriptableObject.CreateInstance<FlowSaveData>();
        JsonUtility.FromJsonOverwrite(File.ReadAllText(file), json);
        Assert.Equal(1f, json.v);
        Assert.Equal("MyScene2", json.saveName);
        // The team name is the signed-in uid, and the file is written as version 1.
        Assert.Equal(("Kit", "Intro", TestKit.Uid), (json.kitName, json.flowName, json.teamName));
        var body = Assert.Single(json.allBodyTrackData);
        Assert.Equal((0, 0f, 2f), (body.characterIndex, body.startTime, body.stopTime));
        // One default expression is written although only a body clip was added, and no camera
        // tracks at all.
        Assert.Single(json.defaultExpressionData);
        Assert.Empty(json.allCameraTrackData);
        // Removes this save's folder so later tests start without it.
        Directory.Delete(Path.GetDirectoryName(file), true);
    }

    [Fact]
    public void LoadedDataOfAnotherVersionOrWithoutAnIdIsRejected()
    {
        StandInEngine.Reset();
        NoSaves();
        TestScene.SignIn(TestKit.Uid);
        // Validation runs as the desktop platform, with an AssetLoader present in the scene.
        PlatformUISelector.IsAquiferMobilePlatform = false;
        new GameObject("AssetLoader").AddComponent<AssetLoader>();
        FlowSaveData Data(float v, string id)
        {
            var data = ScriptableObject.CreateInstance<FlowSaveData>();
            (data.v, data.id, data.kitName, data.flowName, data.saveName, data.teamName) = (v, id, "Kit", "Intro", "Old", TestKit.Uid);
            return data;
        }

        Assert.True(SaveLoad.ValidateLoadedData(Data(1f, "20240102030405"), ""));
        // Only version 1 is accepted; the same data stamped 2 is refused.
        Assert.False(SaveLoad.ValidateLoadedData(Data(2f, "20240102030405"), ""));
        // A save from before ids is refused and given a new id and file.
        FlowSaveData old = Data(1f, "");
        Assert.False(SaveLoad.ValidateLoadedData(old, ""));
        Assert.Matches(new Regex("^[0-9]{14}$"), old.id);
        // The new file is named after the kit and flow, Kit_Intro plus the new id, not after the
        // save name Old.
        string file = Path.Combine(Application.persistentDataPath, TestKit.Uid, "Kit_Intro", old.id, "Kit_Intro" + old.id + ".RenderSave");
        Assert.True(File.Exists(file));
        Directory.Delete(Path.GetDirectoryName(file), true);
    }

    [Fact]
    public void SaveDefaultUserDataWritesTheFlowsDefaultIntoStreamingAssets()
    {
        StandInEngine.Reset();
        var editor = TestKit.LoadFlow();
        string folder = Path.Combine(Application.streamingAssetsPath, "DefaultFlows");
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "Kit_Intro.RenderSave");
        // The old file is removed first, so reading it below proves this call wrote it.
        File.Delete(file);

        SaveLoad.SaveDefaultUserData();

        var json = ScriptableObject.CreateInstance<FlowSaveData>();
        JsonUtility.FromJsonOverwrite(File.ReadAllText(file), json);
        Assert.Equal(("Kit", "Intro", 1f), (json.kitName, json.flowName, json.v));
        File.Delete(file);
    }

    // ---- open a saved project ----

    [Fact]
    public void OpeningASavedProjectRebuildsItsTracks()
    {
        StandInEngine.Reset();
        var save = ScriptableObject.CreateInstance<FlowSaveData>();
        (save.v, save.id, save.saveName, save.kitName, save.flowName, save.teamName) = (1f, "20240102030405", "Mine", "Kit", "Intro", TestKit.Uid);
        (save.duration, save.cameraAspect) = (12f, "9:16");
        // One body clip from 1 to 3 s on animation index 0 and one camera shot from 0 to 4 s on
        // preset 0, in a 12 s project at 9:16.
        save.allBodyTrackData.Add(new SerializableBodyTrackData { characterIndex = 0, startTime = 1f, stopTime = 3f, animIndex = 0, smartPoseBlackboard = new List<SerializableBlackboardEntry>() });
        save.allCameraTrackData.Add(new SerializableCameraTrackData { startTime = 0f, stopTime = 4f, characterPresetIndex = 0 });
        string dir = Path.Combine(Application.persistentDataPath, TestKit.Uid, "Kit_Intro", save.id);
        // The folder is emptied first so only this save sits under its id.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "Mine" + save.id + ".RenderSave");
        File.WriteAllText(path, JsonUtility.ToJson(save, true));

        var editor = TestKit.LoadFlow(path, save.id);

        Assert.Equal(path, editor.LoadedPath);
        Assert.Equal(save.id, SaveLoad.LoadedData.id);
        Character ava = editor.Loader.LoadedCharacters[0];
        FlowTrackData body = Assert.Single(ava.bodyTrack.TrackObjects).Data;
        // The stored indexes resolve back to assets: animation 0 is the kit's Idle clip and camera
        // preset 0 is the Front camera.
        Assert.Equal((1f, 3f, "Idle"), (body.startTime, body.stopTime, ((AnimationData)body.obj).animationName));
        FlowTrackData shot = Assert.Single(editor.Timeline.cameraTrack.TrackObjects).Data;
        Assert.Equal((0f, 4f, "Front"), (shot.startTime, shot.stopTime, ((CameraData)shot.obj).cameraName));
        Assert.Equal(12f, editor.Timeline.TimelineLength);
        Assert.Equal("9:16", editor.Cameras.MovieAspect.Name);
        Directory.Delete(dir, true);
    }

    // ---- quit ----

    [Fact]
    public void QuittingToSavedScenesUnloadsTheFlowAndCleansTheTimeline()
    {
        StandInEngine.Reset();
        var editor = TestKit.LoadFlow();
        var states = new List<UIStateData>();
        FlowUIManager.OnUIStateChange += states.Add;
        try
        {
            GameObject character = editor.Loader.CharacterObjs[0];
            Button buttonA = Get<Button>(editor.Choice, "buttonA"), buttonB = Get<Button>(editor.Choice, "buttonB");

            // Quit first asks whether to save; button B answers without saving, and the next
            // choice then offers Saved Scenes on button A.
            editor.Quit.onClick.Invoke();
            Assert.Equal("Save before quitting?", Field(editor.Choice, "desktopTitle"));
            buttonB.onClick.Invoke();   // Quit without saving
            Assert.True(StandInEngine.RunUntil(() => Field(editor.Choice, "desktopTitle") != "Save before quitting?"));
            Assert.Equal("Saved Scenes", buttonA.GetComponentInChildren<TMP_Text>().text);
            buttonA.onClick.Invoke();
            Assert.True(StandInEngine.RunUntil(() => states.Contains(editor.SavedScenesState)));

            Assert.Null(editor.Loader.LoadedFlowData);
            Assert.Equal("", editor.Loader.LoadedSceneName);
            Assert.Empty(editor.Loader.LoadedCharacters);
            // Unity's overloaded equality makes a destroyed object compare equal to null, so this
            // checks the character object was destroyed.
            Assert.True(character == null);
            // Back at Saved Scenes, the flow, stage name, characters, timeline objects and camera
            // assets are all gone and playback is stopped.
            Assert.Empty(editor.Timeline.cleanupObjects);
            Assert.Empty(editor.Cameras.CameraAssets);
            Assert.False(editor.Timeline.IsPlaying);
        }
        finally { FlowUIManager.OnUIStateChange -= states.Add; }
    }

    [Fact]
    public void QuitIsIgnoredWhileAFaceTakeIsRecording()
    {
        StandInEngine.Reset();
        var editor = TestKit.LoadFlow();
        // IsRecording is a static property set through reflection; the finally block turns it off
        // so the flag never stays on for other tests.
        var recording = typeof(FaceTrack).GetProperty(nameof(FaceTrack.IsRecording));
        recording.SetValue(null, true);
        try
        {
            editor.Quit.onClick.Invoke();
            Assert.False(Get<GameObject>(editor.Choice, "panel").activeSelf);
        }
        finally { recording.SetValue(null, false); }
        // Once recording is off, the same press opens the panel, so the flag alone blocked the
        // first press.
        editor.Quit.onClick.Invoke();
        Assert.True(Get<GameObject>(editor.Choice, "panel").activeSelf);
    }
}
