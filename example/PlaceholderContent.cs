// The placeholder content the start serves when the local content folder holds none: a studio kit "Kit" with one
// stage scene "Stage", one character "Ava" (a blank face mesh carrying ARKit blendshape names over a small human rig,
// an "Idle" clip, the mood "Calm", the look track), one flow "Intro" and the kit's tag names (the clip's, the mood's and
// the camera spot's tag 0); its template entry (TemplateData "Kit", which the dashboard lists as a kit); and, where the
// kit is served for the desktop, one story template with one block on that flow and no video. Missing art stays
// blank. The assets are made in memory and registered under their addresses (the Addressables stand-in gives
// registered assets); the catalog naming them is written under content/<platform>/placeholder for each platform
// that getStudioKitUrls serves and the content folder holds no catalog for, so the loader finds it as any kit's.
//   Kit(kitName, flowName, secondCharacter)  the kit alone, registered (secondCharacter: a second character of that
//                                            name, sharing Ava's moods, cast beside her)
//   Catalog(folder, entries)                 writes a catalog naming registered assets; returns its path
//   Register()                               the whole placeholder content, as the start serves it
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aquifer.Audio;
using Aquifer.BelvoLio.Poser;
using Aquifer.Flow;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using static Scenes;

public static class PlaceholderContent
{
    public const string ClientId = "placeholder";
    public static readonly string[] Platforms = { "iOS", "StandaloneWindows", "RenderWindows", "StandaloneLinux64", "StandaloneOSX" };

    // The story templates the dashboard's scene lists (DesktopManager.AquiferTemplates).
    public static readonly List<AquiferTemplate> Templates = new List<AquiferTemplate>();

    static PlaceholderContent()
    {
        StandInEngine.Resetting += Templates.Clear;
    }

    public static void Register()
    {
        StudioKitData kit = Kit();
        var entry = Asset<TemplateData>("KitTemplate");
        Set(entry, "m_DisplayName", kit.name);
        Set(entry, "m_StudioKit", new AssetReference(kit.name));
        Resources.RegisterAsset("StandInAddressables/" + entry.name, entry);

        var story = Asset<AquiferTemplate>("PlaceholderStory");
        story.templateName = "Placeholder story";
        story.description = "One block on the Intro flow";
        FlowData flow = kit.presetFlowData[0];
        var save = Asset<FlowSaveData>("PlaceholderStoryBlock");
        save.saveName = "Opening";
        save.kitName = kit.name;
        save.flowName = flow.name;
        save.cameraAspect = "16:9";
        story.storyBlocks = new List<AquiferTemplate.StoryBlock> { new AquiferTemplate.StoryBlock { studioKitData = kit, flowData = flow, flowSaveData = save } };
        story.tags = new List<string>();

        foreach (string platform in Platforms)
        {
            string folder = Path.Combine(StandInEngine.Root, "content", platform);
            if (!Directory.Exists(folder) || !Directory.EnumerateFiles(folder, "catalog.json", SearchOption.AllDirectories).Any())
                Catalog(Path.Combine(folder, ClientId), (kit.name, "StudioKit", typeof(StudioKitData).FullName), (entry.name, "Template", nameof(TemplateData)));
        }
        // The story's block names the kit, so the dashboard lists it only where the kit is served (the desktop's
        // platform, as SceneLoader names it).
        string desktop = Application.platform == RuntimePlatform.WindowsPlayer ? "StandaloneWindows" : Application.platform == RuntimePlatform.OSXPlayer ? "StandaloneOSX" : "StandaloneLinux64";
        if (File.Exists(Path.Combine(StandInEngine.Root, "content", desktop, ClientId, "catalog.json")))
            Templates.Add(story);
    }

    public static string Catalog(string folder, params (string address, string label, string type)[] entries)
    {
        Directory.CreateDirectory(folder);
        string catalog = Path.Combine(folder, "catalog.json");
        File.WriteAllText(catalog, "{\"entries\":[" + string.Join(",", entries.Select(e =>
            "{\"address\":\"" + e.address + "\",\"labels\":[\"" + e.label + "\"],\"type\":\"" + e.type + "\"}")) + "]}");
        return catalog;
    }

    public static StudioKitData Kit(string kitName = "Kit", string flowName = "Intro", string secondCharacter = null)
    {
        var character = Asset<CharacterData>("Ava");
        character.characterName = "Ava";
        character.characterPrefab = CharacterPrefab("Ava");
        var calm = Asset<Mood>("Calm");
        calm.Name = "Calm";
        calm.BaseFace = new TextAsset("eyeBlink_L,0.5,0\njawOpen,0.2,0\n");
        calm.MoodFaces = new List<TextAsset>();
        (calm.animationTags, calm.cameraTags) = (new List<int> { 0 }, new List<int> { 0 });   // "Idle", "Front"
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
        var front = new FlowLocator { Name = "Front", position = new Vector3(0, 1.5f, 4), rotation = Quaternion.Euler(0, 180, 0), scale = Vector3.one, tags = new List<int> { 0 } };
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
        flow.quickCreateEnabled = true;   // the flow offers Quick Create (its toggle shows in the editor)
        flow.defaultData = Asset<FlowSaveData>(flowName + "Default");
        flow.defaultData.cameraAspect = "16:9";

        var kit = Asset<StudioKitData>(kitName);
        kit.presetFlowData = new List<FlowData> { flow };
        // The tag names the code asks for (the kit's tags are indexes into them).
        kit.enumeratedStringDB = Asset<Aquifer.BelvoLio.EnumeratedStringDB>("EnumeratedStrings");
        foreach (var (category, values) in new[] { ("AnimationTags", new List<string> { "Idle" }), ("CameraTags", new List<string> { "Front" }), ("SubposeParts", new List<string> { "Body" }) })
            kit.enumeratedStringDB.Entries.Add(new Aquifer.BelvoLio.EnumeratedStringEntry { Category = category, Values = values });
        Set(kit, "m_Stages", new List<StageData> { stage });
        Set(kit, "m_Characters", new List<CharacterData> { character });
        Resources.RegisterAsset("StandInAddressables/" + kitName, kit);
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
        idle.Tags = new List<int> { 0 };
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
}
