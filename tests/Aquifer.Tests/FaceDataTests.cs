/*
 * Drives the face-data text parser and the blendshape helpers of AnimationFileUtility and
 * BlendShapeModifiers through their static entry points, then checks the curves, clips, files and
 * numbers they give back. Each text row is either name,weight,seconds or
 * localRotation,joint,x,y,z,w,seconds, and a parsed dictionary maps each curve name to its
 * keyframe list. Every test begins with StandInEngine.Reset. Tests that swap ProcessingSettings'
 * static indices put the old ones back in a finally block, because those indices are shared across
 * tests. Later tests drive the face track's webcam recording through its buttons and run the
 * helpers with the app's empty processing profiles.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aquifer.Flow;
using UnityEngine;
using Xunit;

// The face-data text format and the blendshape maths applied to it.
public class FaceDataTests
{
    /// <summary>
    /// Projects a curve onto its values alone, so that whole curves compare as arrays with
    /// Assert.Equal.
    /// </summary>
    static float[] Values(List<Keyframe> keys) => keys.Select(k => k.value).ToArray();

    /// <summary>
    /// Compares to three decimal places, for weights that come out of float scaling or out of
    /// evaluating a curve.
    /// </summary>
    static void Near(float expected, float actual) => Assert.Equal(expected, actual, 3);

    [Fact]
    public void FaceDataTextBecomesPrefixedWeightCurvesAndRotationChannelsUntilTheFirstShortLine()
    {
        StandInEngine.Reset();
        // Keys at 0 s and 0.5 s, then a line that is not a full row, then a jawOpen key at 1 s
        // that must not be read because parsing stops at the short line.
        string text = "jawOpen,0.2,0\nmouthSmile_L,0.5,0\nlocalRotation,head,0.1,0.2,0.3,0.9,0\n" +
                      "jawOpen,0.4,0.5\nlocalRotation,head,0.2,0.3,0.4,0.8,0.5\n" +
                      "broken line\njawOpen,0.9,1\n";

        // With true as the third argument, the 0..1 shape weights come out on a 0..100 scale (0.2
        // becomes 20), and the prefix goes before each shape name.
        var curves = AnimationFileUtility.CreateDictionaryFromTxt(text, "face_", true, false);

        Assert.Equal(new[] { 20f, 40f }, Values(curves["face_jawOpen"]));
        // Times are taken unchanged from the last field of each row.
        Assert.Equal(new[] { 0f, 0.5f }, curves["face_jawOpen"].Select(k => k.time).ToArray());
        // mouthSmile_L appears only in the first block, so it gets a single key.
        Assert.Equal(new[] { 50f }, Values(curves["face_mouthSmile_L"]));
        // Rotations are not scaled and become one curve per component, without the prefix.
        Assert.Equal(new[] { 0.1f, 0.2f }, Values(curves["localRotation.x/head"]));
        Assert.Equal(new[] { 0.9f, 0.8f }, Values(curves["localRotation.w/head"]));
        // Six curves: the two prefixed shapes plus x, y, z and w for the head.
        Assert.Equal(6, curves.Count);
        // The clip length is the latest key time over all curves, 0.5 s here, which also shows
        // that the 1 s row after the broken line was never read.
        Assert.Equal(0.5f, AnimationFileUtility.FindClipLength(curves));
    }

    [Fact]
    public void ProcessingSettingsProfilesExaggerateAndThenSmoothTheParsedCurves()
    {
        StandInEngine.Reset();
        // The folder is created before the component is activated below.
        Directory.CreateDirectory(Path.Combine(Application.streamingAssetsPath, "EmotionLayeringData"));
        // ProcessingSettings keeps its indices in static fields that outlive this test, so they
        // are saved here and restored in the finally block.
        var smoothingBefore = ProcessingSettings.SmoothingIndex;
        var exaggerationBefore = ProcessingSettings.DefaultExaggerationIndex;
        var thinningBefore = ProcessingSettings.ThinningIndex;
        var expressionsBefore = ProcessingSettings.expressionIndex;
        try
        {
            var go = new GameObject("ProcessingSettings");
            // The object starts inactive so the component does not wake before its private profile
            // fields are set through Scenes.Set; SetActive(true) below wakes it with them in
            // place.
            go.SetActive(false);
            var settings = go.AddComponent<ProcessingSettings>();
            var smoothing = ScriptableObject.CreateInstance<SmoothingProfile>();
            smoothing.JawOpen = 0.2f;
            var exaggeration = ScriptableObject.CreateInstance<ExaggerationProfile>();
            // Factor 2 with a 0.05 threshold; every weight in the text is above 0.05, so all of
            // them are doubled.
            exaggeration.JawOpen = new ExaggerationEntry(2f, 0.05f);
            var overlays = ScriptableObject.CreateInstance<ExpressionOverlayProfile>();
            // An empty overlay list still yields the single Default Mood entry checked at the end.
            overlays.expressionOverlays = new List<ExpressionOverlayProfile.ExpressionOverlay>();
            Scenes.Set(settings, "curSmoothingProfile", smoothing);
            Scenes.Set(settings, "curThinningProfile", ScriptableObject.CreateInstance<ThinningProfile>());
            Scenes.Set(settings, "defaultExaggerationProfile", exaggeration);
            Scenes.Set(settings, "expressionProfile", overlays);
            go.SetActive(true);

            string text = "jawOpen,0.1,0\njawOpen,0.15,0.1\njawOpen,0.5,0.2\njawOpen,0.2,0.3\n";
            // Unlike the first test, this call also passes true and the exaggeration profile, so
            // both the doubling and the smoothing apply.
            var curves = AnimationFileUtility.CreateDictionaryFromTxt(text, "", true, false, true, exaggeration);

            // 10, 15, 50, 20 doubled to 20, 30, 100, 40; the jump to 100 is 20 or more (0.2 x 100) past
            // the last kept key and is smoothed away.
            Assert.Equal(new[] { 20f, 30f, 40f }, Values(curves["jawOpen"]).Select(v => Mathf.Round(v)).ToArray());
            // The key at 0.2 s is the one removed; the 40 at 0.3 s is only 10 above the kept 30,
            // so it stays.
            Assert.Equal(new[] { 0f, 0.1f, 0.3f }, curves["jawOpen"].Select(k => k.time).ToArray());
            Assert.Equal(new[] { "Default Mood" }, ProcessingSettings.expressionIndex.Keys.ToArray());
        }
        finally
        {
            ProcessingSettings.SmoothingIndex = smoothingBefore;
            ProcessingSettings.DefaultExaggerationIndex = exaggerationBefore;
            ProcessingSettings.ThinningIndex = thinningBefore;
            ProcessingSettings.expressionIndex = expressionsBefore;
        }
    }

    [Fact]
    public void ThinFaceDataRewritesARecordingGroupedByShapeWithTheSameCurves()
    {
        StandInEngine.Reset();
        string path = Path.Combine(Application.persistentDataPath, "thin-face.txt");
        // As the blendshape recorder writes it: one block per sample time.
        string recorded = "jawOpen,0.2,0\neyeBlinkLeft,0.1,0\nlocalRotation,head,0.1, 0.2,0.3,0.9,0\n" +
                          "jawOpen,0.4,0.5\neyeBlinkLeft,0.3,0.5\nlocalRotation,head,0.2, 0.3,0.4,0.8,0.5\n";
        // The file and the dictionary read before thinning come from the same text, so the
        // rewritten file can be checked against the original curves.
        File.WriteAllText(path, recorded);
        // Read unscaled, the same way the rewritten file is read below.
        var before = AnimationFileUtility.CreateDictionaryFromTxt(recorded, "", false, false);

        // Rewrites the file at the given path in place.
        AnimationFileUtility.ThinFaceData(path);

        string[] lines = File.ReadAllLines(path);
        // Rows are regrouped by curve in first-seen order, with times ascending inside each group,
        // and the spaces inside the recorded rotation rows are gone.
        Assert.Equal(new[] { "jawOpen,0.2,0", "jawOpen,0.4,0.5", "eyeBlinkLeft,0.1,0", "eyeBlinkLeft,0.3,0.5",
            "localRotation,head,0.1,0.2,0.3,0.9,0", "localRotation,head,0.2,0.3,0.4,0.8,0.5" }, lines);
        var after = AnimationFileUtility.CreateDictionaryFromTxt(File.ReadAllText(path), "", false, false);
        // Same curve names and the same values for each curve: the regrouping changes only the
        // order of rows.
        Assert.Equal(before.Keys, after.Keys);
        foreach (var key in before.Keys)
            Assert.Equal(Values(before[key]), Values(after[key]));
        // Deleting the file first makes the next call hit a missing path.
        File.Delete(path);

        var errors = new List<string>();
        // Collects only Error-level messages; the handler is removed right after the call so that
        // later logging does not reach this list.
        Application.LogCallback watch = (message, stack, type) => { if (type == LogType.Error) errors.Add(message); };
        Application.logMessageReceived += watch;
        AnimationFileUtility.ThinFaceData(path);
        Application.logMessageReceived -= watch;
        // A missing file gives exactly one error, and the call does not create the file.
        Assert.Single(errors);
        Assert.False(File.Exists(path));
    }

    // A model as the importer leaves it: a face mesh with blend shapes and a head joint.
    static GameObject Model(params string[] shapes)
    {
        // The face mesh sits under a child named Face and the head joint under one named Head,
        // which match the relative paths the clip tests bind to.
        var model = new GameObject("Model");
        var face = new GameObject("Face");
        face.transform.SetParent(model.transform, false);
        var mesh = new Mesh();
        foreach (string shape in shapes)
            mesh.AddBlendShapeFrame(shape, 100f, new Vector3[0], new Vector3[0], new Vector3[0]);
        face.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
        new GameObject("Head").transform.SetParent(model.transform, false);
        return model;
    }

    static float Weight(GameObject model, string shape)
    {
        var renderer = model.GetComponentInChildren<SkinnedMeshRenderer>();
        // Looks the shape up by name, so the weight read follows whatever index the mesh gave that
        // name.
        return renderer.GetBlendShapeWeight(renderer.sharedMesh.GetBlendShapeIndex(shape));
    }

    [Fact]
    public void FaceTextImportsAsALegacyClipThatPosesTheFaceAndHead()
    {
        StandInEngine.Reset();
        // smileWide appears in no row of the text, so its curve can only come from the
        // special-shape argument given last.
        var model = Model("jawOpen", "mouthSmile_L", "smileWide");
        string text = "jawOpen,0.2,0\nmouthSmile_L,0.75,0\nlocalRotation,head,0,0.6,0,0.8,0\nlocalRotation,neck,0,0,0,1,0\n" +
                      "jawOpen,0.3,1\nmouthSmile_L,0.4,1\nlocalRotation,head,0,0,0,1,1\nlocalRotation,neck,0,0,0,1,1\n";

        // Face and Head are the paths for blend shapes and head rotation, and the neck path is
        // empty. jawOpen is emphasised by 2, so 0.2 becomes 40 and 0.3 becomes 60, while
        // mouthSmile_L keeps 75.
        var clip = AnimationFileUtility.makeAnimFromTxt("Talk", text, "", "Face", "Head", "", "", false,
            new List<emphasisEntry> { new emphasisEntry("jawOpen", 2f) }, false, false, "smileWide");

        Assert.True(clip.legacy);
        Assert.Equal("Talk", clip.name);
        // SampleAnimation poses the model at the given time, after which the weights and the head
        // rotation are read directly.
        clip.SampleAnimation(model, 0f);
        Near(40f, Weight(model, "jawOpen"));
        Near(75f, Weight(model, "mouthSmile_L"));
        // The special shape follows the smile above 50%: 75 maps to 50.
        Near(50f, Weight(model, "smileWide"));
        // The head rotation is set as a quaternion: y 0.6 and w 0.8 at 0 s, taken from the first
        // head row.
        var head = model.transform.Find("Head");
        Near(0.6f, head.localRotation.y);
        Near(0.8f, head.localRotation.w);
        // At 1 s the head row is the identity rotation, so w is 1 and jawOpen is 0.3 × 2 × 100.
        clip.SampleAnimation(model, 1f);
        Near(60f, Weight(model, "jawOpen"));
        Near(1f, head.localRotation.w);
    }

    [Fact]
    public void RuntimeFaceDataBakesTheCharactersBlinksAndWritesThemBackToTheFile()
    {
        StandInEngine.Reset();
        var characterObject = new GameObject("Ava");
        characterObject.SetActive(false);
        var character = characterObject.AddComponent<Character>();
        character.BakedBlinkingEnabled = true;
        // BlinkRate 2.5 is longer than the 2 s clip, and BlinkLength 0.4 sets the span of the
        // generated blink.
        character.BlinkRate = 2.5f;
        character.BlinkLength = 0.4f;
        string path = Path.Combine(Application.persistentDataPath, "runtime-face.txt");
        // The jawOpen row at 1 s has no companion rows. The eyeBlinkLeft rows hold 0.9 and are
        // replaced by the generated blink.
        string text = "jawOpen,0.2,0\neyeBlinkLeft,0.9,0\nlocalRotation,head,0,0,0,1,0\nlocalRotation,neck,0,0,0,1,0\njawOpen,0.9,1\n" +
                      "jawOpen,0.5,2\neyeBlinkLeft,0.9,2\nlocalRotation,head,0,0.6,0,0.8,2\nlocalRotation,neck,0,0,0,1,2\n";
        File.WriteAllText(path, text);
        // Passed by ref and filled in by the call with the number of distinct shapes, two here.
        int blendShapeCount = -1;

        // The path lets the call rewrite the file after baking, and the character supplies the
        // blink settings.
        var data = AnimationFileUtility.MakeRuntimeFaceDataFromTxt(text, "mesh.", "Face", "Head", "", "",
            ref blendShapeCount, false, false, null, character, path);

        Assert.Equal(2, blendShapeCount);
        var jaw = data.Single(d => d.propertyName == "blendShape.mesh.jawOpen");
        Assert.Equal("Face", jaw.relativePath);
        // Binds to the SkinnedMeshRenderer at the relative path Face.
        Assert.Equal(typeof(SkinnedMeshRenderer), jaw.type);
        // The 0.5 weight at 2 s, on the 0..100 scale.
        Assert.Equal(50f, jaw.animationCurve.Evaluate(2f));
        // A 2 s clip is shorter than the blink rate, so it gets one blink in its middle.
        var blink = data.Single(d => d.propertyName == "blendShape.mesh.eyeBlinkLeft").animationCurve;
        // The blink starts at 1 s, halfway through the 2 s clip, peaks 0.2 s later (half of the
        // 0.4 s length) and ends at 1.4 s.
        Assert.Equal(new[] { 1f, 1.2f, 1.4f }, blink.keys.Select(k => k.time).ToArray());
        Assert.Equal(new[] { 0f, 100f, 0f }, blink.keys.Select(k => k.value).ToArray());
        // The neck has no path on this model, so only the head's four channels are kept.
        Assert.Equal(4, data.Count(d => d.transformType == FaceTransformType.Head && d.relativePath == "Head"));
        // Six entries: jawOpen, the blink, and the head's four rotation components.
        Assert.Equal(6, data.Count);

        // The file keeps the 0..1 weights, the generated blink in place of the recorded one.
        string[] lines = File.ReadAllLines(path);
        Assert.Equal(new[] { "eyeBlinkLeft,0,1", "eyeBlinkLeft,1,1.2", "eyeBlinkLeft,0,1.4" }, lines.Where(l => l.StartsWith("eyeBlink")).ToArray());
        Assert.Equal(new[] { "jawOpen,0.2,0", "jawOpen,0.9,1", "jawOpen,0.5,2" }, lines.Where(l => l.StartsWith("jawOpen")).ToArray());
        // The rewritten file reads back, head turn included; a smoothed load leaves the recorded weights in it.
        Near(0.6f, AnimationFileUtility.CreateDictionaryFromTxt(File.ReadAllText(path), "", true, false)["localRotation.y/head"][1].value);
        // Re-reading the rewritten file with the other flag set leaves the jawOpen rows as they
        // were, including the 0.9 spike at 1 s.
        AnimationFileUtility.MakeRuntimeFaceDataFromTxt(File.ReadAllText(path), "mesh.", "Face", "Head", "", "",
            ref blendShapeCount, false, true, null, character, path);
        Assert.Equal(new[] { "jawOpen,0.2,0", "jawOpen,0.9,1", "jawOpen,0.5,2" }, File.ReadAllLines(path).Where(l => l.StartsWith("jawOpen")).ToArray());
        File.Delete(path);
    }

    [Fact]
    public void NotSpeakingTimesAreTheJawOpenStretchesQuietForLongerThanThreeQuarterSeconds()
    {
        StandInEngine.Reset();
        // Keys every 0.5 s: quiet at 10 from 0.5 s to 1.5 s, and a single 20 at 3.0 s between loud
        // keys.
        var jaw = new List<Keyframe>();
        float[] values = { 50, 10, 10, 10, 60, 70, 20, 60, 70, 60, 60 };
        for (int i = 0; i < values.Length; i++) jaw.Add(new Keyframe(i * 0.5f, values[i]));

        // mouthClose is flat at zero, so jawOpen alone decides which stretches are quiet.
        var quiet = AnimationFileUtility.GenerateNotSpeakingTimes(new Dictionary<string, List<Keyframe>>
        {
            ["mouthClose"] = new List<Keyframe> { new Keyframe(0, 0), new Keyframe(5, 0) },
            ["jawOpen"] = jaw,
        });

        // 0.5-2.0 s is quiet long enough; the dip at 3.0 s is too short to count.
        var snippet = Assert.Single(quiet);
        // The stretch ends at 2.0 s, the first loud key after the quiet run, giving 1.5 s, which
        // is above the 0.75 s minimum.
        Assert.Equal(0.5f, snippet.start);
        Assert.Equal(2f, snippet.end);
        Assert.Equal(1.5f, snippet.duration);
        // The result is stored, and the getter returns that same list instance.
        Assert.Same(quiet, AnimationFileUtility.GetNotSpeakingTimes());
    }

    [Fact]
    public void ExaggerationScalesValuesAboveTheThresholdAndClampsToTheRange()
    {
        StandInEngine.Reset();
        // 0.6 doubled is 1.2, which is clamped to the 0..1 range; with the flag set the range is
        // 0..100, so 120 clamps to 100.
        Assert.Equal(1f, BlendShapeModifiers.ExaggerateBlendShape(0.6f, 2f));
        Assert.Equal(100f, BlendShapeModifiers.ExaggerateBlendShape(60f, 2f, true));

        var weights = new Dictionary<string, float> { ["jawOpen"] = 0.3f, ["mouthClose"] = 0.05f };
        // Changes the dictionary in place, and an entry whose name is not in it, such as missing,
        // is passed over without error.
        BlendShapeModifiers.ExaggerateBlendShapeDictionary(weights, new List<emphasisEntry>
            { new emphasisEntry("jawOpen", 1.5f), new emphasisEntry("mouthClose", 3f), new emphasisEntry("missing", 2f) });
        Near(0.45f, weights["jawOpen"]);
        // mouthClose is left at 0.05 despite its factor of 3, so values this low are not scaled.
        Assert.Equal(0.05f, weights["mouthClose"]);

        // By name: the given profile first, then the default index, else unchanged.
        var profile = ScriptableObject.CreateInstance<ExaggerationProfile>();
        // Set through the property, then looked up below by the shape name cheekPuff.
        profile.CheekPuff = new ExaggerationEntry(3f, 0.1f);
        var defaults = ProcessingSettings.DefaultExaggerationIndex;
        // Replaced for this test only and restored in the finally block, since the index is
        // static.
        ProcessingSettings.DefaultExaggerationIndex = new Dictionary<string, ExaggerationEntry> { ["jawOpen"] = new ExaggerationEntry(2f, 0.1f) };
        try
        {
            // Found in the given profile: 0.2 × 3 = 0.6.
            Near(0.6f, BlendShapeModifiers.ExaggerateBlendShape(0.2f, "cheekPuff", profile));
            // jawOpen is not set in the profile, so the default index's factor of 2 gives 0.4.
            Near(0.4f, BlendShapeModifiers.ExaggerateBlendShape(0.2f, "jawOpen", profile));
            // In neither the profile nor the index, so 0.2 comes back unchanged.
            Near(0.2f, BlendShapeModifiers.ExaggerateBlendShape(0.2f, "tongueOut", profile));
        }
        finally
        {
            ProcessingSettings.DefaultExaggerationIndex = defaults;
        }
    }

    [Fact]
    public void ThinningDropsSlowRampsButKeepsPeaksAndBothEnds()
    {
        StandInEngine.Reset();
        // A slow rise of 0.01 per key to a peak of 0.05 at index 5, then a faster fall.
        float[] values = { 0f, 0.01f, 0.02f, 0.03f, 0.04f, 0.05f, 0.03f, 0.01f, 0f };
        var keys = values.Select((v, i) => new Keyframe(i, v)).ToList();

        var thinned = BlendShapeModifiers.ThinBlendShapeKeyframes(keys, 0.015f, 0.05f);

        // Keys 2 to 4 on the slow rise are dropped, while the peak at 5, the falling keys and both
        // ends are kept.
        Assert.Equal(new[] { 0f, 1f, 5f, 6f, 7f, 8f }, thinned.Select(k => k.time).ToArray());
    }

    [Fact]
    public void TrimKeepsEveryOtherKeyInTimeOrder()
    {
        StandInEngine.Reset();
        // Keys given out of time order.
        var keys = new List<Keyframe> { new Keyframe(3, 3), new Keyframe(0, 0), new Keyframe(4, 4), new Keyframe(1, 1), new Keyframe(2, 2) };

        var trimmed = BlendShapeModifiers.TrimKeyframes(new KeyValuePair<string, List<Keyframe>>("jawOpen", keys));

        // Sorted by time first, then every other key is kept starting from the first: 0, 2, 4.
        Assert.Equal(new[] { 0f, 2f, 4f }, trimmed.Value.Select(k => k.time).ToArray());
    }

    [Fact]
    public void MirroringSwapsSidesInNamesAndReflectsRotationsAcrossX()
    {
        StandInEngine.Reset();
        // Side markers swap in both the _L/_R form and the Left/Right form, and a name with no
        // side stays as it is.
        Assert.Equal("eyeBlink_L", BlendShapeModifiers.MirrorKey("eyeBlink_R"));
        Assert.Equal("mouthSmile_R", BlendShapeModifiers.MirrorKey("mouthSmile_L"));
        Assert.Equal("browDownRight", BlendShapeModifiers.MirrorKey("browDownLeft"));
        Assert.Equal("jawOpen", BlendShapeModifiers.MirrorKey("jawOpen"));

        // A 30 degree turn about Y comes back as -30 degrees.
        Quaternion turned = BlendShapeModifiers.MirrorQuaternion(Quaternion.Euler(0f, 30f, 0f));
        Assert.True(Quaternion.Angle(Quaternion.Euler(0f, -30f, 0f), turned) < 0.01f);
        // A nod about X keeps its sign, so the mirrored rotation matches the original to within
        // 0.01 degrees.
        Quaternion nodded = BlendShapeModifiers.MirrorQuaternion(Quaternion.Euler(20f, 0f, 0f));
        Assert.True(Quaternion.Angle(Quaternion.Euler(20f, 0f, 0f), nodded) < 0.01f);
    }

    // A webcam take through the face track's controls: its record mode button fills the webcam picker and previews the
    // picked webcam, or says there is none; a take then records from the picked webcam.
    [Fact]
    public void RecordModeFillsTheWebcamPickerAndATakeRecordsFromThePickedWebcam()
    {
        StandInEngine.Reset();
        // Loads the scene whose FaceTrack is found next.
        TestKit.LoadFlow();
        var face = Object.FindObjectOfType<FaceTrack>();
        var picker = Scenes.Get<UnityEngine.UI.Dropdown>(face, "cameraSelector");
        // Presses a button by invoking the onClick of the child with that name under the face
        // track.
        void Press(string button) => face.transform.Find(button).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

        Press("RecordMode");
        // With no webcam devices listed, the picker holds only the notice option.
        Assert.Equal(new[] { "NO CAMERAS DETECTED" }, picker.options.Select(o => o.text));
        // Leaving record mode before a device is added lets the next press fill the picker again.
        Press("ExitRecordMode");

        // One device is listed, so the next record-mode press finds it.
        WebCamTexture.devices = new[] { new WebCamDevice("Stand-in Webcam", true) };
        Press("RecordMode");
        Assert.Equal(new[] { "Stand-in Webcam" }, picker.options.Select(o => o.text));
        // The preview plays from the picked device as soon as record mode opens.
        Assert.True(Scenes.Get<WebCamTexture>(face, "previewWebCam").isPlaying);
        var timeline = AquiferTimelineController.Instance;
        float end = timeline.TimelineLength;
        // The playhead is put at the very end, the case in which the take must extend the
        // timeline.
        timeline.SetPlayheadTime(end);
        Scenes.Get<UnityEngine.UI.Button>(face, "record").onClick.Invoke();
        // At 30 frames a second, which the 300 frames = 10 s below implies, the countdown takes 90
        // of the 150 frames allowed.
        Assert.True(StandInEngine.RunUntil(() => FaceTrack.IsRecording, 150));   // after the 3 s countdown
        // A take started at the timeline's end grows the timeline and records on from the playhead, not from the new end.
        float start = timeline.GetTime();
        Assert.InRange(start, end, end + 5f);
        StandInEngine.Frames(300);   // 10 s
        // About 10 s has passed on the timeline, with a second allowed either way for frame
        // timing.
        Assert.InRange(timeline.GetTime() - start, 9f, 11f);
        Assert.True(timeline.TimelineLength > timeline.GetTime());
        var recorder = Object.FindObjectOfType<Aquifer.AnimationCapture.DeepMotionRecorder>();
        // The recorder's private webCam field holds the device chosen in the picker.
        Assert.Equal("Stand-in Webcam", Scenes.Get<WebCamDevice>(recorder, "webCam").name);
        Scenes.Get<UnityEngine.UI.Button>(face, "pause").onClick.Invoke();
        Assert.False(FaceTrack.IsRecording);
        // Pausing ends the recording and leaves one track object, the take.
        Assert.Single(face.TrackObjects);
    }

    // ----- with the app's empty processing profiles: the default smoothing, thresholds on the values' scale -----

    [Fact]
    public void UnlistedShapesTakeTheDefaultSmoothingAndExaggerationThresholdsAreOnTheValuesScale()
    {
        StandInEngine.Reset();
        Assert.Empty(ProcessingSettings.SmoothingIndex);   // no ProcessingSettings wakes in the app's scenes
        var profile = ScriptableObject.CreateInstance<ExaggerationProfile>();
        profile.JawOpen = new ExaggerationEntry(1.5f, 0.2f);
        // mouthSmile_L rises by 5 per key on the 100 scale, and jawOpen goes from 0.1 to 0.3
        // across one second.
        string text = "mouthSmile_L,0.2,0\nmouthSmile_L,0.25,0.5\nmouthSmile_L,0.3,1\njawOpen,0.1,0\njawOpen,0.3,1\n";

        // Same call as in the processing test, but no ProcessingSettings component fills the
        // indices.
        var curves = AnimationFileUtility.CreateDictionaryFromTxt(text, "", true, false, true, profile);

        Assert.Equal(new[] { 20f, 25f, 30f }, Values(curves["mouthSmile_L"]).Select(Mathf.Round).ToArray());
        // The 0.2 threshold is compared with the 0..1 weights: 0.1 stays 10 and 0.3 × 1.5 = 0.45
        // becomes 45. The 35 jump also survives the default smoothing.
        Assert.Equal(new[] { 10f, 45f }, Values(curves["jawOpen"]).Select(Mathf.Round).ToArray());
    }
}
