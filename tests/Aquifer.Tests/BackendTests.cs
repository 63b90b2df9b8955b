/*
 * Drives sign-in, the version check, the licence request, subscription billing, cloud-save paging
 * and Quick Create suggestions against the installed Backend. It then checks the records left in
 * the JSON database under StandInEngine.Root and in local folders. Start must open every test: it
 * resets the engine, clears preferences and the database, writes one account and optionally signs
 * it in. Database reads nested nodes back from that file, and Then chains an action after a
 * coroutine so a test can wait on it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aquifer.BelvoLio;
using UserAuthorization = Aquifer.BelvoLio.UserAuthorization;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.BelvoLio.Util;
using Aquifer.Firebase;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using FbxFileUtils;
using Firebase.Functions;
using Newtonsoft.Json.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Scenes;
using static TestScene;

// The app against the stand-in replacement of its backend (stubs/Backend): sign-in checks, billing, cloud saves, Quick Create.
public class BackendTests
{
    const string Uid = "backend-user";
    const string Email = "backend@example.com";

    // A fresh engine, backend and data, with the test account signed in when signIn is set.
    internal static void Start(bool signIn = true)
    {
        // Reset comes first so that Install, the preference wipe and the file writes all land on
        // the fresh engine. Deleting the database and settings files means the assertions see only
        // this test's records and no settings left by an earlier test.
        StandInEngine.Reset();
        Backend.Install();
        PlayerPrefs.DeleteAll();
        File.Delete(Path.Combine(StandInEngine.Root, "database.json"));
        File.Delete(Backend.SettingsPath);
        Resources.RegisterAsset("aquifer-firebase-conf-prod", new TextAsset("{\"project_info\":{\"project_id\":\"aquifer-local\",\"storage_bucket\":\"local-bucket\"}}"));
        // The single account carries the uid, email and password that SignInAs and the
        // remembered-user test rely on.
        File.WriteAllText(Path.Combine(StandInEngine.Root, "accounts.json"),
            "[{\"email\":\"" + Email + "\",\"password\":\"secret\",\"uid\":\"" + Uid + "\",\"displayName\":\"Backend\"}]");
        if (signIn)
            TestScene.SignInAs(Email, "secret");
    }

    /// <summary>
    /// Walks a slash-separated path one key at a time, so "analytics/events" returns the events
    /// node under analytics. The null-conditional step makes a missing key yield null instead of
    /// throwing, and the file is read fresh on every call.
    /// </summary>
    internal static JToken Database(string path)
    {
        JToken node = JToken.Parse(File.ReadAllText(Path.Combine(StandInEngine.Root, "database.json")));
        foreach (string key in path.Split('/')) node = node?[key];
        return node;
    }

    // The UserLogin scene as the start builds it.
    internal static UserAuthorization LoginScene(out GameObject updatePanel, out TextMeshProUGUI updateVersion)
    {
        // Builds the scene, then pulls the updater's private panel and version text by field name
        // so a test can watch the update prompt.
        Scenes.UserLogin();
        var updater = Object.FindObjectOfType<UpdaterUI>();
        updatePanel = Get<GameObject>(updater, "updatePanel");
        updateVersion = Get<TextMeshProUGUI>(updater, "versionText");
        return Object.FindObjectOfType<UserAuthorization>();
    }

    [Fact]
    public void RememberedUserPassesTheVersionCheckAndTheLicenceIsRefused()
    {
        Start();
        // A stored email takes the remembered-user path, and the empty licence means any licence
        // found afterwards would have come from this sign-in.
        PlayerPrefs.SetString("email", Email);
        SGComState.license = "";

        LoginScene(out GameObject updatePanel, out _);
        // Reaching the Loader scene within the limit of 120 shows the whole sign-in chain ran; the
        // two extra frames let work queued after the scene change run before the database and
        // licence are read.
        Assert.True(StandInEngine.RunUntil(() => SceneManager.GetActiveScene().name == "Loader", 120));
        StandInEngine.Frames(2);

        // The version check passed, so the sign-in went on: the user is the session's and the login was recorded.
        Assert.False(updatePanel.activeSelf);
        Assert.Equal(Uid, AuthorizationService.Instance.User.UserId);
        Assert.Contains(Database("analytics/events").Children<JProperty>(), e => (string)e.Value["event_name"] == "studio_login" && (string)e.Value["user_id"] == Uid);
        Assert.Contains(Database("userEvents/" + Uid).Children<JProperty>(), e => (string)e.Value["eventName"] == "AppLogin");

        // The licence server refused: lip-sync has no licence, and asking again is refused too.
        Assert.True(string.IsNullOrEmpty(SGComState.license));
        Assert.True(string.IsNullOrEmpty(AuthorizationService.SgKey));
        var again = AuthorizationService.Instance.CheckSgKeyAsync();
        Assert.True(StandInEngine.RunUntil(() => again.IsCompleted, 10));
        Assert.Equal(FunctionsErrorCode.PermissionDenied, Assert.IsType<FunctionsException>(again.Exception.InnerException).ErrorCode);
    }

    [Fact]
    public void AnAppOlderThanTheMinimumVersionStopsAtTheUpdatePanel()
    {
        Start();
        PlayerPrefs.SetString("email", Email);
        // The minimum 2.0.0 is above the app's 1.4.0, so the check must stop; the panel then shows
        // the recommended 2.1.0 rather than the minimum.
        File.WriteAllText(Backend.SettingsPath, "{\"minVersion\":\"2.0.0\",\"recommendedVersion\":\"2.1.0\"}");
        Application.version = "1.4.0";

        LoginScene(out GameObject updatePanel, out TextMeshProUGUI updateVersion);
        Assert.True(StandInEngine.RunUntil(() => updatePanel.activeSelf, 120));
        StandInEngine.Frames(5);

        Assert.Equal("2.1.0", updateVersion.text);
        Assert.Null(AuthorizationService.Instance.User);
        Assert.NotEqual("Loader", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void SubscriptionTierIsBasicUnlessBillingSaysOtherwiseAndTheUpgradeNoteShowsOnlyBelowStandard()
    {
        Start();
        // Resetting the static tier to Uninitialized lets the wait below detect the fetch that the
        // new AppMgr starts on its own.
        AppMgr.SubscriptionTier = AppMgr.ESubscriptionTier.Uninitialized;
        var note = new GameObject("UpgradeNote").AddComponent<HideOnRenderAccessible>();
        var app = new GameObject("AppMgr").AddComponent<AppMgr>();
        Assert.True(StandInEngine.RunUntil(() => AppMgr.SubscriptionTier != AppMgr.ESubscriptionTier.Uninitialized, 30));
        Assert.Equal(AppMgr.ESubscriptionTier.Basic, AppMgr.SubscriptionTier);
        // Twenty frames let the note run before its visibility is read; at Basic it stays shown.
        StandInEngine.Frames(20);
        Assert.True(note.gameObject.activeSelf);

        Backend.SetSubscriptionTier(Uid, Backend.Standard);
        bool done = false;
        // Then wraps the public GetSubscriptionTier coroutine, so done flips only after the
        // refetch has finished.
        app.StartCoroutine(Then(app.GetSubscriptionTier(), () => done = true));
        Assert.True(StandInEngine.RunUntil(() => done, 30));
        Assert.Equal(AppMgr.ESubscriptionTier.Standard, AppMgr.SubscriptionTier);
        var paidNote = new GameObject("UpgradeNote").AddComponent<HideOnRenderAccessible>();
        StandInEngine.Frames(2);
        Assert.False(paidNote.gameObject.activeSelf);
    }

    /// <summary>
    /// Yielding the routine makes the coroutine runner step through it to its end first, so after
    /// runs once, only when the inner routine completes.
    /// </summary>
    static IEnumerator Then(IEnumerator routine, System.Action after)
    {
        yield return routine;
        after();
    }

    /// <summary>
    /// Each cloud save is two files, the .RenderSave and its .png, under
    /// storage/users/owner/render/Kit_Intro/id. Each holds JSON naming its id and file, so a
    /// downloaded copy can be matched to its source, and the last-write time gives each save its
    /// age.
    /// </summary>
    static void WriteCloudSave(string owner, string id, System.DateTime modified)
    {
        string dir = Path.Combine(StandInEngine.Root, "storage", "users", owner, "render", "Kit_Intro", id);
        Directory.CreateDirectory(dir);
        foreach (string file in new[] { id + ".RenderSave", id + ".png" })
        {
            string path = Path.Combine(dir, file);
            File.WriteAllText(path, "{\"id\":\"" + id + "\",\"file\":\"" + file + "\"}");
            File.SetLastWriteTimeUtc(path, modified);
        }
    }

    [Fact]
    public void TheFirstCloudPageDownloadsTheNewestSaves()
    {
        Start();
        string cloudUsers = Path.Combine(StandInEngine.PathUnder("storage"), "users");
        // Wiping both the cloud and the local folders leaves exactly the four saves written below.
        if (Directory.Exists(cloudUsers)) Directory.Delete(cloudUsers, true);
        string local = Path.Combine(Application.persistentDataPath, Uid);
        if (Directory.Exists(local)) Directory.Delete(local, true);
        WriteCloudSave(Uid, "first", new System.DateTime(2024, 1, 1));
        WriteCloudSave(Uid, "second", new System.DateTime(2024, 2, 1));
        WriteCloudSave(Uid, "third", new System.DateTime(2024, 3, 1));
        // A save under another uid, newer than all of the user's own, must never reach this user's
        // folder.
        WriteCloudSave("someone-else", "theirs", new System.DateTime(2024, 4, 1));

        bool done = false;
        // Page 1 with 2 as the second argument brings down only the two newest saves, second and
        // third, while first stays in the cloud.
        CoroutineRunner.Instance.StartCoroutine(Then(UserStorage.GetRenderSavePage(1, 2), () => done = true));
        Assert.True(StandInEngine.RunUntil(() => done, 120));

        Assert.Equal(2, UserStorage.PageData.totalPages);
        Assert.Equal(4, UserStorage.GetTotalNumProjects());
        string saves = Path.Combine(local, "Kit_Intro");
        Assert.Equal(new[] { "second", "third" }, Directory.GetDirectories(saves).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        Assert.Equal("{\"id\":\"third\",\"file\":\"third.RenderSave\"}", File.ReadAllText(Path.Combine(saves, "third", "third.RenderSave")));
        Assert.True(File.Exists(Path.Combine(saves, "second", "second.png")));
        Assert.False(Directory.Exists(Path.Combine(Application.persistentDataPath, "someone-else")));
    }

    // The editor with a loaded flow, its toolbox filled with the character's body animations, asks for suggestions.
    [Fact]
    public void QuickCreateSuggestsTheAnimationWhoseNameAndTagsMatchTheRequest()
    {
        Start();
        var editor = TestKit.LoadFlow();
        var panel = ToolboxSelectionPanel.Instance;
        var bodyTrack = editor.Loader.LoadedCharacters[0].bodyTrack;

        // Builds a bare AnimationData whose name and search tags are what the request is matched
        // against.
        AnimationData Anim(string name, params string[] tags)
        {
            var anim = ScriptableObject.CreateInstance<AnimationData>();
            anim.animationName = name;
            anim.searchTags = tags.ToList();
            return anim;
        }
        // Only Wave Hello shares words with the request below, through its name and its wave tag.
        var wave = Anim("Wave Hello", "wave", "greeting", "friendly");
        panel.AddBodyAnim("Wave Hello", wave, bodyTrack);
        panel.AddBodyAnim("Jump For Joy", Anim("Jump For Joy", "jump", "celebrate"), bodyTrack);
        panel.AddBodyAnim("Sit Down", Anim("Sit Down", "sit", "rest", "tired"), bodyTrack);

        var quickCreate = QuickCreateManager.Instance;
        var warning = Get<TMP_Text>(quickCreate, "warningText");

        // The callable answers a frame later, as a remote call does; the suggestion shows then.
        var asked = panel.GetAiRecommendation("She waves hello to a friend");
        Assert.True(StandInEngine.RunUntil(() => asked.IsCompleted, 10));
        Assert.Null(asked.Exception);

        var shown = Assert.Single(quickCreate.instantiatedQuickCreateItems);
        Assert.Equal("Wave Hello", shown.GetComponentInChildren<TextMeshProUGUI>(true).text);   // the panel is not open
        Assert.StartsWith("This is an experimental feature", warning.text);

        // A request that shares no word with any asset is answered as outside the prompt's scope.
        asked = panel.GetAiRecommendation("xyzzy plugh");
        Assert.True(StandInEngine.RunUntil(() => asked.IsCompleted, 10));
        // The warning then holds the panel's eighth error message, the one this out-of-scope
        // answer maps to.
        Assert.Equal(panel.errorMsgs[7], warning.text);
    }
}
