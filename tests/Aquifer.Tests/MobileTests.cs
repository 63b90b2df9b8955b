/*
 * Drives the phone build of the app through StandInEngine as a user would, by tapping selection
 * items, invoking button listeners and sending pointer and touch events. Each test starts from an
 * empty local save folder and an empty cloud storage folder, a database naming the signed-in user
 * as the team's one member, and no loaded kit. Saves are written as files before the saves screen
 * opens, so its listing, rename, duplicate, delete, refresh and share work on known data. Every
 * error or exception logged during a test lands in errors, which each test clears after start-up
 * and asserts empty at its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aquifer.Flow;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Scenes;
using static TestScene;

// The phone: choosing a kit, then a flow, and the saved scenes.
public class MobileTests : IDisposable
{
    /// <summary>
    /// Owner folder name for the signed-in user's own saves, and the user segment of cloud paths
    /// under users/.
    /// </summary>
    const string Uid = "mobile-user";
    /// <summary>
    /// The one group in the written database; its name is both a local owner folder and a category
    /// button label.
    /// </summary>
    const string Team = "team-a";

    /// <summary>
    /// Holds the message of each Error or Exception log between construction and disposal; warnings
    /// and plain logs are not kept.
    /// </summary>
    readonly List<string> errors = new List<string>();

    void OnLog(string message, string trace, LogType type)
    {
        if (type == LogType.Exception || type == LogType.Error) errors.Add(message);
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so this setup runs before every test.
    /// </summary>
    public MobileTests()
    {
        // Resetting the engine first keeps state from the previous test out of this one.
        StandInEngine.Reset();
        StandIn.Backend.Install();
        // Clearing the loaded kit lets tests wait for it to become non-null as the sign that a kit
        // load finished.
        AddressablesLoader.currentStudioKit = null;
        // Both the local save folder and the cloud storage folder are deleted recursively, so
        // saves from an earlier test cannot show up in a listing.
        foreach (string dir in new[] { Application.persistentDataPath, Path.Combine(StandInEngine.Root, "storage") })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // Only the local folder is recreated; the cloud storage folder stays absent until a test
        // or an upload creates it.
        Directory.CreateDirectory(Application.persistentDataPath);
        // The database lists the signed-in user as the only member of the team group.
        File.WriteAllText(Path.Combine(StandInEngine.Root, "database.json"),
            "{\"userGroups\":{\"" + Team + "\":{\"members\":[\"" + Uid + "@example.com\"]}}}");
        // Sign-in runs before the log hook is attached, so anything it logs is not kept.
        SignIn(Uid);
        Application.logMessageReceived += OnLog;
    }

    /// <summary>
    /// Undoes what the tests change: the log hook, the mobile-platform flag, the loaded kit, the
    /// database file and the two owner folders.
    /// </summary>
    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        PlatformUISelector.IsAquiferMobilePlatform = false;
        AddressablesLoader.currentStudioKit = null;
        File.Delete(Path.Combine(StandInEngine.Root, "database.json"));
        // Only the two owner folders are removed here; the constructor wipes the rest before the
        // next test.
        foreach (string owner in new[] { Uid, Team })
            if (Directory.Exists(Path.Combine(Application.persistentDataPath, owner))) Directory.Delete(Path.Combine(Application.persistentDataPath, owner), true);
    }

    // ----- choosing a kit, then a flow -----

    static string[] Shown(SelectionPanel panel) =>
        panel.GetComponentsInChildren<SelectionObject>(true).Select(o => o.GetComponentInChildren<Text>().text).ToArray();

    /// <summary>
    /// Single makes the tap fail when no item, or more than one, carries the label; inactive items
    /// count because of the true argument.
    /// </summary>
    static void Tap(SelectionPanel panel, string label) =>
        panel.GetComponentsInChildren<SelectionObject>(true).Single(o => o.GetComponentInChildren<Text>().text == label).Select();

    /// <summary>
    /// Invokes the Submit button's listeners directly, so it runs even while the button is hidden;
    /// tests check its activeSelf on their own.
    /// </summary>
    static void Submit(SelectionPanel panel) => panel.transform.Find("Submit").GetComponent<Button>().onClick.Invoke();

    [Fact]
    public void ChoosingATemplateLoadsItsKitAndChoosingAFlowLoadsTheFlow()
    {
        // Loading the kit lets the template pointing at Kit resolve; NoSuchKit has nothing behind
        // it and is only listed.
        TestKit.LoadKit();
        // Fills the template's private fields by name through Set.
        TemplateData Template(string name, string kit)
        {
            var t = ScriptableObject.CreateInstance<TemplateData>();
            Set(t, "m_DisplayName", name);
            Set(t, "m_StudioKit", new UnityEngine.AddressableAssets.AssetReference(kit));
            return t;
        }
        // Clearing first keeps templates added by an earlier test out of the list.
        AddressablesLoader.templates.Clear();
        AddressablesLoader.templates.AddRange(new[] { Template("Talk show", "Kit"), Template("News", "NoSuchKit") });
        // The iPhone platform makes FlowMain open on the phone's kit selection.
        Application.platform = RuntimePlatform.IPhonePlayer;
        FlowMainScene editor = TestKit.FlowMain();
        errors.Clear(); // the editor fixture's own messages
        var (kits, flows) = (editor.Templates, editor.Flows);
        // One frame lets the panel build its selection items before they are read.
        StandInEngine.Frame();

        // The list shows the data last to first; a tap picks the item it shows.
        Assert.Equal(new[] { "News", "Talk show" }, Shown(kits));
        // Submit stays hidden until an item is picked.
        Assert.False(kits.transform.Find("Submit").gameObject.activeSelf);
        Tap(kits, "Talk show");
        Submit(kits);
        // The kit loads over frames; RunUntil steps frames until the condition holds, and the
        // Assert fails if it never does.
        Assert.True(StandInEngine.RunUntil(() => AddressablesLoader.currentStudioKit != null));
        Assert.Equal("Kit", AddressablesLoader.currentStudioKit.name);
        // With the kit loaded the flow list is shown, holding the kit's one flow.
        Assert.True(flows.gameObject.activeInHierarchy);
        Assert.Equal(new[] { "Intro" }, Shown(flows));

        Tap(flows, "Intro");
        Submit(flows);
        Assert.True(StandInEngine.RunUntil(() => editor.Loaded));
        Assert.Equal("Intro", editor.Loader.LoadedFlowData.name);

        // Leaving a face track's record mode on the phone clears the selection without an error.
        Transform face = editor.Loader.LoadedCharacters[0].faceTrack.transform;
        // The button's listeners are invoked directly; an error they log fails the next Assert.
        face.Find("ExitRecordMode").GetComponent<Button>().onClick.Invoke();
        Assert.Empty(errors);
    }

    // ----- saved scenes -----

    // A save as the app writes it on mobile: <owner>/Kit_Intro/<id>/Kit_Intro<id>.RenderSave, with its <id>.png.
    static string WriteSave(string root, string owner, string id, string name, string modified, bool thumbnail = true)
    {
        var save = ScriptableObject.CreateInstance<FlowSaveData>();
        // The version field gets the class's current version constant.
        save.v = FlowSaveData.version;
        save.id = id;
        save.saveName = name;
        save.kitName = "Kit";
        save.flowName = "Intro";
        // teamName carries the owner folder name, whether that owner is the user or the team.
        save.teamName = owner;
        save.creationDate = "1/2/2024";
        // Tests pass modified dates in the same order as the ids, so a newest-first listing comes
        // out the same by either.
        save.lastModifiedDate = modified;
        save.duration = 30f;
        save.cameraAspect = "16:9";
        // Kit and flow names joined as Kit_Intro form the folder level that local and cloud save
        // paths share.
        string dir = Path.Combine(root, owner, "Kit_Intro", id);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "Kit_Intro" + id + ".RenderSave");
        // JsonUtility writes the save's serialized fields, pretty-printed.
        File.WriteAllText(path, JsonUtility.ToJson(save, true));
        // Leaving the thumbnail out lets a test check an entry with no sprite.
        if (thumbnail)
        {
            // A 4-by-2 texture: its width of 4 is what the listing test checks to know this file
            // became the entry's sprite.
            var tex = new Texture2D(4, 2);
            File.WriteAllBytes(Path.Combine(dir, id + ".png"), tex.EncodeToPNG());
        }
        // Returns the .RenderSave path, which the tap test compares with the path the editor
        // loaded.
        return path;
    }

    /// <summary>
    /// Writes a save where the app keeps its local saves, the persistent data path.
    /// </summary>
    static string Local(string owner, string id, string name, string modified, bool thumbnail = true) =>
        WriteSave(Application.persistentDataPath, owner, id, name, modified, thumbnail);

    /// <summary>
    /// Maps a cloud path such as users/&lt;uid&gt;/render/... onto the folder the backend keeps its
    /// storage in, so tests can seed or inspect it.
    /// </summary>
    static string Cloud(string path) => Path.Combine(StandInEngine.Root, "storage", path);

    /// <summary>
    /// Reads the message box's private desktopTitle field by reflection; the refresh test polls it
    /// to learn when a sync ends.
    /// </summary>
    static string Title(MessageBox box) => ((TextMeshProUGUI)typeof(MessageBox).GetField("desktopTitle",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(box)).text;

    /// <summary>
    /// Gathers the saves screen's parts from one FlowMain instance; every member is read again on
    /// each access, so it sees entries added or removed since.
    /// </summary>
    sealed class SavesScreen
    {
        public FlowMainScene Editor;
        public SaveSelectionManager Manager => Editor.Saves;
        public MessageBox Box => Editor.Message;
        public RenameSavePanel Rename => Editor.Rename;
        public InputField RenameInput => Get<InputField>(Rename, "inputField");
        /// <summary>
        /// Keyed by button text, so two buttons with the same label would make ToDictionary throw.
        /// </summary>
        public Dictionary<string, Button> Categories => Manager.CategoryTransform.GetComponentsInChildren<Button>(true)
            .ToDictionary(b => b.GetComponent<Text>().text);
        /// <summary>
        /// Single fails unless exactly one panel, inactive ones included, has that teamName.
        /// </summary>
        public SaveSelectionPanel Panel(string team) => Manager.GetComponentsInChildren<SaveSelectionPanel>(true).Single(p => p.teamName == team);
        /// <summary>
        /// Sorted by sibling index, which is the order the list shows the entries on screen.
        /// </summary>
        public SaveSelectionObject[] Entries(string team) => Panel(team).GetComponentsInChildren<SaveSelectionObject>(true)
            .OrderBy(e => e.transform.GetSiblingIndex()).ToArray();
    }

    /// <summary>
    /// Invokes the listeners of the child named Back under any screen.
    /// </summary>
    static void Back(Component screen) => screen.transform.Find("Back").GetComponent<Button>().onClick.Invoke();

    // The mobile "your scenes" screen: the start's FlowMain on an iPhone, which opens on the kit selection, whose Back
    // shows the saved scenes.
    SavesScreen OpenSavesScreen()
    {
        Application.platform = RuntimePlatform.IPhonePlayer;
        var screen = new SavesScreen { Editor = TestKit.FlowMain() };
        // The kit selection shows first and the saves manager is hidden.
        Assert.True(screen.Editor.Templates.isActiveAndEnabled && !screen.Manager.gameObject.activeInHierarchy);
        Back(screen.Editor.Templates);
        // The manager comes up over frames, so the test waits for it.
        Assert.True(StandInEngine.RunUntil(() => screen.Manager.isActiveAndEnabled));
        Assert.False(screen.Editor.Templates.gameObject.activeInHierarchy);
        errors.Clear(); // the editor fixture's own messages
        return screen;
    }

    [Fact]
    public void SavedScenesAreListedPerFolderNewestFirstWithTheirThumbnails()
    {
        // Two user saves, the newer one without a thumbnail, and one team save.
        Local(Uid, "20240102100000", "Older", "1/2/2024 10:00:00 AM");
        Local(Uid, "20240305100000", "Newer", "3/5/2024 10:00:00 AM", thumbnail: false);
        Local(Team, "20240401100000", "TeamScene", "4/1/2024 10:00:00 AM");
        // A folder named Unity sits beside the owner folders; the category assertion shows it gets
        // no category.
        Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "Unity"));

        SavesScreen screen = OpenSavesScreen();

        // The user's own folder is labelled Your Animations and comes first; the team keeps its
        // own name.
        Assert.Equal(new[] { "Your Animations", Team }, screen.Manager.CategoryTransform.GetComponentsInChildren<Text>(true).Select(t => t.text).ToArray());
        Assert.True(screen.Panel(Uid).gameObject.activeSelf);
        Assert.False(screen.Panel(Team).gameObject.activeSelf);
        // Refresh is hidden on the user's own category and shown once a team category is chosen.
        Assert.False(screen.Manager.RefreshButton.gameObject.activeSelf);
        SaveSelectionObject[] own = screen.Entries(Uid);
        Assert.Equal(new[] { "Newer", "Older" }, own.Select(e => e.saveData.saveName).ToArray());
        // Newer has no thumbnail, so its image has no sprite; Older's sprite has the width of 4
        // written by WriteSave.
        Assert.Null(own[0].GetComponentInChildren<Image>().sprite);
        Assert.Equal(4, own[1].GetComponentInChildren<Image>().sprite.texture.width);

        screen.Categories[Team].onClick.Invoke();
        Assert.False(screen.Panel(Uid).gameObject.activeSelf);
        Assert.True(screen.Manager.RefreshButton.gameObject.activeSelf);
        Assert.Equal(new[] { "TeamScene" }, screen.Entries(Team).Select(e => e.saveData.saveName).ToArray());
        Assert.Equal(Team, screen.Entries(Team)[0].saveData.teamName);
        Assert.Empty(errors);
    }

    [Fact]
    public void RenamingASaveGivesItANewIdAndMovesTheOldCloudCopyToBackups()
    {
        const string oldId = "20240102100000";
        Local(Uid, oldId, "Draft", "1/2/2024 10:00:00 AM");
        // A cloud copy under the old id, which the rename has to move into backups.
        string oldCloud = Cloud("users/" + Uid + "/render/Kit_Intro/" + oldId);
        Directory.CreateDirectory(oldCloud);
        File.WriteAllText(Path.Combine(oldCloud, "Kit_Intro" + oldId + ".RenderSave"), "{}");
        SavesScreen screen = OpenSavesScreen();

        screen.Entries(Uid)[0].renameButton.onClick.Invoke();
        Assert.Equal("Draft", screen.RenameInput.text);
        screen.RenameInput.text = "Final";
        // Setting text alone does not raise onEndEdit on a Unity InputField, so the event is
        // raised by hand.
        screen.RenameInput.onEndEdit.Invoke("Final");
        ((Button)typeof(RenameSavePanel).GetField("confrim", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(screen.Rename)).onClick.Invoke();

        // After the rename the list holds one entry, carrying the new name.
        Assert.True(StandInEngine.RunUntil(() => screen.Entries(Uid).Length == 1 && screen.Entries(Uid)[0].saveData.saveName == "Final"));
        string newId = screen.Entries(Uid)[0].saveData.id;
        // The rename gives a new id, so the local folder under the old id goes and the cloud gets
        // a new folder holding the thumbnail and the save.
        Assert.NotEqual(oldId, newId);
        Assert.False(Directory.Exists(Path.Combine(Application.persistentDataPath, Uid, "Kit_Intro", oldId)));
        string newCloud = Cloud("users/" + Uid + "/render/Kit_Intro/" + newId);
        Assert.True(File.Exists(Path.Combine(newCloud, newId + ".png")));
        Assert.True(File.Exists(Path.Combine(newCloud, "Kit_Intro" + newId + ".RenderSave")));
        Assert.False(Directory.Exists(oldCloud));
        // backups/ is put in front of the old cloud path, keeping the folder's relative place.
        Assert.True(Directory.Exists(Cloud("backups/users/" + Uid + "/render/Kit_Intro/" + oldId)));
        Assert.Empty(errors);
    }

    [Fact]
    public void DuplicatingATeamSaveAddsACopyUploadedToTheTeam()
    {
        Local(Uid, "20240102100000", "Mine", "1/2/2024 10:00:00 AM");
        Local(Team, "20240401100000", "Pitch", "4/1/2024 10:00:00 AM");
        SavesScreen screen = OpenSavesScreen();
        // Choosing the team category first makes the duplicated entry a team save.
        screen.Categories[Team].onClick.Invoke();

        screen.Entries(Team)[0].duplicateButton.onClick.Invoke();

        // Waits for the copy to appear, then one more frame before its data is read.
        Assert.True(StandInEngine.RunUntil(() => screen.Entries(Team).Length == 2));
        StandInEngine.Frame();
        var copy = screen.Entries(Team).Single(e => e.saveData.id != "20240401100000").saveData;
        // The copy's name is the original's followed by an em dash and DUPLICATE.
        Assert.Equal("Pitch\u2014DUPLICATE", copy.saveName);
        Assert.Contains(screen.Entries(Team), e => e.saveData.saveName == "Pitch");
        // Since the source is a team save, the copy uploads under userGroups/<team> and not under
        // users/<uid>.
        string cloud = Cloud("userGroups/" + Team + "/render/Kit_Intro/" + copy.id);
        Assert.True(File.Exists(Path.Combine(cloud, copy.id + ".png")));
        Assert.True(File.Exists(Path.Combine(cloud, "Kit_Intro" + copy.id + ".RenderSave")));
        Assert.Empty(errors);
    }

    [Fact]
    public void DeletingASaveRemovesItLocallyAndFromTheCloud()
    {
        const string id = "20240102100000";
        // A second save, so the list after deleting shows the other one is kept.
        Local(Uid, id, "Old", "1/2/2024 10:00:00 AM");
        Local(Uid, "20240305100000", "Kept", "3/5/2024 10:00:00 AM");
        string cloud = Cloud("users/" + Uid + "/render/Kit_Intro/" + id);
        Directory.CreateDirectory(cloud);
        File.WriteAllText(Path.Combine(cloud, "Kit_Intro" + id + ".RenderSave"), "{}");
        File.WriteAllText(Path.Combine(cloud, id + ".png"), "png");
        SavesScreen screen = OpenSavesScreen();

        SaveSelectionObject entry = screen.Entries(Uid).Single(e => e.saveData.id == id);
        // Delete opens a confirmation box instantiated beside the panel; its first button
        // confirms.
        entry.deleteButton.onClick.Invoke();
        Transform confirm = screen.Panel(Uid).transform.parent.Find("DeleteSaveBox(Clone)");
        confirm.GetComponentInChildren<Button>().onClick.Invoke();

        // The cloud deletion counts as done once the folder is gone or empty.
        Assert.True(StandInEngine.RunUntil(() => !Directory.Exists(cloud) || Directory.GetFiles(cloud).Length == 0));
        StandInEngine.Frame();
        Assert.False(Directory.Exists(Path.Combine(Application.persistentDataPath, Uid, "Kit_Intro", id)));
        Assert.Equal(new[] { "Kept" }, screen.Entries(Uid).Select(e => e.saveData.saveName).ToArray());
        Assert.Empty(errors);
    }

    [Fact]
    public void RefreshDownloadsTheTeamsSavesAndDropsOnesDeletedFromTheCloud()
    {
        const string id = "20240401100000";
        string cloud = Cloud("userGroups/" + Team + "/render/Kit_Intro/" + id);
        // Writes a team save straight into cloud storage: owner render under userGroups/<team>
        // gives userGroups/<team>/render/Kit_Intro/<id>, the layout cloud saves use.
        WriteSave(Cloud("userGroups/" + Team), "render", id, "Shared", "4/1/2024 10:00:00 AM");
        // An extra file in the cloud folder; the local file listing after the sync shows it is not
        // downloaded.
        File.WriteAllText(Path.Combine(cloud, "voice.wav"), "RIFF");
        Local(Uid, "20240102100000", "Mine", "1/2/2024 10:00:00 AM");
        // A local team save with no cloud copy, which the refresh drops.
        Local(Team, "20230101100000", "Stale", "1/1/2023 10:00:00 AM");
        SavesScreen screen = OpenSavesScreen();
        screen.Categories[Team].onClick.Invoke();

        screen.Manager.RefreshButton.onClick.Invoke();

        // The message box's title marks the sync's end.
        Assert.True(StandInEngine.RunUntil(() => Title(screen.Box) == "Sync Complete"));
        StandInEngine.Frame();
        string local = Path.Combine(Application.persistentDataPath, Team, "Kit_Intro", id);
        // Ordinal sorting fixes the expected order: the png name starts with a digit, which sorts
        // before the K of Kit_Intro.
        Assert.Equal(new[] { id + ".png", "Kit_Intro" + id + ".RenderSave" }, Directory.GetFiles(local).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
        Assert.Equal(new[] { "Shared" }, screen.Entries(Team).Select(e => e.saveData.saveName).ToArray());
        Assert.Empty(errors);
    }

    [Fact]
    public void SharingASaveToATeamUploadsACopyUnderTheTeam()
    {
        Local(Uid, "20240102100000", "Mine", "1/2/2024 10:00:00 AM");
        // An empty team folder exists before the screen opens; the shared copy is later listed
        // under it.
        Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, Team));
        SavesScreen screen = OpenSavesScreen();
        // The dialog is shown while the screen fills in its team toggles; it stays closed until a save's share button opens it.
        screen.Manager.ShareDialog.SetActive(false);

        screen.Entries(Uid)[0].shareButton.onClick.Invoke();
        Assert.True(screen.Manager.ShareDialog.activeSelf);
        // Turning on the toggle labelled with the team makes the team a share target.
        screen.Manager.ToggleParentTransform.GetComponentsInChildren<Toggle>().Single(t => t.GetComponentInChildren<Text>().text == Team).isOn = true;
        screen.Manager.ShareButton.onClick.Invoke();

        string teamCloud = Cloud("userGroups/" + Team + "/render/Kit_Intro");
        // Waits until the team's Kit_Intro cloud folder holds exactly one save folder with two
        // files, the save and its thumbnail.
        Assert.True(StandInEngine.RunUntil(() => Directory.Exists(teamCloud) && Directory.GetFiles(Directory.GetDirectories(teamCloud).Single()).Length == 2));
        string copyId = Path.GetFileName(Directory.GetDirectories(teamCloud).Single());
        // The shared copy gets an id of its own.
        Assert.NotEqual("20240102100000", copyId);
        Assert.True(File.Exists(Path.Combine(teamCloud, copyId, copyId + ".png")));
        Assert.False(screen.Manager.ShareDialog.activeSelf);
        // After sharing, the team category lists the copy under the original's name.
        screen.Categories[Team].onClick.Invoke();
        Assert.Equal(new[] { "Mine" }, screen.Entries(Team).Select(e => e.saveData.saveName).ToArray());
        Assert.Empty(errors);
    }

    [Fact]
    public void TappingASavedSceneOpensItInTheEditorButADragDoesNot()
    {
        const string id = "20240102100000";
        string path = Local(Uid, id, "Mine", "1/2/2024 10:00:00 AM");
        TestKit.LoadKit();
        SavesScreen screen = OpenSavesScreen();
        FlowMainScene editor = screen.Editor;
        SaveSelectionObject entry = screen.Entries(Uid)[0];
        // Both presses start on the entry's Touch child.
        Vector2 centre = entry.transform.Find("Touch").position;

        entry.OnPointerDown(new PointerEventData(null) { position = centre });
        // A 40-unit move between down and up counts as a drag, so nothing opens even after five
        // frames.
        entry.OnPointerUp(new PointerEventData(null) { position = centre + new Vector2(0, 40) });
        StandInEngine.Frames(5);
        Assert.False(editor.Loaded);

        entry.OnPointerDown(new PointerEventData(null) { position = centre });
        // A 1-unit move counts as a tap and loads the save into the editor.
        entry.OnPointerUp(new PointerEventData(null) { position = centre + new Vector2(0, 1) });
        Assert.True(StandInEngine.RunUntil(() => editor.Loaded));
        Assert.Equal(path, editor.LoadedPath);
        Assert.Equal("Intro", editor.Loader.LoadedFlowData.name);
        Assert.Empty(errors);
    }

    // ----- the phone's screens: each Back where its code says; an AR flow's editor -----

    // The kit the boot loaded, listed by its template in the phone's kit selection.
    static StudioKitData ListedKit()
    {
        // Loads the kit and adds a template naming it, so the kit selection lists it under the
        // kit's own name.
        StudioKitData kit = TestKit.LoadKit();
        var template = ScriptableObject.CreateInstance<TemplateData>();
        // Set returns its target, which lets the two calls chain.
        Set(Set(template, "m_DisplayName", kit.name), "m_StudioKit", new UnityEngine.AddressableAssets.AssetReference(kit.name));
        AddressablesLoader.templates.Add(template);
        return kit;
    }

    /// <summary>
    /// Waits for the label to be listed before tapping and submitting it, since panels fill in over
    /// frames.
    /// </summary>
    static void Choose(SelectionPanel panel, string label)
    {
        Assert.True(StandInEngine.RunUntil(() => Shown(panel).Contains(label)));
        Tap(panel, label);
        Submit(panel);
    }

    [Fact]
    public void TheSavedScenesAndTheFlowsGoBackToTheKitSelection()
    {
        ListedKit();
        SavesScreen screen = OpenSavesScreen();   // the kit selection's Back shows the saved scenes
        var (kits, flows) = (screen.Editor.Templates, screen.Editor.Flows);
        errors.Clear();

        // The manager's Back returns to the kit selection and hides the manager.
        Back(screen.Manager);
        Assert.True(StandInEngine.RunUntil(() => kits.isActiveAndEnabled));
        Assert.False(screen.Manager.gameObject.activeInHierarchy);

        Choose(kits, "Kit");
        Assert.True(StandInEngine.RunUntil(() => flows.isActiveAndEnabled && Shown(flows).Length == 1));
        // Back on the flow list returns to the kit selection within the same call, so no frames
        // are stepped before the asserts.
        Back(flows);
        Assert.True(kits.isActiveAndEnabled);
        Assert.False(flows.gameObject.activeInHierarchy);
        Assert.Empty(errors);
    }

    [Fact]
    public void AnARFlowChosenOnThePhoneOpensWithThePickersHiddenAndItsButtonOpensARMode()
    {
        // The kit's first preset flow is marked as AR before FlowMain is built.
        ListedKit().presetFlowData[0].isAR = true;
        Application.platform = RuntimePlatform.IPhonePlayer;
        FlowMainScene editor = TestKit.FlowMain();
        errors.Clear();

        Choose(editor.Templates, "Kit");
        Choose(editor.Flows, "Intro");
        Assert.True(StandInEngine.RunUntil(() => editor.Loaded));
        StandInEngine.Frame();
        // Once the AR flow is loaded neither picker is shown.
        Assert.False(editor.Templates.gameObject.activeInHierarchy || editor.Flows.gameObject.activeInHierarchy);

        editor.AR.EnableARModeBtn.onClick.Invoke();
        StandInEngine.Frames(20);
        Assert.True(editor.AROrigin.activeSelf);
        // Opening AR mode activates the AR origin and gives the AR camera a depth of 2.
        Assert.Equal(2, editor.ARCamera.depth);
        Assert.Empty(errors);
    }

    // ----- the phone's AR mode: its button while in AR, the rewind and fast-forward holds, the pinch, redo -----

    [Fact]
    public void InARModeTheARButtonIsHiddenTheHoldsScrubAPinchSizesAndRedoDeletesTheTake()
    {
        ListedKit().presetFlowData[0].isAR = true;
        Application.platform = RuntimePlatform.IPhonePlayer;
        FlowMainScene editor = TestKit.FlowMain();
        Choose(editor.Templates, "Kit");
        Choose(editor.Flows, "Intro");
        Assert.True(StandInEngine.RunUntil(() => editor.Loaded));
        errors.Clear();
        // Invokes a button held in a private field of the AR component.
        void Press(string button) => Get<Button>(editor.AR, button).onClick.Invoke();

        Press("enableARModeBtn");
        StandInEngine.Frames(20);
        // While in AR mode the enable button is hidden.
        Assert.False(editor.AR.EnableARModeBtn.gameObject.activeSelf);

        // Each hold lasts ten frames; the playhead's move over them.
        float Hold(string button)
        {
            var hold = Get<ButtonHoldHandler>(editor.AR, button);
            float from = editor.Timeline.GetTime();
            hold.OnPointerDown(new PointerEventData(EventSystem.current));
            StandInEngine.Frames(10);
            hold.OnPointerUp(new PointerEventData(EventSystem.current));
            return editor.Timeline.GetTime() - from;
        }
        // Fast-forward moves the playhead forward by more than 0.1 and rewind moves it back by
        // more than 0.1.
        Assert.True(Hold("fastForwardBtn") > 0.1f);
        Assert.True(Hold("rewindBtn") < -0.1f);

        // In sizing mode, two fingers spreading for ten frames grow the character.
        Press("placementBtn");
        var character = CameraMgr.Instance.GetCurrentCharacter().transform;
        float scale = character.localScale.x;
        // Fingers at x 100 and -100 move by 10 and -10 each frame, so both move outward and the
        // pinch spreads.
        Touch Finger(float x) => new Touch { position = new Vector2(x, 0), deltaPosition = new Vector2(x / 10, 0), deltaTime = 0.02f, phase = TouchPhase.Moved };
        Input.SetTouches(Finger(100), Finger(-100));
        StandInEngine.Frames(10);
        // Clearing the touches ends the pinch before the scale is read.
        Input.SetTouches();
        Assert.True(character.localScale.x > scale);
        Press("sizingBtn");
        // Records a five-frame take, then stops.
        Press("startRecordBtn");
        StandInEngine.Frames(5);
        Press("stopRecordBtn");
        // Waits, with a limit of 300, for the recorder's private state to reach DoneMode.
        Assert.True(StandInEngine.RunUntil(() => Get<ARRecording.ARRecordState>(editor.AR, "currentState") == ARRecording.ARRecordState.DoneMode, 300));
        // Single fails unless exactly one recording_*.mp4 exists in the local folder.
        string take = Directory.GetFiles(Application.persistentDataPath, "recording_*.mp4").Single();
        // Redo deletes the take's file.
        Press("redoBtn");
        Assert.False(File.Exists(take));
        Assert.Empty(errors);
    }
}
