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
using static TestScene;

namespace Aquifer.Tests
{
    // Capture, render and export jobs (J40-J48).
    public class CaptureRenderTests
    {
        // J40: a take on the face track records the webcam to an MP4 and the mic to a WAV, the WAV becomes the clip's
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

        // J41: the ARKit recorder turns the AR face session on in front of the character, previews the face rig's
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

        // J42: on the phone, "record" opens the AR view, "static snapshot" takes the AR camera's pose, and "done" adds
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

        // J42: a free-hand AR move records the AR camera's transform while the timeline plays; "stop" and "done"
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

        // J43: on a flow made for AR the camera tracks hide and the AR button shows; AR mode opens the AR camera with
        // plane detection, sets the character half size 3 m in front of it and waits for a floor (none is ever found
        // here). Placement moves on to sizing, then to play/record, which turns the mic off; AR mode closes back to the
        // character as it was. The record buttons are bound by Init, empty in this snapshot, so no MP4 is made.
        [Fact]
        public void ARModeOpensTheARCameraWithTheCharacterToPlaceAndClosesBackToTheScene()
        {
            var phone = Phone(isAR: true);
            var errors = WatchErrors();
            try
            {
                var ar = phone.AR;
                var ava = UnityEngine.Object.FindObjectOfType<Character>().transform;
                Vector3 at = ava.position;
                Assert.True(ar.EnableARModeBtn.gameObject.activeSelf);
                Assert.False(phone.Track.transform.parent.gameObject.activeSelf);

                ar.ToggleARMode();
                StandInEngine.Frames(20);   // the half-second transition
                Assert.True(phone.Origin.activeSelf && phone.Origin.GetComponent<ARPlaneManager>().subsystem.running);
                Assert.Equal(2, phone.ARCamera.depth);
                Assert.True(phone.ARCamera.GetComponent<ARCameraBackground>().enabled);
                Assert.Equal(Vector3.one * 0.5f, ava.localScale);
                Assert.True(Vector3.Distance(phone.ARCamera.transform.position + phone.ARCamera.transform.forward * 3f, ava.position) < 0.001f);
                Assert.True(Field<GameObject>(ar, "mapAreaPanel").activeSelf);   // no floor found yet
                Assert.False(Get<Button>(ar, "gotIt").interactable);

                ar.SwitchState(ARRecordState.SizingMode);
                ar.SwitchState(ARRecordState.DoneMode);   // not from sizing
                Assert.Equal(ARRecordState.SizingMode, Field<ARRecordState>(ar, "currentState"));
                ar.MicToggle(true);
                Assert.Equal(ARRecording.AudioType.MicOnly, Field<ARRecording.AudioType>(ar, "recordingType"));
                ar.SwitchState(ARRecordState.PlayRecordMode);
                Assert.Equal(ARRecording.AudioType.AppOnly, Field<ARRecording.AudioType>(ar, "recordingType"));
                Assert.True(Get<Button>(ar, "startRecordBtn").gameObject.activeSelf);

                ar.ToggleARMode();
                StandInEngine.Frames(20);
                Assert.False(phone.Origin.activeSelf);
                Assert.Equal(at, ava.position);
                Assert.Equal(Vector3.one, ava.localScale);
                Assert.True(ar.EnableARModeBtn.gameObject.activeSelf);
                Assert.Equal(ARRecordState.None, Field<ARRecordState>(ar, "currentState"));
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors.Distinct()));
            }
            finally { Application.logMessageReceived -= errors.Watch; }
        }

        internal sealed class PhoneScene
        {
            public TestKit.EditorScene Editor;
            public CameraTrackMobile Track;
            public RecordingARController AR;
            public Camera ARCamera;
            public GameObject Origin;
        }

        // The phone's editor: the app poses as iOS with the mobile interface, the mobile camera track, the AR session
        // and origin on the camera manager, the camera recorder and the AR recording controller, as the scene holds them;
        // more(phone, root) adds to the scene before it wakes.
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
                PlatformUISelector.IsAquiferMobilePlatform = true;
                Resources.Load<Aquifer.Flow.StudioKitData>("StandInAddressables/Kit").presetFlowData[0].isAR = isAR;
                var locator = root.GetComponentInChildren<AquiferUIComponentLocator>(true);
                foreach (string part in new[] { "_characterFlowPrefabInstance", "_audioTrack", "_flowsPanel", "_timeController", "_stageName" })
                    Set(locator, part + "Mobile", Field<object>(locator, part + "Desktop"));

                TestKit.Wire(Add<ShelfPositioner>("Shelf", root.transform));
                var ar = new GameObject("RecordingAR");   // its own canvas, awake before the editor's tracks ask for it
                ar.SetActive(false);
                phone.AR = ar.AddComponent<RecordingARController>();
                Set(phone.AR, "handlePrefab", Prefab("CharacterHandle", go => TestKit.Wire(go.AddComponent<CharacterLatcher>())));
                Set(phone.AR, "recordingARCanvas", Add<Canvas>("Canvas", ar.transform));
                Set(phone.AR, "captureCamera", new GameObject("CaptureCamera").AddComponent<Camera>());
                Set(phone.AR, "scaleMinMax", new Vector2(0.1f, 2f));
                TestKit.Wire(phone.AR);
                foreach (string hold in new[] { "rewindBtn", "fastForwardBtn" })
                    Set(phone.AR, hold, Add<Button>(hold, ar.transform).gameObject.AddComponent<ButtonHoldHandler>());
                ar.SetActive(true);

                var session = Add<ARSession>("AR Session", root.transform);
                session.gameObject.SetActive(false);
                phone.Origin = new GameObject("AR Session Origin");
                phone.Origin.transform.SetParent(root.transform, false);
                phone.Origin.SetActive(false);
                var origin = phone.Origin.AddComponent<ARSessionOrigin>();
                foreach (var part in new[] { typeof(ARPlaneManager), typeof(ARFaceManager), typeof(ARRaycastManager) })
                    phone.Origin.AddComponent(part);
                phone.ARCamera = origin.camera = new GameObject("AR Camera").AddComponent<Camera>();
                phone.ARCamera.transform.SetParent(phone.Origin.transform, false);
                foreach (var part in new[] { typeof(ARCameraManager), typeof(ARPoseDriver), typeof(ARCameraBackground) })
                    phone.ARCamera.gameObject.AddComponent(part);
                Set(Set(Set(s.Cameras, "arSession", session), "worldAROrigin", origin), "targetARCam", phone.ARCamera);

                var recorder = Add<Aquifer.CameraCapture.CameraRecorder>("CameraRecorder", root.transform);
                Set(Set(Set(recorder, "timeStamper", ScriptableObject.CreateInstance<FloatVariable>()), "timeMessageText", ScriptableObject.CreateInstance<StringVariable>()), "maxRecordingTime", 60f);
                TestKit.Wire(recorder);
                var scale = Field<Slider>(recorder, "preRecordScaleSlider").gameObject.AddComponent<SliderSnap>();
                Set(Set(scale, "sliderSnapValues", new[] { 0.2f, 1f }), "snapValueLabelPrefab", Prefab("SnapLabel", go => go.AddComponent<Text>()).GetComponent<Text>());

                var desktop = Field<Aquifer.Flow.UI.TimelineTrack>(locator, "_cameraTrackDesktop");
                desktop.gameObject.SetActive(false);
                var track = phone.Track = Add<CameraTrackMobile>("CameraTrackMobile", desktop.transform.parent);
                track.trackObject = desktop.trackObject;
                foreach (string field in new[] { "trackObjectPrefab", "trackSelectedState", "deselectState" })
                    Set(track, field, Field<object>(desktop, field));
                var palette = Set(ScriptableObject.CreateInstance<ColorPalette>(), "Colors", new List<Color> { Color.white, Color.cyan });
                foreach (string state in new[] { "editState", "cameraRecordSelect", "cameraRecordStart", "postRecordState", "advancedRecordSettings" })
                {
                    var data = ScriptableObject.CreateInstance<UIStateData>();
                    data.name = data.stateName = state;
                    data.palette = palette;
                    Set(track, state, data);
                }
                Set(track, "countdownText", Add<Text>("Text", Ui("Countdown", root.transform).transform));   // shown in its own panel
                Set(track, "TrackObjectSelectedEvent", ScriptableObject.CreateInstance<Aquifer.Events.BoolEvent>());
                Set(track, "menuItemPrefab", Prefab("CameraMenuItem", go => { go.AddComponent<Button>(); Add<Text>("Label", go.transform).gameObject.AddComponent<PaletteColorSetter>(); }));
                TestKit.Wire(track);
                Set(locator, "_cameraTrackMobile", track);
                // The phone's UI states each show their panel (leaving a state hides its panel's parents on mobile).
                foreach (var state in new[] { "editState", "cameraRecordSelect", "cameraRecordStart", "postRecordState", "advancedRecordSettings", "trackSelectedState", "deselectState" }
                    .Select(f => Field<UIStateData>(track, f)).Concat(new[] { s.FlowState, s.NewSceneState, s.DashboardState, s.SavedScenesState }))
                    Set(Ui(state.name + "Panel", s.Ui.transform).AddComponent<UIStateSetter>(), "stateData", new List<UIStateData> { state });
                more?.Invoke(phone, root);
            });
            var characterTracks = UnityEngine.Object.FindObjectOfType<CharacterTracksController>();
            phone.Track.characterTracksController = characterTracks;   // the scene's references to the character's tracks
            Set(phone.Editor.Cameras, "characterTracksController", characterTracks);
            return phone;
        }

        static void Click(object target, string button) => Get<Button>(target, button).onClick.Invoke();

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
            // No saves of earlier tests or runs, here or in storage (the dashboard downloads those): a save made within the
            // same second as this test's would share its id and folder.
            foreach (string dir in new[] { Path.Combine(Application.persistentDataPath, TestKit.Uid), Path.Combine(StandInEngine.Root, "storage", "users", TestKit.Uid) })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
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

                // FlowMain wakes in the Render mode the worker set (TestKit.Editor starts the desktop's User mode), so
                // its dashboard loads no template kits over the worker's kit; no templates of an earlier test stay either.
                AddressablesLoader.templates.Clear();
                TestKit.Editor((scene, root) => AppMgr.CurrentAppMode = AppMgr.AppMode.Render);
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
                AppMgr.CurrentAppMode = AppMgr.AppMode.User;   // the desktop app's mode, for the tests after this one
            }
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
