/*
 * Runs a render-only mode driven by command-line arguments. Start launches three coroutines at
 * once. QuitApp waits for renderComplete or quit and then exits the application. Warm runs only
 * with --warm: it authenticates, waits up to 1200 seconds for the timeline controller, lists
 * studio kit URLs, then quits after 60 seconds. Init runs only with --render followed by a target:
 * it authenticates, loads the render save data, kit and flow, and hands over to OnSceneLoaded,
 * which loads the timeline and starts CaptureFrames; that sets quit when capture ends.
 */
using System;
using System.Linq;
using System.Collections;
using UnityEngine;
using Aquifer.Core.Analytics;
using Aquifer.Flow;
using Aquifer.DataSerialization;
using Aquifer.Firebase;
using Aquifer.Core;


public class RenderMgr : Singleton<RenderMgr>
{
    // UNITY START FUNCTIONS
    //----------------------------------------------------------------------------------------------------------
    private void Start()
    {
        // All three start together; Warm and Init each check their own argument and stop early
        // when it is missing.
        StartCoroutine(QuitApp());
        StartCoroutine(Warm());
        StartCoroutine(Init());
    }
    /// <summary>
    /// Set when capture finishes or loading fails, which releases QuitApp.
    /// </summary>
    private bool quit = false;
    [Header("Can set a renderSave file in streamingAssets/TestFiles")]
    [SerializeField]
    private string renderSaveFile = "";
    /// <summary>
    /// Taken from the render save data's exportAlpha and passed on to the frame recorder.
    /// </summary>
    private bool _exportAlpha = false;
    /// <summary>
    /// Filled with the argument that follows --render; left empty, it disables this component.
    /// </summary>
    private string renderTarget = "";
    /// <summary>
    /// Frame limit passed to the recorder only when isTestRun is set.
    /// </summary>
    public int maxFrameCount = 50;
    //----------------------------------------------------------------------------------------------------------
    private IEnumerator Warm()
    {
        if (!Environment.GetCommandLineArgs().Contains("--warm"))
            yield break;

        Debug.Log("warming renderer");

        AppMgr.SetRenderMode();
        DontDestroyOnLoad(gameObject);
        Debug.Log("Render mode enabled");

        var authenticated = false;
        var authFailed = false;
        // The catch covers only exceptions thrown by the AuthUser call itself; success is reported
        // through the callback that sets authenticated.
        try
        {
            Singleton<Aquifer.BelvoLio.UserAuthorization>.Instance.AuthUser(Environment.GetEnvironmentVariable("AquiferRenderEmail"),
                                                           Environment.GetEnvironmentVariable("AquiferRenderPass"),
                                                           () => { authenticated = true; });
        }
        catch (Exception e)
        {
            Debug.LogError($"Auth exception: {e.Message}");
            authFailed = true;
        }
        yield return new WaitUntil(() => authenticated || authFailed);

        if (authFailed)
        {
            Debug.LogError("Auth failed, exiting.");
            Application.Quit();
            yield break;
        }
        Debug.Log("Authenticated with firebase");

        // Wait for the flow scene to load, conversely quit if it doesnt load after timeout
        const float timeoutDuration = 1200f;
        // Compared with Time.time, so the 1200 second limit (20 minutes) counts scaled game time
        // since startup.
        float timeout = Time.time + timeoutDuration;
        yield return new WaitUntil(() => Singleton<AquiferTimelineController>.Instance != null || Time.time > timeout);
        if (Singleton<AquiferTimelineController>.Instance == null)
        {
            Debug.LogWarning("AquiferTimelineController not found, exiting.");
            Application.Quit();
            yield break;
        }
        Debug.Log("Loaded FlowMain");

        yield return AddressablesLoader.GetStudioKitURLS("RenderWindows");
        Debug.Log($"{AddressablesLoader.studioKitUrls.Count} loaded studio kit URLs");

        foreach (var urlData in AddressablesLoader.studioKitUrls)
        {
            Debug.Log($"url : {urlData.url}");
        }

        Debug.Log("Renderer warmed!");
        // Waits 60 seconds and one end of frame after warming, then quits without rendering.
        yield return new WaitForSeconds(60f);
        yield return new WaitForEndOfFrame();

        Application.Quit();
    }

    //---------------------------------------------------------------------------------------
    private IEnumerator Init()
    {
        Debug.Log("command: " + Environment.CommandLine);
        // Split command string in to args
        var commands = Environment.GetCommandLineArgs();

        if (Environment.GetCommandLineArgs().Contains("--render"))
        {
            renderTarget = commands[Array.IndexOf(commands, "--render") + 1];
        }

        if (string.IsNullOrEmpty(renderTarget))
        {
            // Disabling the component does not stop coroutines, so Warm and QuitApp keep running
            // after Init stops.
            enabled = false;
            yield break;
        }

        AppMgr.SetRenderMode();
        DontDestroyOnLoad(gameObject);
        Debug.Log("Render mode enabled");

        var authenticated = false;
        Singleton<Aquifer.BelvoLio.UserAuthorization>.Instance.AuthUser(Environment.GetEnvironmentVariable("AquiferRenderEmail"),
                                                       Environment.GetEnvironmentVariable("AquiferRenderPass"),
                                                       () => { authenticated = true; });

        // Unlike Warm, this wait has no failure path or timeout, so it waits until the callback
        // fires.
        yield return new WaitUntil(() => authenticated);
        Debug.Log("Authenticated user with firebase");
        // Wait for the flow scene to load
        yield return new WaitUntil(() => Singleton<AquiferTimelineController>.Instance != null);
        Debug.Log("Loaded FlowMain");

        var renderSaveData = SaveLoad.LoadUserData(renderTarget, null);

        _exportAlpha = renderSaveData.exportAlpha;

        // Falls back to a name built from the client id when the save has no kit name. Example:
        // empty kitName with clientId abc gives StudioKit_abc.
        string kitName = string.IsNullOrEmpty(renderSaveData.kitName) ? "StudioKit_" + renderSaveData.clientId : renderSaveData.kitName;
        // OnLoadFailure is passed in so a failed load sets both exit flags.
        yield return Singleton<AssetLoader>.Instance.LoadKitAndFlowAsync(renderSaveData.flowName, kitName, true, string.Empty, string.Empty, OnLoadFailure);

        Singleton<AssetLoader>.Instance.LoadedKitname = AddressablesLoader.currentStudioKit.name;
        // The save name joins kit name and flow name with an underscore, for example KitA_FlowB.
        Singleton<AssetLoader>.Instance.LoadedFlowSaveName = Singleton<AssetLoader>.Instance.LoadedKitname + "_" + Singleton<AssetLoader>.Instance.LoadedFlowData.name;
        Singleton<AssetLoader>.Instance.LoadedKitRuntimeData = AddressablesLoader.currentStudioKit.runtimeData;

        OnSceneLoaded();
    }

    private void OnLoadFailure(string message, string name)
    {
        // Logged as an exception, so it shows in the error log.
        Debug.LogException(new Exception("RenderMgr failed to load kit and flow. " + message));

        // can't render without a flow, so exit entirely
        renderComplete = true;
        quit = true;
        return;
    }

    public void RenderComplete()
    {
        Debug.Log("Render Completed!");
        renderComplete = true;

    }
    /// <summary>
    /// Set by RenderComplete or OnLoadFailure, either of which releases QuitApp.
    /// </summary>
    private bool renderComplete = false;
    /// <summary>
    /// Stays at zero if loading fails first, so the elapsed time logged then counts from startup.
    /// </summary>
    private float startTime;
    //----------------------------------------------------------------
    private void OnSceneLoaded()
    {
        Debug.Log("renderTarget " + renderTarget);
        Singleton<AquiferTimelineController>.Instance.LoadTimeline(renderTarget, true);
        Singleton<DesktopManager>.Instance.GotoTimelineInterface();

        // Unscaled time, so the elapsed value logged by QuitApp is not affected by time scale.
        startTime = Time.unscaledTime; // track how long it takes to load

        Debug.Log("Beginning to capture frames, clip length : " + Singleton<AquiferTimelineController>.Instance.TimelineLength.ToString());
        AquiferAnalytics.EmitRenderStartedEvent(Singleton<AquiferTimelineController>.Instance.ClipEndTime, Singleton<AssetLoader>.Instance.LoadedKitname);
        StartCoroutine(CaptureFrames());
    }
    //-------------------------------------------------------------------
    [Header("Test Run Settings")]
    public bool isTestRun = false;
    private IEnumerator CaptureFrames()
    {
        // Both stay -1 when the movie camera has no target texture or the aspect name is not one
        // of the three handled.
        int width = -1, height = -1;
        if (Singleton<CameraMgr>.Instance.MovieCamera.targetTexture)
        {
            var aspect = Singleton<CameraMgr>.Instance.MovieAspect;
            switch (aspect.Name)
            {
                case "16:9":
                    width = AddressablesLoader.currentStudioKit.Resolution.x;
                    height = AddressablesLoader.currentStudioKit.Resolution.y;
                    break;
                // Portrait swaps the kit resolution's x and y.
                case "9:16":
                    width = AddressablesLoader.currentStudioKit.Resolution.y;
                    height = AddressablesLoader.currentStudioKit.Resolution.x;
                    break;
                case "Square":
                    // Square uses the kit resolution's y for both sides.
                    width = AddressablesLoader.currentStudioKit.Resolution.y;
                    height = AddressablesLoader.currentStudioKit.Resolution.y;
                    break;
                default:
                    Debug.LogWarning("Unknown AspectRatio: " + aspect.Name);
                    break;
            }

        }
        // Only released when the movie camera has a target texture.
        if (Singleton<CameraMgr>.Instance.MovieCamera.targetTexture)
            Singleton<CameraMgr>.Instance.MovieCamera.targetTexture.Release();

        // Each side is scaled by the square root of RenderScaleFactor, so the area scales by the
        // factor itself. Example: 1920×1080 with factor 0.25 gives a root of 0.5 and a size of
        // 960×540.
        var thumbnailWidth = Mathf.RoundToInt(width * Mathf.Sqrt(AddressablesLoader.currentStudioKit.RenderScaleFactor));
        var thumbnailHeight = Mathf.RoundToInt(height * Mathf.Sqrt(AddressablesLoader.currentStudioKit.RenderScaleFactor));
        var framerate = AddressablesLoader.currentStudioKit.FrameRate;

        // A test run passes true and maxFrameCount; a normal run passes false and 0.
        if (isTestRun)
        {
            yield return RuntimeImageRecorder.Instance.CreateScreenshotsWithJobs(width, height, framerate, _exportAlpha, thumbnailWidth, thumbnailHeight, isTestRun, maxFrameCount);
        }
        else
        {
            yield return RuntimeImageRecorder.Instance.CreateScreenshotsWithJobs(width, height, framerate, _exportAlpha, thumbnailWidth, thumbnailHeight, false, 0);
        }

        Debug.Log("Done capturing frames, quitting. . . ");
        // Setting quit lets QuitApp end the application once capture returns.
        quit = true;
    }
    //---------------------------------------------------------------------------------
    private IEnumerator QuitApp()
    {
        yield return new WaitUntil(() => renderComplete || quit);
        // Stop rendering and Quit the Application once all the frames have been captured.
        Debug.Log("Application.Quit");

        Debug.Log("Elapsed time: " + (Time.unscaledTime - startTime).ToString());
        Application.Quit();
    }
}
