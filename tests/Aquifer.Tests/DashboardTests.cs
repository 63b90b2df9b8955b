using System.IO;
using System.Linq;
using Aquifer.Firebase;
using Aquifer.Flow;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;
using static TestScene;

public class DashboardTests
{
    const string Uid = "dashboard-user";

    // A project's save file as JsonUtility writes it, under <folder>/<kit>_Intro/<id>/ (the user's local folder or a cloud one).
    internal static string WriteSave(string folder, string id, string lastModified, string kit = "Kit")
    {
        var save = ScriptableObject.CreateInstance<FlowSaveData>();
        save.id = id;
        save.saveName = id;
        save.kitName = kit;
        save.flowName = "Intro";
        save.lastModifiedDate = lastModified;
        string dir = Path.Combine(folder, kit + "_Intro", id);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, id + ".RenderSave");
        File.WriteAllText(path, JsonUtility.ToJson(save, true));
        return path;
    }

    [Fact]
    public void HomePageShowsTheUsersProjectsNewestFirst()
    {
        StandInEngine.Reset();
        AddressablesLoader.templates.Clear();
        TestScene.SignIn(Uid);

        string userDir = Path.Combine(Application.persistentDataPath, Uid);
        if (Directory.Exists(userDir)) Directory.Delete(userDir, true);
        WriteSave(userDir, "older", "2024-01-02T10:00:00");
        WriteSave(userDir, "newer", "2024-03-05T10:00:00");

        DesktopManager desktop = Scene(out GameObject root);
        HomePage home = desktop.homePage;
        MyProjectsPage projects = desktop.myProjectsPage;
        root.SetActive(true);
        Assert.True(StandInEngine.RunUntil(() => home.recentContainer.GetComponentsInChildren<SelectionButtonData>(true).Length == 2));
        StandInEngine.Frames(2);

        string[] shown = home.recentContainer.GetComponentsInChildren<SelectionButtonData>(true).Select(b => b.saveData.id).ToArray();
        Assert.Equal(new[] { "newer", "older" }, shown);
        Assert.Equal(new[] { "newer", "older" }, projects.myProjectsContainer.GetComponentsInChildren<SelectionButtonData>(true).Select(b => b.saveData.id).ToArray());
    }

    // The dashboard scene of FlowMain, built inactive: activating root wakes it as a scene load does.
    internal static DesktopManager Scene(out GameObject scene)
    {
        GameObject buttonPrefab = Prefab("SelectionButton", go =>
        {
            go.AddComponent<Button>();
            var data = go.AddComponent<SelectionButtonData>();
            data.label = Add<TextMeshProUGUI>("Label", go.transform);
            data.image = Add<Image>("Image", go.transform);
            data.hoverOver = Add<TextMeshProUGUI>("HoverOver", go.transform).gameObject;
            data.optionsButton = Ui("Options", go.transform);
            data.switchToToggleMode = Add<Button>("SelectMultiple", data.optionsButton.transform);
            data.toggle = Add<Toggle>("Toggle", go.transform);
        });
        GameObject loadingIndicator = Prefab("LoadingIndicator", go => { });
        GameObject categoryPrefab = Prefab("Category", go =>
        {
            go.AddComponent<Button>();
            Add<TextMeshProUGUI>("Text", go.transform);
            Ui("Highlight", go.transform);
        });

        var root = Ui("Dashboard", null);
        root.SetActive(false);
        scene = root;
        Add<ProsodyManager>("ProsodyManager", root.transform);
        var desktop = Add<DesktopManager>("DesktopManager", root.transform);
        desktop.selectionButtonPrefab = buttonPrefab;
        desktop.loading = Ui("Loading", root.transform);
        desktop.loading.AddComponent<Animator>();
        desktop.sideMenu = Ui("SideMenu", root.transform);
        Ui("Section0", desktop.sideMenu.transform);
        Ui("Section1", desktop.sideMenu.transform);
        desktop.webDashboard = Add<Button>("WebDashboard", root.transform);
        desktop.blankScene = Add<Button>("BlankScene", root.transform);
        desktop.TempProsodyScriptIdGO = Ui("ScriptId", root.transform);
        Add<TMP_InputField>("Input", desktop.TempProsodyScriptIdGO.transform);
        desktop.TempProsodyScriptButtonGO = Ui("ScriptButton", root.transform);
        Add<Button>("Button", desktop.TempProsodyScriptButtonGO.transform);
        CollapsibleSections Section(string name)
        {
            var section = Add<CollapsibleSections>(name, desktop.sideMenu.transform.GetChild(0));
            section.openMenu = Add<Button>("Open", section.transform);
            section.arrow = Add<Image>("Arrow", section.transform);
            section.categories = Ui("Categories", section.transform);
            section.highlight = Ui("Highlight", section.transform);
            return section;
        }
        desktop.homeCategories = Section("Home");
        desktop.studioKitCategories = Section("StudioKits");
        desktop.myProjectsCategories = Section("MyProjects");
        desktop.templatesCategories = Section("Templates");

        T Page<T>(string name, bool active) where T : Pages
        {
            var go = Ui(name, root.transform);
            go.SetActive(active);
            return go.AddComponent<T>();
        }
        desktop.homePage = Page<HomePage>("HomePage", true);
        desktop.myProjectsPage = Page<MyProjectsPage>("MyProjectsPage", true);
        desktop.studioKitPage = Page<StudioKitPage>("StudioKitPage", false);
        desktop.templatePage = Page<TemplatePage>("TemplatePage", false);
        desktop.previewPage = Page<PreviewPage>("PreviewPage", false);
        desktop.sceneSelectionPage = Page<StudioSceneSelection>("SceneSelectionPage", false);

        HomePage home = desktop.homePage;
        home.recentContainer = Ui("Recent", home.transform).transform;
        home.templatesContainer = Ui("Templates", home.transform).transform;
        home.kitsContainer = Ui("Kits", home.transform).transform;
        home.featuredContainer = Ui("Featured", home.transform).transform;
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
        projects.myProjectsContainer = Ui("Projects", projects.transform).transform;
        projects.myProjectsCategories = Ui("Categories", projects.transform).transform;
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
        projects.warningDisplay = Ui("Warning", projects.transform);

        desktop.studioKitPage.kitsContainer = Ui("Kits", desktop.studioKitPage.transform).transform;
        desktop.studioKitPage.sceneSelectionPage = desktop.sceneSelectionPage;
        desktop.studioKitPage.previewPage = desktop.previewPage;
        desktop.sceneSelectionPage.selectionContainer = Ui("Flows", desktop.sceneSelectionPage.transform).transform;

        PreviewPage preview = desktop.previewPage;
        preview.previewVideo = Add<VideoPlayer>("PreviewVideo", preview.transform);
        preview.previewVideo.gameObject.AddComponent<AudioSource>();
        preview.previewVideo.targetTexture = new RenderTexture(1920, 1080, 0);
        preview.fadeIn = preview.previewVideo.gameObject.AddComponent<Animator>();
        preview.title = Add<TextMeshProUGUI>("Title", preview.transform);
        preview.description = Add<TextMeshProUGUI>("Description", preview.transform);
        preview.backButton = Add<Button>("Back", preview.transform);
        preview.storyBlockContainer = Ui("StoryBlocks", preview.transform).transform;
        return desktop;
    }
}
