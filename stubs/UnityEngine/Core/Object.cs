// Stand-in for UnityEngine.Object (engine not available here): names, ids, Unity's null rule, Destroy, Instantiate, Find.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        string objectName = "";
        internal bool destroyed;
        internal bool destroyPending;

        static readonly List<Object> pendingDestroys = new List<Object>();

        public virtual string name
        {
            get => objectName;
            set => objectName = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = System.Threading.Interlocked.Increment(ref nextId);
            copy.destroyPending = false;
            return copy;
        }

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? CompareObjects(this, o) : other == null && !IsAlive(this);
        public override int GetHashCode() => instanceId;

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        static bool CompareObjects(Object a, Object b)
        {
            bool aNull = !IsAlive(a), bNull = !IsAlive(b);
            if (aNull && bNull) return true;
            if (aNull || bNull) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            return CompareObjects(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => IsAlive(o);

        // Destroy takes effect at the end of the current frame (OnDisable/OnDestroy are called then).
        public static void Destroy(Object obj)
        {
            if (!IsAlive(obj) || obj.destroyPending) return;
            obj.destroyPending = true;
            lock (pendingDestroys) pendingDestroys.Add(obj);
        }

        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) { Destroy(obj); return; }
            Coroutines.AddTimed(Time.time + t, () => Destroy(obj));
        }

        /// <summary>
        /// Both DestroyImmediate overloads destroy whatever they are given, prefab assets and
        /// ScriptableObject assets included, and allowDestroyingAssets is ignored. Unity instead
        /// refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void ProcessPendingDestroys()
        {
            while (true)
            {
                Object[] batch;
                lock (pendingDestroys)
                {
                    if (pendingDestroys.Count == 0) return;
                    batch = pendingDestroys.ToArray();
                    pendingDestroys.Clear();
                }
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform t) { Debug.LogError("Can't destroy Transform component of '" + t.gameObject.name + "'. Destroy the GameObject instead."); obj.destroyPending = false; }
            else if (obj is Component c) c.DestroyComponent();
            else
            {
                if (obj is ScriptableObject so) so.DestroyAsset();
                obj.destroyed = true;
            }
        }

        internal static void DestroyEverything()
        {
            lock (pendingDestroys) pendingDestroys.Clear();
            // Twice: an object made while the others are torn down (an OnDisable asking a lazy singleton for its
            // instance) goes too, not left alive on a cleared scene.
            for (int pass = 0; pass < 2; pass++)
                foreach (GameObject go in GameObject.All.ToArray())
                    if (IsAlive(go) && go.transform.parent == null) go.DestroyHierarchy();
            foreach (GameObject go in GameObject.All.ToArray()) go.destroyed = true;
            GameObject.All.Clear();
            foreach (ScriptableObject so in ScriptableObject.All.ToArray()) DestroyNow(so);
            ScriptableObject.All.Clear();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsAlive(go)) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                go = go.transform.root.gameObject;
            }
            go.MoveToScene(SceneManager.DontDestroyOnLoadSceneData);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindAll(type, includeInactive).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindAll(type, includeInactive).ToArray();

        // Live objects of the type (scene objects and ScriptableObjects); prefab assets are left out.
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!IsAlive(go) || go.isAsset) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.ComponentList.ToArray())
                    if (IsAlive(c) && type.IsInstanceOfType(c)) yield return c;
            }
            if (type.IsAssignableFrom(typeof(ScriptableObject)) || typeof(ScriptableObject).IsAssignableFrom(type) || type.IsInterface)
                foreach (ScriptableObject so in ScriptableObject.All.ToArray())
                    if (IsAlive(so) && type.IsInstanceOfType(so)) yield return so;
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }
}
