// Stand-in for UnityEngine.SceneManagement (engine not available here): a scene is a named set of root objects built by a registered builder.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        public int handle;
        public string name;
        public int buildIndex = -1;
        public bool isLoaded;
        public bool loading;
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    /// <summary>
    /// Only the load mode is carried here, whereas Unity's LoadSceneParameters also holds a
    /// localPhysicsMode, which has no counterpart in this stub.
    /// </summary>
    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode { get; set; }
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; }
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }

        public int handle => data?.handle ?? 0;
        public string name => data?.name;
        /// <summary>
        /// The path is always built from the name under Assets/Scenes, whereas Unity returns the
        /// scene file's real path in the project, which can lie in any folder.
        /// </summary>
        public string path => data == null ? "" : "Assets/Scenes/" + data.name + ".unity";
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data != null && data.isLoaded;
        public bool IsValid() => data != null;
        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            SceneData d = data;
            if (d == null) return new GameObject[0];
            return GameObject.All.Where(go => Object.IsAlive(go) && go.sceneData == d && !go.isAsset && go.transform.parent == null).ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
    }

    public static class SceneManager
    {
        sealed class SceneLoadOperation : AsyncOperation
        {
            public void Finish() => Complete();
            public void Progress(float p) => SetProgress(p);
        }

        sealed class Pending
        {
            public SceneData scene;
            public LoadSceneMode mode;
            public bool unload;
            public SceneLoadOperation op;
        }

        const string InitialSceneName = "Main";
        static readonly List<SceneData> scenes = new List<SceneData>();
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static readonly List<string> buildOrder = new List<string>();
        static readonly List<Pending> pending = new List<Pending>();
        static SceneData active;
        static SceneData loadingTarget;
        static SceneData dontDestroyOnLoad;
        static int nextHandle = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        // Stand-in API: the builder creates the scene's objects (its GameObjects go to that scene; their Awake/OnEnable
        // run after the builder returns, as when Unity loads a scene). Scenes get build indices in registration order.
        public static void RegisterSceneBuilder(string name, Action builder)
        {
            builders[name] = builder;
            if (!buildOrder.Contains(name)) buildOrder.Add(name);
        }

        static SceneData NewScene(string name)
        {
            return new SceneData { handle = nextHandle++, name = name, buildIndex = buildOrder.IndexOf(name) };
        }

        internal static SceneData CreationScene
        {
            get
            {
                if (loadingTarget != null) return loadingTarget;
                if (active == null) ResetScenes();
                return active;
            }
        }

        internal static SceneData DontDestroyOnLoadSceneData =>
            dontDestroyOnLoad ?? (dontDestroyOnLoad = new SceneData { handle = nextHandle++, name = "DontDestroyOnLoad", isLoaded = true });

        internal static bool IsLoading(SceneData data) => data != null && data.loading;

        internal static void ResetScenes()
        {
            scenes.Clear();
            pending.Clear();
            dontDestroyOnLoad = null;
            loadingTarget = null;
            active = NewScene(InitialSceneName);
            active.isLoaded = true;
            scenes.Add(active);
        }

        public static int sceneCount => scenes.Count;
        public static int sceneCountInBuildSettings => buildOrder.Count;

        public static Scene GetActiveScene()
        {
            if (active == null) ResetScenes();
            return new Scene(active);
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (scene.data == null || !scene.data.isLoaded || !scenes.Contains(scene.data)) return false;
            SceneData previous = active;
            active = scene.data;
            if (previous != active) activeSceneChanged?.Invoke(new Scene(previous), scene);
            return true;
        }

        public static Scene GetSceneAt(int index) => new Scene(scenes[index]);

        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.name == name));

        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(scenes.FirstOrDefault(s => s.buildIndex == buildIndex));

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go != null && scene.data != null && go.transform.parent == null) go.MoveToScene(scene.data);
        }

        // LoadScene takes effect at the start of the next StandInEngine.Frame(), as Unity loads it in the next frame.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Request(sceneName, mode, null);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex), mode);
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) => new Scene(Request(sceneName, parameters.loadSceneMode, null));

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            // An operation is returned for every request, even for an unregistered name or an
            // out-of-range build index, whereas Unity's LoadSceneAsync returns null when it can't
            // find the scene.
            var op = new SceneLoadOperation();
            Request(sceneName, mode, op);
            return op;
        }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(NameOf(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadSceneAsync(sceneName, parameters.loadSceneMode);

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (scene.data == null || !scenes.Contains(scene.data)) return null;
            if (scenes.Count(s => s.isLoaded && s != scene.data) == 0)
            {
                Debug.LogWarning("Unloading the last loaded scene " + scene.name + " is not supported.");
                return null;
            }
            var op = new SceneLoadOperation();
            pending.Add(new Pending { scene = scene.data, unload = true, op = op });
            return op;
        }

        static string NameOf(int buildIndex)
        {
            if (buildIndex < 0 || buildIndex >= buildOrder.Count)
            {
                Debug.LogError("Scene with build index " + buildIndex + " couldn't be loaded because it has not been registered.");
                return null;
            }
            return buildOrder[buildIndex];
        }

        static SceneData Request(string sceneName, LoadSceneMode mode, SceneLoadOperation op)
        {
            if (sceneName == null) return null;
            if (!builders.ContainsKey(sceneName))
                Debug.LogWarning("Scene '" + sceneName + "' has no registered builder (SceneManager.RegisterSceneBuilder); it loads empty.");
            // After the warning above, an unregistered name still gets a new, empty scene that
            // loads and raises sceneLoaded, whereas Unity logs an error and loads nothing for a
            // scene missing from the build settings.
            SceneData data = NewScene(sceneName);
            scenes.Add(data);
            pending.Add(new Pending { scene = data, mode = mode, op = op });
            return data;
        }

        internal static void ProcessPending()
        {
            while (pending.Count > 0)
            {
                Pending p = pending[0];
                if (p.op != null && !p.op.allowSceneActivation && !p.unload)
                {
                    p.op.Progress(0.9f);
                    return;
                }
                pending.RemoveAt(0);
                if (p.unload) Unload(p.scene);
                else Load(p.scene, p.mode);
                p.op?.Finish();
            }
        }

        static void Load(SceneData data, LoadSceneMode mode)
        {
            if (!scenes.Contains(data)) scenes.Add(data);
            SceneData previous = active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData s in scenes.ToArray())
                    if (s != data && s.isLoaded) Unload(s);
                active = data;
            }
            data.loading = true;
            loadingTarget = data;
            try
            {
                if (builders.TryGetValue(data.name, out Action builder)) StandInEngine.Guard(builder);
            }
            finally
            {
                loadingTarget = null;
            }
            var snapshots = new Scene(data).GetRootGameObjects().Select(Lifecycle.Snapshot).ToList();
            data.loading = false;
            data.isLoaded = true;
            foreach (var s in snapshots) Lifecycle.ApplyChanges(s);
            if (mode == LoadSceneMode.Single) Time.MarkLevelLoad();
            sceneLoaded?.Invoke(new Scene(data), mode);
            if (mode == LoadSceneMode.Single && previous != data) activeSceneChanged?.Invoke(new Scene(previous), new Scene(data));
        }

        static void Unload(SceneData data)
        {
            foreach (GameObject root in new Scene(data).GetRootGameObjects()) root.DestroyHierarchy();
            scenes.Remove(data);
            bool wasLoaded = data.isLoaded;
            data.isLoaded = false;
            if (active == data) active = scenes.FirstOrDefault(s => s.isLoaded) ?? scenes.FirstOrDefault();
            if (wasLoaded) sceneUnloaded?.Invoke(new Scene(data));
        }
    }
}
