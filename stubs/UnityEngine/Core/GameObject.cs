// Stand-in for UnityEngine.GameObject (engine not available here): holds components, active state, tag, layer and scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> ComponentList = new List<Component>();
        internal SceneData sceneData;
        internal bool isAsset;
        bool active = true;
        string objectTag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            var t = new Transform();
            t.go = this;
            ComponentList.Add(t);
            sceneData = SceneManager.CreationScene;
            All.Add(this);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)ComponentList[0];

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                if (!active || destroyed) return false;
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            var snapshot = Lifecycle.Snapshot(this);
            active = value;
            Lifecycle.ApplyChanges(snapshot);
        }

        public string tag
        {
            get => objectTag;
            set => objectTag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        /// <summary>
        /// Tags are compared as plain strings here, and the tag setter stores any string, with null
        /// or empty turned into Untagged; Unity accepts only tags defined in the project and
        /// reports an error for any other.
        /// </summary>
        public bool CompareTag(string tag) => objectTag == tag;

        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        public Scene scene => sceneData == null || isAsset ? default : new Scene(sceneData);

        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in All.ToArray())
                if (IsAlive(go) && !go.isAsset && go.activeInHierarchy && go.objectTag == tag) return go;
            return null;
        }

        /// <summary>
        /// Only an exact name match is found here; Unity also takes a path such as "Parent/Child"
        /// to find an object by its place in the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in All.ToArray())
                if (IsAlive(go) && !go.isAsset && go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + type + "' is not a concrete Component type.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) return SwapToRectTransform();
                return transform;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && GetComponent(r) == null && !r.IsAbstract) AddComponent(r);
            // DisallowMultipleComponent is not checked here, so a second instance of such a type
            // is always added; Unity refuses it and returns null.
            var c = (Component)Activator.CreateInstance(type, true);
            AttachComponent(c);
            if (c is Behaviour b && Lifecycle.Live(this)) Lifecycle.ActivateBehaviour(b);
            return c;
        }

        internal void AttachComponent(Component c)
        {
            c.go = this;
            ComponentList.Add(c);
            if (c is MonoBehaviour mb) Lifecycle.Register(mb);
        }

        internal RectTransform SwapToRectTransform()
        {
            Transform old = transform;
            var rt = new RectTransform();
            rt.go = this;
            rt.CopyTreeFrom(old);
            ComponentList[0] = rt;
            old.destroyed = true;
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in ComponentList)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in ComponentList)
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in ComponentList)
                if (!c.destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>() => ComponentList.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => ComponentList.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in Subtree(includeInactive))
            {
                T t = go.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (GameObject go in Subtree(includeInactive))
            {
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Subtree(includeInactive).SelectMany(go => go.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Subtree(includeInactive).SelectMany(go => go.GetComponents(type)).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (GameObject go in Ancestors(includeInactive))
            {
                T t = go.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }

        public Component GetComponentInParent(Type type) => Ancestors(false).Select(go => go.GetComponent(type)).FirstOrDefault(c => c != null);

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Ancestors(includeInactive).SelectMany(go => go.GetComponents<T>()).ToArray();

        // This object (searched even when inactive, as Unity does) and its descendants, depth first; inactive
        // descendants only when asked.
        internal IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            yield return this;
            foreach (Transform child in transform.Children.ToArray())
                if (includeInactive || child.gameObject.activeInHierarchy)
                    foreach (GameObject go in child.gameObject.Subtree(includeInactive))
                        yield return go;
        }

        internal IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        internal List<GameObject> AllInSubtree()
        {
            var list = new List<GameObject>();
            Collect(this, list);
            return list;
        }

        static void Collect(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, list);
        }

        internal void SetSceneRecursive(SceneData data, bool asset)
        {
            foreach (GameObject go in AllInSubtree())
            {
                go.sceneData = data;
                go.isAsset = asset;
            }
        }

        internal void MoveToScene(SceneData data)
        {
            var snapshot = Lifecycle.Snapshot(this);
            SetSceneRecursive(data, false);
            Lifecycle.ApplyChanges(snapshot);
        }

        internal void SetActiveSilently(bool value) => active = value;

        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            List<GameObject> subtree = AllInSubtree();
            foreach (GameObject go in subtree)
                if (Lifecycle.Live(go)) Lifecycle.DeactivateGameObject(go);
            foreach (GameObject go in subtree)
                foreach (Component c in go.ComponentList.ToArray())
                    if (c is Behaviour b) Lifecycle.CallDestroy(b);
            Transform p = transform.parent;
            if (p != null) p.Children.Remove(transform);
            foreach (GameObject go in subtree)
            {
                foreach (Component c in go.ComponentList)
                {
                    c.destroyed = true;
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
                go.destroyed = true;
                All.Remove(go);
            }
        }
    }
}
