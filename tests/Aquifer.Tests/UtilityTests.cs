using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Aquifer.BelvoLio;
using Aquifer.BelvoLio.Poser;
using DALVEBEX.TransformCapture;
using SpeechExtract;
using UnityEngine;
using Xunit;
using Pose = Aquifer.BelvoLio.Poser.Pose;

// The other pure helpers.
public class UtilityTests
{
    static List<string> WatchErrors(out Application.LogCallback watch)
    {
        var errors = new List<string>();
        watch = (message, stack, type) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(message); };
        Application.logMessageReceived += watch;
        return errors;
    }

    [Fact]
    public void FbxTimeOfFrameOneAtThirtyFramesPerSecond()
    {
        StandInEngine.Reset();
        Assert.Equal("1539538600", FbxHelper.getFbxSeconds(1, 30));
    }

    [Fact]
    public void MeanSquaredErrorComparesValuesAndTransformPoses()
    {
        StandInEngine.Reset();
        Assert.Equal(13f / 3f, AnimationMathUtility.MeanSquaredError(new List<float> { 1, 2, 3 }, new List<float> { 1, 4, 0 }), 5);
        var errors = WatchErrors(out var watch);
        Assert.Equal(float.PositiveInfinity, AnimationMathUtility.MeanSquaredError(new List<float> { 1 }, new List<float> { 1, 2 }));
        Application.logMessageReceived -= watch;
        Assert.Single(errors);

        var a = new GameObject("A").transform;
        var b = new GameObject("B").transform;
        a.localPosition = new Vector3(3, 4, 0);
        b.localRotation = Quaternion.Euler(0, 90, 0);
        // Displacement 5 vs 0, angle 0 vs 90, volume equal: (25 + 8100 + 0) / 3.
        Assert.Equal((25f + 8100f) / 3f, AnimationMathUtility.MeanSquaredError(new List<Transform> { a }, new List<Transform> { b }), 1);
        Assert.Equal(25f / 3f, AnimationMathUtility.MeanSquaredError(new List<Transform> { a }, new List<Transform> { b },
            AnimationMathUtility.TransformDataFilter.PositionXYZ), 4);
    }

    [Fact]
    public void JointChainLengthSumsTheBoneLengthsFromTheRootToTheTip()
    {
        StandInEngine.Reset();
        var hip = new GameObject("Hip").transform;
        var spine = new GameObject("Spine").transform;
        var head = new GameObject("Head").transform;
        spine.SetParent(hip, false);
        head.SetParent(spine, false);
        hip.position = new Vector3(0, 1, 0);
        spine.localPosition = new Vector3(0, 1, 0);
        head.localPosition = new Vector3(0, 2, 0);

        Assert.Equal(3f, AnimationMathUtility.JointChainLength(hip, head), 4);
        Assert.Equal(-1f, AnimationMathUtility.JointChainLength(head, hip));
        Assert.Throws<ArgumentNullException>(() => AnimationMathUtility.JointChainLength(null, head));
    }

    [Fact]
    public void RandomHandlesWithTheSameSeedGiveTheSameValuesWithinTheirRanges()
    {
        StandInEngine.Reset();
        string Draw(RandomUtility.RandomHandle handle)
        {
            int i = RandomUtility.GenerateInt(handle, 0, 10);
            float f = RandomUtility.GenerateFloat(handle, 2f, 4f);
            Vector2 v2 = RandomUtility.GenerateVector2(handle, Vector2.zero, Vector2.one);
            Vector3 v3 = RandomUtility.GenerateVector3(handle, -Vector3.one, Vector3.one);
            Assert.InRange(i, 0, 9);
            Assert.InRange(f, 2f, 4f);
            Assert.InRange(v2.y, 0f, 1f);
            Assert.InRange(v3.z, -1f, 1f);
            return $"{i} {f} {v2} {v3}";
        }
        var reported = new List<RandomUtility.RandDebugValue>();
        RandomUtility.DebugRandomGenerated += reported.Add;
        var first = RandomUtility.CreateRandom(42);
        var firstDraws = Enumerable.Range(0, 3).Select(_ => Draw(first)).ToList();
        RandomUtility.DebugRandomGenerated -= reported.Add;

        var second = RandomUtility.CreateRandom(42);
        Assert.Equal(firstDraws, Enumerable.Range(0, 3).Select(_ => Draw(second)).ToList());
        Assert.NotEqual(firstDraws, Enumerable.Range(0, 3).Select(_ => Draw(RandomUtility.CreateRandom(7))).ToList());
        Assert.Equal(Enumerable.Range(0, 12), reported.Select(r => r.GeneratedCount));
    }

    [Fact]
    public void AssetHashesAreEqualExactlyWhenTheContentIs()
    {
        StandInEngine.Reset();
        var hash = AssetHash.Create(Encoding.UTF8.GetBytes("body animation"));
        Assert.True(hash.Equals(AssetHash.Create(Encoding.UTF8.GetBytes("body animation"))));
        Assert.False(hash.Equals(AssetHash.Create(Encoding.UTF8.GetBytes("body animation!"))));
        Assert.False(hash.IsEmpty);
        Assert.False(hash.Equals(AssetHash.Empty));
        Assert.True(AssetHash.Empty.Equals(default(AssetHash)));
    }

    [Fact]
    public void StateMachineFollowsAlwaysEdgesAndTakesTheEndEdgeOnTheLastSelection()
    {
        StandInEngine.Reset();
        var machine = ScriptableObject.CreateInstance<TagStateMachine>();
        machine.TEMPSetUpIntroMiddleOutro(new[] { 1 }, false, new[] { 2 }, false, new[] { 3 }, true);
        var asked = new List<int>();
        // A time edge back to the intro outranks the others, but no times are ever listed for it.
        machine.Connect(1, 0, -1, TagStateMachine.EdgeType.TransitionAtTimes);

        var state = machine.Begin();
        Assert.Equal(new[] { 1 }, state.CurrentNode.Tags);
        Assert.True(machine.EvaluateNext(ref state, id => { asked.Add(id); return new List<TagStateMachine.DurationObject>(); }));
        Assert.Equal(new[] { 2 }, state.CurrentNode.Tags);
        Assert.True(machine.EvaluateNext(ref state, id => { asked.Add(id); return new List<TagStateMachine.DurationObject>(); }));
        Assert.Equal(new[] { 2 }, state.CurrentNode.Tags);
        Assert.Equal(new[] { 0 }, asked);

        state.IsLastSelection = true;
        Assert.True(machine.EvaluateNext(ref state, null));
        Assert.Equal(new[] { 3 }, state.CurrentNode.Tags);
        Assert.True(state.CurrentNode.UseMood);
        Assert.False(machine.EvaluateNext(ref state, null));
    }

    static Pose NamedPose(string name)
    {
        var pose = ScriptableObject.CreateInstance<Pose>();
        pose.DisplayName = name;
        pose.Subposes = new Subpose[0];
        return pose;
    }

    [Fact]
    public void SmartAnimationLaysItsPosesEndToEndOverItsDuration()
    {
        StandInEngine.Reset();
        var smart = ScriptableObject.CreateInstance<SmartAnimation>();
        smart.Blackboard = new PoserBlackboard();
        smart.Blackboard.AddKey("Poses", PoserBlackboard.ValueKind.Number);
        smart.Blackboard.Set("Poses", 3f);
        SmartAnimationDataSpan Source(string name) => new SmartAnimationDataSpan { Mode = SmartAnimationDataSpan.DataMode.PoseSource, Pose = NamedPose(name), BaseDuration = 1f };
        smart.Span = new SmartAnimationDataSpan
        {
            Mode = SmartAnimationDataSpan.DataMode.Container,
            PoseCountKey = "poses",
            Children = new List<SmartAnimationDataSpan>
            {
                Source("Stand"),
                new SmartAnimationDataSpan { Mode = SmartAnimationDataSpan.DataMode.Blend, BaseDuration = 0.5f },
                Source("Wave"),
            },
        };
        smart.Duration = 5f;

        smart.Resolve();

        // Stand, blend, Wave, Stand: 3.5 s of base time, the spare 1.5 s shared evenly.
        var poses = smart.Poses.OrderBy(p => p.Value.start).ToList();
        Assert.Equal(new[] { "Stand", "Wave", "Stand" }, poses.Select(p => p.Key.DisplayName));
        Assert.Equal(new[] { 0f, 2.25f, 3.625f }, poses.Select(p => (float)Math.Round(p.Value.start, 3)));
        Assert.Equal(5f, poses.Last().Value.end, 3);
        Assert.All(poses, p => Assert.True(p.Key.IsCompoundSmartAnimPose));
        Assert.Equal(2.5f, smart.GetBaseDuration());

        // An asset saved before spans existed keeps its single pose, now spanning the whole duration.
        var old = ScriptableObject.CreateInstance<SmartAnimation>();
        old.Pose = NamedPose("Sit");
        old.Span = new SmartAnimationDataSpan();
        old.Duration = 2f;
        var only = Assert.Single(old.Poses);
        Assert.Equal("Sit", only.Key.DisplayName);
        Assert.Equal((0f, 2f), only.Value);
    }

    [Fact]
    public void BlackboardKeepsFloatValuesAndLimitsUnderCaseInsensitiveKeys()
    {
        StandInEngine.Reset();
        var board = new PoserBlackboard();
        Assert.True(board.AddKey("Rate", PoserBlackboard.ValueKind.Number));
        Assert.False(board.AddKey("rate"));
        board.Set("RATE", 2.5f);
        board.Set("Rate", 7);
        board.SetMin("rate", 1f);
        board.SetMax("rate", 4f);
        board.Set("Missing", 1f);

        Assert.Equal(2.5f, board.Get<float>("rate"));
        Assert.Equal(0, board.Get<int>("rate"));
        board.GetMinAndMax<float>("Rate", out float min, out float max);
        Assert.Equal((1f, 4f), (min, max));
        Assert.False(board.HasKey("Missing"));
        Assert.Equal(PoserBlackboard.ValueKind.Number, board.GetEntryKind("rate"));
        Assert.Equal(new[] { "Rate" }, board.Select(k => k.Name));
    }

    [Fact]
    public void ConvertingAStereoLineToMonoAveragesTheChannelsAndNormalisesThePeak()
    {
        StandInEngine.Reset();
        var holder = new GameObject("SceneWizard");
        holder.SetActive(false);
        var wizard = holder.AddComponent<SceneWizard>();
        var stereo = AudioClip.Create("line", 3, 2, 44100, false);
        stereo.SetData(new[] { 0.6f, -0.2f, 0.2f, 0.2f, -0.1f, -0.3f }, 0);
        var lines = (IList)typeof(SceneWizard).GetField("lineDatas", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(wizard);
        lines.Add(new SceneWizard.LineData { AudioClip = stereo });
        int changed = 0;
        System.Action count = () => changed++;
        SceneWizard.ClipsChanged += count;

        var mono = wizard.ConvertToMono(stereo);

        SceneWizard.ClipsChanged -= count;
        Assert.Equal(1, mono.channels);
        Assert.Equal(3, mono.samples);
        var samples = new float[3];
        mono.GetData(samples, 0);
        Assert.Equal(new[] { 1f, 1f, -1f }, samples.Select(s => (float)Math.Round(s, 4)));
        Assert.Same(mono, wizard.AudioClips.Single());
        Assert.Equal(1, changed);
    }

    [Fact]
    public void AnOutdatedAppShowsTheUpdateCanvasWhoseUpdateOpensTheStoreAndAnUpToDateOnePassesOnRetry()
    {
        BackendTests.Start(signIn: false);
        string remote = Path.Combine(StandInEngine.Root, "remoteconfig.json");
        File.WriteAllText(remote, "{\"force_update\":true,\"force_update_current_version\":\"1.10\"}");
        Application.version = "1.9.0";
        try
        {
            BackendTests.LoginScene(out _, out _);   // the login screen readies Firebase for its version checker
            var checker = AppVersionChecker.Instance;
            var (canvas, update) = (Scenes.Get<GameObject>(checker, "canvas"), Scenes.Get<GameObject>(checker, "updateObject"));

            Assert.True(StandInEngine.RunUntil(() => update.activeSelf));
            Assert.True(canvas.activeSelf);
            Assert.False(checker.versionCheckerPassed);
            Assert.Equal(-1, checker.CompareVersions());
            update.GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal("https://apps.apple.com/app/APP_STORE_ID", Assert.Single(Application.OpenedURLs));

            // Numbers compare part by part, the shorter version padded with zeros.
            Application.version = "1.10.0";
            canvas.transform.Find("Retry").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.True(StandInEngine.RunUntil(() => checker.versionCheckerPassed));
            Assert.False(canvas.activeSelf);
            Assert.Equal(0, checker.CompareVersions());
        }
        finally
        {
            AppVersionChecker.Initialized = false;
            File.Delete(remote);
        }
    }

    [Fact]
    public void SpeechJsonParsesIntoSentencesAndSkipsBadFields()
    {
        StandInEngine.Reset();
        var holder = new GameObject("Speech");
        holder.SetActive(false);
        var speech = holder.AddComponent<SpeechExtraction>();
        string json = "{\"whole_clip\":{\"num_speakers\":2,\"audio_clip_duration\":4.5}," +
                      "\"sentences\":[{\"speaker\":1,\"transcript\":\"Hi there\",\"num_words\":\"two\"," +
                      "\"word_start_times\":[1.2,1.6],\"word_end_times\":[1.5,3.8],\"words\":[\"Hi\",\"there\"]}]}";

        var data = speech.parseSpeech(json);

        Assert.Equal(2, data.whole_clip.num_speakers);
        var sentence = Assert.Single(data.sentences);
        Assert.Equal(1, sentence.speaker);
        Assert.Equal("Hi there", sentence.transcript);
        Assert.Equal(new[] { 1.5, 3.8 }, sentence.word_end_times);
        Assert.Equal(0, sentence.num_words);
    }

    // With isActive set, the loaded timeline's camera track is rebuilt with one cut per sentence, from its
    // first word's start to its last word's end, on the speaker's default camera (speakers past the cast take the
    // first character's).
    [Fact]
    public void ActiveSpeechMakesOneCameraCutPerSentenceOnTheSpeakersCamera()
    {
        StandInEngine.Reset();
        SpeechExtraction speech = null;
        var errors = WatchErrors(out var watch);
        try
        {
            var phone = Aquifer.Tests.CaptureRenderTests.Phone(more: (p, root) =>
            {
                Resources.Load<GameObject>("Prefabs/Ava").GetComponent<Character>().isAutogenerateCamerasEnabled = true;
                speech = Scenes.Add<SpeechExtraction>("Speech", root.transform);
                speech.isActive = true;
                speech.cameraTrackMobile = p.Track;
                speech.jsonFile = new TextAsset("{\"whole_clip\":{\"num_speakers\":2,\"audio_clip_duration\":6}," +
                    "\"sentences\":[{\"speaker\":0,\"transcript\":\"Hi there\",\"word_start_times\":[0.5,1.0],\"word_end_times\":[0.9,2.0]}," +
                    "{\"speaker\":1,\"transcript\":\"Hello\",\"word_start_times\":[3.0],\"word_end_times\":[4.5]}]}");
            });

            var cuts = phone.Track.TrackObjects.OrderBy(o => o.Data.startTime).Select(o => o.Data).ToList();
            Assert.Equal(new[] { 0.5f, 2.0f, 3.0f, 4.5f }, cuts.SelectMany(c => new[] { c.startTime, c.stopTime }).Select(t => (float)Math.Round(t, 2)));
            var ava = UnityEngine.Object.FindObjectOfType<Character>();
            Assert.All(cuts, c => Assert.Same(ava.CamData[CameraPresetMgr.DefaultCameraPresetIndex], c.obj));
            Assert.Empty(errors);
        }
        finally
        {
            Application.logMessageReceived -= watch;
            if (speech != null) Aquifer.Flow.AquiferTimelineController.OnTimelineLoaded -= speech.GenerateCameras;
        }
    }

    [Fact]
    public void ACaptureLoadsFromThePersistentFolderAndPlaysItsSnapshots()
    {
        StandInEngine.Reset();
        string folder = Path.Combine(Application.persistentDataPath, TransformCapture.DEFAULT_PERSISTENT_PATH);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "orbit.json"),
            "{\"timeline\":{\"duration\":1,\"fps\":30,\"objectName\":\"Cam\",\"frames\":[{\"timeSinceStart\":0.5,\"pos\":{\"x\":1,\"y\":2,\"z\":3},\"rotEuler\":{\"x\":0,\"y\":0,\"z\":0}}]}," +
            "\"snapshots\":[{\"objectName\":\"Cam\",\"pos\":{\"x\":4,\"y\":5,\"z\":6},\"rotEuler\":{\"x\":0,\"y\":45,\"z\":0},\"timeTaken\":0}]}");
        var camera = new GameObject("Cam").transform;
        var capture = new TransformCapture(30f, camera) { verbose = false };

        Assert.True(capture.Load("orbit.json"));
        Assert.Equal(30f, capture.currentCaptureContainer.timeline.fps);
        Assert.Equal(new Vector3(1, 2, 3), capture.currentCaptureContainer.timeline.frames[0].pos);
        bool played = false;
        Assert.True(capture.StartSnapshotPlayback(() => played = true));
        Assert.Equal(new Vector3(4, 5, 6), camera.position);
        Assert.Equal(45f, camera.eulerAngles.y, 3);

        // A recording started during the playback ends it, and the playback reports that it is over.
        capture.StartRecording();
        Assert.True(played);
        Assert.False(capture.IsPlaying);
        capture.StopRecording();

        var errors = WatchErrors(out var watch);
        Assert.False(capture.Load("missing.json"));
        Application.logMessageReceived -= watch;
        Assert.Single(errors);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void BlendShapePrefixIsEverythingUpToTheLastDotOfTheFirstShape()
    {
        StandInEngine.Reset();
        SkinnedMeshRenderer Renderer(params string[] shapes)
        {
            var mesh = new Mesh();
            foreach (string shape in shapes)
                mesh.AddBlendShapeFrame(shape, 100f, new Vector3[0], new Vector3[0], new Vector3[0]);
            var renderer = new GameObject("Face").AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            return renderer;
        }
        Assert.Equal("rig.face.", ModelUtils.GetBlendShapePrefix(Renderer("rig.face.jawOpen", "other.mouthClose")));
        Assert.Equal("", ModelUtils.GetBlendShapePrefix(Renderer("jawOpen")));
        Assert.Equal("", ModelUtils.GetBlendShapePrefix(Renderer()));
    }

    [Fact]
    public void ARigSwapMapsEachBoneByNameAndKeepsTheSourceBoneOfOneTheTargetLacks()
    {
        StandInEngine.Reset();
        Transform Bone(string name, Transform parent) { var t = new GameObject(name).transform; t.SetParent(parent); return t; }
        var target = new GameObject("Target").transform;
        Transform hips = Bone("Hips", target), head = Bone("Head", hips);
        var source = new GameObject("Source").transform;
        Transform tail = Bone("Tail", source);
        var mesh = new GameObject("Mesh").AddComponent<SkinnedMeshRenderer>();
        mesh.bones = new[] { Bone("Hips", source), tail, Bone("Head", source) };
        var swapper = mesh.gameObject.AddComponent<MeshRigSwapper>();
        swapper.root = target;

        swapper.Swap();

        Assert.Equal(new[] { hips, tail, head }, mesh.bones);
        Assert.Equal(target, mesh.rootBone);
    }
}
