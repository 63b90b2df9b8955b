/*
 * Drives the login screen, every sign-out path and the analytics senders through the app's own
 * components, then checks scenes, PlayerPrefs, opened URLs and the backend's database nodes. Each
 * test begins with BackendTests.Start, passing signIn: false where the test signs in itself. It
 * then advances frames with StandInEngine.Frames or RunUntil so that coroutines and requests
 * finish before anything is asserted. Private UI fields are reached by reflection through Get. Db
 * returns null until database.json exists under StandInEngine.Root, so polls can wait on a node
 * appearing.
 */
using System.Collections.Generic;
using System.Linq;
using Aquifer.BelvoLio;
using Aquifer.Core.Analytics;
using Aquifer.Firebase;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static Scenes;
using static TestScene;
using UserAuthorization = Aquifer.BelvoLio.UserAuthorization;

// Account and session: the login screen, its web links, signing out, and the events the app reports.
public class AccountTests
{
    /// <summary>
    /// The id the backend gives the account with Email; PlayerPrefs login counts and the userEvents
    /// path are keyed by it.
    /// </summary>
    const string Uid = "backend-user";
    const string Email = "backend@example.com";

    // Errors and exceptions logged while a job runs.
    static List<string> WatchErrors()
    {
        var errors = new List<string>();
        // Subscribes at call time, so only messages logged after this call are gathered; the list
        // keeps filling as messages arrive and is read at the end of the test.
        Application.logMessageReceived += (message, trace, type) =>
        {
            if (type == LogType.Error || type == LogType.Exception) errors.Add(message);
        };
        return errors;
    }

    // A node of the backend's database, or null while it has none.
    static JToken Db(string path) =>
        System.IO.File.Exists(System.IO.Path.Combine(StandInEngine.Root, "database.json")) ? BackendTests.Database(path) : null;

    /// <summary>
    /// Reads one named value from every child property of a node, in stored order; for example
    /// {a:{event_name:"x"}, b:{event_name:"y"}} gives ["x","y"]. A null node gives an empty array,
    /// so Contains and Length checks fail or keep waiting instead of throwing.
    /// </summary>
    static string[] Field(JToken records, string name) =>
        records == null ? new string[0] : records.Children<JProperty>().Select(e => (string)e.Value[name]).ToArray();

    // The login screen once its version check has passed and it listens for sign-ins.
    static UserAuthorization LoginScreen()
    {
        // The out values are not needed; callers drive only the returned component.
        var auth = BackendTests.LoginScene(out _, out _);
        StandInEngine.Frames(10);
        return auth;
    }

    static void TypeCredentials(UserAuthorization auth, string email, string password)
    {
        // Sets the text directly on the private fields, so no typing events run; the login button
        // reads whatever .text holds.
        Get<TMP_InputField>(auth, "emailInput").text = email;
        Get<TMP_InputField>(auth, "passwordInput").text = password;
    }

    /// <summary>
    /// Looks up a public or non-public instance field on the runtime type of target and casts it to
    /// T. A wrong name makes GetField return null, giving a NullReferenceException, and a wrong T
    /// throws InvalidCastException.
    /// </summary>
    static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).GetValue(target);

    [Fact]
    public void SignInWithEmailAndPasswordRecordsTheUserAndOpensTheNextScene()
    {
        BackendTests.Start(signIn: false);
        var errors = WatchErrors();
        var auth = LoginScreen();
        Assert.Null(AuthorizationService.Instance.User);
        Assert.False(Get<GameObject>(auth, "HeartbeatFailMessage").activeSelf);   // no failed heartbeat

        TypeCredentials(auth, Email, "secret");
        Get<Button>(auth, "loginButton").onClick.Invoke();
        // Sign-in is asynchronous, so frames are stepped until Loader is active; a false result
        // fails here rather than at a later, less clear assertion.
        Assert.True(StandInEngine.RunUntil(() => SceneManager.GetActiveScene().name == "Loader", 60));
        // A few more frames let the work started on entering Loader store its values before they
        // are read.
        StandInEngine.Frames(3);

        Assert.Equal(Uid, AuthorizationService.Instance.User.UserId);
        Assert.Equal(Email, PlayerPrefs.GetString("email"));
        // The value under the user id counts logins: 1 after this first sign-in, and 2 after the
        // next one in the following test.
        Assert.Equal(1, PlayerPrefs.GetInt(Uid));
        // The two nodes use different keys: analytics/events records carry event_name, while
        // userEvents/<uid> records carry eventName.
        Assert.Contains("studio_login", Field(Db("analytics/events"), "event_name"));
        Assert.Contains("AppLogin", Field(Db("userEvents/" + Uid), "eventName"));
        // Checked last, so an error logged anywhere in the flow fails the test, with the messages
        // joined as the failure text.
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }

    // Back at the login screen after signing out: the email is remembered, the screen waits for the password, and
    // the next sign-in counts as a later login.
    [Fact]
    public void SigningInAgainAfterSigningOutCountsTheLogin()
    {
        BackendTests.Start(signIn: false);
        var auth = LoginScreen();
        TypeCredentials(auth, Email, "secret");
        Get<Button>(auth, "loginButton").onClick.Invoke();
        Assert.True(StandInEngine.RunUntil(() => SceneManager.GetActiveScene().name == "Loader", 60));

        // A fresh AppMgr is created only to call LogUserOut.
        new GameObject("AppMgr").AddComponent<AppMgr>().LogUserOut();
        Object.Destroy(AquiferFirebaseAnalytics.Instance.gameObject); // the login scene brings its own again
        StandInEngine.Frames(2);
        // Watching starts here, so anything logged by the first sign-in or the sign-out is not
        // counted.
        var errors = WatchErrors();
        auth = LoginScreen();
        // After 30 more frames the scene must still be UserLogin, so the remembered email alone
        // must not sign the user in.
        StandInEngine.Frames(30);
        Assert.Equal("UserLogin", SceneManager.GetActiveScene().name);
        Assert.Equal(Email, Get<TMP_InputField>(auth, "emailInput").text);

        Get<TMP_InputField>(auth, "passwordInput").text = "secret";
        Get<Button>(auth, "loginButton").onClick.Invoke();
        Assert.True(StandInEngine.RunUntil(() => SceneManager.GetActiveScene().name == "Loader", 60));
        // The count rises from 1 to 2, so the stored value outlives the sign-out.
        Assert.Equal(2, PlayerPrefs.GetInt(Uid));
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }

    [Fact]
    public void SignInWithAWrongPasswordShowsTheFirebaseMessage()
    {
        BackendTests.Start(signIn: false);
        var auth = LoginScreen();

        TypeCredentials(auth, Email, "not-the-password");
        Get<Button>(auth, "loginButton").onClick.Invoke();
        // No scene change is expected, so a fixed five frames is given for the failed sign-in to
        // return its message.
        StandInEngine.Frames(5);

        // The error text is the auth error's own message, shown as given.
        Assert.Equal("The password is invalid or the user does not have a password.", Get<TextMeshProUGUI>(auth, "errorText").text);
        // The button is usable again so the user can retry.
        Assert.True(Get<Button>(auth, "loginButton").interactable);
        Assert.Null(AuthorizationService.Instance.User);
        // A failed sign-in stores no login count.
        Assert.False(PlayerPrefs.HasKey(Uid));
        Assert.NotEqual("Loader", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void AccountLinksOpenTheProductionPages()
    {
        BackendTests.Start(signIn: false);
        var auth = LoginScreen();

        Get<Button>(auth, "forgotPasswordButton").onClick.Invoke();
        Get<Button>(auth, "createAccountButton").onClick.Invoke();
        Get<Button>(auth, "myAccountButton").onClick.Invoke();

        // OpenedURLs keeps calls in order, so the three clicks must give these pages in this
        // order. Each page is appended to DashboardHost with plain concatenation and no separator
        // added.
        Assert.Equal(new[] { "forgot-password", "sign-up", "account" }.Select(page => Scenes.DashboardHost + page), Application.OpenedURLs.ToArray());
    }

    [Fact]
    public void TheWebDashboardButtonOpensTheDashboard()
    {
        BackendTests.Start();
        var desktop = TestKit.FlowMain().Desktop;

        desktop.webDashboard.onClick.Invoke();

        // Unlike the account links, this address is a fixed string, not built from DashboardHost.
        Assert.Equal(new[] { "https://app.studio-dashboard.example/dashboard" }, Application.OpenedURLs.ToArray());
    }

    // Every sign-out entry point: the signed-in user is signed out and the login scene loads.
    [Fact]
    public void SigningOutFromAnyMenuReturnsToTheLoginScene()
    {
        BackendTests.Start(signIn: false);
        PlayerPrefs.SetInt("GroupFolderStructure", 1);   // not a first run: the loader keeps the user's files
        // Gives SignInAs below an account with this email and password before every entry point.
        WriteAccount(Uid, Email, "secret");

        // Each entry's scene is built (FlowMain's menus, or the loading screen) and gives what the user's click calls.
        var exits = new (string name, System.Func<System.Action> build)[]
        {
            ("sign-out button", () =>
            {
                TestKit.FlowMain();
                var button = Object.FindObjectOfType<UserSignOutButton>().GetComponent<Button>();
                // The button is found while building, but it is clicked only when the returned
                // action runs.
                return () => button.onClick.Invoke();
            }),
            ("user menu", () =>
            {
                TestKit.FlowMain();
                var menu = Object.FindObjectOfType<UserMenu>();
                return () =>
                {
                    // Find runs at click time, after the user button has been clicked, so a Log
                    // out child shown by that click is found.
                    menu.userButton.GetComponent<Button>().onClick.Invoke();
                    menu.buttonsContainer.transform.Find("Log out").GetComponent<Button>().onClick.Invoke();
                };
            }),
            ("flow UI", () => TestKit.FlowMain().Ui.SignOut),
            ("app", () => { TestKit.FlowMain(); return AppMgr.Instance.LogUserOut; }),
            ("dashboard", () => TestKit.FlowMain().Desktop.EarlyLogOut),
            ("loading screen", () =>
            {
                // The loader's private cancel button acts as the sign-out for this entry.
                var cancel = Get<Button>(Scenes.Loader(), "cancel");
                return () => cancel.onClick.Invoke();
            }),
        };

        // Each pass signs in again and builds that entry's scene before using it. Because the
        // active scene is remembered, the check below needs a new scene, not merely one named
        // UserLogin.
        foreach (var exit in exits)
        {
            TestScene.SignInAs(Email, "secret");
            System.Action signOut = exit.build();
            // One frame lets the built scene become active before it is remembered.
            StandInEngine.Frame();
            Scene before = SceneManager.GetActiveScene();

            signOut();
            StandInEngine.Frames(2);

            Assert.Null(AuthorizationService.Instance.Auth.CurrentUser);
            // The entry's name is the failure message, so a failure names the entry point.
            Assert.True(SceneManager.GetActiveScene() != before && SceneManager.GetActiveScene().name == "UserLogin", exit.name);
        }
    }

    [Fact]
    public void AnalyticsEventsAreRecordedWithTheSessionAndUser()
    {
        BackendTests.Start();
        var errors = WatchErrors();
        // Copies the signed-in user into the service before the analytics component starts, which
        // is what lets events carry user_id.
        AuthorizationService.Instance.User = AuthorizationService.Instance.Auth.CurrentUser;
        var analytics = new GameObject("Analytics").AddComponent<AquiferFirebaseAnalytics>();
        StandInEngine.Frame();

        analytics.SendLoginEvent();
        analytics.SendSceneOpenedEvent("Intro", "Kit", true);
        // Three events are expected: the two sent here plus studio_start, which the component
        // sends on its own.
        Assert.True(StandInEngine.RunUntil(() => Field(Db("analytics/events"), "event_name").Length == 3, 60));

        // Keyed by event_name, so ToDictionary throws if any name appears twice; each event must
        // appear exactly once.
        var events = Db("analytics/events").Children<JProperty>().Select(p => p.Value).ToDictionary(e => (string)e["event_name"]);
        // Sorting ignores the stored order; studio_scene_opened comes before studio_start because
        // c sorts before t.
        Assert.Equal(new[] { "studio_login", "studio_scene_opened", "studio_start" }, events.Keys.OrderBy(k => k).ToArray());
        var opened = events["studio_scene_opened"];
        Assert.Equal(Uid, (string)opened["user_id"]);
        Assert.Equal("Intro", (string)opened["event_params"]["scene_name"]);
        Assert.Equal("Kit", (string)opened["event_params"]["studiokit_name"]);
        Assert.True((bool)opened["event_params"]["was_save"]);
        // All three events must share one non-empty session id, taken from the start event.
        string session = (string)events["studio_start"]["event_params"]["session_id"];
        Assert.False(string.IsNullOrEmpty(session));
        Assert.Equal(session, (string)opened["event_params"]["session_id"]);
        Assert.Equal(session, (string)events["studio_login"]["event_params"]["session_id"]);
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }

    [Fact]
    public void AUserEventIsSentOncePerDevice()
    {
        BackendTests.Start();

        UserEventTracker.ThrowUserEvent("TriedQuickCreate");
        // Five frames let the first send finish and set its flag before the second throw is made.
        StandInEngine.Frames(5);
        UserEventTracker.ThrowUserEvent("TriedQuickCreate");
        StandInEngine.Frames(5);

        // The second throw sent nothing: the node holds one entry, and the UserEvent_<name> flag
        // stays at 1.
        Assert.Equal(new[] { "TriedQuickCreate" }, Field(Db("userEvents/" + Uid), "eventName"));
        Assert.Equal(1, PlayerPrefs.GetInt("UserEvent_TriedQuickCreate"));
    }

    [Fact]
    public void RenderStartedIsPostedToTheCollector()
    {
        BackendTests.Start();

        AquiferAnalytics.EmitRenderStartedEvent(1.5f, "Kit");
        // The collector hit is polled separately from analytics/events, with a longer limit of
        // 300.
        Assert.True(StandInEngine.RunUntil(() => Db("analytics/collect") != null, 300));

        // Assert.Single both requires exactly one hit and returns it.
        var hit = Assert.Single(Db("analytics/collect").Children<JProperty>()).Value;
        Assert.Equal("CoreRender", (string)hit["event"]);
        // 1.5f converts to the double 1.5 exactly, because 1.5 is exact in binary, so an equality
        // check is sound.
        Assert.Equal(1.5, (double)hit["params"]["Duration"]);
        Assert.Equal("Kit", (string)hit["params"]["KitName"]);
        // The caller never passes ClientName, so it is added along the way to the collector.
        Assert.Equal("Aquifer", (string)hit["params"]["ClientName"]);
    }

    // The daily heartbeat, sent as the signed-in app starts: a known account passes and is not asked again that day; an
    // unknown one is signed out, and the login screen says why.
    [Fact]
    public void TheHeartbeatSignsOutAnAccountTheServerDoesNotKnow()
    {
        BackendTests.Start();
        AppMgr app = null;
        // Destroys the previous AppMgr and waits one frame for the destroy to take effect, so each
        // call gets a fresh start-up and heartbeat.
        void StartApp()
        {
            if (app != null) Object.Destroy(app.gameObject);
            StandInEngine.Frame();
            app = new GameObject("AppMgr").AddComponent<AppMgr>();
        }
        // Upper-casing the email still gives PASS, so the address is matched without regard to
        // case.
        PlayerPrefs.SetString("email", Email.ToUpper());

        StartApp();
        Assert.True(StandInEngine.RunUntil(() => PlayerPrefs.HasKey("HeartBeatFail"), 300));
        Assert.Equal("PASS", PlayerPrefs.GetString("HeartBeatFail"));
        Assert.NotNull(AuthorizationService.Instance.Auth.CurrentUser);

        // Even with an unknown email the result stays PASS after 30 frames, because a heartbeat
        // already sent today is not sent again.
        PlayerPrefs.SetString("email", "gone@example.com");
        StartApp();
        StandInEngine.Frames(30);
        Assert.Equal("PASS", PlayerPrefs.GetString("HeartBeatFail"));

        // Clearing lastHeartBeat removes the once-a-day mark, so the next start sends the
        // heartbeat again, now with the unknown email.
        PlayerPrefs.DeleteKey("lastHeartBeat");
        StartApp();
        Assert.True(StandInEngine.RunUntil(() => PlayerPrefs.GetString("HeartBeatFail") == "FAIL", 300));
        // One more frame lets the sign-out and scene change that follow FAIL complete.
        StandInEngine.Frame();
        Assert.Null(AuthorizationService.Instance.Auth.CurrentUser);
        Assert.Equal("UserLogin", SceneManager.GetActiveScene().name);
        // A fresh login screen now shows the failure message that was hidden in the first sign-in
        // test.
        Assert.True(Get<GameObject>(LoginScreen(), "HeartbeatFailMessage").activeSelf);
    }

    // ----- analytics: each value arrives as given -----

    [Fact]
    public void TheRenderedFormatAndAKitNameWithAnAmpersandArriveWhole()
    {
        BackendTests.Start();
        AuthorizationService.Instance.User = AuthorizationService.Instance.Auth.CurrentUser;
        var analytics = new GameObject("Analytics").AddComponent<AquiferFirebaseAnalytics>();
        StandInEngine.Frame();

        // The colon in 16:9 and the ampersand in the kit name could be taken for separators; the
        // checks below need both back exactly.
        analytics.SendRenderedSceneEvent("Kit", "Intro", "mp4", "16:9");
        AquiferAnalytics.EmitRenderStartedEvent(1.5f, "Salt & Pepper");

        // Waits for both paths: one collector hit, and two events, studio_start plus
        // studio_scene_rendered.
        Assert.True(StandInEngine.RunUntil(() => Db("analytics/collect") != null && Field(Db("analytics/events"), "event_name").Length == 2, 300));
        var rendered = Db("analytics/events").Children<JProperty>().Select(p => p.Value).Single(e => (string)e["event_name"] == "studio_scene_rendered");
        Assert.Equal("mp4", (string)rendered["event_params"]["format"]);
        Assert.Equal("Salt & Pepper", (string)Assert.Single(Db("analytics/collect").Children<JProperty>()).Value["params"]["KitName"]);
    }
}
