/*
 * Tests of the dashboard's project list, driven by invoking button onClick handlers and advancing
 * frames, with RunUntil polling up to 300 frames wherever downloads, deletions or scene loads
 * finish later. Boot resets the engine, signs in one user, writes dated cloud saves, downloads the
 * first page of 16 through a coroutine, and returns the woken dashboard. OpenMyProjects then waits
 * for that list and opens the page. Helpers read the outcome from buttons and from the folders
 * under the local and cloud roots. AddressablesLoader.templates is static and the save folders
 * persist on disk, so tests clear both before building their own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aquifer.BelvoLio.Util;
using Aquifer.Flow;
using FbxFileUtils;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using static Scenes;
using static TestScene;

// The dashboard's project list: paging through the cloud saves, deleting, filtering by kit, a new scene from a kit,
// refreshing, and the editor's ways back to the dashboard.
public class ProjectsTests
{
    /// <summary>
    /// Used for sign-in and as the per-user folder name under both roots, so LocalDir, CloudDir,
    /// Local and InCloud all point at this user's saves; template saves also record it as teamName.
    /// </summary>
    const string Uid = "projects-user";

    static string LocalDir => Path.Combine(Application.persistentDataPath, Uid);
    /// <summary>
    /// Cloud storage is mirrored on disk as storage/users/&lt;uid&gt;/render under the engine root,
    /// so tests check cloud deletions with Directory.Exists.
    /// </summary>
    static string CloudDir => Path.Combine(StandInEngine.Root, "storage", "users", Uid, "render");

    // The user's saves in the cloud (the first newest), the first page downloaded as the loader does at boot, and the
    // dashboard of FlowMain woken.
    static DesktopManager Boot(params (string id, string kit)[] saves)
    {
        StandInEngine.Reset();
        StandIn.Backend.Install();
        // The template list is static, so entries added by earlier tests would otherwise show on
        // this dashboard.
        AddressablesLoader.templates.Clear();
        SignIn(Uid);
        ClearSaves();
        // Save i is dated i days before save 0, so the first argument is the newest; with 20
        // saves, the first is newest and the twentieth is oldest.
        for (int i = 0; i < saves.Length; i++)
        {
            var modified = new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(-i);
            string path = DashboardTests.WriteSave(CloudDir, saves[i].id, modified.ToString("s"), saves[i].kit);
            // The file's write time is set to the same date as the one written into the save, so
            // both give the same order.
            File.SetLastWriteTimeUtc(path, modified);
        }

        bool done = false;
        // Page 1 of size 16 is downloaded before the dashboard wakes, so with more than 16 saves
        // only the 16 newest are local at first; Then raises the flag only after the whole routine
        // has ended.
        CoroutineRunner.Instance.StartCoroutine(Then(UserStorage.GetRenderSavePage(1, 16), () => done = true));
        // Fails the test if the download takes more than 300 frames.
        Assert.True(StandInEngine.RunUntil(() => done, 300));
        return DashboardTests.Scene();
    }

    // The user's local and cloud saves removed.
    static void ClearSaves()
    {
        // Recursive delete of both roots; a root that does not exist yet is skipped, so a first
        // run works too.
        foreach (string dir in new[] { LocalDir, CloudDir })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    // A template of the placeholder kit, listed as the loader lists the templates it found.
    static TemplateData KitTemplate()
    {
        var template = ScriptableObject.CreateInstance<TemplateData>();
        // The private serialized kit reference is set by name to "Kit", the kit that Local and
        // InCloud assume by default.
        Set(template, "m_StudioKit", new AssetReference("Kit"));
        // Registered directly in the static list, which callers clear beforehand when they need it
        // to hold only this template.
        AddressablesLoader.templates.Add(template);
        return template;
    }

    /// <summary>
    /// Yielding an IEnumerator inside a coroutine waits for the inner routine to finish, so after
    /// runs only once the routine is completely done.
    /// </summary>
    static IEnumerator Then(IEnumerator routine, Action after)
    {
        yield return routine;
        after();
    }

    /// <summary>
    /// Saves("Kit", "a", "b") gives [("a","Kit"), ("b","Kit")], in the order given, which Boot
    /// turns into newest first.
    /// </summary>
    static (string, string)[] Saves(string kit, params string[] ids) => ids.Select(id => (id, kit)).ToArray();

    static SelectionButtonData[] Buttons(Transform container, bool activeOnly = false) =>
        container.GetComponentsInChildren<SelectionButtonData>(true).Where(b => b != null && (!activeOnly || b.gameObject.activeSelf)).ToArray();

    /// <summary>
    /// Single throws on zero or two buttons for one id, so every lookup also asserts there is no
    /// duplicate.
    /// </summary>
    static SelectionButtonData Project(MyProjectsPage page, string id) => Buttons(page.myProjectsContainer).Single(b => b.saveData.id == id);

    /// <summary>
    /// Sorted so the comparison does not depend on the order of buttons in the container.
    /// </summary>
    static string[] Ids(IEnumerable<SelectionButtonData> buttons) => buttons.Select(b => b.saveData.id).OrderBy(id => id).ToArray();

    /// <summary>
    /// Saves sit in &lt;root&gt;/&lt;kit&gt;_Intro/&lt;id&gt;; for example, InCloud("P01",
    /// "Meadow") checks CloudDir/Meadow_Intro/P01.
    /// </summary>
    static bool InCloud(string id, string kit = "Kit") => Directory.Exists(Path.Combine(CloudDir, kit + "_Intro", id));

    static bool Local(string id, string kit = "Kit") => Directory.Exists(Path.Combine(LocalDir, kit + "_Intro", id));

    // Opens My Projects from the side menu, as the user does, once the dashboard has listed the downloaded saves.
    static MyProjectsPage OpenMyProjects(DesktopManager desktop, int listed)
    {
        // Counts every button, including inactive ones; with more than 16 saves, Boot downloads
        // only 16, so callers pass 16 rather than the total.
        Assert.True(StandInEngine.RunUntil(() => Buttons(desktop.myProjectsPage.myProjectsContainer).Length == listed, 300));
        StandInEngine.Frames(2);
        // The side menu's openMenu is the "All" entry that opens My Projects without a category.
        desktop.myProjectsCategories.openMenu.onClick.Invoke();
        StandInEngine.Frames(2);
        return desktop.myProjectsPage;
    }

    [Fact]
    public void NextPageDownloadsTheMissingCloudPageAndShowsIt()
    {
        // The two-digit format gives save01 to save20, so sorting by string matches sorting by
        // number.
        var ids = Enumerable.Range(1, 20).Select(i => "save" + i.ToString("00")).ToArray();
        DesktopManager desktop = Boot(Saves("Kit", ids));
        MyProjectsPage projects = OpenMyProjects(desktop, 16);
        // 20 saves at 16 per page make two pages.
        Assert.Equal("1/2", projects.pageTracker.text);
        Assert.True(projects.nextPage.gameObject.activeSelf);

        projects.nextPage.onClick.Invoke();
        // A count of 20 means page 2 has come down and its buttons were added beside page 1's.
        Assert.True(StandInEngine.RunUntil(() => Buttons(projects.myProjectsContainer).Length == 20, 300));
        StandInEngine.Frames(3);

        // The four oldest saves came down with page 2 and are the ones shown there.
        Assert.Equal(20, Directory.GetDirectories(Path.Combine(LocalDir, "Kit_Intro")).Length);
        // Skip(16) gives save17 to save20, the oldest four, since Boot dates later arguments
        // earlier; they are the only active buttons on page 2.
        Assert.Equal(ids.Skip(16).ToArray(), Ids(Buttons(projects.myProjectsContainer, activeOnly: true)));
        Assert.Equal("2/2", projects.pageTracker.text);
        // On the last page, next is hidden and previous is shown.
        Assert.False(projects.nextPage.gameObject.activeSelf);
        Assert.True(projects.previousPage.gameObject.activeSelf);
    }

    [Fact]
    public void DeletingAProjectRemovesItsFilesItsCloudFolderAndItsButton()
    {
        // Two saves fit in the first page, so both are local and in the cloud before deletion.
        DesktopManager desktop = Boot(Saves("Kit", "kept", "doomed"));
        MyProjectsPage projects = OpenMyProjects(desktop, 2);
        Assert.True(Local("doomed") && InCloud("doomed"));

        // Delete is a child of the project's options button.
        Press(Project(projects, "doomed").optionsButton.transform, "Delete");
        // The cloud folder goes last, so the local check after it is not racing the deletion.
        Assert.True(StandInEngine.RunUntil(() => !InCloud("doomed"), 300));
        StandInEngine.Frames(2);

        Assert.False(Local("doomed"));
        Assert.True(Local("kept") && InCloud("kept"));
        Assert.Equal(new[] { "kept" }, Ids(Buttons(projects.myProjectsContainer)));
        // The home page's recent list drops the deleted project too.
        Assert.Equal(new[] { "kept" }, Ids(Buttons(desktop.homePage.recentContainer)));

        // Deleting the last one leaves the hidden home page with none to show, so it looks in the cloud without an error.
        var errors = Watch(() =>
        {
            Press(Project(projects, "kept").optionsButton.transform, "Delete");
            Assert.True(StandInEngine.RunUntil(() => !InCloud("kept"), 300));
            StandInEngine.Frames(5);
        });
        // The collected errors are joined into the failure message, so a failing run shows them.
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        Assert.Empty(Buttons(desktop.homePage.recentContainer));
    }

    [Fact]
    public void DeletingTheSelectionRemovesOnlyTheTickedProjects()
    {
        DesktopManager desktop = Boot(Saves("Kit", "a", "b", "c"));
        MyProjectsPage projects = OpenMyProjects(desktop, 3);

        // "Select multiple" on a's options ticks a; the user ticks b; Delete asks in the warning box, whose confirm deletes.
        Project(projects, "a").switchToToggleMode.onClick.Invoke();
        StandInEngine.Frames(2);
        // Entering toggle mode ticks the project it started from and shows the toggles of all the
        // others, c's among them.
        Assert.True(Project(projects, "a").toggle.isOn);
        Assert.True(Project(projects, "c").toggle.gameObject.activeSelf);
        // Ticking is done through isOn directly, without a click.
        Project(projects, "b").toggle.isOn = true;
        Assert.False(projects.warningDisplay.activeSelf);
        projects.deleteSelections.onClick.Invoke();
        // Delete only opens the warning box; nothing is removed until Confirm.
        Assert.True(projects.warningDisplay.activeSelf);

        Press(projects.warningDisplay.transform, "Confirm");
        Assert.False(projects.warningDisplay.activeSelf);
        // Waits on both cloud folders; c must survive, which shows only ticked projects go.
        Assert.True(StandInEngine.RunUntil(() => !InCloud("a") && !InCloud("b"), 300));
        StandInEngine.Frames(2);

        Assert.False(Local("a") || Local("b"));
        Assert.True(Local("c") && InCloud("c"));
        Assert.Equal(new[] { "c" }, Ids(Buttons(projects.myProjectsContainer)));
    }

    // The category is highlighted, shows only its projects and is kept as the page to come back to.
    [Fact]
    public void ACategoryIsHighlightedAndRememberedAndAllClearsIt()
    {
        // k1 is in Kit and o1, o2 are in Other; three saves all fit in the first page.
        DesktopManager desktop = Boot(Saves("Kit", "k1").Concat(Saves("Other", "o1", "o2")).ToArray());
        MyProjectsPage projects = OpenMyProjects(desktop, 3);
        Transform[] categories = projects.myProjectsCategories.Cast<Transform>().ToArray();
        // One category entry per kit that has a listed save, compared sorted.
        Assert.Equal(new[] { "Kit", "Other" }, categories.Select(c => c.GetComponentInChildren<TextMeshProUGUI>(true).text).OrderBy(n => n).ToArray());
        Transform other = categories.Single(c => c.GetComponentInChildren<TextMeshProUGUI>(true).text == "Other");

        other.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        StandInEngine.Frames(2);
        // Choosing a category keeps My Projects as the current page and records the category in
        // returnCategory.
        Assert.Same(projects, desktop.currentPage);
        Assert.Equal("Other", desktop.returnCategory);
        Assert.Equal(new[] { "Other" }, categories.Where(c => c.Find("Highlight").gameObject.activeSelf).Select(c => c.GetComponentInChildren<TextMeshProUGUI>(true).text).ToArray());
        // The menu's own highlight is off while a category is selected.
        Assert.False(desktop.myProjectsCategories.highlight.activeSelf);
        Assert.Equal(new[] { "o1", "o2" }, Ids(Buttons(projects.myProjectsContainer, activeOnly: true)));

        desktop.myProjectsCategories.openMenu.onClick.Invoke();
        StandInEngine.Frames(2);
        // Choosing the menu again clears returnCategory to an empty string, removes every category
        // highlight and shows all three projects.
        Assert.Equal("", desktop.returnCategory);
        Assert.DoesNotContain(categories, c => c.Find("Highlight").gameObject.activeSelf);
        Assert.True(desktop.myProjectsCategories.highlight.activeSelf);
        Assert.Equal(new[] { "k1", "o1", "o2" }, Ids(Buttons(projects.myProjectsContainer, activeOnly: true)));
    }

    [Fact]
    public void AKitButtonListsItsFlowsAndOneOpensAnEmptyScene()
    {
        StandInEngine.Reset();
        SignIn(Uid);
        ClearSaves();
        StudioKitData kit = TestKit.LoadKit();
        // An AR flow is added beside the kit's preset flow; the selection page later lists a
        // single active button, "Intro", so the AR flow is left out.
        var arFlow = ScriptableObject.CreateInstance<FlowData>();
        arFlow.name = "ARIntro";
        arFlow.isAR = true;
        kit.presetFlowData.Add(arFlow);
        AddressablesLoader.templates.Clear();
        TemplateData template = KitTemplate();
        Set(template, "m_DisplayName", "Kit Display");
        var exceptions = new List<string>();
        // Only messages logged as exceptions are collected; Assert.Empty at the end checks there
        // were none.
        Application.LogCallback watch = (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message); };
        Application.logMessageReceived += watch;

        FlowMainScene editor = TestKit.FlowMain();
        DesktopManager desktop = editor.Desktop;
        // One kit button means the template list was read and matched to the loaded kit.
        Assert.True(StandInEngine.RunUntil(() => Buttons(desktop.homePage.kitsContainer).Length == 1, 300));
        StandInEngine.Frames(2);

        Buttons(desktop.homePage.kitsContainer)[0].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        StandInEngine.Frame();
        // A kit button opens the scene selection page.
        Assert.Same(desktop.sceneSelectionPage, desktop.currentPage);
        SelectionButtonData flow = Assert.Single(Buttons(desktop.sceneSelectionPage.selectionContainer, activeOnly: true));
        Assert.Equal("Intro", flow.label.text);

        flow.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(StandInEngine.RunUntil(() => editor.Loaded, 300));
        StandInEngine.Frame();

        // While the editor is open, the dashboard is inactive.
        Assert.False(desktop.gameObject.activeInHierarchy);
        Assert.Equal("Intro", editor.Loader.LoadedFlowData.name);
        Assert.Equal("Kit", editor.Loader.LoadedKitname);
        // The save name is the kit name and the flow name joined with an underscore, here
        // Kit_Intro.
        Assert.Equal("Kit_Intro", editor.Loader.LoadedFlowSaveName);
        // An empty LoadedPath marks a new scene that was not opened from a file.
        Assert.Equal("", editor.LoadedPath);
        Assert.Equal("Ava", Assert.Single(editor.Loader.LoadedCharacters).CharacterName);
        // Saving the new scene twice keeps one project, listed in My Projects.
        for (int i = 0; i < 2; i++)
        {
            Get<UnityEngine.UI.Button>(editor.Nav, "save").onClick.Invoke();
            StandInEngine.Frames(2);
        }
        // Saving twice writes into the same project folder, so one folder and one button remain.
        Assert.Single(Directory.GetDirectories(Path.Combine(LocalDir, "Kit_Intro")));
        Assert.Equal("Kit_Intro", Assert.Single(Buttons(desktop.myProjectsPage.myProjectsContainer)).label.text);
        Application.logMessageReceived -= watch;
        Assert.Empty(exceptions);
    }

    // The dashboard's refresh button loads the kits, templates and projects again and lists each one once; the loading
    // overlay goes when its fade ends, after the start and after the refresh.
    [Fact]
    public void RefreshingTheDashboardListsEachRowOnceAndTheLoadingOverlayGoes()
    {
        StandInEngine.Reset();
        StandIn.Backend.Install();
        SignIn(Uid);
        StudioKitData kit = TestKit.LoadKit();
        var template = ScriptableObject.CreateInstance<TemplateData>();
        Set(template, "m_DisplayName", "Kit Display");
        Set(template, "m_StudioKit", new AssetReference("Kit"));
        // The template is served by address from a content catalog loaded synchronously, as IsDone
        // is asserted right away, and is also in the static list.
        Resources.RegisterAsset("StandInAddressables/Kit Display", template);   // served by a catalog, as the kit build puts it
        string catalog = PlaceholderContent.Catalog(Path.Combine(StandInEngine.PathUnder("content"), "refresh"), ("Kit Display", "Template", "TemplateData"));
        Assert.True(Addressables.LoadContentCatalogAsync(catalog).IsDone);
        AddressablesLoader.templates.Add(template);
        ClearSaves();
        // One local project, so one project button is expected after the refresh.
        DashboardTests.WriteSave(LocalDir, "p1", "2024-06-01T00:00:00");
        // The callback adds an AquiferTemplate with no video before the scene wakes, giving one
        // template button.
        DesktopManager desktop = TestKit.FlowMain((s, root) => s.Desktop.AquiferTemplates.Add(Template(kit.presetFlowData[0], ""))).Desktop;
        Assert.True(StandInEngine.RunUntil(() => Buttons(desktop.homePage.kitsContainer).Length == 1, 300));
        // The first kit button is kept so that a different instance shows the refresh has rebuilt
        // the list.
        SelectionButtonData first = Buttons(desktop.homePage.kitsContainer)[0];
        Assert.True(StandInEngine.RunUntil(() => !desktop.loading.activeSelf, 300));

        Press(desktop.sideMenu.transform, "Refresh");
        // The overlay shows at once when Refresh is pressed.
        Assert.True(desktop.loading.activeSelf);
        Assert.True(StandInEngine.RunUntil(() => Buttons(desktop.homePage.kitsContainer).Any(b => b != first), 300));
        StandInEngine.Frames(2);

        // After the rebuild, each container holds one button, so no earlier rows are left beside
        // the new ones.
        Assert.Single(Buttons(desktop.homePage.kitsContainer));
        Assert.Single(Buttons(desktop.homePage.templatesContainer));
        Assert.Single(Buttons(desktop.myProjectsPage.myProjectsContainer));
        Assert.True(StandInEngine.RunUntil(() => !desktop.loading.activeSelf, 300));
    }

    /// <summary>
    /// The host is mapped to canned responses by WebHosts and unmapped in finally, so other tests
    /// never reach it.
    /// </summary>
    const string VideoHost = "videos.example";

    // A story template of two blocks on the kit's flow: the first block's save has no id, the second's is "b2".
    static AquiferTemplate Template(FlowData flow, string videoUrl)
    {
        var template = ScriptableObject.CreateInstance<AquiferTemplate>();
        template.templateName = "Story";
        template.description = "Two blocks";
        template.fullVideoURL = videoUrl;
        template.storyBlocks = new List<AquiferTemplate.StoryBlock>();
        // The first block gets an empty id and the second gets "b2"; the saves are named "Block"
        // and "Blockb2", and both use the same flow.
        foreach (string id in new[] { "", "b2" })
        {
            var save = ScriptableObject.CreateInstance<FlowSaveData>();
            save.id = id;
            save.saveName = "Block" + id;
            save.kitName = "Kit";
            save.flowName = flow.name;
            template.storyBlocks.Add(new AquiferTemplate.StoryBlock { flowData = flow, flowSaveData = save });
        }
        return template;
    }

    // The dashboard with one template, woken; its template button on the home page is clicked.
    static FlowMainScene OpenTemplate(AquiferTemplate template)
    {
        // The callback adds the template during scene setup, before the dashboard lists templates.
        FlowMainScene scene = TestKit.FlowMain((s, root) => s.Desktop.AquiferTemplates.Add(template));
        DesktopManager desktop = scene.Desktop;
        Assert.True(StandInEngine.RunUntil(() => Buttons(desktop.homePage.templatesContainer).Length == 1, 300));
        StandInEngine.Frames(2);
        // A template button opens the preview page.
        Buttons(desktop.homePage.templatesContainer)[0].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        StandInEngine.Frames(2);
        return scene;
    }

    [Fact]
    public void ATemplatePreviewPlaysItsVideoAndAStoryBlockOpensItsSavedBlock()
    {
        StandInEngine.Reset();
        AddressablesLoader.templates.Clear();
        SignIn(Uid);
        ClearSaves();
        string temp = Path.Combine(Application.persistentDataPath, "Temp");
        // Temp is cleared so the files checked below must have been written by this dashboard
        // load.
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        FlowData flow = TestKit.LoadKit().presetFlowData[0];
        // /story.mp4 answers with 64 bytes typed video/mp4; any other path gets a 404.
        WebHosts.Map(VideoHost, request => request.path == "/story.mp4" ? WebResponseData.Bytes(new byte[64], "video/mp4") : WebResponseData.Text("Not Found", 404));
        try
        {
            AquiferTemplate template = Template(flow, "https://" + VideoHost + "/story.mp4");
            FlowMainScene editor = OpenTemplate(template);
            DesktopManager desktop = editor.Desktop;

            // At dashboard load each block's save went to Temp, named after the flow folder and the id.
            string[] paths = template.storyBlocks.Select(b => b.savePath).ToArray();
            // Each file name is the flow folder Kit_Intro followed by the block's id, and the
            // empty id is written as DEFAULT_TEMPLATE.
            Assert.Equal(new[] { "Kit_IntroDEFAULT_TEMPLATE.RenderSave", "Kit_Introb2.RenderSave" }, paths.Select(Path.GetFileName).ToArray());
            Assert.All(paths, p => Assert.Equal(temp, Path.GetDirectoryName(p)));
            var written = ScriptableObject.CreateInstance<FlowSaveData>();
            JsonUtility.FromJsonOverwrite(File.ReadAllText(paths[0]), written);
            Assert.Equal("DEFAULT_TEMPLATE", written.id);
            // The written save carries the signed-in user as teamName.
            Assert.Equal(Uid, written.teamName);

            PreviewPage preview = desktop.previewPage;
            Assert.Same(preview, desktop.currentPage);
            Assert.Equal("Story", preview.title.text);
            // A reachable video is loaded from the template's URL, plays, and turns on the fade.
            Assert.Equal(template.fullVideoURL, preview.previewVideo.url);
            Assert.True(preview.previewVideo.isPlaying);
            Assert.True(preview.fadeIn.enabled);

            SelectionButtonData[] blocks = Buttons(preview.storyBlockContainer);
            Assert.Equal(2, blocks.Length);
            blocks[1].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.True(StandInEngine.RunUntil(() => editor.Loaded, 300));

            // The editor opens the block's Temp file, so LoadedPath is that path and the save name
            // is the block's saveName.
            Assert.Equal(paths[1], editor.LoadedPath);
            Assert.Equal("Intro", editor.Loader.LoadedFlowData.name);
            Assert.Equal("Blockb2", editor.Loader.LoadedFlowSaveName);
            Assert.False(desktop.gameObject.activeInHierarchy);

            // Saved, deleted from My Projects, then opened from its block and saved again at the same path, it is listed again.
            void SaveFromTheBackPopup()
            {
                // Back opens the leave popup, and its Save returns to the dashboard once saving
                // ends.
                Press(editor.DesktopRoot.transform, "Back");
                Press(editor.Ui.popup.transform, "Save");
                Assert.True(StandInEngine.RunUntil(() => desktop.gameObject.activeInHierarchy, 300));
            }
            SaveFromTheBackPopup();
            SelectionButtonData saved = Assert.Single(Buttons(desktop.myProjectsPage.myProjectsContainer));
            string savePath = saved.savePath;
            Press(saved.optionsButton.transform, "Delete");
            // Waits until the listed save's file is gone before reopening the block.
            Assert.True(StandInEngine.RunUntil(() => !File.Exists(savePath), 300));
            // Loaded is reset so the next wait sees a new load and not the earlier flag.
            editor.Loaded = false;
            Buttons(desktop.homePage.templatesContainer)[0].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            StandInEngine.Frames(2);
            Buttons(preview.storyBlockContainer)[1].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.True(StandInEngine.RunUntil(() => editor.Loaded, 300));
            SaveFromTheBackPopup();
            // Saved again at the same path, the project comes back as exactly one button.
            Assert.Equal(savePath, Assert.Single(Buttons(desktop.myProjectsPage.myProjectsContainer)).savePath);
        }
        finally
        {
            // Runs even when an assertion fails, so the mapping never outlives the test.
            WebHosts.Unmap(VideoHost);
        }
    }

    [Fact]
    public void ATemplateWhoseVideoIsMissingPreviewsWithoutPlaying()
    {
        StandInEngine.Reset();
        AddressablesLoader.templates.Clear();
        SignIn(Uid);
        var flow = ScriptableObject.CreateInstance<FlowData>();
        flow.name = "Intro";
        // Every path returns 404, so the video URL never resolves.
        WebHosts.Map(VideoHost, request => WebResponseData.Text("Not Found", 404));
        try
        {
            // The flow here is a bare FlowData with no kit loaded, yet the preview still lists
            // both blocks.
            DesktopManager desktop = OpenTemplate(Template(flow, "https://" + VideoHost + "/gone.mp4")).Desktop;

            Assert.Same(desktop.previewPage, desktop.currentPage);
            Assert.Equal(2, Buttons(desktop.previewPage.storyBlockContainer).Length);
            Assert.False(desktop.previewPage.previewVideo.isPlaying);
            // The preview clears the player's URL rather than keeping the failed one, and leaves
            // the fade off.
            Assert.True(string.IsNullOrEmpty(desktop.previewPage.previewVideo.url));
            Assert.False(desktop.previewPage.fadeIn.enabled);
        }
        finally
        {
            WebHosts.Unmap(VideoHost);
        }
    }

    /// <summary>
    /// Finds the button by child name and invokes its click handlers directly.
    /// </summary>
    static void Press(Transform parent, string button) => parent.Find(button).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

    // A project whose kit or flow is gone, opened from My Projects, says so; its message's X leaves the editor for the
    // dashboard.
    [Fact]
    public void AProjectOfAMissingKitOrFlowReturnsToTheDashboard()
    {
        // Each pass boots again, so the second case starts with none of the first case's scene or
        // saves.
        foreach (var (kit, title) in new[] { ("Gone", "StudioKit not found"), ("Kit", "Flow Not Found") })
        {
            DesktopManager desktop = Boot(("lost", kit));
            TestKit.LoadKit("Kit", "Other");
            MyProjectsPage projects = OpenMyProjects(desktop, 1);

            // Clicking the project starts opening it; the title is read from MessageBox's
            // desktopTitle text.
            Project(projects, "lost").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.True(StandInEngine.RunUntil(() => Get<TMP_Text>(MessageBox.Instance, "desktopTitle").text == title, 300));
            // The dashboard stays hidden while the message shows, and exit brings it back.
            Assert.False(desktop.gameObject.activeInHierarchy);
            Press(MessageBox.Instance.transform, "exit");
            Assert.True(StandInEngine.RunUntil(() => desktop.gameObject.activeInHierarchy, 300));
        }
    }

    // The editor opened from a kit's flow goes back to the dashboard: Quit, Quit, New Scene; the back button's popup and
    // its Don't Save; and, after the toolbar's Save, the popup's Save, which lists the project once in My Projects under
    // the popup's name, with its kit's category.
    [Fact]
    public void TheEditorReturnsToTheDashboardAfterQuitOrTheBackPopup()
    {
        StandInEngine.Reset();
        SignIn(Uid);
        ClearSaves();
        TestKit.LoadKit();
        KitTemplate();
        FlowMainScene editor = TestKit.FlowMain();
        DesktopManager desktop = editor.Desktop;
        Transform popup = editor.Ui.popup.transform;
        // buttonB is the choice dialog's second button, used in the first pass.
        UnityEngine.UI.Button choiceB = Get<UnityEngine.UI.Button>(editor.Choice, "buttonB");
        Assert.True(StandInEngine.RunUntil(() => Buttons(desktop.homePage.kitsContainer).Length == 1, 300));
        // The leave popup starts hidden.
        Assert.False(popup.gameObject.activeSelf);

        // Pass 0 leaves through Quit, which takes buttonB twice with two frames between the
        // clicks; pass 1 leaves through the popup's Don't Save; pass 2 renames to "Mine" and uses
        // the popup's Save.
        var leave = new Action[] {
            () => { editor.Quit.onClick.Invoke(); choiceB.onClick.Invoke(); StandInEngine.Frames(2); choiceB.onClick.Invoke(); },
            () => Press(popup, "DontSave"),
            () => { editor.Ui.fileName.text = "Mine"; Press(popup, "Save"); } };
        for (int i = 0; i < leave.Length; i++)
        {
            // Reset each pass, so the wait below sees this pass's load.
            editor.Loaded = false;
            Buttons(desktop.homePage.kitsContainer)[0].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            // Takes the first active flow button, the kit's only listed flow.
            Buttons(desktop.sceneSelectionPage.selectionContainer, activeOnly: true)[0].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.True(StandInEngine.RunUntil(() => editor.Loaded, 300));
            Assert.False(desktop.gameObject.activeInHierarchy);
            if (i == 2) editor.Save.onClick.Invoke();   // the toolbar's Save lists the project before the popup's Save
            if (i > 0)
            {
                Press(editor.DesktopRoot.transform, "Back");
                Assert.True(popup.gameObject.activeSelf);
                // The popup opens with the scene's save name, Kit_Intro, already filled in.
                Assert.Equal("Kit_Intro", editor.Ui.fileName.text);
            }

            leave[i]();
            Assert.True(StandInEngine.RunUntil(() => desktop.gameObject.activeInHierarchy, 300));
            // Leaving unloads the flow each time, so the next pass starts from the dashboard.
            Assert.Null(editor.Loader.LoadedFlowData);
            Assert.False(popup.gameObject.activeSelf);
        }
        // Pass 2 saved first as Kit_Intro through the toolbar and then as "Mine" through the
        // popup, yet only one button remains, labelled "Mine".
        Assert.Equal("Mine", Assert.Single(Buttons(desktop.myProjectsPage.myProjectsContainer)).label.text);
        Assert.Equal(new[] { "Kit" }, Categories(desktop.myProjectsPage));
    }

    // ---- the lists keep one button per project, and a category for each listed project ----

    static string[] Categories(MyProjectsPage page) =>
        page.myProjectsCategories.Cast<Transform>().Select(c => c.GetComponentInChildren<TextMeshProUGUI>(true).text).OrderBy(n => n).ToArray();

    [Fact]
    public void PagingDeletingAndRefreshingKeepOneButtonPerProjectAndItsCategory()
    {
        // P01 to P22, newest first; P01 is the only Meadow project, P18 the only Quay project, and
        // the rest are Harbor, so P18 is past the first 16.
        DesktopManager desktop = Boot(Enumerable.Range(1, 22).Select(i => ("P" + i.ToString("00"), i == 1 ? "Meadow" : i == 18 ? "Quay" : "Harbor")).ToArray());
        MyProjectsPage projects = OpenMyProjects(desktop, 16);

        // Page 2 brings P18, the only Quay project, and its category.
        projects.nextPage.onClick.Invoke();
        // All 22 buttons mean page 2 came down with P17 to P22.
        Assert.True(StandInEngine.RunUntil(() => Buttons(projects.myProjectsContainer).Length == 22, 300));
        StandInEngine.Frames(3);
        Assert.Equal(new[] { "Harbor", "Meadow", "Quay" }, Categories(projects));

        // Deleting P01, the only Meadow project, takes its category.
        projects.previousPage.onClick.Invoke();
        Press(Project(projects, "P01").optionsButton.transform, "Delete");
        Assert.True(StandInEngine.RunUntil(() => !InCloud("P01", "Meadow"), 300));
        StandInEngine.Frames(2);
        // Deleting a kit's last project removes that kit's category.
        Assert.Equal(new[] { "Harbor", "Quay" }, Categories(projects));

        // A save without a date is listed once on Home and in My Projects, however often the side menu refreshes.
        DashboardTests.WriteSave(LocalDir, "undated", "", "Harbor");
        // Refreshed twice, so a row added again on each refresh would show up as a duplicate.
        for (int i = 0; i < 2; i++)
        {
            Press(desktop.sideMenu.transform, "Refresh");
            Assert.True(StandInEngine.RunUntil(() => !desktop.loading.activeSelf, 300));
            StandInEngine.Frames(2);
        }
        Assert.Single(Buttons(projects.myProjectsContainer), b => b.saveData.id == "undated");
        Assert.Single(Buttons(desktop.homePage.recentContainer), b => b.saveData.id == "undated");
    }

    // Quit → Save in the editor lists the saved project in My Projects beside the earlier one.
    [Fact]
    public void QuitThenSaveListsTheProjectInMyProjects()
    {
        StandInEngine.Reset();
        SignIn(Uid);
        ClearSaves();
        // An earlier local project of another kit, which must stay listed beside the new one.
        DashboardTests.WriteSave(LocalDir, "Kelp", "2024-06-01T00:00:00", "Kelp");
        TestKit.LoadKit();
        KitTemplate();
        FlowMainScene editor = TestKit.FlowMain();
        DesktopManager desktop = editor.Desktop;
        Assert.True(StandInEngine.RunUntil(() => Buttons(desktop.homePage.kitsContainer).Length == 1, 300));
        Buttons(desktop.homePage.kitsContainer)[0].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Buttons(desktop.sceneSelectionPage.selectionContainer, activeOnly: true)[0].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(StandInEngine.RunUntil(() => editor.Loaded, 300));

        // Quit, Save; then "Saved Scenes" once the upload is done.
        UnityEngine.UI.Button choiceA = Get<UnityEngine.UI.Button>(editor.Choice, "buttonA");
        editor.Quit.onClick.Invoke();
        choiceA.onClick.Invoke();
        // The dialog changes to a title starting with "Return" once the save's upload is done, and
        // buttonA then goes back.
        Assert.True(StandInEngine.RunUntil(() => Get<TextMeshProUGUI>(editor.Choice, "desktopTitle").text.StartsWith("Return"), 300));
        choiceA.onClick.Invoke();
        Assert.True(StandInEngine.RunUntil(() => desktop.gameObject.activeInHierarchy, 300));
        StandInEngine.Frames(2);
        // Labels are compared sorted: the earlier project and the new Kit_Intro.
        Assert.Equal(new[] { "Kelp", "Kit_Intro" }, Buttons(desktop.myProjectsPage.myProjectsContainer).Select(b => b.label.text).OrderBy(n => n).ToArray());
    }
}
