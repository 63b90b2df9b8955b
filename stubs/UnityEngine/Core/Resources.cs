// Stand-in for UnityEngine.Resources (engine not available here): files under StandInEngine.ResourceFolders plus registered assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, List<Object>> registered = new Dictionary<string, List<Object>>(StringComparer.OrdinalIgnoreCase);

        // Stand-in API: makes an in-memory asset loadable at a path (cleared by StandInEngine.Reset()). A GameObject
        // registered here becomes a prefab asset: it leaves its scene, gets no more messages and Find* skips it;
        // components added to it afterwards are not woken (register it right after `new GameObject`).
        public static void RegisterAsset(string path, Object asset)
        {
            path = Normalize(path);
            if (asset is GameObject go && Object.IsAlive(go) && !go.isAsset)
            {
                var snapshot = Lifecycle.Snapshot(go);
                go.SetSceneRecursive(null, true);
                if (go.transform.parent != null) go.transform.SetParent(null, false);
                Lifecycle.ApplyChanges(snapshot);
            }
            if (!registered.TryGetValue(path, out List<Object> list)) registered[path] = list = new List<Object>();
            list.Add(asset);
        }

        internal static void ClearRegistered() => registered.Clear();

        static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            path = Normalize(path);
            if (registered.TryGetValue(path, out List<Object> list))
            {
                Object found = list.FirstOrDefault(o => o != null && systemTypeInstance.IsInstanceOfType(o));
                if (found != null) return found;
            }
            foreach (string file in FilesFor(path))
            {
                Object o = LoadFile(file, systemTypeInstance);
                if (o != null) return o;
            }
            return null;
        }

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            path = Normalize(path);
            var result = new List<Object>();
            foreach (var kv in registered)
                if (path.Length == 0 || kv.Key.Equals(path, StringComparison.OrdinalIgnoreCase) || kv.Key.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))
                    result.AddRange(kv.Value.Where(o => o != null && systemTypeInstance.IsInstanceOfType(o)));
            foreach (string folder in StandInEngine.ResourceFolders)
            {
                string dir = Path.Combine(folder, path);
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    Object o = LoadFile(file, systemTypeInstance);
                    if (o != null) result.Add(o);
                }
            }
            return result.ToArray();
        }

        static IEnumerable<string> FilesFor(string path)
        {
            string dirPart = Path.GetDirectoryName(path) ?? "";
            string namePart = Path.GetFileName(path);
            foreach (string folder in StandInEngine.ResourceFolders)
            {
                string dir = Path.Combine(folder, dirPart);
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
                    if (Path.GetFileNameWithoutExtension(file) == namePart && !file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                        yield return file;
            }
        }

        // TextAsset for any file; a ScriptableObject type reads a JSON file with JsonUtility's rules.
        static Object LoadFile(string file, Type type)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (typeof(ScriptableObject).IsAssignableFrom(type) && type != typeof(ScriptableObject) && !type.IsAbstract)
            {
                if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".asset", StringComparison.OrdinalIgnoreCase)) return null;
                ScriptableObject so = ScriptableObject.CreateSilently(type);
                try { JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so); }
                catch (ArgumentException e)
                {
                    Debug.LogWarning("Resources: " + file + " is not a " + type.Name + ": " + e.Message);
                    ScriptableObject.All.Remove(so);
                    return null;
                }
                so.name = name;
                so.Activate();
                return so;
            }
            // Without a concrete ScriptableObject type, any file becomes a TextAsset of its raw
            // bytes, images and binaries included. Unity makes TextAssets only from text-type
            // files such as .txt, .json, .bytes or .xml.
            if (type.IsAssignableFrom(typeof(TextAsset)))
                return new TextAsset(File.ReadAllBytes(file)) { name = name };
            return null;
        }

        /// <summary>
        /// The operation completes at once and frees nothing. Unity's operation runs over later
        /// frames and unloads unreferenced assets.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        /// <summary>
        /// The empty body does nothing. Unity frees the given asset's memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }

        // Every live object of the type, inactive ones included (prefab assets left out).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type, true).ToArray();
    }
}
