using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Aquifer.Audio;
using Aquifer.BelvoLio.Poser;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using Cinemachine;
using Naiwen.TAA;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static TestScene;
using DepthOfField = UnityEngine.Rendering.Universal.DepthOfField;

// The editor scene (FlowMain) and a studio kit's Addressables content, as the project's classes need them.
//   TestKit.Editor(setUp)  the editor scene's objects, awake (desktop UI, backend installed); returns its main parts;
//                      setUp(scene, root) may add to the scene before it wakes (LoadFlow passes it on)
//   TestKit.Kit()      a kit "Kit" with a flow "Intro": stage scene "Stage", one character "Ava" (Animator, human bones,
//                      ARKit blendshapes, an "Idle" animation, mood "Calm", look track); built in memory and found by
//                      address through a catalog at <Root>/content/testkit (the Addressables stand-in gives registered assets)
//                      (secondCharacter: a second character of that name, sharing Ava's moods, cast beside her)
//   TestKit.LoadFlow(savePath, saveId)  signs in as TestKit.Uid, Kit() (dress(kit) may change it) + Editor(), then
//                      AssetLoader.LoadKitAndFlow as the dashboard calls it; returns once OnSceneLoaded was raised (the
//                      timeline is loaded)
//   TestKit.Wire(c)    fills a component's unset serialized UI references as a saved scene holds them
public static class TestKit
{
    public const string Uid = "editor-user";

    public sealed class EditorScene
    {
        public AssetLoader Loader;
        public AquiferTimelineController Timeline;
        public CameraMgr Cameras;
        public FlowUIManager Ui;
        public MessageBox Message;
        public MultipleChoiceBox Choice;
        public NavPanel Nav;
        public Button Quit, Save;
        public UIStateData DashboardState, FlowState, SavedScenesState, NewSceneState;
        public bool Loaded;   // AssetLoader.OnSceneLoaded was raised
        public string LoadedPath;
    }

    // ---- the kit ----

    public static StudioKitData Kit(string kitName = "Kit", string flowName = "Intro", string secondCharacter = null)
    {
        var character = Asset<CharacterData>("Ava");
        character.characterName = "Ava";
        character.characterPrefab = CharacterPrefab("Ava");
        var calm = Asset<Mood>("Calm");
        calm.Name = "Calm";
        calm.BaseFace = new TextAsset("eyeBlink_L,0.5,0\njawOpen,0.2,0\n");
        calm.MoodFaces = new List<TextAsset>();
        character.defaultMood = calm;
        character.Moods = new List<Mood> { calm };
        character.Emotes = new List<EmoteData>();
        character.Looks = new List<LookTrackData>();

        var stage = Asset<StageData>("StageData");
        stage.stageName = "Stage";
        stage.sceneName = "Stage";
        SceneManager.RegisterSceneBuilder("Stage", () => new GameObject("StageLight").AddComponent<Light>());

        var flow = Asset<FlowData>(flowName);
        Set(flow, "m_DisplayName", flowName);
        flow.selectedStage = stage;
        flow.flowStagePrefab = StagePrefab();
        var front = new FlowLocator { Name = "Front", position = new Vector3(0, 1.5f, 4), rotation = Quaternion.Euler(0, 180, 0), scale = Vector3.one, tags = new List<int>() };
        flow.selectedCameraLocations = new List<FlowLocator> { front };
        flow.DefaultCameraLocation = front;
        flow.CamData = new List<CameraData>();
        flow.selectedCharacterLocations = new List<CharacterLocation>
        {
            new CharacterLocation { character = character, location = new FlowLocator { position = Vector3.zero, rotation = Quaternion.identity, scale = Vector3.one, tags = new List<int>() } }
        };
        if (secondCharacter != null)
        {
            var second = Asset<CharacterData>(secondCharacter);
            second.characterName = secondCharacter;
            second.characterPrefab = CharacterPrefab(secondCharacter);
            (second.defaultMood, second.Moods, second.Emotes, second.Looks) = (calm, character.Moods, character.Emotes, character.Looks);
            flow.selectedCharacterLocations.Add(new CharacterLocation { character = second, location = new FlowLocator { position = Vector3.right, rotation = Quaternion.identity, scale = Vector3.one, tags = new List<int>() } });
        }
        flow.defaultAudioClips = new List<DefaultClip>();
        flow.defaultData = Asset<FlowSaveData>(flowName + "Default");
        flow.defaultData.cameraAspect = "16:9";

        var kit = Asset<StudioKitData>(kitName);
        kit.presetFlowData = new List<FlowData> { flow };
        Set(kit, "m_Stages", new List<StageData> { stage });
        Set(kit, "m_Characters", new List<CharacterData> { character });

        // Registered in memory under their addresses; the catalog names the addresses, as a kit's catalog does.
        Resources.RegisterAsset("StandInAddressables/" + kitName, kit);
        string folder = Path.Combine(StandInEngine.Root, "content", "testkit");
        Directory.CreateDirectory(folder);
        string catalog = Path.Combine(folder, "catalog.json");
        File.WriteAllText(catalog, "{\"entries\":[{\"address\":\"" + kitName + "\",\"labels\":[\"StudioKit\"],\"type\":\"Aquifer.Flow.StudioKitData\"}]}");
        Assert.True(Addressables.LoadContentCatalogAsync(catalog).IsDone);
        return kit;
    }

    static T Asset<T>(string name) where T : ScriptableObject
    {
        var asset = ScriptableObject.CreateInstance<T>();
        asset.name = name;
        return asset;
    }

    static GameObject StagePrefab() => Prefab("StagePrefab", go =>
    {
        var stage = go.AddComponent<Stage>();
        Set(stage, "m_characterLocators", new List<Transform> { Ui("CharacterSpot", go.transform).transform });
        Set(stage, "m_cameraLocators", new List<Transform> { Ui("CameraSpot", go.transform).transform });
    });

    // A character as a kit's prefab holds it: an Animator over a small human rig, a face mesh with ARKit blendshapes.
    static GameObject CharacterPrefab(string name) => Prefab(name, go =>
    {
        var rig = new GameObject("Rig");
        rig.transform.SetParent(go.transform, false);
        rig.AddComponent<Animator>();
        Transform Bone(string bone, Transform parent, float y)
        {
            var t = new GameObject(bone).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(0, y, 0);
            return t;
        }
        Transform hips = Bone("Hips", rig.transform, 1f), spine = Bone("Spine", hips, 0.2f), chest = Bone("Chest", spine, 0.2f);
        Transform neck = Bone("Neck", chest, 0.2f), head = Bone("Head", neck, 0.1f);
        Bone("LeftUpperArm", chest, 0.15f).localPosition = new Vector3(-0.2f, 0.15f, 0);
        Bone("RightUpperArm", chest, 0.15f).localPosition = new Vector3(0.2f, 0.15f, 0);

        var mesh = new Mesh { name = name + "Face" };
        mesh.vertices = new[] { new Vector3(-0.1f, 1.6f, 0), new Vector3(0.1f, 1.6f, 0), new Vector3(0, 1.8f, 0) };
        mesh.triangles = new[] { 0, 1, 2 };
        foreach (string shape in new[] { "eyeBlink_L", "eyeBlink_R", "eyeLookUp_L", "jawOpen", "mouthSmile_L" })
            mesh.AddBlendShapeFrame(shape, 100f, new Vector3[3], new Vector3[3], new Vector3[3]);
        var face = new GameObject("Face");
        face.transform.SetParent(rig.transform, false);
        var renderer = face.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.materials = new[] { new Material(Shader.Find("Standard")) };
        renderer.bones = new[] { hips, spine, chest, neck, head };

        var character = go.AddComponent<Character>();
        var idle = ScriptableObject.CreateInstance<AnimationData>();
        idle.name = idle.animationName = "Idle";
        idle.clip = new AnimationClip { name = "Idle" };
        Set(character, "m_Head", head);
        Set(character, "m_Neck", neck);
        Set(character, "m_Twist", neck);
        Set(character, "m_Renderer", renderer);
        Set(character, "m_CamTarget", head);
        Set(character, "m_DefaultAnim", idle);
        Set(character, "m_AnimData", new List<AnimationData> { idle });
        Set(character, "m_Expressions", new ExpressionData[0]);
        Set(character, "m_Emphasis", new List<EmphasisData>());
        Set(character, "m_CameraPresets", new List<CameraPreset>());
        Set(character, "m_BackgroundPresets", new List<BackgroundData>());
        Set(character, "m_ExaggerationProfiles", new List<ExaggerationProfile>());
        character.m_CustomCamData = new List<CameraData>();
        character.IKGroups = new IKGroup[0];
        character.useLookTrack = true;
        character.SharedAnimations = new List<SharedAnimationData>();
        character.ValidCharacterVoices = new List<Character.VoiceOption>();
        character.PregeneratedSpeech = new List<PregeneratedSpeechData>();
        character.ExcludedSharedAnimations = new List<string>();
    });

    // ---- the editor scene ----

    public static EditorScene Editor(Action<EditorScene, GameObject> setUp = null)
    {
        StandIn.Backend.Install();
        // The app's statics as a fresh desktop start has them (other scenes' tests may change them).
        PlatformUISelector.IsAquiferMobilePlatform = false;
        AppMgr.CurrentAppMode = AppMgr.AppMode.User;
        FlowUIManager.EnableStateChange = true;
        // Handlers an earlier test's timeline left on statics (StandInEngine.Reset drops graphs without OnPlayableDestroy).
        AquiferTimelineController.TimelineScrubbed = null;
        AquiferTimelineController.OnTimelinePlayEnd = null;
        var s = new EditorScene
        {
            DashboardState = State("Dashboard"), FlowState = State("Flow"),
            SavedScenesState = State("SavedScenes"), NewSceneState = State("NewScene"),
        };

        var root = Ui("FlowMain");
        root.SetActive(false);
        var canvas = root.AddComponent<Canvas>();
        Add<EventSystem>("EventSystem", root.transform);

        // Cameras: the movie camera renders the shots (MainCamera, Cinemachine brain), the stage camera the overview.
        var movie = new GameObject("MovieCamera");
        movie.transform.SetParent(root.transform, false);
        movie.tag = "MainCamera";
        var movieCamera = movie.AddComponent<Camera>();
        movie.AddComponent<CinemachineBrain>();
        var stageCamera = new GameObject("StageCamera").AddComponent<Camera>();
        stageCamera.transform.SetParent(root.transform, false);

        s.Ui = Add<FlowUIManager>("FlowUIManager", root.transform);
        Set(s.Ui, "defaultState", s.FlowState);
        Set(s.Ui, "selectionState", s.NewSceneState);
        s.Message = Add<MessageBox>("MessageBox", root.transform);
        s.Choice = Add<MultipleChoiceBox>("MultipleChoiceBox", root.transform);
        Add<QuickCreateManager>("QuickCreateManager", root.transform);
        Add<InputMgr>("InputMgr", root.transform);
        Add<AppMgr>("AppMgr", root.transform);

        var toolbox = Add<ToolboxSelectionPanel>("ToolboxSelectionPanel", root.transform);
        Set(toolbox, "toolboxItemBodyAnimPrefab", Item<ToolboxSelectionItemBodyAnim>());
        Set(toolbox, "toolboxItemCameraShotPrefab", Item<ToolboxSelectionItemCameraShot>());
        Set(toolbox, "toolboxItemFaceCapturePrefab", Item<ToolboxSelectionItemFaceCapture>());
        Set(toolbox, "toolboxItemAudioPrefab", Item<Aquifer.Flow.Audio.ToolboxSelectionItemAudio>());
        Set(toolbox, "toolboxItemMoodPrefab", Item<ToolboxSelectionItemMood>());
        Set(toolbox, "toolboxItemEmotePrefab", Item<ToolboxSelectionItemEmote>());
        Set(toolbox, "toolboxItemLookPrefab", Item<ToolboxSelectionItemLook>());
        // The hover preview box: a coloured panel with the item's name.
        toolbox.previewPrefab = Prefab("ToolboxPreviewBox", go => { go.AddComponent<Image>(); Add<TMPro.TextMeshProUGUI>("Name", go.transform); });
        // The properties panel shows with the editor's UI state.
        var propertiesHolder = Ui("PropertiesPanel", s.Ui.transform);
        Set(propertiesHolder.AddComponent<UIStateSetter>(), "stateData", new List<UIStateData> { s.FlowState });
        var properties = Add<SelectedTrackObjPropertiesPanel>("SelectedTrackObjPropertiesPanel", propertiesHolder.transform);
        properties.gameObject.AddComponent<CanvasGroup>();
        // The panel is its own scroll view, so UpdateLayouts finds it while the panel is hidden.
        properties.gameObject.AddComponent<ScrollRect>().content = Ui("Content", properties.transform).GetComponent<RectTransform>();

        s.Timeline = Add<AquiferTimelineController>("TimelineController", root.transform);
        Set(s.Timeline, "mainFlowState", s.FlowState);
        Set(s.Timeline, "quitFlowState", s.SavedScenesState);
        s.Loader = Add<AssetLoader>("AssetLoader", root.transform);
        Set(s.Loader, "dashBoardState", s.DashboardState);

        // The timeline: the flows panel holds one track group per character; camera and audio tracks below it.
        var locator = Add<AquiferUIComponentLocator>("UIComponentLocator", root.transform);
        var flows = Ui("FlowsPanel", root.transform);
        flows.GetComponent<RectTransform>().sizeDelta = new Vector2(1500, 300);
        var cameraTrack = Track<CameraTrackDesktop, CameraData>("CameraTrack", Ui("CameraTracks", root.transform).transform, s.FlowState);
        var audioTrack = Track<AudioTrack, AudioData>("AudioTrack", root.transform, s.FlowState);
        audioTrack.gameObject.AddComponent<AudioSource>();
        Set(locator, "_characterFlowPrefabInstanceDesktop", CharacterTracksPrefab(s.FlowState));
        Set(locator, "_cameraTrackDesktop", cameraTrack);
        Set(locator, "_audioTrackDesktop", audioTrack);
        Set(locator, "_flowsPanelDesktop", flows);
        Set(locator, "_timeControllerDesktop", Add<TimeController>("TimeController", root.transform));
        Set(locator, "_stageNameDesktop", Add<Text>("StageName", root.transform));


        s.Cameras = Add<CameraMgr>("CameraMgr", root.transform);
        s.Cameras.movieCamera = movieCamera;
        Set(s.Cameras, "stageCamera", stageCamera);
        Set(s.Cameras, "defaultVirtualCamera", new GameObject("DefaultVirtualCamera").AddComponent<CinemachineVirtualCamera>());
        var aspects = ScriptableObject.CreateInstance<CameraAspectConfig>();
        aspects.AspectRatioData = new[] { "16:9", "9:16", "Square" }
            .Select(n => new CameraAspectConfig.CameraAspectData { Name = n, RenderTexture = new RenderTexture(n == "9:16" ? 1080 : 1920, n == "16:9" ? 1080 : 1920, 24) }).ToList();
        Set(s.Cameras, "aspectConfig", aspects);
        var picker = Add<AspectPickerDisplay>("AspectPicker", root.transform);
        picker.Template = Ui("AspectOption", picker.transform);
        picker.Template.SetActive(false);
        picker.Template.AddComponent<Button>();
        picker.Template.AddComponent<Image>();
        picker.Template.AddComponent<AspectRatioFitter>();
        Add<TMPro.TextMeshProUGUI>("Label", picker.Template.transform);
        Set(s.Cameras, "aspectPicker", picker);

        var post = Add<PostProcessingController>("PostProcessing", root.transform);
        var volume = post.gameObject.AddComponent<Volume>();
        volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        volume.profile.Add<DepthOfField>();
        volume.profile.Add<TemporalAntiAliasing>();
        post.mainCamera = movieCamera;

        s.Nav = Add<NavPanel>("NavPanel", root.transform);
        s.Nav.quitOption = new MultipleChoice { titleText = "Save before quitting?", textA = "Save", textB = "Quit" };
        s.Nav.exportOption = new MultipleChoice { titleText = "Export?", textA = "Export", textB = "Cancel" };
        s.Nav.unableToExportOption = new MultipleChoice { titleText = "Busy", textA = "OK", textB = "OK" };
        Set(s.Nav, "quitState", s.SavedScenesState);
        Set(s.Nav, "selectionState", s.NewSceneState);

        foreach (var c in root.GetComponentsInChildren<MonoBehaviour>(true))
            Wire(c);
        // The timeline's scroll bar has its handle (a played timeline moves it).
        var scroll = Get<Slider>(s.Timeline, "scrollReference");
        scroll.handleRect = Ui("Handle", scroll.transform).GetComponent<RectTransform>();
        // The choice box's save-name field belongs to the dashboard's export dialog (it asks DesktopManager); the editor's box has none.
        s.Choice.fileName = null;
        // The toolbox's item list sits beside the panel, not in it (its Add methods read the listed items' labels while
        // the panel is hidden); each dropdown sits in its own row, which the tools show or hide; the mood tool's tabs are
        // buttons with their background image; Quick Create's panel starts hidden.
        Set(toolbox, "itemTransformParent", Ui("ToolboxItems", root.transform).transform);
        foreach (var dropdown in new Component[] { toolbox.characterDropdown, toolbox.categoryDropdown })
            dropdown.transform.SetParent(Ui(dropdown.name + "Row", toolbox.transform).transform, false);
        foreach (string tab in new[] { "tab1", "tab2" })
            Get<Button>(toolbox, tab).gameObject.AddComponent<Image>();
        toolbox.QuickCreatePanel.SetActive(false);
        // The properties panel's time fields show the clip's times as placeholders; its camera section holds one
        // neck-lock row per character (the row holds its label and dropdown itself: it is made while the panel is
        // hidden, when only the row's own components are found).
        foreach (string field in new[] { "lowValueInput", "highValueInput" })
        {
            var input = Get<TMPro.TMP_InputField>(properties, field);
            input.placeholder = Add<TMPro.TextMeshProUGUI>("Placeholder", input.transform);
        }
        Set(properties, "eyeLockPrefab", Prefab("EyeLockRow", go =>
        {
            go.AddComponent<TMPro.TextMeshProUGUI>();
            go.AddComponent<TMPro.TMP_Dropdown>();
        }));
        // The message boxes start hidden.
        foreach (Component box in new Component[] { s.Message, s.Choice })
            Get<GameObject>(box, "panel").SetActive(false);
        (s.Quit, s.Save) = (Get<Button>(s.Nav, "quit"), Get<Button>(s.Nav, "save"));

        UnityEngine.Events.UnityAction<string> loaded = path => { s.Loaded = true; s.LoadedPath = path; };
        AssetLoader.OnSceneLoaded += loaded;
        void Unhook() { AssetLoader.OnSceneLoaded -= loaded; StandInEngine.Resetting -= Unhook; }
        StandInEngine.Resetting += Unhook;
        setUp?.Invoke(s, root);   // a test's additions to the scene, before it wakes
        root.SetActive(true);
        StandInEngine.Frame();
        return s;
    }

    // A toolbox item can be dragged: a canvas group fades the dragged copy, a layout element keeps it in the list.
    static GameObject Item<T>() where T : ToolboxSelectionItem => Prefab(typeof(T).Name, go =>
    {
        Wire(go.AddComponent<T>());
        go.AddComponent<CanvasGroup>();
        go.AddComponent<LayoutElement>();
    });

    static UIStateData State(string name)
    {
        var state = ScriptableObject.CreateInstance<UIStateData>();
        state.name = state.stateName = name;
        return state;
    }

    // A track, the kind of clip data it holds, its clip prefab, its selection event asset and UI states; its own states
    // (clip editing, the face track's takes) show the editor (edit).
    static T Track<T, TData>(string name, Transform parent, UIStateData edit) where T : TimelineTrack where TData : ScriptableObject
    {
        var track = Add<T>(name, parent);
        track.trackObject = ScriptableObject.CreateInstance<TrackType>();
        Set(track.trackObject, "typeReference", new TypeReferences.TypeReference(typeof(TData)));
        Set(track, "trackObjectPrefab", ClipPrefab(name + "Object"));
        Set(track, "trackSelectedState", State(name + "Selected"));
        Set(track, "deselectState", State(name + "Deselected"));
        Set(track, "TrackObjectSelectedEvent", ScriptableObject.CreateInstance<Aquifer.Events.BoolEvent>());
        foreach (var f in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => f.FieldType == typeof(UIStateData)))
            f.SetValue(track, edit);
        return track;
    }

    // A clip as the timeline's prefab holds it: a root, the range slider under it with its handles, the clip under the
    // slider (the slider finds its clip below it, the clip its slider above it), and the clip's label laid out by a
    // layout group.
    static GameObject ClipPrefab(string name) => Prefab(name, root =>
    {
        root.AddComponent<TrackObjectRoot>();
        root.AddComponent<CanvasGroup>();
        var slider = Add<TrackSlider>("Slider", root.transform);
        slider.LowHandleRect = Ui("LowHandle", slider.transform).GetComponent<RectTransform>();
        slider.HighHandleRect = Ui("HighHandle", slider.transform).GetComponent<RectTransform>();
        var clip = Add<TrackObject>("Clip", slider.transform);
        Add<CanvasGroup>("Body", clip.transform);
        Set(clip, "m_Slider", slider);
        Set(clip, "parent", root);
        clip.labelContainer = Ui("Label", clip.transform).transform;
        clip.labelContainer.gameObject.AddComponent<HorizontalLayoutGroup>();
        clip.labelContainer.gameObject.AddComponent<ContentSizeFitter>();
        Add<TMPro.TextMeshProUGUI>("Text", clip.labelContainer);
        // The clip spans its slider's range across the whole track, as the timeline lays it out.
        foreach (var rect in new[] { root.GetComponent<RectTransform>(), slider.GetComponent<RectTransform>(), clip.GetComponent<RectTransform>() })
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }
        slider.FillRect = clip.GetComponent<RectTransform>();
        Wire(slider);
        Wire(clip);
    });

    // One character's track group: body, face, expression and look tracks; emote clips use the expression track's clip prefab.
    static GameObject CharacterTracksPrefab(UIStateData edit) => Prefab("CharacterTracks", go =>
    {
        var controller = go.AddComponent<CharacterTracksController>();
        var body = Track<BodyTrack, AnimationData>("BodyTrack", go.transform, edit);
        body.gameObject.AddComponent<BodyTrackToolboxMenu>();
        var face = Track<FaceTrack, FaceData>("FaceTrack", go.transform, edit);
        var expression = Track<ExpressionTrack, ExpressionData>("ExpressionTrack", go.transform, edit);
        expression.gameObject.AddComponent<CanvasGroup>();
        expression.secondaryTrackObject = Get<GameObject>(expression, "trackObjectPrefab");
        var look = Track<LookTrack, LookTrackData>("LookTrack", go.transform, edit);
        foreach (TimelineTrack track in new TimelineTrack[] { body, face, expression, look })
        {
            track.characterTracksController = controller;
            Wire(track);
        }
        Set(controller, "bodyAnimTrack", body);
        Set(controller, "faceAnimTrack", face);
        Set(controller, "expressionTrack", expression);
        Set(controller, "lookTrack", look);
        Wire(controller);
    });

    // Gives every unset serialized UI reference of a component a child object of that type (a button with its
    // label), empty collections and new serializable objects (events) for unset fields, as a saved scene holds them.
    public static void Wire(Component c)
    {
        for (Type t = c.GetType(); t != null && t.Assembly != typeof(MonoBehaviour).Assembly; t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                object value = f.GetValue(c);
                if (value is UnityEngine.Object o ? o != null : value != null) continue;
                Type ft = f.FieldType;
                if (ft == typeof(GameObject))
                    f.SetValue(c, Ui(f.Name, c.transform));
                else if (ft == typeof(Transform) || ft == typeof(RectTransform))
                    f.SetValue(c, Ui(f.Name, c.transform).transform);
                else if (ft == typeof(TMPro.TMP_Text))
                    f.SetValue(c, Ui(f.Name, c.transform).AddComponent<TMPro.TextMeshProUGUI>());
                else if (ft == typeof(Button))
                {
                    var button = Ui(f.Name, c.transform).AddComponent<Button>();
                    Add<TMPro.TextMeshProUGUI>("Label", button.transform);
                    f.SetValue(c, button);
                }
                else if (!ft.IsAbstract && ft.Assembly == typeof(MonoBehaviour).Assembly && (typeof(UIBehaviour).IsAssignableFrom(ft) || ft == typeof(CanvasGroup)))
                    f.SetValue(c, Ui(f.Name, c.transform).AddComponent(ft));
                else if (ft.IsClass && !ft.IsAbstract && ft.IsDefined(typeof(SerializableAttribute), false) && !typeof(UnityEngine.Object).IsAssignableFrom(ft) && ft.GetConstructor(Type.EmptyTypes) != null && ft != typeof(string))
                    f.SetValue(c, Activator.CreateInstance(ft));
                else if (ft.IsArray)
                    f.SetValue(c, Array.CreateInstance(ft.GetElementType(), 0));
                else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                    f.SetValue(c, Activator.CreateInstance(ft));
            }
    }

    // ---- loading a flow as the dashboard does ----

    public static EditorScene LoadFlow(string savePath = "", string saveId = "", string kitName = "Kit", string flowName = "Intro", Action<EditorScene, GameObject> setUp = null, string secondCharacter = null, Action<StudioKitData> dress = null)
    {
        SignIn(Uid);
        var kit = Kit(kitName, flowName, secondCharacter);
        dress?.Invoke(kit);
        var s = Editor(setUp);
        s.Loader.LoadedFlowSaveName = kitName + "_" + flowName;
        s.Loader.LoadedKitname = kitName;
        s.Loader.LoadKitAndFlow(flowName, kitName, savePath, saveId);
        Assert.True(StandInEngine.RunUntil(() => s.Loaded));
        StandInEngine.Frame();
        return s;
    }
}
