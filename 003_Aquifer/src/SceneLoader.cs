/*
 * Runs the boot sequence before the main scene. Start fades in the loading panel and starts
 * LoadYourAsyncScene. That coroutine does a one-time clean-out of old stored folders, fetches
 * Addressables URLs for the current platform, syncs the user's render saves, initializes
 * Addressables and loads templates. It then loads sceneToLoad in the background with activation
 * held. When the scene is ready, it fades panels out, plays the logo burst and only then lets the
 * scene activate. The cancel button stops all of this, signs the user out and opens the login
 * scene.
 */
using System;
using FbxFileUtils;
using Firebase.Auth;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class SceneLoader : MonoBehaviour
{
    public string sceneToLoad = "FlowMain";
    [SerializeField] private float timerTime = 5f;
    [Space]
    [SerializeField] private bool enableTimer;
    private float counter;

    [SerializeField] private float fadeOutTime = 0.5f;
    [Space]
    [SerializeField] private CanvasGroup logoCanvasGroup;
    [SerializeField] private CanvasGroup permissionsGroup;
    [SerializeField] private CanvasGroup readyGroup;
    [SerializeField] private CanvasGroup loadingGroup;
    [SerializeField] private Button cancel;
    
    [Space]
    [SerializeField] private PermissionsMgr permissions;
    [SerializeField] private Animator logoAnim;
    /// <summary>
    /// Set to loadingGroup in Start and faded out during loading.
    /// </summary>
    private CanvasGroup activeGroup;
    /// <summary>
    /// Kept so OnDisable removes the same delegate instance that OnEnable added.
    /// </summary>
    private UnityEngine.Events.UnityAction cancelFunction;
    private bool showFakeLogoLoading = true;
    private bool hasPermissions;
    /// <summary>
    /// Pending scene loads, released by CancelHit.
    /// </summary>
    private List<AsyncOperation> sceneLoads = new List<AsyncOperation>();

    void Start()
    {
        StartCoroutine(FadeCanvasGroup(loadingGroup, fadeOutTime, true));
        activeGroup = loadingGroup;
        StartCoroutine(LoadYourAsyncScene());
    }

    private void OnEnable()
    {
        cancelFunction = new UnityEngine.Events.UnityAction(CancelHit);
        cancel.onClick.AddListener(cancelFunction);
    }

    private void OnDisable()
    {
        cancel.onClick.RemoveListener(cancelFunction);
        StopAllCoroutines();
    }

    /// <summary>
    /// Maps the running platform to the name passed to GetStudioKitURLS. Windows picks
    /// RenderWindows in the Render app mode and StandaloneWindows otherwise; any unlisted platform,
    /// such as Android, throws.
    /// </summary>
    static string GetAddressablePlatformString()
    {
        var _ = "SceneLoader::GetPlatformString {0}";
        Debug.Log(string.Format(_, Application.platform.ToString()));

        string enumName;
        switch (Application.platform)
        {
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                if (AppMgr.CurrentAppMode == AppMgr.AppMode.Render)
                {
                    Debug.Log($"GetAddressablePlatformString: RenderWindows\n" + Environment.StackTrace);
                    enumName = "RenderWindows";
                }
                else
                {
                    Debug.Log($"GetAddressablePlatformString: StandaloneWindows\n" + Environment.StackTrace);
                    enumName = "StandaloneWindows";
                }

                break;
            case RuntimePlatform.IPhonePlayer:
                enumName = "iOS";
                break;
            case RuntimePlatform.LinuxPlayer:
                enumName = "StandaloneLinux64";
                break;
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
                enumName = "StandaloneOSX";
                break;
            default:
                throw new Exception(string.Format("Unsupported application platform: {0}",
                    Application.platform));
        }

        return enumName;
    }

    public static IEnumerator LoadAddressables()
    {
        yield return AddressablesLoader.GetStudioKitURLS(GetAddressablePlatformString());

        // One stopwatch times both steps and is reset in between, so each log reports its own
        // duration.
        var renderSaveStopwatch = new Stopwatch();
        renderSaveStopwatch.Start();
        yield return UserStorage.GetRenderSavePage(1, 16);
        renderSaveStopwatch.Stop();
        var userSavesElapsedTime = $"{renderSaveStopwatch.Elapsed.TotalSeconds} seconds.";
        renderSaveStopwatch.Reset();

        renderSaveStopwatch.Start();
        yield return AddressablesLoader.InitializeAddressables(false);
        renderSaveStopwatch.Stop();
        var elapsedTime = String.Format("{0} seconds", renderSaveStopwatch.Elapsed.TotalSeconds);

        Debug.Log($"StopWatch - Syncing users rendersaves took: {userSavesElapsedTime}");
        Debug.Log($"StopWatch - Syncing studiokit dependencies took: {elapsedTime}");
    }

    public IEnumerator LoadYourAsyncScene()
    {
        yield return null;

        // Update any files that still use the previous DB directory structure
        if (PlayerPrefs.GetInt("GroupFolderStructure", 0) == 0)
        {
            Debug.Log("folder restructure");
            // Completely delete the persistent data path since we no longer need anything in there
            foreach (var directory in System.IO.Directory.GetDirectories(Application.persistentDataPath))
            {
                System.IO.Directory.Delete(directory, true);
            }
            PlayerPrefs.SetInt("GroupFolderStructure", 1);
        }

        // Templates load only after Addressables are initialized, and the scene load starts only
        // after both.
        yield return LoadAddressables();
        yield return AddressablesLoader.LoadTemplates();
        Debug.Log("Templates loaded.");

        // StudioKit dependencies and all the templates are loaded into our memory
        AsyncOperation asyncLoad =
            SceneManager.LoadSceneAsync(sceneToLoad);
        sceneLoads.Add(asyncLoad);

        // Wait until the asynchronous scene fully loads
        asyncLoad.allowSceneActivation = false;

        Debug.Log("Loading scene");
        while (asyncLoad.progress < 0.9f)
        {
            yield return new WaitForEndOfFrame();
        }

        // Started without waiting, so it runs alongside the next fade of activeGroup, which is the
        // same loading panel after Start.
        StartCoroutine(FadeCanvasGroup(loadingGroup, fadeOutTime, false));
        Debug.Log("Finished loading...");

        yield return FadeCanvasGroup(activeGroup, fadeOutTime, false);

        yield return FadeCanvasGroup(readyGroup, 0.5f, true);

        //Controls when the active scene starts running gameplay on it
        logoAnim.SetTrigger("Burst");
        // Gives the logo animation three seconds before the logo fades.
        yield return new WaitForSeconds(3f);

        yield return FadeCanvasGroup(logoCanvasGroup, fadeOutTime, false);
        // The scene activates only after the logo has faded out.
        asyncLoad.allowSceneActivation = true;
    }


    /// <summary>
    /// direction true fades in, false fades out, and alpha follows the remaining time. With timer
    /// 0.5, after 0.1 s the remaining 0.4 gives alpha 0.2 when fading in and 0.8 when fading out.
    /// Alpha is then snapped to its end value, followed by a 0.25 s pause. A null group returns at
    /// once, and a zero timer goes straight to the end value.
    /// </summary>
    IEnumerator FadeCanvasGroup(CanvasGroup group, float timer, bool direction)
    {
        if (group != null)
        {
            var fadeTimer = timer;
            while (fadeTimer > 0)
            {
                fadeTimer -= Time.deltaTime;
                group.alpha = direction ? 1 - (fadeTimer / timer) : (fadeTimer / timer);
                yield return null;
            }

            group.alpha = direction ? 1 : 0;
            yield return new WaitForSeconds(.25f);
        }
    }

    private void CancelHit()
    {
        // Stopping coroutines first halts the loading sequence; held loads are then released
        // before the login scene is loaded.
        StopAllCoroutines();
        foreach (AsyncOperation load in sceneLoads)
            load.allowSceneActivation = true;
        FirebaseAuth.DefaultInstance.SignOut();
        SceneManager.LoadScene("UserLogin");
    }
}
