/*
 * Checks the dashboard that FlowMain opens after sign-in: which page shows first, that the user's
 * local projects list newest first on Home and My Projects, and that the first press on the
 * templates menu fills the kit page with story templates. WriteSave builds save files in the
 * JsonUtility layout the dashboard reads, and Scene returns the dashboard of a fresh FlowMain.
 */
using System.IO;
using System.Linq;
using Aquifer.Firebase;
using Aquifer.Flow;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;
using static Scenes;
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
        // Clearing the shared template list keeps entries added by other tests out of the pages.
        AddressablesLoader.templates.Clear();
        TestScene.SignIn(Uid);

        string userDir = Path.Combine(Application.persistentDataPath, Uid);
        // Deleting the user's folder first leaves exactly the two saves below, so leftovers cannot
        // satisfy the wait for two buttons.
        if (Directory.Exists(userDir)) Directory.Delete(userDir, true);
        WriteSave(userDir, "older", "2024-01-02T10:00:00");
        WriteSave(userDir, "newer", "2024-03-05T10:00:00");

        DesktopManager desktop = Scene();
        HomePage home = desktop.homePage;
        MyProjectsPage projects = desktop.myProjectsPage;
        Assert.True(StandInEngine.RunUntil(() => home.recentContainer.GetComponentsInChildren<SelectionButtonData>(true).Length == 2));
        StandInEngine.Frames(2);

        // Passing true includes inactive buttons, so hidden entries are counted too.
        string[] shown = home.recentContainer.GetComponentsInChildren<SelectionButtonData>(true).Select(b => b.saveData.id).ToArray();
        Assert.Equal(new[] { "newer", "older" }, shown);
        Assert.Equal(new[] { "newer", "older" }, projects.myProjectsContainer.GetComponentsInChildren<SelectionButtonData>(true).Select(b => b.saveData.id).ToArray());
    }

    // The dashboard of the start's FlowMain, awake.
    internal static DesktopManager Scene() => TestKit.FlowMain().Desktop;

    // ---- the dashboard's pages and the side menu ----

    // The dashboard opens on Home alone.
    [Fact]
    public void TheDashboardOpensOnHomeAlone()
    {
        StandInEngine.Reset();
        AddressablesLoader.templates.Clear();
        TestScene.SignIn(Uid);
        DesktopManager desktop = Scene();
        // Waiting on the side menu, with a limit of 300, lets the dashboard finish opening before
        // the pages are inspected.
        Assert.True(StandInEngine.RunUntil(() => desktop.sideMenu.activeSelf, 300));

        var pages = new Pages[] { desktop.homePage, desktop.myProjectsPage, desktop.studioKitPage, desktop.templatePage, desktop.previewPage, desktop.sceneSelectionPage };
        // Of the six pages, only the one whose GameObject is named HomePage may be active.
        Assert.Equal(new[] { "HomePage" }, pages.Where(p => p.gameObject.activeSelf).Select(p => p.name));
    }

    // The side menu's first press on Templates lists the story templates, not the kits.
    [Fact]
    public void TheFirstPressOnTemplatesListsTheStoryTemplates()
    {
        StandInEngine.Reset();
        TestScene.SignIn(Uid);
        StudioKitData kit = TestKit.LoadKit();
        var entry = ScriptableObject.CreateInstance<TemplateData>();
        // Set returns its target, so both private fields of the template entry are filled in one
        // chain; the entry points at the kit through an AssetReference built from the string Kit.
        Set(Set(entry, "m_DisplayName", "Kit Display"), "m_StudioKit", new UnityEngine.AddressableAssets.AssetReference("Kit"));
        AddressablesLoader.templates.Add(entry);
        var story = ScriptableObject.CreateInstance<AquiferTemplate>();
        story.templateName = "Story";
        var save = ScriptableObject.CreateInstance<FlowSaveData>();
        (save.saveName, save.kitName, save.flowName) = ("Block", "Kit", "Intro");
        // The story has one block, built from the kit's first preset flow and a save naming the
        // same kit and flow.
        story.storyBlocks = new System.Collections.Generic.List<AquiferTemplate.StoryBlock> { new AquiferTemplate.StoryBlock { flowData = kit.presetFlowData[0], flowSaveData = save } };
        DesktopManager desktop = TestKit.FlowMain((s, root) => s.Desktop.AquiferTemplates.Add(story)).Desktop;
        Assert.True(StandInEngine.RunUntil(() => desktop.sideMenu.activeSelf, 300));

        desktop.templatesCategories.openMenu.onClick.Invoke();
        Assert.Same(desktop.studioKitPage, desktop.currentPage);
        // The kit page lists the story by its templateName, and the kit entry's Kit Display name
        // does not appear.
        Assert.Equal(new[] { "Story" }, desktop.studioKitPage.kitsContainer.GetComponentsInChildren<SelectionButtonData>().Select(b => b.label.text));
    }
}
