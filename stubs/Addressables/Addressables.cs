// Stand-in for Unity Addressables (UnityEngine.AddressableAssets): content catalogs and assets read from local files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type)
            : base("No Location found for Key=" + key + (type == null ? "" : ", Type=" + type.Name))
        {
            Key = key;
            Type = type;
        }

        public object Key { get; }
        public Type Type { get; }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] string m_AssetGUID = "";

        public AssetReference() { }

        public AssetReference(string guid) { m_AssetGUID = guid; }

        public string AssetGUID => m_AssetGUID;

        // A catalog entry's guid or address.
        public virtual object RuntimeKey => m_AssetGUID ?? "";

        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);

        public AsyncOperationHandle<TObject> LoadAssetAsync<TObject>() => Addressables.LoadAssetAsync<TObject>(RuntimeKey);

        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    public static class Addressables
    {
        public enum MergeMode { None = 0, UseFirst = 0, Union, Intersection }

        static readonly HashSet<GameObject> instances = new HashSet<GameObject>();

        static Addressables()
        {
            StandInEngine.Resetting += () => instances.Clear();
        }

        // Kept across StandInEngine.Reset: the app sets it once at start.
        public static Func<IResourceLocation, string> InternalIdTransformFunc { get; set; }

        /// <summary>
        /// The work runs at once, so the handle is already done when it is returned, unlike Unity,
        /// where loads usually finish on a later frame. A Completed callback added afterwards runs
        /// on the next frame.
        /// </summary>
        static AsyncOperationHandle<T> Run<T>(string name, Func<T> work)
        {
            var op = new ContentOperation(name);
            try { op.Succeed(work()); }
            catch (Exception e) { op.Fail(e); }
            return new AsyncOperationHandle<T>(op);
        }

        public static AsyncOperationHandle<IResourceLocator> LoadContentCatalogAsync(string catalogPath, bool autoReleaseHandle = false, string providerSuffix = null)
        {
            var handle = Run<IResourceLocator>("LoadContentCatalogAsync(" + catalogPath + ")", () =>
            {
                LocalContent.EnsureBuiltIn();
                string file = LocalContent.CatalogFile(catalogPath);
                var map = LocalContent.ReadCatalog(file, catalogPath);
                LocalContent.Locators.RemoveAll(l => l.LocatorId == map.LocatorId);
                LocalContent.Locators.Add(map);
                return map;
            });
            if (autoReleaseHandle) Release(handle);
            return handle;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            return Run("LoadAssetAsync(" + key + ")", () => (TObject)(object)LocalContent.LoadKey(key, typeof(TObject)));
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(IResourceLocation location)
        {
            return Run("LoadAssetAsync(" + location?.PrimaryKey + ")", () => (TObject)(object)LocalContent.Load(location, typeof(TObject)));
        }

        // Every asset under the key (an address or label) in every loaded catalog; the callback gets each one.
        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(object key, Action<TObject> callback)
        {
            return Run<IList<TObject>>("LoadAssetsAsync(" + key + ")", () =>
            {
                var locations = LocalContent.Locate(key, typeof(TObject));
                if (locations.Count == 0)
                    throw new InvalidKeyException(key, typeof(TObject));
                var result = new List<TObject>();
                foreach (var loc in locations)
                {
                    var asset = (TObject)(object)LocalContent.Load(loc, typeof(TObject));
                    result.Add(asset);
                    callback?.Invoke(asset);
                }
                return result;
            });
        }

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            return Run<IList<IResourceLocation>>("LoadResourceLocationsAsync(" + key + ")", () => LocalContent.Locate(key, type));
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool autoReleaseHandle = false)
        {
            var handle = Run("InstantiateAsync(" + key + ")", () =>
            {
                var prefab = (GameObject)LocalContent.LoadKey(key, typeof(GameObject));
                var copy = Object.Instantiate(prefab, parent, instantiateInWorldSpace);
                instances.Add(copy);
                return copy;
            });
            if (autoReleaseHandle) Release(handle);
            return handle;
        }

        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance is null || !instances.Remove(instance))
                return false;
            Object.Destroy(instance);
            return true;
        }

        // Content is on this machine already: nothing is left to download.
        public static AsyncOperationHandle<long> GetDownloadSizeAsync(object key) => GetDownloadSizeAsync(new[] { key });

        public static AsyncOperationHandle<long> GetDownloadSizeAsync(IEnumerable keys)
        {
            // Always reports 0 bytes and ignores the keys, unlike Unity, which sums the sizes of
            // remote bundles not yet cached.
            return Run("GetDownloadSizeAsync", () => 0L);
        }

        public static AsyncOperationHandle DownloadDependenciesAsync(IEnumerable keys, MergeMode mergeMode, bool autoReleaseHandle = false)
        {
            // Downloads nothing and ignores the keys and mergeMode, apart from loading the
            // built-in catalog. In Unity this fetches the bundles that the keys depend on.
            AsyncOperationHandle handle = Run<object>("DownloadDependenciesAsync", () =>
            {
                LocalContent.EnsureBuiltIn();
                return null;
            });
            if (autoReleaseHandle) Release(handle);
            return handle;
        }

        // The scene of that name (or of the location's address) through the stand-in SceneManager.
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            string sceneName = key is IResourceLocation loc ? loc.PrimaryKey : key is AssetReference r ? r.RuntimeKey as string : key as string;
            var op = new ContentOperation("LoadSceneAsync(" + sceneName + ")");
            try
            {
                if (string.IsNullOrEmpty(sceneName))
                    throw new InvalidKeyException(key, typeof(SceneInstance));
                // activateOnLoad and priority are ignored in this stub, unlike Unity, which can
                // hold a loaded scene back until it is activated and uses the priority.
                AsyncOperation load = SceneManager.LoadSceneAsync(sceneName, loadMode);
                if (load == null)
                    throw new InvalidKeyException(key, typeof(SceneInstance));
                op.WaitFor(() => load.isDone, () =>
                {
                    Scene scene = SceneManager.GetSceneByName(sceneName);
                    if (!scene.IsValid())
                        throw new InvalidKeyException(key, typeof(SceneInstance));
                    return new SceneInstance(scene);
                });
            }
            catch (Exception e) { op.Fail(e); }
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true)
        {
            var loaded = handle;
            var op = new ContentOperation("UnloadSceneAsync");
            try
            {
                if (!handle.IsValid() || handle.Status != AsyncOperationStatus.Succeeded)
                    throw new InvalidOperationException("the scene handle is not a loaded scene");
                SceneInstance instance = handle.Result;
                AsyncOperation unload = SceneManager.UnloadSceneAsync(instance.Scene);
                if (unload == null)
                    throw new InvalidOperationException("the scene could not be unloaded");
                op.WaitFor(() => unload.isDone, () =>
                {
                    if (autoReleaseHandle) Release(loaded);
                    return instance;
                });
            }
            catch (Exception e) { op.Fail(e); }
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release((AsyncOperationHandle)handle);

        public static void Release(AsyncOperationHandle handle)
        {
            if (!handle.IsValid())
            {
                Debug.LogError("Addressables.Release was called on an invalid operation handle.");
                return;
            }
            // Only marks the handle invalid, so nothing is counted or unloaded. Unity keeps a
            // reference count and unloads the asset when the count reaches zero.
            handle.op.Released = true;
        }
    }
}
