/*
 * Manages Addressables content that comes from remote catalogs, and loads templates, shared
 * animations and one current studio kit. GetStudioKitURLS calls a Firebase function to get catalog
 * URLs, and UpdateURLS filters them into studioKitUrls. InitializeAddressables then clears what is
 * loaded, loads each catalog, requests a signed URL for every http location in it, and downloads
 * the dependencies for three keys. SignedIdTransform is installed when the runtime starts, and
 * swaps each location id for the signed URL stored for it. Each load keeps its result in a static
 * handle that is released before that load runs again, and events notify listeners when new data
 * arrives.
 */
using Aquifer;
using Aquifer.BelvoLio;
using Aquifer.Firebase;
using Aquifer.Flow;
using Firebase.Extensions;
using Firebase.Functions;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using Debug = UnityEngine.Debug;
using Encoding = System.Text.Encoding;

public static class AddressablesLoader
{
    public static string loadPath = Path.Combine("Library", "com.unity.addressables", "aa");

    public static StudioKitData currentStudioKit;
    public static List<TemplateData> templates = new List<TemplateData>();
    public static List<StudioKitUrl> studioKitUrls = new List<StudioKitUrl>();

    /// <summary>
    /// Client ids whose catalog has loaded; LoadCatalog skips any id already here, and nothing in
    /// this class removes entries.
    /// </summary>
    private static List<string> loadedCatalogIds = new List<string>();
    /// <summary>
    /// Maps a location's original http InternalId to its signed URL; GetSignedURL fills it and
    /// SignedIdTransform reads it.
    /// </summary>
    private static Dictionary<string, string> signedAssetLocations = new Dictionary<string, string>();
    /// <summary>
    /// Once set, later DownloadDependencies calls skip the download even when the reported size is
    /// above zero.
    /// </summary>
    private static bool hasDownloaded = false;

    /// <summary>
    /// Built from each callable result entry by a JSON round trip, so these field names must match
    /// the keys in the entries.
    /// </summary>
    public struct StudioKitUrl
    {
        public string url;
        public string clientId;
    }

    public static UnityAction<StudioKitData> OnStudioKitUpdated;
    public static UnityAction OnLocationsUpdated;
    public static UnityAction OnTemplatesUpdated;

    /// <summary>
    /// These handles start as default and are invalid until their first load, which is why every
    /// release is guarded by IsValid.
    /// </summary>
    private static AsyncOperationHandle<StudioKitData> studioKitHandle = default;
    private static AsyncOperationHandle<IList<TemplateData>> templateHandle = default;

    public static List<SharedAnimationData> sharedAnimData = new List<SharedAnimationData>();
    private static AsyncOperationHandle<IList<SharedAnimationData>> sharedAnimHandle = default;



    /// <summary>
    /// Resets the templates and the current kit only; sharedAnimData and its handle are left
    /// untouched.
    /// </summary>
    public static void ClearAddressables()
    {
        templates.Clear();
        currentStudioKit = null;

        if (studioKitHandle.IsValid())
            Addressables.Release(studioKitHandle);

        if (templateHandle.IsValid())
            Addressables.Release(templateHandle);

        Resources.UnloadUnusedAssets();
    }

    /// <summary>
    /// Catalogs are loaded before dependencies are downloaded, so the download size covers
    /// locations from the new catalogs; catalog loading is skipped when no URLs are known.
    /// </summary>
    public static IEnumerator InitializeAddressables(bool render = false)
    {
        Debug.Log("InitializeAddressables");

        ClearAddressables();

        if (studioKitUrls != null && studioKitUrls.Count > 0)
            yield return LoadCatalogs(studioKitUrls);

        yield return DownloadDependencies();
    }

    public static IEnumerator LoadCatalog(StudioKitUrl url)
    {
        if (loadedCatalogIds.Contains(url.clientId))
            yield break;

        AsyncOperationHandle<IResourceLocator> catalogHandle = Addressables.LoadContentCatalogAsync(url.url);
        yield return catalogHandle;

        if (catalogHandle.Status == AsyncOperationStatus.Succeeded)
        {
            // The id is recorded only on success, so a catalog that fails is tried again on the
            // next call.
            loadedCatalogIds.Add(url.clientId);

            IResourceLocator catalog = catalogHandle.Result;
            Debug.Log("Loaded Catalog: " + catalog.LocatorId);

            ResourceLocationMap lm = catalog as ResourceLocationMap;

            foreach (var item in lm.Locations)
            {
                foreach (var i in item.Value)
                {
                    if (i.InternalId.StartsWith("http"))
                    {
                        // Signed URLs are requested one at a time, each awaited before the next,
                        // and keyed by the untrimmed InternalId that SignedIdTransform later looks
                        // up.
                        yield return GetSignedURL(i.InternalId);
                    }
                }
            }
        }
        // Released whether or not the load succeeded.
        Addressables.Release(catalogHandle);
    }

    public static IEnumerator LoadCatalogs(List<StudioKitUrl> urls)
    {
        foreach (var _url in urls)
            yield return LoadCatalog(_url);
    }

    public static IEnumerator DownloadDependencies()
    {
        // The download size is queried only after the cache system reports ready.
        while (!Caching.ready)
            yield return null;

        var keys = new List<string> { "StudioKit", "Scene", "Template" };

        var getDownloadSize = Addressables.GetDownloadSizeAsync(keys);
        yield return getDownloadSize;

        // Example: a first call that finds 5 MB pending downloads it and sets hasDownloaded; a
        // later call that finds new content still logs the cached message.
        if (getDownloadSize.Result > 0 && !hasDownloaded)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            Debug.Log($"Asset updates available, downloading asset dependencies: {getDownloadSize.Result}");
            // Passing true releases this handle automatically when it completes, so only
            // getDownloadSize is released below.
            var downloadDependencies = Addressables.DownloadDependenciesAsync(keys, Addressables.MergeMode.Union, true);
            yield return downloadDependencies;
            hasDownloaded = true;

            sw.Stop();
            Debug.Log($"StopWatch - Assets downloaded in {sw.Elapsed.TotalSeconds} sec.");
        }
        else
        {
            Debug.Log("Assets already cached, no download necessary");
        }
        Addressables.Release(getDownloadSize);
    }

    public static IEnumerator LoadTemplates()
    {
        Debug.Log("AddressablesLoader::LoadTemplates");
        templates.Clear();

        if (templateHandle.IsValid())
            Addressables.Release(templateHandle);

        // The per-asset callback is empty; the assets are read from Result after the whole load
        // completes.
        templateHandle = Addressables.LoadAssetsAsync<TemplateData>("Template", obj => { });
        yield return templateHandle;

        if (templateHandle.Status == AsyncOperationStatus.Succeeded)
        {
            foreach (TemplateData t in templateHandle.Result)
            {
                templates.Add(t);
                Debug.Log("Added Template: " + t.DisplayName);
            }
            // Listeners are notified only on success; on failure the list stays empty after the
            // Clear above.
            OnTemplatesUpdated?.Invoke();
        }
        else
            Debug.Log("templateHandle.Status = " + templateHandle.Status);
    }

    /// <summary>
    /// Follows the same release, reload and refill steps as LoadTemplates, but raises no event.
    /// </summary>
    public static IEnumerator LoadSharedAnimations()
    {
        Debug.Log("AddressablesLoader::LoadSharedAnimations");
        sharedAnimData.Clear();

        if (sharedAnimHandle.IsValid())
            Addressables.Release(sharedAnimHandle);

        sharedAnimHandle = Addressables.LoadAssetsAsync<SharedAnimationData>("SharedAnimations", obj => { });
        yield return sharedAnimHandle;

        if (sharedAnimHandle.Status == AsyncOperationStatus.Succeeded)
        {
            foreach (SharedAnimationData s in sharedAnimHandle.Result)
            {
                sharedAnimData.Add(s);
                Debug.Log("Added SharedAnimData: " + s.name);
            }
        }
        else
            Debug.Log("sharedAnimhandle.Status = " + sharedAnimHandle.Status);

    }

    /// <summary>
    /// All three GetStudioKit overloads release the previous kit first, and differ only in how the
    /// asset is addressed; on failure currentStudioKit is null and OnStudioKitUpdated is not
    /// raised.
    /// </summary>
    public static IEnumerator GetStudioKit(IResourceLocation location)
    {
        ReleaseCurrentKit();

        studioKitHandle = Addressables.LoadAssetAsync<StudioKitData>(location);
        yield return studioKitHandle;

        if (studioKitHandle.Status == AsyncOperationStatus.Succeeded)
        {
            currentStudioKit = studioKitHandle.Result;
            OnStudioKitUpdated?.Invoke(currentStudioKit);
        }
        else
        {
            Debug.LogError("Failed to load StudioKit: " + studioKitHandle.Status);
            currentStudioKit = null;
        }
    }

    public static IEnumerator GetStudioKit(AssetReference kitRef)
    {
        ReleaseCurrentKit();

        studioKitHandle = kitRef.LoadAssetAsync<StudioKitData>();
        yield return studioKitHandle;

        if (studioKitHandle.Status == AsyncOperationStatus.Succeeded)
        {
            currentStudioKit = studioKitHandle.Result;
            OnStudioKitUpdated?.Invoke(currentStudioKit);
        }
        else
        {
            Debug.LogError("Failed to load StudioKit: " + studioKitHandle.Status);
            currentStudioKit = null;
        }
    }

    public static IEnumerator GetStudioKit(string kitName)
    {
        ReleaseCurrentKit();

        studioKitHandle = Addressables.LoadAssetAsync<StudioKitData>(kitName);
        yield return studioKitHandle;

        if (studioKitHandle.Status == AsyncOperationStatus.Succeeded)
        {
            currentStudioKit = studioKitHandle.Result;
            OnStudioKitUpdated?.Invoke(currentStudioKit);
        }
        else
        {
            Debug.LogError("Failed to load StudioKit: " + studioKitHandle.Status);
            currentStudioKit = null;
        }
    }

    static void ReleaseCurrentKit()
    {
        // Uses Unity's object truth test, so a kit that is null or already destroyed counts as
        // absent, and then the handle is not released.
        if (currentStudioKit)
        {
            currentStudioKit = null;

            if (studioKitHandle.IsValid())
                Addressables.Release(studioKitHandle);

            Resources.UnloadUnusedAssets();
        }
    }

    /// <summary>
    /// Runs when the runtime starts, with no scene object needed, so the transform is in place
    /// before any catalog or asset is loaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    static void SetInternalIdTransform()
    {
        Addressables.InternalIdTransformFunc = SignedIdTransform;
    }

    static string SignedIdTransform(IResourceLocation location)
    {
        string signedURL;
        // Localhost ids, non-http ids and ids without a stored signature pass through unchanged;
        // an http id with an entry in signedAssetLocations is replaced by its signed URL.
        if (location.InternalId.StartsWith("http") && !location.InternalId.Contains("localhost") && signedAssetLocations.TryGetValue(location.InternalId, out signedURL))
        {
            return signedURL;
        }
        return location.InternalId;
    }

    public static Task<HttpsCallableResult> GetSignedUrl(string path)
    {
        var dict = new Dictionary<string, object>();
        // The path must contain "addressables"; the sent path starts at that word, and any host or
        // prefix before it is dropped.
        path = path.Substring(path.IndexOf("addressables"));

        dict["path"] = path;
        return FirebaseFunctions.GetInstance(AuthorizationService.Instance.FirebaseAppInstance)
                        .GetHttpsCallable("getSignedUrl")
                        .CallAsync(dict);
    }

    public static IEnumerator GetSignedURL(string path)
    {
        bool isDone = false;
        // The continuation runs on Unity's main thread, where it touches the dictionary and the
        // flag that the WaitUntil below polls.
        GetSignedUrl(path).ContinueWithOnMainThread(task =>
        {
            if (task.IsFaulted)
            {
                // Handle error
                foreach (var exception in task.Exception.InnerExceptions)
                {
                    if (exception is FunctionsException e)
                    {
                        var code = e.ErrorCode;
                    }
                }
                // The flag is set on failure as well, so the coroutine does not wait forever;
                // nothing is stored, and that location keeps its original id.
                isDone = true;
            }
            else
            {
                string url = (string)task.Result.Data;
                // If the same path is signed twice, the first URL is kept.
                if (!signedAssetLocations.ContainsKey(path))
                {
                    signedAssetLocations.Add(path, url);
                    Debug.LogFormat("SIGNING URL - orig: {0}", path);
                }
                isDone = true;
            }
        });
        yield return new WaitUntil(() => isDone);
    }

    public static Task<HttpsCallableResult> GetStudioKitUrls(string platform)
    {
        var dict = new Dictionary<string, object>();
        dict["platform"] = platform;
        return FirebaseFunctions.GetInstance(AuthorizationService.Instance.FirebaseAppInstance)
                        .GetHttpsCallable("getStudioKitUrls")
                        .CallAsync(dict);
    }

    /// <summary>
    /// Replaces the whole list; data must be a list of entries, and each entry is kept only if its
    /// clientId passes DevToolkitRuntime.isKitValidForFilters.
    /// </summary>
    public static void UpdateURLS(System.Object data)
    {
        studioKitUrls.Clear();
        var entries = data as IList;
        foreach (var entry in entries)
        {
            var newEntry = JsonConvert.DeserializeObject<StudioKitUrl>(JsonConvert.SerializeObject(entry));
            if (DevToolkitRuntime.isKitValidForFilters(newEntry.clientId))
            {
                Debug.Log("URL: " + newEntry.url);
                studioKitUrls.Add(newEntry);
            }
        }
    }

    /// <summary>
    /// On failure studioKitUrls keeps its previous contents, because UpdateURLS runs only on
    /// success.
    /// </summary>
    public static IEnumerator GetStudioKitURLS(string platform)
    {
        bool isDone = false;
        GetStudioKitUrls(platform).ContinueWithOnMainThread(task =>
        {
            if (task.IsFaulted)
            {
                Debug.LogError(task.Exception.Message);
// Handle error
                foreach (var exception in task.Exception.InnerExceptions)
                {
                    if (exception is FunctionsException e)
                    {
                        var code = e.ErrorCode;
                        Debug.LogError(exception.Message);
                    }
                }
                isDone = true;
            }
            else
            {
                UpdateURLS(task.Result.Data);
                isDone = true;
            }
        });
        yield return new WaitUntil(() => isDone);
    }

}
