/*
 * Exercises developer helpers in the runtime code one at a time: session copies of files, the
 * background task registry and its events, the message box, dialog and progress bar popups,
 * FlowMain's loading overlay, camera and background presets, and Camphor's single-character
 * preview. The UI tests build each component's object inactive, set its private references by name
 * with Scenes.Set, then activate it so it starts with every reference in place. Tests that touch
 * static events or registries undo them in finally blocks, since those outlive each test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Aquifer.BelvoLio;
using Aquifer.BelvoLio.Poser;
using Aquifer.BelvoLio.Studio;
using Aquifer.Editor;
using Aquifer.Flow;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The developer tools inside the runtime code.
public class DevToolTests
{
    [Fact]
    public void AnArchivedFileIsRestoredFromItsLatestSessionCopy()
    {
        StandInEngine.Reset();
        // The folder is made once per run; an earlier test's first-run boot may have wiped it.
        Directory.CreateDirectory(SessionDataUtility.SessionDataPath);
        string source = Path.Combine(Application.persistentDataPath, "face-edit.txt");
        File.WriteAllText(source, "first");
        // Two archives in a row leave copies of "first" and then "second"; the restore must pick
        // the later copy over both the older one and the current edited text.
        SessionDataUtility.ArchiveFile(source);
        File.WriteAllText(source, "second");
        SessionDataUtility.ArchiveFile(source);
        File.WriteAllText(source, "edited");

        SessionDataUtility.RestoreFile(source);

        Assert.Equal("second", File.ReadAllText(source));
        // After the restore the session folder holds exactly one file, and it sits in SessionData
        // under the persistent data path.
        Assert.Single(Directory.GetFiles(SessionDataUtility.SessionDataPath));
        Assert.Equal(Path.Combine(Application.persistentDataPath, "SessionData"), SessionDataUtility.SessionDataPath);
        // Cleanup and deleting the source keep this run's files out of later tests.
        SessionDataUtility.Cleanup();
        File.Delete(source);
    }

    [Fact]
    public void BackgroundTasksReportStartOnceThenProgressThenCompletionAtFullProgress()
    {
        StandInEngine.Reset();
        StandInEngine.Start();
        const string task = "dev-tool-export";
        var seen = new List<string>();
        // AnyTaskStarted fires for every task, so the handler keeps only this task's name; it is
        // held in a variable so the same delegate can be removed in finally.
        BackgroundTaskUtility.TaskStartedEvent started = name => { if (name == task) seen.Add("started"); };
        BackgroundTaskUtility.AnyTaskStarted += started;
        BackgroundTaskUtility.SubscribeProgressEvents(task, (name, progress) => seen.Add("progress " + progress));
        BackgroundTaskUtility.SubscribeCompletionEvent(task, name => seen.Add("completed"));
        try
        {
            // The first progress report also counts as the start, so started is logged once, ahead
            // of progress 0.25.
            BackgroundTaskUtility.RecordTaskProgress(task, 0.25f);
            Assert.Equal(0.25f, BackgroundTaskUtility.PollAllTaskProgress()[task]);
            BackgroundTaskUtility.RecordTaskProgress(task, 0.5f);
            // Completion reports progress 1 before the completion event, and afterwards the task
            // is closed: the later 0.1 report and the second completion add nothing to the log.
            BackgroundTaskUtility.RecordTaskCompletion(task);
            BackgroundTaskUtility.RecordTaskProgress(task, 0.1f);
            BackgroundTaskUtility.RecordTaskCompletion(task);

            Assert.Equal(new[] { "started", "progress 0.25", "progress 0.5", "progress 1", "completed" }, seen);
            // The stored progress stays at 1 despite the later 0.1 report, until RemoveTask drops
            // the entry altogether.
            Assert.Equal(1f, BackgroundTaskUtility.PollAllTaskProgress()[task]);
            BackgroundTaskUtility.RemoveTask(task);
            Assert.False(BackgroundTaskUtility.PollAllTaskProgress().ContainsKey(task));
        }
        finally
        {
            // Unsubscribing and removing here run even when an assertion fails, so no handler or
            // task entry leaks into other tests.
            BackgroundTaskUtility.AnyTaskStarted -= started;
            BackgroundTaskUtility.RemoveTask(task);
        }
    }

    /// <summary>
    /// Adds a button with a TextMeshPro child named Label; the confirm button's caption is read
    /// from that child.
    /// </summary>
    static Button ButtonWithLabel(string name, Transform parent)
    {
        var button = Scenes.Add<Button>(name, parent);
        Scenes.Add<TextMeshProUGUI>("Label", button.transform);
        return button;
    }

    [Fact]
    public void ConfirmingAMessageRunsOnlyTheLatestMessagesActionAndClosesIt()
    {
        StandInEngine.Reset();
        var root = Scenes.Ui("MessageBox");
        // The root stays inactive until every private reference, the field spelled confrim
        // included, is set, so the MessageBox starts with all of them filled.
        root.SetActive(false);
        var box = root.AddComponent<MessageBox>();
        var panel = Scenes.Ui("Panel", root.transform);
        var confirm = ButtonWithLabel("Confirm", panel.transform);
        var exit = ButtonWithLabel("Exit", panel.transform);
        var link = ButtonWithLabel("Link", panel.transform);
        var title = Scenes.Add<TextMeshProUGUI>("Title", panel.transform);
        Scenes.Set(box, "desktopTitle", title);
        Scenes.Set(box, "desktopSub", Scenes.Add<TextMeshProUGUI>("Sub", panel.transform));
        Scenes.Set(box, "desktopInfo", Scenes.Add<TextMeshProUGUI>("Info", panel.transform));
        Scenes.Set(box, "confrim", confirm);
        Scenes.Set(box, "exit", exit);
        Scenes.Set(box, "link", link);
        Scenes.Set(box, "panel", panel);
        Scenes.Set(box, "loadingLoop", Scenes.Ui("Loading", panel.transform));
        root.SetActive(true);
        var ran = new List<string>();

        MessageBox.Instance.CreateEventMessage(() => ran.Add("delete"), "Delete", "Delete scene?");
        // The second message replaces the first: its text is what the title shows, its label is on
        // the confirm button, and only its action may run.
        MessageBox.Instance.CreateEventMessage(() => ran.Add("save"), "Save", "Save scene?");
        Assert.True(panel.activeSelf);
        // The exit button stays hidden for a confirm message.
        Assert.False(exit.gameObject.activeSelf);
        Assert.Equal("Save scene?", title.text);
        Assert.Equal("Save", confirm.GetComponentInChildren<TextMeshProUGUI>().text);
        confirm.onClick.Invoke();

        Assert.Equal(new[] { "save" }, ran);
        Assert.False(panel.activeSelf);
    }

    [Fact]
    public void ADialogOptionRunsItsCallbackFromTheLatestShowAndClosesTheDialog()
    {
        StandInEngine.Reset();
        var root = Scenes.Ui("Dialog");
        root.SetActive(false);
        var dialog = root.AddComponent<DialogPopup>();
        var panel = Scenes.Ui("Panel", root.transform);
        Scenes.Set(dialog, "panel", panel);
        Scenes.Set(dialog, "title", Scenes.Add<TextMeshProUGUI>("Title", panel.transform));
        Scenes.Set(dialog, "message", Scenes.Add<TextMeshProUGUI>("Message", panel.transform));
        var containers = new Dictionary<string, GameObject>();
        // Each of options A, B and C gets a container holding a button and a text, bound to the
        // dialog's matching Container, Button and Text fields.
        foreach (string option in new[] { "A", "B", "C" })
        {
            containers[option] = Scenes.Ui("Option" + option, panel.transform);
            Scenes.Set(dialog, "option" + option + "Container", containers[option]);
            Scenes.Set(dialog, "option" + option + "Button", Scenes.Add<Button>("Button", containers[option].transform));
            Scenes.Set(dialog, "option" + option + "Text", Scenes.Add<TextMeshProUGUI>("Text", containers[option].transform));
        }
        root.SetActive(true);
        var ran = new List<string>();

        DialogPopup.Instance.Show("Leave?", "", "Stay", () => ran.Add("stay 1"), "Leave", () => ran.Add("leave 1"));
        // Shown twice with two options each time; the second call's callbacks replace the first's,
        // and with only two options the third container stays hidden.
        DialogPopup.Instance.Show("Leave?", "Unsaved changes", "Stay", () => ran.Add("stay 2"), "Leave", () => ran.Add("leave 2"));
        Assert.True(containers["B"].activeSelf);
        Assert.False(containers["C"].activeSelf);
        // Option B carries Leave, so pressing it runs only leave 2 and then hides the panel.
        containers["B"].GetComponentInChildren<Button>().onClick.Invoke();

        Assert.Equal(new[] { "leave 2" }, ran);
        Assert.False(panel.activeSelf);
    }

    [Fact]
    public void TheProgressBarFollowsTheOperationsProgressUntilItEnds()
    {
        StandInEngine.Reset();
        var root = Scenes.Ui("ProgressBar");
        root.SetActive(false);
        var bar = root.AddComponent<ProgressBarUI>();
        var panel = Scenes.Ui("Panel", root.transform);
        var fill = Scenes.Add<Image>("Fill", panel.transform);
        var label = Scenes.Add<Text>("Name", panel.transform);
        Scenes.Set(bar, "panel", panel);
        Scenes.Set(bar, "nameText", label);
        Scenes.Set(bar, "bar", Scenes.Ui("Bar", panel.transform));
        Scenes.Set(bar, "fill", fill);
        root.SetActive(true);
        // This value is reported before the operation starts; the fill below must follow the 0.4
        // reported during the operation instead.
        OperationProgress.UpdateProgress(0.9f);

        ProgressBarUI.Instance.NewOperation("Exporting");
        Assert.True(panel.activeSelf);
        Assert.Equal("Exporting", label.text);
        OperationProgress.UpdateProgress(0.4f);
        // The fill picks up the progress on a frame, so one frame has to pass before it reads 0.4.
        StandInEngine.Frame();
        Assert.Equal(0.4f, fill.fillAmount);
        ProgressBarUI.Instance.EndOperation();
        // After EndOperation the bar stops following: the 0.8 report leaves the fill at 0.4, and
        // two frames later the panel is hidden.
        OperationProgress.UpdateProgress(0.8f);
        StandInEngine.Frames(2);

        Assert.False(panel.activeSelf);
        Assert.Equal(0.4f, fill.fillAmount);
    }

    // FlowMain's loading overlay.
    [Fact]
    public void TheLoadingPanelShowsWhileAnyOwnerIsStillWorking()
    {
        StandInEngine.Reset();
        ((List<object>)typeof(LoadingPanel).GetField("taskOwners", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        TestScene.SignIn(TestKit.Uid);
        var panel = Scenes.Get<GameObject>(TestKit.FlowMain().Root.GetComponentInChildren<LoadingPanel>(), "panel");
        Assert.False(panel.activeSelf);
        object download = new object(), decode = new object();

        // The panel shows on the next frame and stays while either owner has not ended, so ending
        // download alone keeps it open.
        LoadingPanel.WorkStarted(download);
        LoadingPanel.WorkStarted(decode);
        StandInEngine.Frame();
        Assert.True(panel.activeSelf);
        LoadingPanel.WorkEnded(download);
        StandInEngine.Frame();
        Assert.True(panel.activeSelf);
        LoadingPanel.WorkEnded(decode);
        StandInEngine.Frame();

        Assert.False(panel.activeSelf);
    }

    [Fact]
    public void CameraPresetsPlaceTheCameraAndBackgroundsDressTheBackdrop()
    {
        StandInEngine.Reset();
        var root = new GameObject("CameraPresets");
        root.SetActive(false);
        var presets = root.AddComponent<CameraPresetMgr>();
        var camera = new GameObject("Camera").AddComponent<Camera>();
        var loaderObject = new GameObject("ModelLoader");
        // The ModelLoader's object stays inactive, so the presets get the loader only as a
        // reference and its component never starts.
        loaderObject.SetActive(false);
        var backdrop = Scenes.Add<Image>("Backdrop");
        var fitter = backdrop.gameObject.AddComponent<AspectRatioFitter>();
        var sprite = Sprite.Create(new Texture2D(4, 2), new Rect(0, 0, 4, 2), Vector2.zero);
        // Builds a tiled background asset from the given sprite, colour and aspect fit.
        BackgroundData Background(Sprite s, Color color, float aspect)
        {
            var data = ScriptableObject.CreateInstance<BackgroundData>();
            data.background = new BackgroundPreset { sprite = s, color = color, type = Image.Type.Tiled };
            data.aspectFit = aspect;
            return data;
        }
        Scenes.Set(presets, "cam", camera);
        Scenes.Set(presets, "loader", loaderObject.AddComponent<ModelLoader>());
        Scenes.Set(presets, "camBg", backdrop);
        Scenes.Set(presets, "aspectFitter", fitter);
        presets.standardCamPresets = new List<CameraPreset>
        {
            new CameraPreset { position = new Vector3(0, 1.5f, -3), rotation = Vector3.zero },
            new CameraPreset { position = new Vector3(1, 1.6f, -1), rotation = new Vector3(0, 30, 0) },
        };
        presets.standardbgPresets = new List<BackgroundData> { Background(null, Color.gray, 2f), Background(sprite, Color.white, 2f) };
        // Activation applies preset 0 and background 0: the camera takes the first position, the
        // backdrop turns gray, and the fitter reads 1 rather than that background's aspectFit of
        // 2.
        root.SetActive(true);
        Assert.Equal(new Vector3(0, 1.5f, -3), camera.transform.localPosition);
        Assert.Equal(1f, fitter.aspectRatio);
        Assert.Equal(Color.gray, backdrop.color);

        presets.SetPreset(1);
        presets.SetBackground(1);
        Assert.Equal(new Vector3(1, 1.6f, -1), camera.transform.localPosition);
        // The y angle is compared to 3 decimal places because Euler angles read back from a
        // rotation are inexact floats.
        Assert.Equal(30f, camera.transform.localEulerAngles.y, 3);
        Assert.Same(sprite, backdrop.sprite);
        Assert.Equal(Image.Type.Tiled, backdrop.type);
        // Background 1, which has a sprite, does pass its aspectFit of 2 to the fitter.
        Assert.Equal(2f, fitter.aspectRatio);

        // A preset index past the list falls back to the first one.
        presets.SetPreset(5);
        Assert.Equal(new Vector3(0, 1.5f, -3), camera.transform.localPosition);
        // lastValueCam still records the requested 5, not the index actually applied.
        Assert.Equal(5, presets.lastValueCam);
    }

    [Fact]
    public void CamphorPreviewsOneCharacterPlayingOneClip()
    {
        StandInEngine.Reset();
        var errors = new List<string>();
        // Every logged error or exception during the preview is collected, so a failure Camphor
        // only logs still fails the test at the end.
        Application.LogCallback watch = (message, stack, type) => { if (type == LogType.Exception || type == LogType.Error) errors.Add(message); };
        Application.logMessageReceived += watch;
        try
        {
            Transform spine = null;
            // The prefab Ava has a Rig holding the Animator, a Hips-to-Spine chain for the clip to
            // animate and a Body with an empty skinned mesh; its Character has no IK groups and an
            // empty animation list.
            var prefab = Scenes.Prefab("Ava", go =>
            {
                var rig = new GameObject("Rig");
                rig.transform.SetParent(go.transform, false);
                rig.AddComponent<Animator>();
                var hips = new GameObject("Hips").transform;
                hips.SetParent(rig.transform, false);
                spine = new GameObject("Spine").transform;
                spine.SetParent(hips, false);
                var body = new GameObject("Body");
                body.transform.SetParent(rig.transform, false);
                var renderer = body.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = new Mesh();
                var character = go.AddComponent<Character>();
                character.CharacterName = "Ava";
                character.IKGroups = new IKGroup[0];
                Scenes.Set(character, "m_Renderer", renderer);
                Scenes.Set(character, "m_AnimData", new List<AnimationData>());
            });
            var characterData = ScriptableObject.CreateInstance<CharacterData>();
            characterData.characterPrefab = prefab;
            var clip = new AnimationClip();
            // The curve raises Spine's local y linearly from 0 at 0 s to 1 at 2 s, so the clip
            // lasts 2 s.
            clip.SetCurve("Hips/Spine", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0f, 0f, 2f, 1f));
            var wave = ScriptableObject.CreateInstance<AnimationData>();
            wave.clip = clip;
            // The studio scene's timeline: the face layer reads its playhead.
            var timeline = new GameObject("Timeline");
            timeline.SetActive(false);
            timeline.AddComponent<AquiferTimelineController>().desktopPlayHead = Scenes.Add<Slider>("PlayHead");
            timeline.SetActive(true);
            float time = 0f;
            var camphor = new GameObject("Camphor").AddComponent<Camphor>();
            // Camphor reads its time through this accessor, so the test moves the playhead just by
            // changing time.
            camphor.TimeAccessor = () => time;

            camphor.LoadCharacterData(characterData);
            camphor.LoadAnimationData(wave);

            Assert.True(camphor.IsConfigured);
            // The preview runs on an instance of the prefab, never on the prefab itself.
            Assert.NotSame(prefab, camphor.LoadedCharacter.gameObject);
            var track = Assert.Single(camphor.LoadedCharacter.bodyTrackData);
            Assert.Equal(2f, track.stopTime);
            time = 1.5f;
            // The graph samples at the accessor's 1.5 s: 1.5 / 2 of the way up the curve gives a
            // spine y of 0.75 on the preview copy, while the prefab's own spine stays at 0.
            camphor.Graph.Evaluate(0f);
            var previewSpine = camphor.LoadedCharacter.transform.Find("Rig/Hips/Spine");
            Assert.Equal(0.75f, previewSpine.localPosition.y, 3);
            Assert.Equal(0f, spine.localPosition.y);
            Assert.Empty(errors);
        }
        finally
        {
            Application.logMessageReceived -= watch;
        }
    }
}
