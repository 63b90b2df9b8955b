using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using ARRecording;
using Xunit;
using static Scenes;
using static TestScene;

namespace Aquifer.Tests
{
    // Capture, render and export jobs.
    public class CaptureRenderTests
    {
        // A take on the face track records the webcam to an MP4 and the mic to a WAV, the WAV becomes the clip's
        // audio, the video shows for review, and sending it has DeepMotion (a plain stand-in: no face is analysed, so
        // every weight is 0) turn it into a GLB, which is sampled into the take's thinned TXT and the clip's FaceData.
        [Fact]
        public void FaceTrackTakeRecordsMp4AndWavThenSendsTheVideoForProcessing()
        {
            StandInEngine.Reset();
            TestKit.LoadFlow();
            WebCamTexture.devices = new[] { new WebCamDevice("Stand-in Webcam", true) };
            var errors = WatchErrors();
            try
            {
                var recorder = UnityEngine.Object.FindObjectOfType<Aquifer.AnimationCapture.DeepMotionRecorder>();
                var review = Get<UnityEngine.Video.VideoPlayer>(recorder, "videoPlayer");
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
                Assert.True(StandInEngine.RunUntil(() => !clip.IsBusy, 600));   // the job's status is read after 5 s
                var faceData = (Aquifer.Flow.FaceData)clip.Data.obj;
                string txt = Assert.Single(Directory.GetFiles(folder, "Recording-*.txt"));
                Assert.Equal(txt.Replace('\\', '/'), faceData.faceDataPath.Replace('\\', '/'));
                var lines = File.ReadAllLines(txt).Select(l => l.Split(',')).ToList();
                Assert.Equal(52, lines.Select(l => l[0]).Distinct().Count());
                Assert.All(lines, l => Assert.Equal(0f, float.Parse(l[1])));
                Assert.Contains(faceData.runtimeFaceAnimationData, c => c.propertyName == "blendShape.jawOpen" && c.animationCurve.keys.All(k => k.value == 0f));
                Assert.Equal(wav.Replace('\\', '/'), faceData.audioDataPath.Replace('\\', '/'));
                Assert.NotNull(faceData.audioClip);
                Assert.False(clip.ShowProgressBar || clip.Data.isPartial);
                Assert.Equal(Aquifer.AnimationCapture.AnimationRecorderState.Finished, recorder.RecorderState);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors.Distinct()));
            }
            finally
            {
                Application.logMessageReceived -= errors.Watch;
                WebCamTexture.devices = null;
                FlowUIManager.EnableStateChange = true;
            }
        }

        // The ARKit recorder turns the AR face session on in front of the character, previews the face rig's
        // values on the character (and its mask), writes each frame's blendshapes and head, neck and twist rotations to
        // the take's TXT while the mic records the WAV beside it, then turns AR off again. No face is ever tracked here
        // and nothing updates the shapes: the test sets the rig's values as tracking would.
        [Fact]
        public void BlendShapeRecorderWritesTheFaceRigValuesEachFrameToATxtWithTheMicWav()
        {
            StandInEngine.Reset();
            var editor = TestKit.LoadFlow();
            var errors = WatchErrors();
            try
            {
                var ava = UnityEngine.Object.FindObjectOfType<Character>();
                var shapes = ScriptableObject.CreateInstance<Aquifer.AnimationCapture.BlendShapeDictionaryVariable>();
                var pose = ScriptableObject.CreateInstance<Aquifer.AnimationCapture.PoseVariable>();
                var tracked = ScriptableObject.CreateInstance<BoolVariable>();
                var rotations = ScriptableObject.CreateInstance<BoolVariable>();
                rotations.RuntimeValue = true;
                var session = new GameObject("AR Session");
                session.SetActive(false);
                session.AddComponent<ARSession>();
                var origin = new GameObject("AR Session Origin");
                origin.SetActive(false);
                origin.AddComponent<ARSessionOrigin>();
                origin.AddComponent<ARPlaneManager>();
                origin.AddComponent<ARFaceManager>().enabled = false;
                var arCamera = new GameObject("AR Camera");
                arCamera.transform.SetParent(origin.transform, false);
                arCamera.AddComponent<Camera>();
                arCamera.AddComponent<ARCameraManager>();
                arCamera.AddComponent<ARPoseDriver>().enabled = false;
                var face = new GameObject("AR Face");   // the face prefab's instance
                face.transform.SetParent(origin.transform, false);
                face.AddComponent<ARFace>();
                Set(Set(Set(Set(face.AddComponent<Aquifer.AnimationCapture.ARFaceCapture>(), "currentBlendShapes", shapes), "curFacePose", pose), "shapeEnabled", tracked), "useMirroring", ScriptableObject.CreateInstance<BoolVariable>());
                var model = new GameObject("FaceModel");
                model.transform.SetParent(face.transform, false);
                model.AddComponent<MeshFilter>();
                var modelRenderer = model.AddComponent<MeshRenderer>();
                var faceModel = model.AddComponent<PTEFaceModelMgr>();
                var mask = new GameObject("Mask");
                mask.SetActive(false);
                mask.AddComponent<SkinnedMeshRenderer>().sharedMesh = ava.Renderer.sharedMesh;
                Set(mask.AddComponent<FaceMaskSynchronizer>(), "targetRenderer", ava.Renderer);
                mask.SetActive(true);

                var capture = new GameObject("FaceCapture");
                capture.SetActive(false);
                var rig = Set(Set(Set(capture.AddComponent<Aquifer.AnimationCapture.FaceRigController>(), "ARCamera", arCamera.transform), "currentBlendShapes", shapes), "curFacePose", pose);
                var recorder = capture.AddComponent<Aquifer.AnimationCapture.BlendShapeRecorder>();
                foreach (var (field, value) in new (string, object)[] {
                    ("timeStamper", ScriptableObject.CreateInstance<FloatVariable>()), ("timeMessageText", ScriptableObject.CreateInstance<StringVariable>()),
                    ("shapeEnabled", tracked), ("captureRotation", rotations), ("currentBlendShapes", shapes), ("curFacePose", pose),
                    ("audioRecorder", ScriptableObject.CreateInstance<AudioRecorder>()), ("ARSessionObjects", new List<GameObject> { session, origin }), ("maxRecordingTime", 60f) })
                    Set(recorder, field, value);
                capture.SetActive(true);
                var faceTrack = UnityEngine.Object.FindObjectOfType<Aquifer.Flow.FaceTrack>();
                var clip = UnityEngine.Object.Instantiate(Field<GameObject>(faceTrack, "trackObjectPrefab"), faceTrack.transform).GetComponentInChildren<Aquifer.Flow.UI.TrackObject>();
                clip.SetTrack(faceTrack);
                string txt = null, wav = null;
                recorder.OnCountdownUpdate = (n, outline) => { };
                recorder.OnRecordingStart = () => { };
                recorder.OnAudioRecorded = (o, path) => wav = path;
                Vector3 cameraWas = editor.Cameras.movieCamera.transform.position;

                string folder = Aquifer.DataSerialization.Paths.GetSaveFolderPath();
                recorder.StartRecording(folder, (o, path) => txt = path, ava, clip);
                Assert.True(origin.activeSelf && origin.GetComponent<ARFaceManager>().subsystem.running && !origin.GetComponent<ARPlaneManager>().subsystem.running);
                Assert.Equal(CameraFacingDirection.User, arCamera.GetComponent<ARCameraManager>().requestedFacingDirection);
                Assert.False(editor.Cameras.movieCamera.GetComponent<Cinemachine.CinemachineBrain>().enabled);
                Assert.Equal(52, shapes.Value.Count);   // every ARKit location, at 0
                Assert.True(StandInEngine.RunUntil(() => recorder.RecorderState == Aquifer.AnimationCapture.AnimationRecorderState.Recording, 120));
                // A face 40 cm in front of the AR camera, turned 30 degrees from looking at it, with the jaw half open.
                Transform cam = arCamera.transform;
                pose.RuntimeValue.position = cam.position + cam.forward * 0.4f;
                pose.RuntimeValue.rotation = Quaternion.LookRotation(-cam.forward, Vector3.up) * Quaternion.Euler(0, 30, 0);
                shapes.Value["jawOpen"] = 0.5f;
                tracked.RuntimeValue = true;
                StandInEngine.Frames(10);
                System.Threading.Thread.Sleep(300);   // the microphone delivers in real time
                int jaw = ava.Renderer.sharedMesh.GetBlendShapeIndex("jawOpen");
                Assert.Equal(50f, ava.Renderer.GetBlendShapeWeight(jaw), 3);
                Assert.Equal(50f, mask.GetComponent<SkinnedMeshRenderer>().GetBlendShapeWeight(jaw), 3);
                var head = Quaternion.Euler(0, -30, 0);   // mirrored
                Assert.True(Quaternion.Angle(head, ava.Head.localRotation) < 0.5f, ava.Head.localRotation.ToString());
                faceModel.OnUpdated(face.GetComponent<ARFace>());
                Assert.False(modelRenderer.enabled);   // an untracked face hides its model

                recorder.StopRecording();
                Assert.True(StandInEngine.RunUntil(() => txt != null));
                Assert.Equal(Aquifer.AnimationCapture.AnimationRecorderState.Finished, recorder.RecorderState);
                Assert.False(origin.activeSelf || session.activeSelf);
                Assert.True(editor.Cameras.movieCamera.GetComponent<Cinemachine.CinemachineBrain>().enabled);
                Assert.Equal(cameraWas, editor.Cameras.movieCamera.transform.position);
                Assert.Equal(0f, ava.Renderer.GetBlendShapeWeight(jaw));
                Assert.Matches(@"Recording-\d+\.txt$", txt);
                Assert.Equal(Path.GetFullPath(folder), Path.GetFullPath(Path.GetDirectoryName(txt)));
                Assert.Equal(Path.ChangeExtension(txt, ".wav"), wav);
                Assert.True(new FileInfo(wav).Length > 44);
                var lines = File.ReadAllLines(txt).Select(l => l.Split(',')).ToList();
                var open = lines.Where(l => l[0] == "jawOpen" && float.Parse(l[1]) == 0.5f).Select(l => float.Parse(l[2])).ToList();
                Assert.Equal(10, open.Count);
                Assert.All(open.Zip(open.Skip(1), (a, b) => b - a), step => Assert.Equal(1f / 30, step, 3));
                Assert.Equal(52, lines.Count(l => l.Length == 3 && l[2] == lines.Last(k => k[0] == "jawOpen")[2]));
                var turned = lines.Where(l => l[0] == "localRotation").GroupBy(l => l[1]).ToDictionary(g => g.Key, g => g.Last().Skip(2).Take(4).Select(float.Parse).ToArray());
                Assert.True(Quaternion.Angle(head, Q(turned["head"])) < 0.5f);
                Assert.True(Quaternion.Angle(Quaternion.Euler(0, -12, 0), Q(turned["neck"])) < 0.5f);
                Assert.True(Quaternion.Angle(Quaternion.Euler(0, -30, 0), Q(turned["twist"])) < 0.5f);
                // With the rig's mirroring setting off, the same turned face turns the character's head the same way.
                Set(rig, "useMirroring", ScriptableObject.CreateInstance<BoolVariable>());
                rig.ShowPreview(true);
                StandInEngine.Frames(1);
                Assert.True(Quaternion.Angle(Quaternion.Euler(0, 30, 0), ava.Head.localRotation) < 0.5f, ava.Head.localRotation.ToString());
                rig.ShowPreview(false);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors.Distinct()));
            }
            finally { Application.logMessageReceived -= errors.Watch; }
        }

        static Quaternion Q(float[] v) => new Quaternion(v[0], v[1], v[2], v[3]);

        // A serialized field declared on the component's class or a base class.
        static T Field<T>(object target, string field)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var f = type.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (f != null) return (T)f.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        // On the phone, "record" opens the AR view, "static snapshot" takes the AR camera's pose, and "done" adds
        // a StaticCameraData clip at that pose, of the recorder's static duration, named after the character.
        [Fact]
        public void ARSnapshotAddsAStaticCameraClipAtTheARCameraPose()
        {
            var phone = Phone();
            var errors = WatchErrors();
            try
            {
                TimelineTrack.SetSelectedTrackAndObject(phone.Track, null);   // a tap on the camera track
                Click(phone.Track, "addCamera");
                Click(phone.Track, "recordStart");
                Assert.True(phone.Origin.activeSelf && CameraMgr.arModeActive);
                Assert.False(phone.Editor.Cameras.movieCamera.gameObject.activeSelf);
                phone.ARCamera.transform.position = new Vector3(1, 1.5f, 3);   // where the device stands
                phone.ARCamera.transform.rotation = Quaternion.Euler(10, 200, 0);
                Click(phone.Track, "snapshotRecordInstance");
                StandInEngine.Frame();
                Assert.Equal("AR Static Ava 1", Get<InputField>(phone.Track, "recordingName").text);
                Click(phone.Track, "doneRecord");

                var clip = Assert.Single(phone.Track.TrackObjects);
                var shot = Assert.IsType<StaticCameraData>(clip.Data.obj);
                Assert.Equal(new Vector3(1, 1.5f, 3), shot.position);
                Assert.True(Quaternion.Angle(Quaternion.Euler(10, 200, 0), Quaternion.Euler(shot.rotation)) < 0.01f);
                Assert.Equal("AR Static Ava 1", shot.cameraName);
                Assert.Equal(5f, clip.Data.stopTime - clip.Data.startTime, 3);
                Assert.Same(shot, phone.Editor.Cameras.CameraAssets[0].CustomCameraData.Last());
                Assert.False(phone.Origin.activeSelf);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors.Distinct()));
            }
            finally { Application.logMessageReceived -= errors.Watch; }
        }

        // A free-hand AR move records the AR camera's transform while the timeline plays; "stop" and "done"
        // give an FPSCameraData clip with those frames, named "AR Move <character> 1".
        [Fact]
        public void ARMoveRecordingGivesAnFpsCameraClipWithTheCameraFrames()
        {
            var phone = Phone();
            var errors = WatchErrors();
            try
            {
                TimelineTrack.SetSelectedTrackAndObject(phone.Track, null);   // a tap on the camera track
                Click(phone.Track, "addCamera");
                Click(phone.Track, "recordStart");
                Click(phone.Track, "moveRecordButton");
                Assert.True(StandInEngine.RunUntil(() => CameraTrackMobile.IsRecording, 150));   // after the 3 s countdown
                for (int i = 0; i < 12; i++)   // the device moves; the capture keeps 8 frames a second of real time
                {
                    phone.ARCamera.transform.position = new Vector3(0.1f * i, 1.5f, 3);
                    System.Threading.Thread.Sleep(40);
                    StandInEngine.Frame();
                }
                Click(phone.Track, "recordStop");
                Assert.Equal("AR Move Ava 1", Get<InputField>(phone.Track, "recordingName").text);
                Click(phone.Track, "doneRecord");

                var clip = Assert.Single(phone.Track.TrackObjects);
                var move = Assert.IsType<FPSCameraData>(clip.Data.obj);
                Assert.InRange(move.frames.Count, 3, 12);   // at most one a frame
                Assert.True(move.frames.Zip(move.frames.Skip(1), (a, b) => b.pos.x >= a.pos.x && b.timeSinceStart > a.timeSinceStart).All(x => x));
                Assert.True(move.frames.Last().pos.x > move.frames[0].pos.x);
                Assert.Equal("AR Move Ava 1", move.cameraName);
                Assert.Equal(move.duration, clip.Data.stopTime - clip.Data.startTime, 2);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors.Distinct()));
            }
            finally { Application.logMessageReceived -= errors.Watch; }
        }

        // A move stops recording by itself at the recorder's limit, back in the scene's view; stop and done keep it.
        [Fact]
        public void AnARMoveStopsRecordingAtTheRecordersLimit()
        {
            var phone = Phone(more: (p, root) => Set(root.GetComponentInChildren<Aquifer.CameraCapture.CameraRecorder>(true), "maxRecordingTime", 0.4f));
            TimelineTrack.SetSelectedTrackAndObject(phone.Track, null);
            Click(phone.Track, "addCamera");
            Click(phone.Track, "recordStart");
            Click(phone.Track, "moveRecordButton");
            Assert.True(StandInEngine.RunUntil(() => CameraTrackMobile.IsRecording, 150));   // after the 3 s countdown

            Assert.True(StandInEngine.RunUntil(() => !phone.Origin.activeSelf, 60));
            Click(phone.Track, "recordStop");
            Click(phone.Track, "doneRecord");
            Assert.IsType<FPSCameraData>(Assert.Single(phone.Track.TrackObjects).Data.obj);
        }

        // On a flow made for AR the camera tracks hide and the AR button shows; AR mode opens the AR camera with
        // plane detection, sets the character half size 3 m in front of it and waits for a floor (none is ever found
        // here). Placement moves on to sizing, back returns to placement, sizing moves on to play/record, which turns the
        // mic off; record and stop save an MP4, and done closes AR mode back to the character and the camera view as
        // they were.
        [Fact]
        public void ARModeOpensTheARCameraWithTheCharacterToPlaceAndClosesBackToTheScene()
        {
            var phone = Phone(isAR: true, more: (p, root) =>
            {
                // The camera view's place in the editor.
                var view = Field<RectTransform>(p.AR, "cameraTexture");
                (view.sizeDelta, view.anchoredPosition) = (new Vector2(300, 200), new Vector2(40, 60));
            });
            var errors = WatchErrors();
            try
            {
                var ar = phone.AR;
                var ava = UnityEngine.Object.FindObjectOfType<Character>().transform;
                Vector3 at = ava.position;
                Assert.True(ar.EnableARModeBtn.gameObject.activeSelf);
                Assert.False(phone.Track.transform.parent.gameObject.activeSelf);

                Click(ar, "enableARModeBtn");
                StandInEngine.Frames(20);   // the half-second transition
                Assert.True(phone.Origin.activeSelf && phone.Origin.GetComponent<ARPlaneManager>().subsystem.running);
                Assert.Equal(2, phone.ARCamera.depth);
                Assert.True(phone.ARCamera.GetComponent<ARCameraBackground>().enabled);
                Assert.Equal(Vector3.one * 0.5f, ava.localScale);
                Assert.True(Vector3.Distance(phone.ARCamera.transform.position + phone.ARCamera.transform.forward * 3f, ava.position) < 0.001f);
                Assert.True(Field<GameObject>(ar, "mapAreaPanel").activeSelf);   // no floor found yet
                Assert.False(Get<Button>(ar, "gotIt").interactable);

                Click(ar, "placementBtn");
                ar.SwitchState(ARRecordState.DoneMode);   // not from sizing
                Assert.Equal(ARRecordState.SizingMode, Field<ARRecordState>(ar, "currentState"));
                Click(ar, "backBtn");
                Assert.Equal(ARRecordState.StartMode, Field<ARRecordState>(ar, "currentState"));
                Click(ar, "placementBtn");
                Get<Toggle>(ar, "micToggleBtn").isOn = true;
                Assert.Equal(ARRecording.AudioType.MicOnly, Field<ARRecording.AudioType>(ar, "recordingType"));
                Click(ar, "sizingBtn");
                Assert.Equal(ARRecording.AudioType.AppOnly, Field<ARRecording.AudioType>(ar, "recordingType"));
                Assert.True(Get<Button>(ar, "startRecordBtn").gameObject.activeSelf);

                string[] before = Directory.GetFiles(Application.persistentDataPath, "recording_*.mp4");
                Click(ar, "startRecordBtn");
                Assert.True(phone.Editor.Timeline.IsPlaying);
                StandInEngine.Frames(5);
                Click(ar, "stopRecordBtn");
                Assert.True(StandInEngine.RunUntil(() => Field<ARRecordState>(ar, "currentState") == ARRecordState.DoneMode, 300));
                string take = Assert.Single(Directory.GetFiles(Application.persistentDataPath, "recording_*.mp4").Except(before));
                // With the mic off, the take holds the app's audio at the engine's output rate.
                Assert.Matches(" [1-9][0-9]* audio frames at 48000 Hz x 2,", File.ReadAllText(take));
                Assert.False(phone.Editor.Timeline.IsPlaying);

                // A retake asked with the mic, on a device with no microphone, records the app's audio.
                Click(ar, "redoBtn");
                Get<Toggle>(ar, "micToggleBtn").isOn = true;
                string mics = Environment.GetEnvironmentVariable("AQUIFER_STANDIN_MIC_DEVICES");
                Environment.SetEnvironmentVariable("AQUIFER_STANDIN_MIC_DEVICES", "");
                try
                {
                    before = Directory.GetFiles(Application.persistentDataPath, "recording_*.mp4");
                    Click(ar, "startRecordBtn");
                    StandInEngine.Frames(5);
                    Click(ar, "stopRecordBtn");
                    Assert.True(StandInEngine.RunUntil(() => Field<ARRecordState>(ar, "currentState") == ARRecordState.DoneMode, 300));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("AQUIFER_STANDIN_MIC_DEVICES", mics);
                }
                take = Assert.Single(Directory.GetFiles(Application.persistentDataPath, "recording_*.mp4").Except(before));
                Assert.Matches(" [1-9][0-9]* audio frames at 48000 Hz x 2,", File.ReadAllText(take));

                Click(ar, "doneBtn");
                StandInEngine.Frames(20);
                Assert.False(phone.Origin.activeSelf);
                Assert.Equal(at, ava.position);
                Assert.Equal(Vector3.one, ava.localScale);
                Assert.True(ar.EnableARModeBtn.gameObject.activeSelf);
                Assert.Equal(ARRecordState.None, Field<ARRecordState>(ar, "currentState"));
                var view = Field<RectTransform>(ar, "cameraTexture");
                Assert.Equal((new Vector2(300, 200), new Vector2(40, 60)), (view.sizeDelta, view.anchoredPosition));
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors.Distinct()));
            }
            finally { Application.logMessageReceived -= errors.Watch; }
        }

        internal sealed class PhoneScene
        {
            public FlowMainScene Editor;
            public CameraTrackMobile Track;
            public RecordingARController AR;
            public Camera ARCamera;
            public GameObject Origin;
        }

        // The phone's editor: the start's FlowMain on an iPhone, whose mobile root holds the mobile camera track, the AR
        // session and origin, the camera recorder and the AR recording controller; more(phone, root) adds to the scene
        // before it wakes.
        internal static PhoneScene Phone(bool isAR = false, Action<PhoneScene, GameObject> more = null)
        {
            StandInEngine.Reset();
            var phone = new PhoneScene();
            // The phone's statics back as a desktop start has them, for the tests after this one.
            void Unhook() { PlatformUISelector.IsAquiferMobilePlatform = false; FlowUIManager.OnUIStateChange = null; StandInEngine.Resetting -= Unhook; }
            StandInEngine.Resetting += Unhook;
            phone.Editor = TestKit.LoadFlow(setUp: (s, root) =>
            {
                Application.platform = RuntimePlatform.IPhonePlayer;
                Resources.Load<Aquifer.Flow.StudioKitData>("StandInAddressables/Kit").presetFlowData[0].isAR = isAR;
                // The templates the boot loaded, which the phone's kit selection lists: the kit's.
                var template = ScriptableObject.CreateInstance<TemplateData>();
                Set(Set(template, "m_DisplayName", "Kit"), "m_StudioKit", new UnityEngine.AddressableAssets.AssetReference("Kit"));
                AddressablesLoader.templates.Clear();
                AddressablesLoader.templates.Add(template);
                (phone.Track, phone.AR, phone.ARCamera, phone.Origin) = (s.CameraTrack, s.AR, s.ARCamera, s.AROrigin);
                more?.Invoke(phone, root);
            });
            return phone;
        }

        static void Click(object target, string button) => Get<Button>(target, button).onClick.Invoke();

        // No device gives a microphone here, so the recorder runs with the mic off.
        [Fact]
        public void VideoRecorderSavesTheMainCameraAsAnMp4NamedWithTheFrameCount()
        {
            StandInEngine.Reset();
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            var holder = new GameObject("VideoRecorder");
            holder.SetActive(false);
            var recorder = Scenes.Set(holder.AddComponent<VideoRecorder>(), "videoWidth", 640);
            holder.SetActive(true);
            string path = Path.Combine(Application.persistentDataPath, "take-" + System.Guid.NewGuid().ToString("N"));

            recorder.StartCoroutine(recorder.StartRecording(path, false));
            StandInEngine.Frames(10);
            recorder.StopRecording(10);

            Assert.True(StandInEngine.RunUntil(() => File.Exists(path + "__Framecount_10_.mp4")));
            Assert.False(File.Exists(path + ".wav"));
            File.Delete(path + "__Framecount_10_.mp4");
        }
    
        // The worker signs in with the render account from the environment, loads the flow of its .RenderSave
        // when FlowMain is up, plays it at the kit frame rate and writes each frame as a PNG at the kit's resolution
        // (the placeholder kit's 1920x1080), then quits.
        [Fact]
        public void RenderWorkerWritesEveryFrameOfTheSaveAsPngsAtTheKitResolutionThenQuits()
        {
            string captures = RenderWorker("16:9", 0.5f);

            var frames = Directory.GetFiles(captures, "*.png").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.InRange(frames.Length, 11, 13);   // half a second at the kit's 24 fps
            Assert.Equal(Enumerable.Range(0, frames.Length).Select(i => i.ToString("D5") + ".png"), frames);
            Assert.Equal((1920, 1080), PngSize(Path.Combine(captures, frames[0])));
        }

        // The render's rules: 9:16 swaps the kit resolution, Square takes its height for both sides.
        [Theory]
        [InlineData("9:16", 1080, 1920)]
        [InlineData("Square", 1080, 1080)]
        public void RenderWorkerSizesFramesByTheAspect(string aspect, int width, int height)
        {
            string captures = RenderWorker(aspect, 0.1f);

            Assert.Equal((width, height), PngSize(Directory.GetFiles(captures, "*.png").First()));
        }

        // A test render stops at its frame cap though the timeline plays on.
        [Fact]
        public void ATestRenderStopsAtItsFrameCap()
        {
            StandInEngine.Reset();
            var editor = TestKit.LoadFlow();
            var worker = new GameObject("RenderMgr").AddComponent<RenderMgr>();   // the worker told when the render is complete
            string captures = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Captures"));
            if (Directory.Exists(captures)) Directory.Delete(captures, true);
            bool done = false;
            editor.Recorder.StartCoroutine(Then(editor.Recorder.CreateScreenshotsWithJobs(16, 9, 24, false, 32, 18, true, 5), () => done = true));

            Assert.True(StandInEngine.RunUntil(() => done, 300));
            Assert.True(editor.Timeline.IsPlaying);
            Assert.Equal(5, Directory.GetFiles(captures, "*.png").Length);
        }

        static System.Collections.IEnumerator Then(System.Collections.IEnumerator routine, Action after)
        {
            yield return routine;
            after();
        }

        // A bundled model loads by address under the model parent; a face TXT becomes a legacy clip that plays
        // on it while the idle clip loops on the layer above.
        [Fact]
        public void PlayAnimPlaysTheFaceTxtAsALegacyClipOverTheLoopingIdle()
        {
            StandInEngine.Reset();
            var errors = WatchErrors();
            try
            {
                var idle = new AnimationClip { name = "Idle", legacy = true };
                idle.SetCurve("Hips", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0, 1, 2, 1.1f));
                Resources.RegisterAsset("StandInAddressables/OldModel", Prefab("OldModel", go => BuildOldModel(go, idle)));
                string catalog = Path.Combine(StandInEngine.Root, "content", "oldtool", "catalog.json");
                Directory.CreateDirectory(Path.GetDirectoryName(catalog));
                File.WriteAllText(catalog, "{\"entries\":[{\"address\":\"OldModel\",\"type\":\"UnityEngine.GameObject\"}]}");
                Assert.True(UnityEngine.AddressableAssets.Addressables.LoadContentCatalogAsync(catalog).IsDone);
                var tool = new GameObject("VideoRender");
                tool.SetActive(false);
                var loader = Set(tool.AddComponent<ModelLoader>(), "_modelParent", new GameObject("ModelParent"));
                var player = Set(tool.AddComponent<VideoRenderAnimationMgr>(), "modelLoader", loader);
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
        // its idle animation data holding the idle clip, and a legacy Animation on the root.
        static void BuildOldModel(GameObject go, AnimationClip idleClip)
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
            idle.clip = idleClip;
            Set(character, "m_AnimData", new List<Aquifer.Flow.AnimationData> { idle });
            Scenes.Wire(character);
        }

        // Confirming "Render scene to video?" saves the scene with its export settings, uploads the save folder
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

        // Export on the phone asks in the phone's own choice box, whose confirm saves and asks for the render.
        [Fact]
        public void OnThePhoneExportAsksInThePhonesChoiceBoxAndItsConfirmRequestsTheRender()
        {
            foreach (string dir in new[] { Path.Combine(Application.persistentDataPath, TestKit.Uid), Path.Combine(StandInEngine.Root, "storage", "users", TestKit.Uid) })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);   // no earlier save in this second's folder
            var phone = Phone();
            File.Delete(Path.Combine(StandInEngine.Root, "database.json"));
            var errors = WatchErrors();
            try
            {
                Get<Button>(phone.Editor.Nav, "export").onClick.Invoke();
                var box = MultipleChoiceBox.Instance;
                Assert.NotSame(phone.Editor.Choice, box);
                Assert.Equal("Render scene to video?", Get<TMPro.TextMeshProUGUI>(box, "desktopTitle").text);
                Get<Button>(box, "buttonA").onClick.Invoke();

                Assert.Equal("mp4", (string)RequestedRenderSave()["exportFormat"]);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors.Distinct()));
            }
            finally { Application.logMessageReceived -= errors.Watch; }
        }

        // Export rules: Basic can't confirm; MOV is offered from Pro, and alpha only with MOV on a flow that supports it.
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
        static FlowMainScene ExportScene(int tier, bool alphaFlow)
        {
            StandInEngine.Reset();
            StandIn.Backend.Install();
            File.Delete(Path.Combine(StandInEngine.Root, "database.json"));
            // No saves of earlier tests or runs, here or in storage (the dashboard downloads those): a save made within the
            // same second as this test's would share its id and folder.
            foreach (string dir in new[] { Path.Combine(Application.persistentDataPath, TestKit.Uid), Path.Combine(StandInEngine.Root, "storage", "users", TestKit.Uid) })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            AppMgr.SubscriptionTier = AppMgr.ESubscriptionTier.Uninitialized;
            StandIn.Backend.SetSubscriptionTier(TestKit.Uid, tier);
            var editor = TestKit.LoadFlow();
            editor.Loader.LoadedFlowData.supportsAlphaExport = alphaFlow;
            editor.Desktop.GotoTimelineInterface();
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

        // A render process: the start run with the app's command line "--render <save>" and the render account in the
        // environment, on a fresh stand-in root of its own. Returns its Captures folder once the app has quit.
        static string RenderWorker(string aspect, float duration)
        {
            string root = Path.Combine(StandInEngine.Root, "render-worker");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "accounts.json"), "[{\"email\":\"render@example.com\",\"password\":\"render-secret\",\"uid\":\"render-worker\"}]");
            string save = Path.Combine(root, "job.RenderSave");
            File.WriteAllText(save, "{\"v\":1,\"id\":\"job\",\"duration\":" + duration + ",\"kitName\":\"Kit\",\"flowName\":\"Intro\",\"cameraAspect\":\"" + aspect + "\"}");
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { typeof(Program).Assembly.Location, "--render", save }) start.ArgumentList.Add(arg);
            start.Environment["AQUIFER_STANDIN_ROOT"] = root;
            start.Environment["AquiferRenderEmail"] = "render@example.com";
            start.Environment["AquiferRenderPass"] = "render-secret";
            using (var worker = System.Diagnostics.Process.Start(start))
            {
                string output = worker.StandardOutput.ReadToEnd();
                Assert.True(worker.WaitForExit(120000), output);
                Assert.True(worker.ExitCode == 0 && output.Contains("the app quit"), output);
                string[] faults = output.Split('\n').Where(l => l.StartsWith("Error: ") || l.StartsWith("Exception: ")).ToArray();
                Assert.True(faults.Length == 0, string.Join("\n", faults));
            }
            return Path.Combine(root, "Captures");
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

        // ---- a webcam take's start ----

        // A take recorded with the playhead at 2 s (two webcams to pick from) starts at 2 s.
        [Fact]
        public void AWebcamTakeStartsAtThePlayhead()
        {
            StandInEngine.Reset();
            WebCamTexture.devices = new[] { new WebCamDevice("Front", true), new WebCamDevice("Side", true) };
            try
            {
                FlowMainScene editor = TestKit.LoadFlow();
                var face = editor.Loader.LoadedCharacters[0].faceTrack;
                editor.Timeline.SetPlayheadTime(2f);
                face.EnterRecordingMode();
                Get<Button>(face, "record").onClick.Invoke();

                var take = Assert.Single(face.TrackObjects);
                Assert.True(StandInEngine.RunUntil(() => Aquifer.Flow.FaceTrack.IsRecording, 150));   // after the countdown
                System.Threading.Thread.Sleep(500);
                StandInEngine.Frames(15);
                Get<Button>(face, "pause").onClick.Invoke();
                Assert.True(StandInEngine.RunUntil(() => take.Data.obj is FaceData, 300));   // the take's audio is placed
                Assert.Equal(2f, take.Data.startTime, 2);
            }
            finally
            {
                WebCamTexture.devices = null;
                FlowUIManager.EnableStateChange = true;
            }
        }
    }
}
