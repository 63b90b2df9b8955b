/*
 * Gates the app on a remote version check. A single persistent instance waits until Firebase is
 * ready, registers Remote Config defaults, fetches fresh values and, once they are activated,
 * compares the remote minimum version with the installed one. Control flows Awake → _SetDefaults →
 * FetchDataAsync → FetchComplete → CheckForceUpdate → CompareVersions, and the result is shown
 * through one canvas that holds an update panel and a no-connection panel. The
 * fetchingRemoteConfig and initialCheck flags are shared across these steps. They keep resume
 * refetches from overlapping a fetch in flight, and they let only the first check raise the
 * no-connection panel.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Firebase.RemoteConfig;
using Firebase.Extensions;
using System;
using System.Collections.Generic;

public class AppVersionChecker : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; later copies destroy themselves, so this keeps pointing
    /// at the surviving one.
    /// </summary>
    public static AppVersionChecker Instance { get; private set; }
    public bool fetchingRemoteConfig { get; private set; }
    /// <summary>
    /// Becomes true only when CheckForceUpdate finds that no forced update is needed; a failed or
    /// pending fetch leaves it unchanged.
    /// </summary>
    public bool versionCheckerPassed { get; private set; }
    [SerializeField] private bool disableVersionCheckerInEditor;
    
    [SerializeField] private GameObject canvas;
    [SerializeField] private GameObject updateObject;
    [SerializeField] private GameObject noInternetObject;
    
    /// <summary>
    /// Cleared at the end of the first FetchComplete whatever its outcome, so the canvas and the
    /// no-connection panel appear on their own only for the first fetch.
    /// </summary>
    private bool initialCheck = true;
    
    private string appleStoreURL = "https://apps.apple.com/app/APP_STORE_ID";
    private string androidStoreURL = "";

    /// <summary>
    /// Static so code outside this component can set it whether or not this instance exists yet;
    /// the coroutine and the resume handler both read it.
    /// </summary>
    public static bool Initialized;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);

            fetchingRemoteConfig = false;
            versionCheckerPassed = false;

            // All three panels start hidden; canvas, updateObject and noInternetObject must be
            // assigned in the inspector or these calls throw.
            canvas.SetActive(false);
            updateObject.SetActive(false);
            noInternetObject.SetActive(false);
            
            StartCoroutine(_SetDefaults());
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private IEnumerator _SetDefaults()
    {
        // Waits for the static Initialized flag, which UserAuthorization sets once Firebase's
        // dependencies are available; until then no defaults or fetch happen.
        yield return new WaitUntil(() => Initialized == true);

        Dictionary<string, object> defaults = new Dictionary<string, object>();
        // These defaults are what GetValue returns until a fetched value has been activated.
        defaults.Add("force_update", true);
        defaults.Add("force_update_current_version", 1.0);

        yield return FirebaseRemoteConfig.DefaultInstance.SetDefaultsAsync(defaults);
        FetchDataAsync();
    }

    private void OnApplicationPause(bool pause)
    {
        // pause is false when the app returns to the foreground; a refetch then runs unless one is
        // already in flight or Firebase isn't ready.
        if(!pause)
        {
            if(!fetchingRemoteConfig)
            {
                if (!Initialized) return;
                FetchDataAsync();
            }
        }
    }

    public void DisplayData()
    {
    }

    public Task FetchDataAsync()
    {
        UnityEngine.Debug.Log("Fetching data...");
        fetchingRemoteConfig = true;

        // The blocking canvas is only shown for the first check; later refetches leave it as it
        // is.
        if (initialCheck) canvas.SetActive(true);

        // A zero cache expiration asks Remote Config to go to the server rather than serve cached
        // values, and ContinueWithOnMainThread runs FetchComplete on Unity's main thread so it can
        // touch GameObjects.
        return FirebaseRemoteConfig.DefaultInstance.FetchAsync(TimeSpan.Zero).ContinueWithOnMainThread(FetchComplete);
    }

    private void FetchComplete(Task fetchTask)
    {
        if (fetchTask.IsCanceled)
        {
            UnityEngine.Debug.Log("Fetch canceled.");
        }
        else if (fetchTask.IsFaulted)
        {
            UnityEngine.Debug.Log("Fetch encountered an error.");
        }
        else if (fetchTask.IsCompleted)
        {
            UnityEngine.Debug.Log("Fetch completed successfully!");
        }

        // The outcome is decided from Info.LastFetchStatus rather than from the task's own state,
        // which is only logged above.
        ConfigInfo info = FirebaseRemoteConfig.DefaultInstance.Info;
        UnityEngine.Debug.Log(info.LastFetchStatus);

        switch (info.LastFetchStatus)
        {
            case LastFetchStatus.Success:
                // Fetched values take effect only after ActivateAsync, so the version check is
                // chained onto its completion instead of running here.
                FirebaseRemoteConfig.DefaultInstance.ActivateAsync().ContinueWithOnMainThread(activateTask =>
                {
                    UnityEngine.Debug.Log(string.Format("Remote data loaded and ready (last fetch time {0}).", info.FetchTime));
                    CheckForceUpdate();
                });
                break;
            case LastFetchStatus.Failure:
                switch (info.LastFetchFailureReason)
                {
                    case FetchFailureReason.Error:
                        UnityEngine.Debug.Log("Fetch failed for unknown reason");
                        break;
                    case FetchFailureReason.Throttled:
                        UnityEngine.Debug.Log("Fetch throttled until " + info.ThrottledEndTime);
                        break;
                }
                // A failure after the first check keeps whatever panels are already showing.
                if (initialCheck) ShowNoInternetObject();
                break;
            case LastFetchStatus.Pending:
                UnityEngine.Debug.Log("Latest Fetch call still pending.");
                break;
        }
        // Both flags reset here, before the activation chained in the Success case has finished.
        fetchingRemoteConfig = false;
        initialCheck = false;
    }

    private void CheckForceUpdate()
    {
        bool force_update = FirebaseRemoteConfig.DefaultInstance.GetValue("force_update").BooleanValue;

        // Outside the one listed application identifier the remote flag is ignored and the check
        // always passes.
        if(UnityEngine.Application.identifier != "com.bellalor.aquifer")
            force_update = false;
        
        if(force_update)
        {
            // Only an installed version lower than the remote one (-1) shows the update panel;
            // equal or higher passes.
            if(CompareVersions() == -1)
            {
                ShowUpdateObject();
            }
            else
            {
                versionCheckerPassed = true;
                canvas.SetActive(false);
            }
        }
        else
        {
            versionCheckerPassed = true;
            canvas.SetActive(false);
        }
    }

    /// <summary>
    /// Returns 1, -1 or 0 as the installed Application.version is higher than, lower than or equal
    /// to the remote version, comparing dot-separated parts as integers from the left. The shorter
    /// list is padded with "0", so remote "1.2" against installed "1.2.1" becomes 1.2.0 vs 1.2.1
    /// and returns 1, while "1.2" vs "1.2.0" returns 0. A part that isn't an integer makes
    /// int.Parse throw.
    /// </summary>
    public int CompareVersions()
    {
        string latest_version = FirebaseRemoteConfig.DefaultInstance.GetValue("force_update_current_version").StringValue;
        List<string> LatestSub = new List<string>(latest_version.Split(new char[] { '.' }));
        List<string> CurrentSub = new List<string>(Application.version.Split(new char[] { '.' }));

        if(CurrentSub.Count < LatestSub.Count)
        {
            for(int i = CurrentSub.Count; i < LatestSub.Count; i++)
            {
                CurrentSub.Add("0");            
            }
        }
        if(LatestSub.Count < CurrentSub.Count)
        {
            for(int i = LatestSub.Count; i < CurrentSub.Count; i++)
            {
                LatestSub.Add("0");
            }
        }

        for(int i = 0; i < LatestSub.Count; i++)
        {
            if(int.Parse(CurrentSub[i]) > int.Parse(LatestSub[i]))
            {
                UnityEngine.Debug.Log(string.Format("Current app version ({0}) is HIGHER than latest version ({1})", Application.version, latest_version));
                return 1;
            }
            else if(int.Parse(CurrentSub[i]) < int.Parse(LatestSub[i]))
            {
                UnityEngine.Debug.Log(string.Format("Current app version ({0}) is LOWER than latest version ({1})", Application.version, latest_version));
                return -1;
            }
        }

        UnityEngine.Debug.Log(string.Format("Current app version ({0}) is EQUAL to latest version ({1})", Application.version, latest_version));
        return 0;
    }

    private void ShowUpdateObject()
    {
        canvas.SetActive(true);
        updateObject.SetActive(true);
        noInternetObject.SetActive(false);
    }

    private void ShowNoInternetObject()
    {
        canvas.SetActive(true);
        updateObject.SetActive(false);
        noInternetObject.SetActive(true);
    }

    public void OnUpdateButtonPressed()
    {
        UnityEngine.Application.OpenURL(appleStoreURL);
    }

    /// <summary>
    /// Starts a new fetch; initialCheck is already false by then, so the canvas isn't reshown here
    /// and the panels change only if this fetch succeeds.
    /// </summary>
    public void OnRetryButtonPressed()
    {
        FetchDataAsync();
    }
}
