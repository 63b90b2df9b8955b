using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Aquifer.BelvoLio.Util;
using Firebase.Messaging;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Scenes;
using static TestScene;

// The start of the app after sign-in: the loader scene, onboarding, permissions and notifications.
public class BootTests
{
    const string Uid = "backend-user";

    static List<string> WatchErrors()
    {
        var errors = new List<string>();
        Application.logMessageReceived += (message, trace, type) =>
        {
            if (type == LogType.Error || type == LogType.Exception) errors.Add(message);
        };
        return errors;
    }

    // The start's loader scene, with the model downloader beside the SceneLoader when asked.
    static SceneLoader LoaderScene(bool modelDownloader = false) =>
        Scenes.Loader(root => { if (modelDownloader) root.AddComponent<ModelDownloader>(); });

    // A client's content for a platform, as the kit build puts it on the content server: its catalog names the
    // template by its remote address, which the app has signed before loading it.
    static void WriteContent(string platform, string clientId, string templateName)
    {
        string folder = Path.Combine(StandInEngine.PathUnder("content"), platform, clientId);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "template.json"), "{\"m_DisplayName\":\"" + templateName + "\"}");
        File.WriteAllText(Path.Combine(folder, "catalog.json"),
            "{\"entries\":[{\"address\":\"" + templateName + "\",\"labels\":[\"Template\"],\"type\":\"TemplateData\"," +
            "\"file\":\"https://content.example/addressables/" + platform + "/" + clientId + "/template.json\"}]}");
    }

    [Fact]
    public void BootLoadsTheKitCatalogsTemplatesAndFirstCloudSavesThenOpensFlowMain()
    {
        BackendTests.Start();
        StandInEngine.Start();
        var errors = WatchErrors();
        Clean();
        WriteContent("StandaloneLinux64", "boot-client", "Morning Show");
        WriteContent("iOS", "mobile-client", "Phone Show");
        string cloud = Path.Combine(StandInEngine.PathUnder("storage"), "users", Uid, "render", "Kit_Intro", "cloud-save");
        Directory.CreateDirectory(cloud);
        File.WriteAllText(Path.Combine(cloud, "cloud-save.RenderSave"), "{\"id\":\"cloud-save\"}");
        string stale = Path.Combine(Application.persistentDataPath, "old-layout");
        Directory.CreateDirectory(stale);

        LoaderScene();
        Assert.True(StandInEngine.RunUntil(() => SceneManager.GetActiveScene().name == "FlowMain", 600));

        Assert.Equal(new[] { "boot-client" }, AddressablesLoader.studioKitUrls.Select(u => u.clientId).ToArray());
        Assert.Equal(new[] { "Morning Show" }, AddressablesLoader.templates.Select(t => t.DisplayName).ToArray());
        Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, Uid, "Kit_Intro", "cloud-save", "cloud-save.RenderSave")));
        // First run: the old directory layout is gone and the rule is not applied again.
        Assert.False(Directory.Exists(stale));
        Assert.Equal(1, PlayerPrefs.GetInt("GroupFolderStructure"));
        Assert.True(errors.Count == 0, string.Join("\n", errors));
        Clean();
    }

    [Fact]
    public void TheModelDownloaderPrunesStaleDownloadsAndCopiesTheBundledModelsBeforeOpeningFlowMain()
    {
        BackendTests.Start();
        StandInEngine.Start();
        Clean();
        PlayerPrefs.SetInt("GroupFolderStructure", 1);
        WriteContent("StandaloneLinux64", "models-client", "Evening Show");   // (a catalog the app has not loaded before in this process)
        string bundled = Path.Combine(Application.streamingAssetsPath, "Models");
        string downloads = Path.Combine(Application.persistentDataPath, "input", "models", "downloads");
        Directory.CreateDirectory(bundled);
        Directory.CreateDirectory(downloads);
        File.WriteAllText(Path.Combine(bundled, "Bundled.fbx"), "bundled");
        File.WriteAllText(Path.Combine(downloads, "Kept.fbx"), "kept");
        File.WriteAllText(Path.Combine(downloads, "Stale.fbx"), "stale");
        FbxFileUtils.UserStorage.userFileList.Add("Kept.fbx");   // the user's files the database lists

        // (The SceneLoader beside it starts its own load too; the first of the two to reach the templates finds them not yet
        // signed and logs that, the other loads them.)
        LoaderScene(modelDownloader: true);
        Assert.True(StandInEngine.RunUntil(() => SceneManager.GetActiveScene().name == "FlowMain", 600));

        Assert.Equal("bundled", File.ReadAllText(Path.Combine(Application.persistentDataPath, "input", "models", "Bundled.fbx")));
        Assert.Equal(new[] { "Kept.fbx" }, Directory.GetFiles(downloads).Select(Path.GetFileName).ToArray());
        Assert.True(Directory.Exists(Path.Combine(Application.persistentDataPath, "output")));
        Assert.Equal(new[] { "Evening Show" }, AddressablesLoader.templates.Select(t => t.DisplayName).ToArray());
        FbxFileUtils.UserStorage.userFileList.Clear();
        foreach (string dir in new[] { bundled, Path.Combine(Application.persistentDataPath, "input"), Path.Combine(Application.persistentDataPath, "output") })
            Directory.Delete(dir, true);
        Clean();
    }

    // Removes what the boot tests leave: their content, the user's cloud and local saves.
    static void Clean()
    {
        foreach (string dir in new[] { Path.Combine(StandInEngine.Root, "content", "StandaloneLinux64"), Path.Combine(StandInEngine.Root, "content", "iOS"),
                     Path.Combine(StandInEngine.Root, "storage", "users", Uid), Path.Combine(Application.persistentDataPath, Uid) })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    [Fact]
    public void ALaterBootKeepsLocalFilesAndAnUnknownPlatformGetsNoKits()
    {
        BackendTests.Start();
        var errors = WatchErrors();
        PlayerPrefs.SetInt("GroupFolderStructure", 1);
        string project = Path.Combine(Application.persistentDataPath, Uid, "Kit_Intro", "kept");
        Directory.CreateDirectory(project);
        AddressablesLoader.studioKitUrls.Clear();

        // The server refuses a platform it has no builds for; the list stays empty.
        bool done = false;
        CoroutineRunner.Instance.StartCoroutine(Then(AddressablesLoader.GetStudioKitURLS("Android"), () => done = true));
        Assert.True(StandInEngine.RunUntil(() => done, 30));
        Assert.Empty(AddressablesLoader.studioKitUrls);
        Assert.Contains(errors, e => e.Contains("unknown platform Android"));

        // The app itself refuses to boot on a platform it has no content name for.
        errors.Clear();
        Application.platform = RuntimePlatform.Android;
        LoaderScene();
        StandInEngine.Frames(30);
        Assert.Contains(errors, e => e.Contains("Unsupported application platform: Android"));
        Assert.NotEqual("FlowMain", SceneManager.GetActiveScene().name);
        Assert.True(Directory.Exists(project));
        Clean();
    }

    static System.Collections.IEnumerator Then(System.Collections.IEnumerator routine, System.Action after)
    {
        yield return routine;
        after();
    }

    [Fact]
    public void OnboardingShowsContinueOnlyOnceTheLastSlideSettles()
    {
        BackendTests.Start(signIn: false);
        Scenes.UserLogin();
        var panel = Object.FindObjectOfType<OnboardingSlidesPanel>(true);
        var (dots, next) = (Get<GameObject>(panel, "dotsContainer"), Get<GameObject>(panel, "continueButton"));
        panel.gameObject.SetActive(true);   // the slides show
        Assert.False(next.activeSelf);
        Assert.True(dots.activeSelf);

        // Scrolling back before the last slide settles cancels the reveal.
        panel.OnScrollChangeEnd(2);
        StandInEngine.Frames(3);
        panel.OnScrollChanged(1);
        StandInEngine.Frames(30);
        Assert.False(next.activeSelf);

        panel.OnScrollChangeEnd(2);
        StandInEngine.Frames(30);
        Assert.True(next.activeSelf);
        Assert.False(dots.activeSelf);
    }

    [Fact]
    public void GrantingTheMicrophoneIsRememberedAndPushMessagesAreOnlyLogged()
    {
        BackendTests.Start();
        PlayerPrefs.SetInt("GroupFolderStructure", 1);
        Clean();
        WriteContent("StandaloneLinux64", "permissions-client", "Noon Show");   // what the loader beside it loads (a catalog not loaded before in this process)
        var logs = new List<string>();
        Application.logMessageReceived += (message, trace, type) => logs.Add(type + ": " + message);

        var permissions = LoaderScene().GetComponentInChildren<PermissionsMgr>();
        var (mic, prompt) = (Get<Button>(permissions, "micButton"), Get<Text>(permissions, "promptText"));
        StandInEngine.Frame();
        Assert.True(mic.interactable);
        Assert.False(permissions.permissionsGranted);
        Assert.Equal("Allow the microphone to record your voice.", prompt.text);

        mic.onClick.Invoke();
        StandInEngine.Frames(30);
        Assert.False(mic.interactable);
        Assert.True(permissions.permissionsGranted);
        Assert.Equal("true", PlayerPrefs.GetString("PermissionsGranted"));

        // A push message reaches both listeners, which only log it.
        var received = (System.EventHandler<MessageReceivedEventArgs>)typeof(FirebaseMessaging)
            .GetField("MessageReceived", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        received(null, new MessageReceivedEventArgs(new FirebaseMessage
        {
            From = "studio", MessageType = "news", MessageId = "m1",
            Notification = new FirebaseNotification { Title = "New kit", Body = "A new studio kit is out." }
        }));
        Assert.Equal(2, logs.Count(l => l == "Log: Notification Title: New kit"));
        Assert.DoesNotContain(logs, l => l.StartsWith("Error") || l.StartsWith("Exception"));
        Clean();
    }

    [Fact]
    public void RateMyAppAnswersThePluginThatTheDialogMayShowWithTheAppsMessage()
    {
        StandInEngine.Reset();
        var rate = new GameObject("RateMyApp").AddComponent<RateMyAppAdvanced>();

        // The plugin asks its delegate before it shows the rating dialog.
        var asked = VoxelBusters.NativePlugins.NPBinding.Utility.RateMyApp.Delegate;
        Assert.Same(rate, asked);
        Assert.True(asked.CanShowRateMyAppDialog());
        asked.OnBeforeShowingRateMyAppDialog();
        Assert.Equal("My own localised message", VoxelBusters.NativePlugins.NPSettings.Utility.RateMyApp.Message);
    }

    // ---- the loading screen's Cancel ----

    [Fact]
    public void CancelAfterTheLoadFinishedReturnsToTheLoginSignedOut()
    {
        BackendTests.Start();
        PlayerPrefs.SetInt("GroupFolderStructure", 1);
        Clean();
        WriteContent("StandaloneLinux64", "cancel-client", "Late Show");   // (a catalog not loaded before in this process)
        bool finished = false;
        Application.logMessageReceived += (message, trace, type) => finished |= message == "Finished loading...";

        SceneLoader loader = LoaderScene();
        Assert.True(StandInEngine.RunUntil(() => finished, 600));
        Get<Button>(loader, "cancel").onClick.Invoke();
        Assert.True(StandInEngine.RunUntil(() => SceneManager.GetActiveScene().name == "UserLogin", 60));
        Assert.Null(Firebase.Auth.FirebaseAuth.DefaultInstance.CurrentUser);
        Clean();
    }
}
