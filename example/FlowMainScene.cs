// The FlowMain scene as its scene file holds it, each object once:
//   the root, with the PlatformUISelector that switches on the desktop root or the mobile root;
//   the editor, shared by both: FlowUIManager and its UI states, the message box, AppMgr, InputMgr,
//     ProsodyManager, the toolbox, the properties panel, AquiferTimelineController, AssetLoader, the UI component
//     locator with the flows panel, the audio track and the character tracks prefab, CameraMgr and its aspects, post
//     processing, NavPanel, the speech and face-capture clients, SceneWizard with its panels, RuntimeImageRecorder;
//   Desktop: the export dialog (the choice box with its save-name field), the desktop camera track, DesktopManager
//     and its pages, the user menu, the editor's back button;
//   Mobile: the AR recording UI, the phone's choice box, the template and flow selection panels, the saved scenes
//     (these three in the editor, shown by the phone's UI states alone), the shelf, the mobile camera track, the camera
//     recorder, the AR session and origin.
// BuildLookedUp adds the objects the code asks for by Instance and the balloon text's controls; RegisterResources
// registers the app's Resources that the code loads by path.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Aquifer.Audio;
using Aquifer.BelvoLio.Poser;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.CameraCapture;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using ARRecording;
using Cinemachine;
using Naiwen.TAA;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.XR.ARFoundation;
using static Scenes;
using DepthOfField = UnityEngine.Rendering.Universal.DepthOfField;

public sealed class FlowMainScene
{
    public GameObject Root, DesktopRoot, MobileRoot;
    // the editor
    public AssetLoader Loader;
    public AquiferTimelineController Timeline;
    public CameraMgr Cameras;
    public FlowUIManager Ui;
    public MessageBox Message;
    public MultipleChoiceBox Choice;
    public NavPanel Nav;
    public Button Quit, Save;
    public UIStateData DashboardState, FlowState, SavedScenesState, NewSceneState;
    public SceneWizard Wizard;
    public AudioFirstUI AudioFirst;
    public FaceTrackSceneWizardUI FaceWizard;
    public ProsodyScriptUI Script;
    public DialogPopup Dialog;
    public RuntimeImageRecorder Recorder;
    // the desktop
    public DesktopManager Desktop;
    // the mobile UI
    public TemplateSelectionPanel Templates;
    public TemplateFlowSelectionPanel Flows;
    public SaveSelectionManager Saves;
    public RenameSavePanel Rename;
    public CameraTrackMobile CameraTrack;
    public RecordingARController AR;
    public Camera ARCamera;
    public GameObject AROrigin;
    public CameraRecorder CameraRecorder;
    // AssetLoader.OnSceneLoaded was raised (a flow's timeline is loaded), and with which save
    public bool Loaded;
    public string LoadedPath;

    // Builds the scene; setUp(scene) may add to it before it wakes.
    public static FlowMainScene Build(Action<FlowMainScene> setUp = null)
    {
        var s = new FlowMainScene
        {
            DashboardState = State("Dashboard"), FlowState = State("Flow"),
            SavedScenesState = State("SavedScenes"), NewSceneState = State("NewScene"),
        };
        var root = s.Root = Ui("FlowMain");
        root.SetActive(false);
        root.AddComponent<Canvas>();
        var platform = root.AddComponent<PlatformUISelector>();
        Add<EventSystem>("EventSystem", root.transform);
        s.BuildEditor();
        s.BuildDesktop();
        s.BuildMobile();
        Set(platform, "desktopInterfaceRef", s.DesktopRoot);
        Set(platform, "mobileInterfaceRef", s.MobileRoot);

        UnityEngine.Events.UnityAction<string> loaded = path => { s.Loaded = true; s.LoadedPath = path; };
        AssetLoader.OnSceneLoaded += loaded;
        void Unhook() { AssetLoader.OnSceneLoaded -= loaded; StandInEngine.Resetting -= Unhook; }
        StandInEngine.Resetting += Unhook;
        setUp?.Invoke(s);
        root.SetActive(true);
        return s;
    }

    void BuildEditor()
    {
        var root = Root.transform;
        // The editor's cursor controller sits on the canvas beside its raycaster, above the clips (a pressed clip
        // switches it off until released).
        Root.AddComponent<GraphicRaycaster>();
        Root.AddComponent<CursorControllerEditor>();
        // Cameras: the movie camera renders the shots (MainCamera, Cinemachine brain), the stage camera the overview.
        var movie = new GameObject("MovieCamera");
        movie.transform.SetParent(root, false);
        movie.tag = "MainCamera";
        var movieCamera = movie.AddComponent<Camera>();
        movie.AddComponent<CinemachineBrain>();
        var stageCamera = new GameObject("StageCamera").AddComponent<Camera>();
        stageCamera.transform.SetParent(root, false);

        Ui = Add<FlowUIManager>("FlowUIManager", root);
        Set(Ui, "defaultState", NewSceneState);
        Set(Ui, "selectionState", NewSceneState);
        Message = Add<MessageBox>("MessageBox", root);
        var quickCreate = Add<QuickCreateManager>("QuickCreateManager", root);
        // A suggestion: its highlight image and its button that adds its clips.
        Set(quickCreate, "quickCreateItemPrefab", Prefab("QuickCreateItem", go =>
        {
            go.AddComponent<Image>();
            var item = go.AddComponent<QuickCreateItem>();
            Wire(item);
            Add<Button>("AddToScene", go.transform).onClick.AddListener(item.AddToScene);
        }));
        Add<InputMgr>("InputMgr", root);
        Add<AppMgr>("AppMgr", root);
        Add<ProsodyManager>("ProsodyManager", root);
        // The poser's settings: a mask for the subpose part and a picker for subpose keys.
        var poser = ScriptableObject.CreateInstance<PoserGlobalConfig>();
        poser.DefaultSubposeMasks = new[] { new PoserGlobalConfig.SubposeMask { Part = 0, Mask = new AvatarMask() } };
        poser.DefaultBlackboardWidgets = new List<GameObject> { Prefab("SubposePicker", go =>
        {
            var picker = go.AddComponent<BlackboardWidgetSubposePicker>();
            picker.Kind = PoserBlackboard.ValueKind.Subpose;
            Wire(picker);
        }) };
        Set(Add<PoserManager>("PoserManager", root), "config", poser);
        // The rename popup of a face take's toolbox item: its name field and its save button.
        var itemEdit = Add<ToolboxItemEdit>("ToolboxItemEdit", root);
        itemEdit.editName = Scenes.Ui("EditName", itemEdit.transform);
        itemEdit.nameInput = Add<TMP_InputField>("NameInput", itemEdit.editName.transform);
        Add<Button>("Save", itemEdit.editName.transform).onClick.AddListener(itemEdit.SaveName);
        itemEdit.editName.SetActive(false);

        var toolbox = Add<ToolboxSelectionPanel>("ToolboxSelectionPanel", root);
        Set(toolbox, "toolboxItemBodyAnimPrefab", Item<ToolboxSelectionItemBodyAnim>());
        Set(toolbox, "toolboxItemCameraShotPrefab", Item<ToolboxSelectionItemCameraShot>());
        Set(toolbox, "toolboxItemFaceCapturePrefab", Item<ToolboxSelectionItemFaceCapture>(take => Add<Button>("Rename", take.transform).onClick.AddListener(take.UpdateItemName)));
        Set(toolbox, "toolboxItemAudioPrefab", Item<Aquifer.Flow.Audio.ToolboxSelectionItemAudio>());
        Set(toolbox, "toolboxItemMoodPrefab", Item<ToolboxSelectionItemMood>());
        Set(toolbox, "toolboxItemEmotePrefab", Item<ToolboxSelectionItemEmote>());
        Set(toolbox, "toolboxItemLookPrefab", Item<ToolboxSelectionItemLook>());
        // The hover preview box: a coloured panel with the item's name.
        toolbox.previewPrefab = Prefab("ToolboxPreviewBox", go => { go.AddComponent<Image>(); Add<TextMeshProUGUI>("Name", go.transform); });
        // The properties panel shows with the editor's UI state.
        var propertiesHolder = Scenes.Ui("PropertiesPanel", Ui.transform);
        Set(propertiesHolder.AddComponent<UIStateSetter>(), "stateData", new List<UIStateData> { FlowState });
        var properties = Add<SelectedTrackObjPropertiesPanel>("SelectedTrackObjPropertiesPanel", propertiesHolder.transform);
        properties.gameObject.AddComponent<CanvasGroup>();
        // The panel is its own scroll view, so UpdateLayouts finds it while the panel is hidden.
        properties.gameObject.AddComponent<ScrollRect>().content = Scenes.Ui("Content", properties.transform).GetComponent<RectTransform>();

        Timeline = Add<AquiferTimelineController>("TimelineController", root);
        Set(Timeline, "mainFlowState", FlowState);
        Set(Timeline, "quitFlowState", SavedScenesState);
        Set(Timeline, "m_TimelineLength", 10f);   // the scene's length until a flow sets its own (the tracks size to it as they wake)
        // The timeline's screen: a UI camera over the tracks, and the visible timeline area that takes drops.
        Timeline.uiCam = new GameObject("UiCamera").AddComponent<Camera>();
        Timeline.uiCam.transform.SetParent(root, false);
        Timeline.uiCam.orthographic = true;
        Timeline.uiCam.orthographicSize = 2000;
        Timeline.uiCam.transform.position = new Vector3(1500, 0, -10);
        var dropArea = Scenes.Ui("VisibleTimeline", root);
        dropArea.GetComponent<RectTransform>().sizeDelta = new Vector2(100000, 100000);
        dropArea.tag = "DropArea";
        Loader = Add<AssetLoader>("AssetLoader", root);
        Set(Loader, "dashBoardState", DashboardState);

        // The timeline: the flows panel holds one track group per character; camera and audio tracks below it. The
        // desktop camera track lies in the desktop root, the mobile one in the mobile root; the rest is shared.
        var locator = Add<AquiferUIComponentLocator>("UIComponentLocator", root);
        var flows = Scenes.Ui("FlowsPanel", root);
        flows.GetComponent<RectTransform>().sizeDelta = new Vector2(1500, 300);
        DesktopRoot = Scenes.Ui("Desktop", root);
        // The desktop's choice box is the export dialog, with its save-name field (it asks DesktopManager whether the
        // dashboard is showing); the phone has a choice box of its own.
        Choice = Add<MultipleChoiceBox>("MultipleChoiceBox", DesktopRoot.transform);
        var cameraTrack = Track<CameraTrackDesktop, CameraData>("CameraTrack", Scenes.Ui("CameraTracks", DesktopRoot.transform).transform, FlowState);
        var audioTrack = Track<AudioTrack, AudioData>("AudioTrack", root, FlowState);
        audioTrack.gameObject.AddComponent<AudioSource>();
        var characterTracks = CharacterTracksPrefab(FlowState);
        var timeController = Add<TimeController>("TimeController", root);
        var stageName = Add<Text>("StageName", root);
        foreach (string form in new[] { "Desktop", "Mobile" })
        {
            Set(locator, "_characterFlowPrefabInstance" + form, characterTracks);
            Set(locator, "_audioTrack" + form, audioTrack);
            Set(locator, "_flowsPanel" + form, flows);
            Set(locator, "_timeController" + form, timeController);
            Set(locator, "_stageName" + form, stageName);
        }
        Set(locator, "_cameraTrackDesktop", cameraTrack);

        Cameras = Add<CameraMgr>("CameraMgr", root);
        Cameras.movieCamera = movieCamera;
        Set(Cameras, "stageCamera", stageCamera);
        Set(Cameras, "defaultVirtualCamera", new GameObject("DefaultVirtualCamera").AddComponent<CinemachineVirtualCamera>());
        var aspects = ScriptableObject.CreateInstance<CameraAspectConfig>();
        aspects.AspectRatioData = new[] { "16:9", "9:16", "Square" }
            .Select(n => new CameraAspectConfig.CameraAspectData { Name = n, RenderTexture = new RenderTexture(n == "9:16" ? 1080 : 1920, n == "16:9" ? 1080 : 1920, 24) }).ToList();
        Set(Cameras, "aspectConfig", aspects);
        // The aspect picker: its button shows or hides the options, which lie in their backer, hidden until shown.
        var picker = Add<AspectPickerDisplay>("AspectPicker", root);
        Add<Button>("Aspect", picker.transform).onClick.AddListener(picker.ToggleOptions);
        var backer = Add<CanvasGroup>("Options", picker.transform);
        (backer.alpha, backer.interactable, backer.blocksRaycasts) = (0f, false, false);
        Set(Set(picker, "OptionsBacker", backer), "FadeDuration", 0.2f);
        picker.Template = Scenes.Ui("AspectOption", backer.transform);
        picker.Template.SetActive(false);
        picker.Template.AddComponent<Button>();
        picker.Template.AddComponent<Image>();
        picker.Template.AddComponent<AspectRatioFitter>();
        Add<TextMeshProUGUI>("Label", picker.Template.transform);
        Set(Cameras, "aspectPicker", picker);

        var post = Add<PostProcessingController>("PostProcessing", root);
        var volume = post.gameObject.AddComponent<Volume>();
        volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        volume.profile.Add<DepthOfField>();
        volume.profile.Add<TemporalAntiAliasing>();
        post.mainCamera = movieCamera;

        Nav = Add<NavPanel>("NavPanel", root);
        Nav.quitOption = new MultipleChoice { titleText = "Save before quitting?", textA = "Save", textB = "Quit" };
        Nav.exportOption = new MultipleChoice { titleText = "Render scene to video?", textA = "Export", textB = "Cancel" };
        Nav.unableToExportOption = new MultipleChoice { titleText = "Busy", textA = "OK", textB = "OK" };
        Set(Nav, "quitState", SavedScenesState);
        Set(Nav, "selectionState", NewSceneState);
        Add<ResembleAIClient>("ResembleAIClient", root);
        // Face capture: the recorder (its review player) and the DeepMotion client with the service's credentials.
        var capture = Add<Aquifer.AnimationCapture.DeepMotionRecorder>("DeepMotionRecorder", root);
        Set(capture, "audioRecorder", ScriptableObject.CreateInstance<AudioRecorder>());
        Set(capture, "timeMessageText", ScriptableObject.CreateInstance<StringVariable>());
        Set(capture, "videoPlayer", capture.gameObject.AddComponent<VideoPlayer>());
        Set(capture.gameObject.AddComponent<Aquifer.AnimationCapture.DeepMotionClient>(), "apiCredentials", new TextAsset("{\"clientId\":\"studio\",\"clientSecret\":\"s3cret\"}"));

        foreach (var c in Root.GetComponentsInChildren<MonoBehaviour>(true))
            Wire(c);
        // The timeline's scroll bar has its handle (a played timeline moves it).
        var scroll = Get<Slider>(Timeline, "scrollReference");
        scroll.handleRect = Scenes.Ui("Handle", scroll.transform).GetComponent<RectTransform>();
        // The transport: the play button (its icon follows the play state), the playhead slider that scrubs, the scroll
        // bar that moves the playhead to it, the quick scroll, the segment start and end buttons; loop, snap and the audio
        // track's mute are buttons on their images.
        var play = Add<Button>("PlayButton", Timeline.transform);
        play.onClick.AddListener(Timeline.TogglePlay);
        Wire(play.gameObject.AddComponent<PlayButton>());
        Timeline.desktopPlayHead.onValueChanged.AddListener(Timeline.OnUpdateScrubPosition);
        scroll.onValueChanged.AddListener(Timeline.DesktopSetTime);
        var quickScroll = Get<Slider>(Timeline, "quickScroll");
        (quickScroll.minValue, quickScroll.maxValue) = (-0.5f, 0.5f);   // the tracks' offset: half their width either way
        quickScroll.onValueChanged.AddListener(Timeline.SetQuickScroll);
        Add<Button>("SegmentStart", Timeline.transform).onClick.AddListener(Timeline.SetPlayheadSegmentStart);
        Add<Button>("SegmentEnd", Timeline.transform).onClick.AddListener(Timeline.SetPlayheadSegmentEnd);
        Timeline.loopButtonImage.gameObject.AddComponent<Button>().onClick.AddListener(Timeline.ToggleLoop);
        Get<Image>(Timeline, "snapToggle").gameObject.AddComponent<Button>().onClick.AddListener(Timeline.ToggleSnap);
        audioTrack.muteButtonImage.gameObject.AddComponent<Button>().onClick.AddListener(audioTrack.ToggleMute);
        // The toolbox's item list sits beside the panel, not in it (its Add methods read the listed items' labels while
        // the panel is hidden); each dropdown sits in its own row, which the tools show or hide; the mood tool's tabs are
        // buttons with their background image; the tool toggles lie beside the panel too (it hides itself as it wakes);
        // the search field filters once typed, its clear button resets it; Quick Create's toggle opens Quick Create's
        // panel, which starts hidden.
        Set(toolbox, "itemTransformParent", Scenes.Ui("ToolboxItems", root).transform);
        foreach (var dropdown in new Component[] { toolbox.characterDropdown, toolbox.categoryDropdown })
            dropdown.transform.SetParent(Scenes.Ui(dropdown.name + "Row", toolbox.transform).transform, false);
        foreach (string tab in new[] { "tab1", "tab2" })
            Get<Button>(toolbox, tab).gameObject.AddComponent<Image>();
        var tools = Scenes.Ui("ToolboxToggles", root).transform;
        foreach (string tool in new[] { "face", "mood", "look", "animation", "camera", "audio" })
            Get<Toggle>(toolbox, tool + "ToolboxToggle").transform.SetParent(tools, false);
        toolbox.searchBar.onEndEdit.AddListener(toolbox.ToolboxFilterSearch);
        Add<Button>("ClearSearch", toolbox.transform).onClick.AddListener(toolbox.ResetSearch);
        Ui.QuickCreateToggle.AddComponent<Toggle>().onValueChanged.AddListener(_ => toolbox.ToggleQuickCreate());
        // Quick Create's panel lies beside the toolbox panel too (opening it hides the toolbox) and holds the
        // manager's search field, buttons, warning, suggestion list, preview options and loading indicator.
        toolbox.QuickCreatePanel.transform.SetParent(root, false);
        foreach (Transform control in quickCreate.transform.Cast<Transform>().ToList())
            control.SetParent(toolbox.QuickCreatePanel.transform, false);
        toolbox.QuickCreatePanel.SetActive(false);
        // The properties panel's time fields show the clip's times as placeholders; its camera section holds one
        // neck-lock row per character (the row holds its label and dropdown itself: it is made while the panel is
        // hidden, when only the row's own components are found).
        foreach (string field in new[] { "lowValueInput", "highValueInput" })
        {
            var input = Get<TMP_InputField>(properties, field);
            input.placeholder = Add<TextMeshProUGUI>("Placeholder", input.transform);
            input.onEndEdit.AddListener(field == "lowValueInput" ? properties.SetLowValue : properties.SetHighValue);   // a typed time moves the clip
        }
        Set(properties, "eyeLockPrefab", Prefab("EyeLockRow", go =>
        {
            go.AddComponent<TextMeshProUGUI>();
            go.AddComponent<TMP_Dropdown>();
        }));
        // The message boxes start hidden.
        foreach (Component box in new Component[] { Message, Choice })
            Get<GameObject>(box, "panel").SetActive(false);
        (Quit, Save) = (Get<Button>(Nav, "quit"), Get<Button>(Nav, "save"));
        BuildWizard();
        Add<Button>("FillGaps", Timeline.transform).onClick.AddListener(Root.GetComponentInChildren<AutoGenerateTrack>(true).FillGapsClicked);
        Add<Button>("GenerateTracks", Timeline.transform).onClick.AddListener(Root.GetComponentInChildren<AutoGenerateTrack>(true).GenerateTracks);
        var recorder = new GameObject("RuntimeImageRecorder");
        recorder.transform.SetParent(root, false);
        Recorder = Set(recorder.AddComponent<RuntimeImageRecorder>(), "exportCam", new GameObject("ExportCamera").AddComponent<Camera>());
        BuildLookedUp(properties, toolbox);
    }

    // The objects the code asks for by Instance: the balloon text's confetti, the tag names of the loaded kit, the
    // speech requests' loading panel and the loading overlay (both panels hidden until work runs); the balloon text's
    // row in the toolbox (its field, whose edit sets the text, and the options toggle) and the properties panel's
    // balloon options in their section, each control joined to its handler.
    void BuildLookedUp(SelectedTrackObjPropertiesPanel properties, ToolboxSelectionPanel toolbox)
    {
        var root = Root.transform;
        Add<ConfettiManager>("ConfettiManager", root).popEffect = Prefab("Confetti", go => { });
        Add<Aquifer.BelvoLio.Studio.EnumeratedStringManager>("EnumeratedStringManager", root);
        foreach (Component c in new Component[] { Add<ResembleUIController>("ResembleUIController", root), Add<LoadingPanel>("LoadingPanel", root) })
        {
            Wire(c);
            c.transform.GetChild(0).gameObject.SetActive(false);
        }

        var row = Scenes.Ui("BalloonText", toolbox.transform).transform;
        var field = Add<TMP_InputField>("Input", row);
        (field.textComponent, field.placeholder) = (Get<TMP_Text>(toolbox, "balloonTextInput"), toolbox.balloonTextPlaceHolder);
        field.textComponent.transform.SetParent(field.transform, false);
        field.placeholder.transform.SetParent(field.transform, false);
        field.onEndEdit.AddListener(_ => toolbox.SetBalloonText());
        var options = Get<Toggle>(properties, "optionsToggle");
        options.transform.SetParent(row, false);
        options.onValueChanged.AddListener(properties.BalloonOptionsToggle);
        var section = Get<CanvasGroup>(properties, "balloonTextCanvasGroup").transform;
        foreach (Selectable option in new Selectable[] { properties.floatingWordToggle, properties.floatingLettersToggle, properties.fallingWordToggle, properties.fallingLettersToggle,
                     properties.popToggle, properties.fallSpeed, properties.scaleSlider, properties.powerSliderH, properties.powerSliderV, properties.speedSliderH, properties.speedSliderV, properties.popDurationSlider })
            option.transform.SetParent(section, false);
        properties.floatingWordToggle.onValueChanged.AddListener(properties.FloatingWord);
        properties.floatingLettersToggle.onValueChanged.AddListener(properties.FloatingLetters);
        properties.fallingWordToggle.onValueChanged.AddListener(properties.FallingWord);
        properties.fallingLettersToggle.onValueChanged.AddListener(properties.FallingLetters);
        properties.fallSpeed.onValueChanged.AddListener(properties.SetFallSpeed);
    }

    // The app's Resources that the code loads by path: the balloon text's writer ("3DBalloonTextWriter"), whose word is
    // laid out by the Writer. The start registers them with its scenes.
    public static void RegisterResources()
    {
        var writer = Prefab("3DBalloonTextWriter", go =>
        {
            go.AddComponent<Writer>();
            go.AddComponent<BalloonTextLoader>();
        });
        UnityEngine.Resources.RegisterAsset("3DBalloonTextWriter", writer);
    }

    // A toolbox item can be dragged: a canvas group fades the dragged copy, a layout element keeps it in the list;
    // controls(item) adds the item's own controls.
    static GameObject Item<T>(Action<T> controls = null) where T : ToolboxSelectionItem => Prefab(typeof(T).Name, go =>
    {
        var item = go.AddComponent<T>();
        Wire(item);
        go.AddComponent<CanvasGroup>();
        go.AddComponent<LayoutElement>();
        controls?.Invoke(item);
    });

    // A track, the kind of clip data it holds, its clip prefab, its selection event asset and UI states; its own states
    // (clip editing, the face track's takes) show the editor (edit); its other asset references are assets of their own.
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
        for (var t = typeof(T); t != typeof(Selectable); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                if (typeof(ScriptableObject).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract && (ScriptableObject)f.GetValue(track) == null)
                {
                    var asset = ScriptableObject.CreateInstance(f.FieldType);
                    asset.name = f.Name;
                    f.SetValue(track, asset);
                }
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
        slider.LowHandleRect = Scenes.Ui("LowHandle", slider.transform).GetComponent<RectTransform>();
        slider.HighHandleRect = Scenes.Ui("HighHandle", slider.transform).GetComponent<RectTransform>();
        var clip = Add<TrackObject>("Clip", slider.transform);
        Add<CanvasGroup>("Body", clip.transform);
        Set(clip, "m_Slider", slider);
        Set(clip, "parent", root);
        clip.labelContainer = Scenes.Ui("Label", clip.transform).transform;
        clip.labelContainer.gameObject.AddComponent<HorizontalLayoutGroup>();
        clip.labelContainer.gameObject.AddComponent<ContentSizeFitter>();
        Add<TextMeshProUGUI>("Text", clip.labelContainer);
        // The clip spans its slider's range across the whole track, as the timeline lays it out.
        foreach (var rect in new[] { root.GetComponent<RectTransform>(), slider.GetComponent<RectTransform>(), clip.GetComponent<RectTransform>() })
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }
        Set(slider, "m_HighValue", 1f);   // the range the laid-out fill shows: 0 to 1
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
        // The voice dropdown converts the track's clips to the chosen voice.
        var voices = Add<VoiceSelectionDropdown>("VoiceDropdown", face.transform);
        voices.onValueChanged.AddListener(face.SendVoiceJob);
        Set(face, "voiceChangeDropdown", voices);
        // The record mode buttons enter and leave webcam recording.
        Add<Button>("RecordMode", face.transform).onClick.AddListener(face.EnterRecordingMode);
        Add<Button>("ExitRecordMode", face.transform).onClick.AddListener(face.ExitRecordingMode);
        var expression = Track<ExpressionTrack, ExpressionData>("ExpressionTrack", go.transform, edit);
        expression.gameObject.AddComponent<CanvasGroup>();
        expression.secondaryTrackObject = Get<GameObject>(expression, "trackObjectPrefab");
        var look = Track<LookTrack, LookTrackData>("LookTrack", go.transform, edit);
        foreach (TimelineTrack track in new TimelineTrack[] { body, face, expression, look })
        {
            track.characterTracksController = controller;
            Wire(track);
            Add<Text>("Label", track.transform).text = track.name;   // the track's name, hidden while the group is closed
        }
        // The group's toggle opens or closes it.
        var open = Add<Toggle>("Open", go.transform);
        open.isOn = true;
        open.onValueChanged.AddListener(controller.UpdateDisplay);
        Set(controller, "bodyAnimTrack", body);
        Set(controller, "faceAnimTrack", face);
        Set(controller, "expressionTrack", expression);
        Set(controller, "lookTrack", look);
        Wire(controller);
    });

    // The scene wizard: the SG helper, auto-generate, the audio-first, face-track and script panels (hidden until
    // opened) and the dialog popup. The toolbox's audio-first button opens the audio-first panel; the face-track panel
    // is the toolbox's face specialization, which the face tool shows.
    void BuildWizard()
    {
        var root = Scenes.Ui("SceneWizard", Root.transform);
        var toolbox = Root.GetComponentInChildren<ToolboxSelectionPanel>(true);
        var sg = Add<AquiferSGHelper>("SGHelper", root.transform);
        var auto = Add<AutoGenerateTrack>("AutoGenerateTrack", root.transform);
        Set(auto, "sgHelper", sg);
        AudioFirst = Panel<AudioFirstUI>("AudioFirstUI", root.transform);
        foreach (string b in new[] { "AutoGenerateButton", "leaveConfirmButton", "UploadButton", "redoButton", "doneButton", "closeButton", "playAudioButton", "stopAudioButton", "startRecordButton", "stopRecordButton" })
            Get<GameObject>(AudioFirst, b).AddComponent<Button>();
        Set(AudioFirst, "panels", new List<GameObject> { Scenes.Ui("Step1", AudioFirst.transform) });
        FaceWizard = Get<GameObject>(toolbox, "faceSpecialization").AddComponent<FaceTrackSceneWizardUI>();
        WireUi(FaceWizard);
        FaceWizard.gameObject.SetActive(false);
        Get<TMP_Dropdown>(FaceWizard, "faceCreationDropDown").AddOptions(new List<string> { "Create a face", "Record", "Import audio", "Text to speech" });
        Get<GameObject>(FaceWizard, "recordPanel").SetActive(false);
        Get<GameObject>(FaceWizard, "ttsPanel").SetActive(false);
        Script = Add<ProsodyScriptUI>("ScriptUI", root.transform);
        Set(Script, "templateTitle", Add<TextMeshProUGUI>("Title", Script.transform));
        Set(Script, "lineItemParent", Scenes.Ui("Lines", Script.transform).transform);
        Set(Script, "uiItemPrefab", Prefab("ScriptLine", go =>
        {
            var line = go.AddComponent<ScriptLineItemUI>();
            WireUi(line);
            Get<GameObject>(line, "uploadAudioButton").AddComponent<Button>().onClick.AddListener(line.UploadAudio);
            Get<GameObject>(line, "existingAudioButton").AddComponent<Button>().onClick.AddListener(line.DeleteAudio);
        }));
        WireUi(Script);
        Add<Button>("Generate", Script.transform).onClick.AddListener(Script.StartAutoGenerate);
        Add<Button>("Close", Script.transform).onClick.AddListener(Script.Close);
        Script.gameObject.SetActive(false);
        Dialog = Panel<DialogPopup>("DialogPopup", root.transform);
        Dialog.gameObject.SetActive(true);

        Wizard = root.AddComponent<SceneWizard>();
        Set(Wizard, "sgHelper", sg);
        Set(Wizard, "audioSource", root.AddComponent<AudioSource>());
        Set(Wizard, "audioRecorder", ScriptableObject.CreateInstance<AudioRecorder>());
        Set(Wizard, "autoGenerateTrack", auto);
        Set(Wizard, "audioFirstUI", AudioFirst);
        Set(Wizard, "scriptUI", Script);
        Set(Wizard, "toolboxUI", FaceWizard);
        // The audio-first button stands beside the wizard, out of the toolbox panel that hides itself.
        toolbox.audioFirstToolboxButton.transform.SetParent(root.transform, false);
        toolbox.audioFirstToolboxButton.onClick.AddListener(Wizard.StartOpenAudioFirst);
        Set(Wizard, "AutoGenToolboxButton", toolbox.audioFirstToolboxButton.gameObject);
        WireUi(Wizard);
        // Each warning panel that the wizard shows has its button that closes it.
        foreach (string warning in new[] { "micWarningPanel", "audioWarningPanel" })
        {
            var panel = Get<GameObject>(Wizard, warning);
            Add<Button>("Close", panel.transform).onClick.AddListener(() => panel.SetActive(false));
        }
        sg.sceneWizard = Wizard;
    }

    static T Panel<T>(string name, Transform parent) where T : Component
    {
        var panel = Add<T>(name, parent);
        WireUi(panel);
        panel.gameObject.SetActive(false);
        return panel;
    }

    // Wire, and a text object for each unset TMP_Text field.
    static void WireUi(Component c)
    {
        Wire(c);
        foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (f.FieldType == typeof(TMP_Text) && (TMP_Text)f.GetValue(c) == null)
                f.SetValue(c, Add<TextMeshProUGUI>(f.Name, c.transform));
    }

    // The dashboard: DesktopManager (its loading overlay, side menu and pages), the user menu, and the editor's ways back.
    void BuildDesktop()
    {
        var root = DesktopRoot.transform;
        GameObject buttonPrefab = Prefab("SelectionButton", go =>
        {
            go.AddComponent<Button>();
            var data = go.AddComponent<SelectionButtonData>();
            data.label = Add<TextMeshProUGUI>("Label", go.transform);
            data.image = Add<Image>("Image", go.transform);
            data.hoverOver = Add<TextMeshProUGUI>("HoverOver", go.transform).gameObject;
            data.optionsButton = Scenes.Ui("Options", go.transform);
            data.switchToToggleMode = Add<Button>("SelectMultiple", data.optionsButton.transform);
            Add<Button>("Delete", data.optionsButton.transform).onClick.AddListener(() => Desktop.myProjectsPage.DeleteProject(data));
            data.toggle = Add<Toggle>("Toggle", go.transform);
        });
        GameObject loadingIndicator = Prefab("LoadingIndicator", go => { });
        GameObject categoryPrefab = Prefab("Category", go =>
        {
            go.AddComponent<Button>();
            Add<TextMeshProUGUI>("Text", go.transform);
            Scenes.Ui("Highlight", go.transform);
        });

        var desktop = Desktop = Add<DesktopManager>("DesktopManager", root);
        desktop.AquiferTemplates = PlaceholderContent.Templates.ToList();
        Set(desktop, "mainFlowState", FlowState);
        desktop.selectionButtonPrefab = buttonPrefab;
        desktop.loading = Scenes.Ui("Loading", root);
        // The loading overlay's fade-out clip ends in an animation event calling LoadComplete.LoadingComplete.
        var fadeOut = new AnimationClip { name = "LoadingFullFadeOut" };
        fadeOut.SetCurve("", typeof(CanvasGroup), "m_Alpha", AnimationCurve.Linear(0f, 1f, 0.5f, 0f));
        fadeOut.AddEvent(new AnimationEvent { time = 0.5f, functionName = "LoadingComplete" });
        desktop.loading.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { fadeOut } };
        desktop.loading.AddComponent<CanvasGroup>();
        var loadComplete = desktop.loading.AddComponent<LoadComplete>();
        loadComplete.loadingPanel = desktop.loading;
        loadComplete.blocker = Add<Image>("Blocker", desktop.loading.transform);
        desktop.sideMenu = Scenes.Ui("SideMenu", root);
        Scenes.Ui("Section0", desktop.sideMenu.transform);
        Scenes.Ui("Section1", desktop.sideMenu.transform);
        desktop.webDashboard = Add<Button>("WebDashboard", root);
        desktop.blankScene = Add<Button>("BlankScene", root);
        desktop.TempProsodyScriptIdGO = Scenes.Ui("ScriptId", root);
        Add<TMP_InputField>("Input", desktop.TempProsodyScriptIdGO.transform);
        desktop.TempProsodyScriptButtonGO = Scenes.Ui("ScriptButton", root);
        Add<Button>("Button", desktop.TempProsodyScriptButtonGO.transform);
        // The script id field and button stay hidden until the backend grants the user scripts access.
        desktop.TempProsodyScriptIdGO.SetActive(false);
        desktop.TempProsodyScriptButtonGO.SetActive(false);
        CollapsibleSections Section(string name)
        {
            var section = Add<CollapsibleSections>(name, desktop.sideMenu.transform.GetChild(0));
            section.openMenu = Add<Button>("Open", section.transform);
            section.arrow = Add<Image>("Arrow", section.transform);
            section.categories = Scenes.Ui("Categories", section.transform);
            section.highlight = Scenes.Ui("Highlight", section.transform);
            return section;
        }
        desktop.homeCategories = Section("Home");
        desktop.studioKitCategories = Section("StudioKits");
        desktop.myProjectsCategories = Section("MyProjects");
        desktop.templatesCategories = Section("Templates");
        // The side menu's sign-out button, and the user menu: the user's name, its button and its entries.
        Set(Add<Button>("SignOut", desktop.sideMenu.transform).gameObject.AddComponent<UserSignOutButton>(), "sceneToLoad", "UserLogin");
        Add<Button>("Refresh", desktop.sideMenu.transform).onClick.AddListener(desktop.RefreshApp);
        var menu = Add<UserMenu>("UserMenu", root);
        menu.userName = Add<TextMeshProUGUI>("UserName", menu.transform);
        menu.userButton = Add<CollapsibleArrows>("UserButton", menu.transform);
        menu.userButton.closedArrow = Scenes.Ui("Closed", menu.userButton.transform);
        menu.userButton.openArrow = Scenes.Ui("Open", menu.userButton.transform);
        menu.userButton.gameObject.AddComponent<Button>().onClick.AddListener(menu.SwitchUserMenuState);
        menu.menuBackground = Scenes.Ui("Background", menu.transform);
        menu.buttonsContainer = Scenes.Ui("Buttons", menu.transform);
        foreach (var (entry, clicked) in new (string, UnityEngine.Events.UnityAction)[] { ("Help", menu.HelpClicked), ("Account", menu.AccountClicked), ("Log out", menu.LogoutClicked) })
            Add<Button>(entry, menu.buttonsContainer.transform).onClick.AddListener(clicked);
        menu.menuBackground.SetActive(false);
        menu.buttonsContainer.SetActive(false);

        T Page<T>(string name, bool active) where T : Pages
        {
            var go = Scenes.Ui(name, root);
            go.SetActive(active);
            return go.AddComponent<T>();
        }
        desktop.homePage = Page<HomePage>("HomePage", true);
        desktop.myProjectsPage = Page<MyProjectsPage>("MyProjectsPage", false);
        desktop.studioKitPage = Page<StudioKitPage>("StudioKitPage", false);
        desktop.templatePage = Page<TemplatePage>("TemplatePage", false);
        desktop.previewPage = Page<PreviewPage>("PreviewPage", false);
        desktop.sceneSelectionPage = Page<StudioSceneSelection>("SceneSelectionPage", false);

        HomePage home = desktop.homePage;
        home.recentContainer = Scenes.Ui("Recent", home.transform).transform;
        home.templatesContainer = Scenes.Ui("Templates", home.transform).transform;
        home.kitsContainer = Scenes.Ui("Kits", home.transform).transform;
        home.featuredContainer = Scenes.Ui("Featured", home.transform).transform;
        home.previewPage = desktop.previewPage;
        home.LoadingIndicatorPrefab = loadingIndicator;
        home.sceneSelectionPage = desktop.sceneSelectionPage;
        home.pageTracker = Add<TextMeshProUGUI>("PageTracker", home.transform);
        home.pageTrackerHeader = Add<TextMeshProUGUI>("PageTrackerHeader", home.transform);
        home.nextPage = Add<Button>("Next", home.transform);
        home.previousPage = Add<Button>("Previous", home.transform);
        home.nextPageHeader = Add<Button>("NextHeader", home.transform);
        home.previousPageHeader = Add<Button>("PreviousHeader", home.transform);

        MyProjectsPage projects = desktop.myProjectsPage;
        projects.myProjectsContainer = Scenes.Ui("Projects", projects.transform).transform;
        // Its kit filters lie in the side menu's My Projects section, which shows while the page is closed.
        projects.myProjectsCategories = desktop.myProjectsCategories.categories.transform;
        projects.categoryPrefab = categoryPrefab;
        projects.LoadingIndicatorPrefab = loadingIndicator;
        projects.previewPage = desktop.previewPage;
        projects.title = Add<TextMeshProUGUI>("Title", projects.transform);
        projects.pageTracker = Add<TextMeshProUGUI>("PageTracker", projects.transform);
        projects.pageTrackerHeader = Add<TextMeshProUGUI>("PageTrackerHeader", projects.transform);
        projects.nextPage = Add<Button>("Next", projects.transform);
        projects.previousPage = Add<Button>("Previous", projects.transform);
        projects.nextPageHeader = Add<Button>("NextHeader", projects.transform);
        projects.previousPageHeader = Add<Button>("PreviousHeader", projects.transform);
        projects.clearSelections = Add<Button>("Clear", projects.transform);
        projects.deleteSelections = Add<Button>("Delete", projects.transform);
        projects.warningDisplay = Scenes.Ui("Warning", projects.transform);
        var confirm = Add<Button>("Confirm", projects.warningDisplay.transform);
        confirm.onClick.AddListener(projects.RemoveMultiple);
        confirm.onClick.AddListener(() => projects.warningDisplay.SetActive(false));
        projects.warningDisplay.SetActive(false);

        // The editor goes back to the dashboard: a toolbar save is listed in My Projects; the back button asks in its
        // popup (the save name, Save, Don't Save) before leaving.
        Ui.desktopPages = desktop.gameObject;
        Ui.myProjectsPage = projects;
        Set(Nav, "myProjectsPage", projects);
        Add<Button>("Back", root).onClick.AddListener(Ui.BackButtonPopup);
        Ui.fileName.transform.SetParent(Ui.popup.transform, false);
        Add<Button>("Save", Ui.popup.transform).onClick.AddListener(Ui.BackButtonSave);
        Add<Button>("DontSave", Ui.popup.transform).onClick.AddListener(Ui.DontSave);
        Ui.popup.SetActive(false);

        desktop.studioKitPage.kitsContainer = Scenes.Ui("Kits", desktop.studioKitPage.transform).transform;
        desktop.studioKitPage.sceneSelectionPage = desktop.sceneSelectionPage;
        desktop.studioKitPage.previewPage = desktop.previewPage;
        desktop.sceneSelectionPage.selectionContainer = Scenes.Ui("Flows", desktop.sceneSelectionPage.transform).transform;

        PreviewPage preview = desktop.previewPage;
        preview.previewVideo = Add<VideoPlayer>("PreviewVideo", preview.transform);
        preview.previewVideo.gameObject.AddComponent<AudioSource>();
        preview.previewVideo.targetTexture = new RenderTexture(1920, 1080, 0);
        preview.fadeIn = preview.previewVideo.gameObject.AddComponent<Animator>();
        preview.title = Add<TextMeshProUGUI>("Title", preview.transform);
        preview.description = Add<TextMeshProUGUI>("Description", preview.transform);
        preview.backButton = Add<Button>("Back", preview.transform);
        preview.storyBlockContainer = Scenes.Ui("StoryBlocks", preview.transform).transform;

    }

    // The phone's UI: the AR recording UI (its own canvas, awake before the mobile camera track asks for it), the
    // kit and flow pickers, the saved scenes, the shelf, the mobile camera track with its states, the camera recorder
    // and the AR session and origin on the camera manager.
    void BuildMobile()
    {
        var root = (MobileRoot = Scenes.Ui("Mobile", Root.transform)).transform;
        var ar = Scenes.Ui("RecordingAR", root);
        AR = ar.AddComponent<RecordingARController>();
        Set(AR, "handlePrefab", Prefab("CharacterHandle", go => Wire(go.AddComponent<CharacterLatcher>())));
        Set(AR, "recordingARCanvas", Add<Canvas>("Canvas", ar.transform));
        Set(AR, "captureCamera", new GameObject("CaptureCamera").AddComponent<Camera>());
        Set(AR, "scaleMinMax", new Vector2(0.1f, 2f));
        Set(AR, "recordVideoFrameRate", 30);
        Set(AR, "scrubRate", 2f);   // a held rewind or fast-forward moves the playhead 2 s per second
        Set(AR, "scaleChangeRate", 0.5f);   // a pinch in sizing mode scales the character by 0.5 per second
        Wire(AR);
        Get<Button>(AR, "playBtn").gameObject.AddComponent<Image>();
        var choice = Add<MultipleChoiceBox>("MultipleChoiceBox", root);   // the phone's, with no save-name field
        Wire(choice);
        choice.fileName = null;
        Get<GameObject>(choice, "panel").SetActive(false);
        foreach (string hold in new[] { "rewindBtn", "fastForwardBtn" })
            Set(AR, hold, Add<Button>(hold, ar.transform).gameObject.AddComponent<ButtonHoldHandler>());

        // Choosing a template's kit, then one of its flows, which opens the editor; the saved scenes. Each screen shows
        // with its UI state, in a holder that only the phone switches on (there a state switches on its objects'
        // parents): the kit selection with the selection state, where the phone opens and the editor quits to. Each
        // Back goes where its code says: the kits' to the saved scenes, the saves' and the flows' to the kits.
        var flowsState = State("TemplateFlows");
        var screens = Scenes.Ui("PhoneScreens", Ui.transform);
        screens.SetActive(false);
        GameObject entry = Prefab("PickerEntry", go => Set(go.AddComponent<SelectionObject>(), "nameText", Add<Text>("Name", go.transform)));
        Templates = Picker<TemplateSelectionPanel>("Templates", screens.transform, NewSceneState, flowsState, SavedScenesState, entry);
        Flows = Picker<TemplateFlowSelectionPanel>("Flows", screens.transform, flowsState, FlowState, NewSceneState, entry);
        BuildSaves(screens.transform);
        Saves.gameObject.SetActive(false);
        Set(Saves, "backState", NewSceneState);
        Set(Saves.gameObject.AddComponent<UIStateSetter>(), "stateData", new List<UIStateData> { SavedScenesState });

        Wire(Add<ShelfPositioner>("Shelf", root));
        var locator = Root.GetComponentInChildren<AquiferUIComponentLocator>(true);
        var desktop = Get<TimelineTrack>(locator, "_cameraTrackDesktop");
        var track = CameraTrack = Add<CameraTrackMobile>("CameraTrackMobile", Scenes.Ui("CameraTracks", root).transform);
        track.trackObject = desktop.trackObject;
        foreach (string field in new[] { "trackObjectPrefab", "trackSelectedState", "deselectState" })
            Set(track, field, Get<object>(desktop, field));
        var palette = Set(ScriptableObject.CreateInstance<ColorPalette>(), "Colors", new List<Color> { Color.white, Color.cyan });
        foreach (string state in new[] { "editState", "cameraRecordSelect", "cameraRecordStart", "postRecordState", "advancedRecordSettings" })
        {
            var data = State(state);
            data.palette = palette;
            Set(track, state, data);
        }
        Set(track, "countdownText", Add<Text>("Text", Scenes.Ui("Countdown", root).transform));   // shown in its own panel
        Set(track, "TrackObjectSelectedEvent", ScriptableObject.CreateInstance<Aquifer.Events.BoolEvent>());
        Set(track, "menuItemPrefab", Prefab("CameraMenuItem", go => { go.AddComponent<Button>(); Add<Text>("Label", go.transform).gameObject.AddComponent<PaletteColorSetter>(); }));
        Wire(track);
        Set(locator, "_cameraTrackMobile", track);
        // The phone's UI states each show their panel (leaving a state hides its panel's parents on mobile).
        foreach (var state in new[] { "editState", "cameraRecordSelect", "cameraRecordStart", "postRecordState", "advancedRecordSettings", "trackSelectedState", "deselectState" }
            .Select(f => Get<UIStateData>(track, f)).Concat(new[] { FlowState, NewSceneState, DashboardState, SavedScenesState }))
            Set(Scenes.Ui(state.name + "Panel", Ui.transform).AddComponent<UIStateSetter>(), "stateData", new List<UIStateData> { state });

        CameraRecorder = Add<CameraRecorder>("CameraRecorder", root);
        Set(Set(Set(CameraRecorder, "timeStamper", ScriptableObject.CreateInstance<FloatVariable>()), "timeMessageText", ScriptableObject.CreateInstance<StringVariable>()), "maxRecordingTime", 60f);
        Wire(CameraRecorder);
        var scale = Get<Slider>(CameraRecorder, "preRecordScaleSlider").gameObject.AddComponent<SliderSnap>();
        Set(Set(scale, "sliderSnapValues", new[] { 0.2f, 1f }), "snapValueLabelPrefab", Prefab("SnapLabel", go => go.AddComponent<Text>()).GetComponent<Text>());

        var session = Add<ARSession>("AR Session", root);
        session.gameObject.SetActive(false);
        AROrigin = new GameObject("AR Session Origin");
        AROrigin.transform.SetParent(root, false);
        AROrigin.SetActive(false);
        var origin = AROrigin.AddComponent<ARSessionOrigin>();
        foreach (var part in new[] { typeof(ARPlaneManager), typeof(ARFaceManager), typeof(ARRaycastManager) })
            AROrigin.AddComponent(part);
        ARCamera = origin.camera = new GameObject("AR Camera").AddComponent<Camera>();
        ARCamera.transform.SetParent(AROrigin.transform, false);
        foreach (var part in new[] { typeof(ARCameraManager), typeof(ARPoseDriver), typeof(ARCameraBackground) })
            ARCamera.gameObject.AddComponent(part);
        Set(Set(Set(Cameras, "arSession", session), "worldAROrigin", origin), "targetARCam", ARCamera);
    }

    static T Picker<T>(string name, Transform parent, UIStateData state, UIStateData next, UIStateData back, GameObject entry) where T : ScrollSelectionPanel
    {
        var go = Scenes.Ui(name, parent);
        go.SetActive(false);
        Set(go.AddComponent<UIStateSetter>(), "stateData", new List<UIStateData> { state });
        var panel = go.AddComponent<T>();
        Set(panel, "backState", back);
        Set(panel, "selectionPrefab", entry);
        Set(panel, "selectionParent", Scenes.Ui("List", go.transform).transform);
        Set(panel, "submitButton", Add<Button>("Submit", go.transform));
        Set(panel, "nextState", next);
        Set(panel, "questionText", Add<Text>("Question", go.transform));
        Set(panel, "TitleText", Add<Text>("Title", go.transform));
        Set(panel, "BackText", Add<Text>("BackLabel", go.transform));
        Set(panel, "backButton", Add<Button>("Back", go.transform));
        return panel;
    }

    // The "your scenes" screen: the rename panel and the save lists per folder, with their entries, categories, team
    // toggles and the share dialog.
    void BuildSaves(Transform root)
    {
        Rename = Add<RenameSavePanel>("RenamePanel", root);
        Set(Rename, "inputField", Add<InputField>("Input", Rename.transform));
        Set(Rename, "exit", Add<Button>("Exit", Rename.transform));
        Set(Rename, "confrim", Add<Button>("Confirm", Rename.transform));
        var renamePanel = Scenes.Ui("Panel", Rename.transform);
        renamePanel.SetActive(false);
        Set(Rename, "panel", renamePanel);

        GameObject deleteBox = Prefab("DeleteSaveBox", go => Add<Button>("Delete", go.transform));
        GameObject Entry(string name, bool share) => Prefab(name, go =>
        {
            var e = go.AddComponent<SaveSelectionObject>();
            foreach (string f in new[] { "nameText", "creationDate", "modifiedDate" }) Set(e, f, Add<Text>(f, go.transform));
            Set(e, "previewImage", Add<Image>("Preview", go.transform));
            Set(e, "mainFlowState", FlowState);
            var touch = Scenes.Ui("Touch", go.transform).GetComponent<RectTransform>();
            touch.sizeDelta = new Vector2(400, 120);
            Set(e, "touchRect", touch);
            e.openOptions = Add<Button>("Open", touch);
            e.closeOptions = Add<Button>("Close", touch);
            e.renameButton = Add<Button>("Rename", touch);
            e.duplicateButton = Add<Button>("Duplicate", touch);
            e.deleteButton = Add<Button>("Delete", touch);
            if (share) e.shareButton = Add<Button>("Share", touch);
            e.DeleteMessageBox = deleteBox;
        });

        var manager = Saves = Add<SaveSelectionManager>("Saves", root);
        manager.SelectionObjectTeams = Entry("TeamSaveEntry", false);
        GameObject ownEntry = Entry("SaveEntry", true);
        manager.SelectionPanelPrefab = Prefab("SavePanel", go =>
        {
            go.SetActive(false);
            var panel = go.AddComponent<SaveSelectionPanel>();
            panel.saveSelectionPrefab = ownEntry;
            Set(panel, "contentParent", Scenes.Ui("Content", go.transform).transform);
        });
        manager.CategoryButtonPrefab = Prefab("CategoryButton", go => { go.AddComponent<Text>(); go.AddComponent<Button>(); });
        manager.TogglePrefab = Prefab("TeamToggle", go => { go.AddComponent<Toggle>(); Add<Text>("Label", go.transform); });
        manager.ShareButton = Add<Button>("Share", manager.transform);
        manager.RefreshButton = Add<Button>("Refresh", manager.transform);
        manager.BackButton = Add<Button>("Back", manager.transform);
        // Saved active: the team toggles' labels are found with GetComponentInChildren, which skips inactive objects.
        manager.ShareDialog = Scenes.Ui("ShareDialog", manager.transform);
        manager.CategoryTransform = Scenes.Ui("Categories", manager.transform).transform;
        manager.ToggleParentTransform = Scenes.Ui("Toggles", manager.ShareDialog.transform).transform;
    }
}
