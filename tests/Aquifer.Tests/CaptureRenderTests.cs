using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static TestScene;

namespace Aquifer.Tests
{
    // Capture, render and export jobs (J40-J48).
    public class CaptureRenderTests
    {
        // J40: a take on the face track records the webcam to an MP4 and the mic to a WAV, the WAV becomes the clip's
        // audio, the video shows for review, and sending it hands it to the DeepMotion client. DeepMotion can't be
        // reached here: its client never handles a failed request (each frame it throws reading the empty model list),
        // so processing never ends and the clip stays busy with its progress bar; that fault is left as it is.
        [Fact]
        public void FaceTrackTakeRecordsMp4AndWavThenSendsTheVideoForProcessing()
        {
            ScrollHandle(TestKit.LoadFlow());
            WebCamTexture.devices = new[] { new WebCamDevice("Stand-in Webcam", true) };
            var errors = WatchErrors();
            try
            {
                var capture = new GameObject("DeepMotion");
                capture.SetActive(false);
                var recorder = capture.AddComponent<Aquifer.AnimationCapture.DeepMotionRecorder>();
                Set(recorder, "audioRecorder", ScriptableObject.CreateInstance<AudioRecorder>());
                Set(recorder, "timeMessageText", ScriptableObject.CreateInstance<StringVariable>());
                var review = capture.AddComponent<UnityEngine.Video.VideoPlayer>();
                Set(recorder, "videoPlayer", review);
                Set(capture.AddComponent<Aquifer.AnimationCapture.DeepMotionClient>(), "apiCredentials", new TextAsset("{\"clientId\":\"studio\",\"clientSecret\":\"s3cret\"}"));
                capture.SetActive(true);
                var face = UnityEngine.Object.FindObjectOfType<Aquifer.Flow.FaceTrack>();
                foreach (string state in new[] { "countdownState", "recordingState", "postRecordState", "postRecordVideoState", "processingVideoState", "mainState", "deselectState", "trackSelectedState" })
                {
                    var data = ScriptableObject.CreateInstance<UIStateData>();
                    data.name = data.stateName = state;
                    Set(face, state, data);
                }

                Set(face, "TrackObjectSelectedEvent", ScriptableObject.CreateInstance<Aquifer.Events.BoolEvent>());
                Set(face, "cameraSelector", null);   // no webcam picker: the recorder takes the first front-facing webcam
                face.EnterRecordingMode();
                Get<Button>(face, "record").onClick.Invoke();
                Assert.True(StandInEngine.RunUntil(() => Aquifer.Flow.FaceTrack.IsRecording, 150));   // after the 3 s countdown
                System.Threading.Thread.Sleep(1500);   // the microphone delivers in real time
                StandInEngine.Frames(45);
                Get<Button>(face, "pause").onClick.Invoke();
                var clip = Assert.Single(face.TrackObjects);
                Assert.True(StandInEngine.RunUntil(() => review.isPlaying, 300));   // the take shows for review

                string folder = Aquifer.DataSerialization.Paths.GetSaveFolderPath();
                string mp4 = review.url;
                Assert.EndsWith(".mp4", mp4);
                string wav = Assert.Single(Directory.GetFiles(folder, "Recording-*.wav"));
                Assert.True(new FileInfo(mp4).Length > 0);
                Assert.True(StandInEngine.RunUntil(() => clip.Data?.obj is Aquifer.Flow.FaceData data && data.audioClip != null));
                Assert.Equal(wav.Replace('\\', '/'), ((Aquifer.Flow.FaceData)clip.Data.obj).audioDataPath.Replace('\\', '/'));
                Assert.True(clip.IsBusy);

                Get<Button>(face, "sendVideo").onClick.Invoke();
                StandInEngine.Frames(30);
                Assert.True(clip.IsBusy && clip.ShowProgressBar);
                Assert.Equal(Aquifer.AnimationCapture.AnimationRecorderState.Processing, recorder.RecorderState);
                Assert.All(errors, e => Assert.Contains("DeepMotionClient.HandlerListModels", e));
            }
            finally
            {
                Application.logMessageReceived -= errors.Watch;
                WebCamTexture.devices = null;
                FlowUIManager.EnableStateChange = true;
            }
        }

        // J44: no device gives a microphone here, so the recorder runs with the mic off.
        [Fact]
        public void VideoRecorderSavesTheMainCameraAsAnMp4NamedWithTheFrameCount()
        {
            StandInEngine.Reset();
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            var holder = new GameObject("VideoRecorder");
            holder.SetActive(false);
            var recorder = TestScene.Set(holder.AddComponent<VideoRecorder>(), "videoWidth", 640);
            holder.SetActive(true);
            string path = Path.Combine(Application.persistentDataPath, "take-" + System.Guid.NewGuid().ToString("N"));

            recorder.StartCoroutine(recorder.StartRecording(path, false));
            StandInEngine.Frames(10);
            recorder.StopRecording(10);

            Assert.True(StandInEngine.RunUntil(() => File.Exists(path + "__Framecount_10_.mp4")));
            Assert.False(File.Exists(path + ".wav"));
            File.Delete(path + "__Framecount_10_.mp4");
        }
    
        // J46: the worker signs in with the render account from the environment, loads the flow of its .RenderSave
        // when FlowMain is up, plays it at the kit frame rate and writes each frame as a PNG, then quits.
        [Fact]
        public void RenderWorkerWritesEveryFrameOfTheSaveAsPngsAtTheKitResolutionThenQuits()
        {
            var errors = WatchErrors();
            try
            {
                string captures = RenderWorker("16:9", 1f, testRun: false);

                var frames = Directory.GetFiles(captures, "*.png").Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.InRange(frames.Length, 23, 25);   // one second at the kit's 24 fps
                Assert.Equal(Enumerable.Range(0, frames.Length).Select(i => i.ToString("D5") + ".png"), frames);
                Assert.Equal((64, 36), PngSize(Path.Combine(captures, frames[0])));
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors.Distinct()));
            }
            finally { Application.logMessageReceived -= errors.Watch; }
        }

        // J46 rules: 9:16 swaps the kit resolution, Square takes its height for both sides; a test run stops at 50 frames.
        [Theory]
        [InlineData("9:16", 36, 64)]
        [InlineData("Square", 36, 36)]
        public void RenderWorkerSizesFramesByTheAspectAndATestRunStopsAtFiftyFrames(string aspect, int width, int height)
        {
            string captures = RenderWorker(aspect, 3f, testRun: true);

            var frames = Directory.GetFiles(captures, "*.png");
            Assert.Equal(50, frames.Length);
            Assert.Equal((width, height), PngSize(frames[0]));
        }

        // J48: a bundled model loads by address under the model parent; a face TXT becomes a legacy clip that plays
        // on it while the idle clip loops on the layer above.
        [Fact]
        public void PlayAnimPlaysTheFaceTxtAsALegacyClipOverTheLoopingIdle()
        {
            StandInEngine.Reset();
            var errors = WatchErrors();
            try
            {
                Resources.RegisterAsset("StandInAddressables/OldModel", Prefab("OldModel", BuildOldModel));
                string catalog = Path.Combine(StandInEngine.Root, "content", "oldtool", "catalog.json");
                Directory.CreateDirectory(Path.GetDirectoryName(catalog));
                File.WriteAllText(catalog, "{\"entries\":[{\"address\":\"OldModel\",\"type\":\"UnityEngine.GameObject\"}]}");
                Assert.True(UnityEngine.AddressableAssets.Addressables.LoadContentCatalogAsync(catalog).IsDone);
                var idle = new AnimationClip { name = "Idle", legacy = true };
                idle.SetCurve("Hips", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0, 1, 2, 1.1f));
                var tool = new GameObject("VideoRender");
                tool.SetActive(false);
                var loader = Set(tool.AddComponent<ModelLoader>(), "_modelParent", new GameObject("ModelParent"));
                var player = Set(Set(tool.AddComponent<VideoRenderAnimationMgr>(), "modelLoader", loader), "idle", idle);
                tool.SetActive(true);

                loader.StartCoroutine(loader.FBXLoading("OldModel"));
                Assert.True(StandInEngine.RunUntil(() => loader.CurModel != null));
                player.PlayAnim("jawOpen,0.2,0\nlocalRotation,head,0,0,0,1,0\njawOpen,0.6,1\nlocalRotation,head,0,0.6,0,0.8,1\n");
                StandInEngine.Frames(15);   // half a second

                var anim = loader.CurModel.GetComponent<Animation>();
                Assert.True(anim.GetClip("testAnimName").legacy);
                Assert.True(anim.IsPlaying("testAnimName"), "face");
                Assert.True(anim.IsPlaying("Idle"), "idle");
                Assert.Equal(1, anim["Idle"].layer);
                Assert.Equal(WrapMode.Loop, anim["Idle"].wrapMode);
                var face = loader.faceSkinnedMeshRenderer;
                Assert.InRange(face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex("jawOpen")), 35f, 45f);
                Assert.InRange(loader.head.localRotation.y, 0.2f, 0.4f);
                Assert.InRange(loader.CurModel.transform.Find("Hips").localPosition.y, 1.01f, 1.04f);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors.Distinct()));
            }
            finally { Application.logMessageReceived -= errors.Watch; }
        }

        // A bundled model as the kits hold them: a Character over hips-neck-head bones and a face mesh with blendshapes,
        // a legacy Animation on the root.
        static void BuildOldModel(GameObject go)
        {
            go.AddComponent<Animation>();
            Transform Bone(string name, Transform parent) { var t = new GameObject(name).transform; t.SetParent(parent, false); return t; }
            var neck = Bone("Neck", Bone("Spine", Bone("Hips", go.transform)));
            var mesh = new Mesh { name = "FaceMesh", vertices = new Vector3[3], triangles = new[] { 0, 1, 2 } };
            foreach (string shape in new[] { "eyeBlink_L", "jawOpen" })
                mesh.AddBlendShapeFrame(shape, 100f, new Vector3[3], new Vector3[3], new Vector3[3]);
            var face = new GameObject("Face");
            face.transform.SetParent(go.transform, false);
            var renderer = face.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.materials = new[] { new Material(Shader.Find("Standard")) };
            var character = go.AddComponent<Character>();
            Set(character, "m_Head", Bone("Head", neck));
            Set(character, "m_Neck", neck);
            Set(character, "m_Twist", neck);
            Set(character, "m_Renderer", renderer);
            var idle = ScriptableObject.CreateInstance<Aquifer.Flow.AnimationData>();
            idle.name = idle.animationName = "Idle";
            Set(character, "m_AnimData", new List<Aquifer.Flow.AnimationData> { idle });
            TestKit.Wire(character);
        }

        // J45: confirming "Render scene to video?" saves the scene with its export settings, uploads the save folder
        // and asks the backend to render it.
        [Fact]
        public void ExportUploadsTheSaveAsAnMp4RenderRequest()
        {
            var editor = ExportScene(StandIn.Backend.Standard, alphaFlow: false);
            var errors = WatchErrors();
            try
            {
                Get<Button>(editor.Nav, "export").onClick.Invoke();
                var confirm = Get<Button>(editor.Choice, "buttonA");
                Assert.Equal("Render scene to video?", Get<TMPro.TextMeshProUGUI>(editor.Choice, "desktopTitle").text);
                Assert.True(confirm.interactable);
                confirm.onClick.Invoke();

                var save = RequestedRenderSave();
                Assert.Equal("mp4", (string)save["exportFormat"]);
                Assert.False((bool)save["exportAlpha"]);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors.Distinct()));
            }
            finally { Application.logMessageReceived -= errors.Watch; }
        }

        // J45 rules: Basic can't confirm; MOV is offered from Pro, and alpha only with MOV on a flow that supports it.
        [Fact]
        public void ExportNeedsAPaidTierAndAlphaNeedsMovFromProOnAnAlphaFlow()
        {
            var basic = ExportScene(StandIn.Backend.Basic, alphaFlow: true);
            Get<Button>(basic.Nav, "export").onClick.Invoke();
            Assert.False(Get<Button>(basic.Choice, "buttonA").interactable);
            Assert.Single(Get<TMPro.TMP_Dropdown>(basic.Choice, "videoFormatDropdown").options);

            var plain = ExportScene(StandIn.Backend.Pro, alphaFlow: false);
            Get<Button>(plain.Nav, "export").onClick.Invoke();
            Get<TMPro.TMP_Dropdown>(plain.Choice, "videoFormatDropdown").value = 1;
            Assert.False(Get<Toggle>(plain.Choice, "exportAlphaToggle").interactable);

            var pro = ExportScene(StandIn.Backend.Pro, alphaFlow: true);
            Get<Button>(pro.Nav, "export").onClick.Invoke();
            var format = Get<TMPro.TMP_Dropdown>(pro.Choice, "videoFormatDropdown");
            var alpha = Get<Toggle>(pro.Choice, "exportAlphaToggle");
            Assert.False(alpha.interactable);
            format.value = 1;
            Assert.True(alpha.interactable);
            alpha.isOn = true;
            Get<Button>(pro.Choice, "buttonA").onClick.Invoke();

            var save = RequestedRenderSave();
            Assert.Equal("mov", (string)save["exportFormat"]);
            Assert.True((bool)save["exportAlpha"]);
        }

        // FlowMain with a loaded flow, entered from the dashboard, for a user of the given tier.
        static TestKit.EditorScene ExportScene(int tier, bool alphaFlow)
        {
            StandInEngine.Reset();
            StandIn.Backend.Install();
            File.Delete(Path.Combine(StandInEngine.Root, "database.json"));
            AppMgr.SubscriptionTier = AppMgr.ESubscriptionTier.Uninitialized;
            StandIn.Backend.SetSubscriptionTier(TestKit.Uid, tier);
            var editor = TestKit.LoadFlow();
            editor.Loader.LoadedFlowData.supportsAlphaExport = alphaFlow;
            editor.Nav.exportOption.titleText = "Render scene to video?";
            // The export dialog has the save name field, which asks the dashboard whether it is showing.
            editor.Choice.fileName = Add<TMPro.TMP_InputField>("FileName", editor.Choice.transform);
            var desktop = DashboardTests.Scene(out GameObject dashboard);
            dashboard.SetActive(true);
            Assert.Same(desktop, DesktopManager.Instance);
            desktop.GotoTimelineInterface();
            Assert.True(StandInEngine.RunUntil(() => AppMgr.SubscriptionTier != AppMgr.ESubscriptionTier.Uninitialized));
            StandInEngine.Frame();
            return editor;
        }

        // The .RenderSave in storage named by the backend's render request.
        static Newtonsoft.Json.Linq.JObject RequestedRenderSave()
        {
            string db = Path.Combine(StandInEngine.Root, "database.json");
            Assert.True(StandInEngine.RunUntil(() => File.Exists(db) && BackendTests.Database("exportRequests") != null));
            var request = Assert.Single(BackendTests.Database("exportRequests").Children<Newtonsoft.Json.Linq.JProperty>()).Value;
            Assert.Equal(TestKit.Uid, (string)request["uid"]);
            string folder = Path.Combine(StandInEngine.Root, "storage", (string)request["renderDir"]);
            return Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*.RenderSave"))));
        }

        static T Get<T>(object target, string field) =>
            (T)target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(target);

        // A render process: the login scene and the worker, then FlowMain (editor, dashboard, frame recorder) once the
        // login has moved on. Returns the Captures folder after the app asked to quit.
        static string RenderWorker(string aspect, float duration, bool testRun)
        {
            BackendTests.Start(signIn: false);
            string captures = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Captures"));
            if (Directory.Exists(captures)) Directory.Delete(captures, true);
            WriteAccount("render-worker", "render@example.com", "render-secret");
            Environment.SetEnvironmentVariable("AquiferRenderEmail", "render@example.com");
            Environment.SetEnvironmentVariable("AquiferRenderPass", "render-secret");
            TestKit.Kit().SetResolution(new Vector2Int(64, 36));
            string save = Path.Combine(Application.persistentDataPath, "job.RenderSave");
            File.WriteAllText(save, "{\"v\":1,\"id\":\"job\",\"duration\":" + duration + ",\"kitName\":\"Kit\",\"flowName\":\"Intro\",\"cameraAspect\":\"" + aspect + "\"}");
            try
            {
                BackendTests.LoginScene(out _, out _);
                var holder = new GameObject("RenderMgr");
                holder.SetActive(false);
                var worker = Set(holder.AddComponent<RenderMgr>(), "renderTarget", save);
                worker.isTestRun = testRun;
                holder.SetActive(true);
                Assert.True(StandInEngine.RunUntil(() => SceneManager.GetActiveScene().name == "Loader", 120));

                ScrollHandle(TestKit.Editor());
                DashboardTests.Scene(out GameObject dashboard);
                dashboard.SetActive(true);
                var recorder = new GameObject("RuntimeImageRecorder");
                recorder.SetActive(false);
                Set(recorder.AddComponent<RuntimeImageRecorder>(), "exportCam", new GameObject("ExportCamera").AddComponent<Camera>());
                recorder.SetActive(true);
                Assert.True(StandInEngine.RunUntil(() => Application.QuitRequested, 1200));
                return captures;
            }
            finally
            {
                Environment.SetEnvironmentVariable("AquiferRenderEmail", null);
                Environment.SetEnvironmentVariable("AquiferRenderPass", null);
                File.Delete(save);
            }
        }

        // The timeline's scroll bar as the scene holds it, with its handle (played timelines move it).
        static TestKit.EditorScene ScrollHandle(TestKit.EditorScene editor)
        {
            var scroll = Get<Slider>(editor.Timeline, "scrollReference");
            scroll.handleRect = Ui("Handle", scroll.transform).GetComponent<RectTransform>();
            return editor;
        }

        static (int, int) PngSize(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            int At(int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
            return (At(16), At(20));
        }

        sealed class Errors : List<string>
        {
            public void Watch(string message, string trace, LogType type)
            {
                if (type == LogType.Exception || type == LogType.Error) Add(message + "\n" + trace);
            }
        }

        static Errors WatchErrors()
        {
            var errors = new Errors();
            Application.logMessageReceived += errors.Watch;
            return errors;
        }
    }
}
