// Stand-in for the Unity engine's message dispatch (engine not available here): Awake/OnEnable/Start/Update/... by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        public const string UpdateName = "Update";
        public const string LateUpdateName = "LateUpdate";
        public const string FixedUpdateName = "FixedUpdate";

        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();

        public static void Register(MonoBehaviour mb) => behaviours.Add(mb);

        public static void Clear()
        {
            behaviours.Clear();
            pendingStart.Clear();
        }

        public static bool Live(GameObject go) => Object.IsAlive(go) && !go.isAsset && !SceneManagement.SceneManager.IsLoading(go.sceneData) && go.activeInHierarchy;

        // The most-derived declaration of a message method (private, protected or public; virtuals dispatch normally).
        public static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            var key = (type, name, paramCount);
            if (methodCache.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == paramCount && !m.IsGenericMethodDefinition)
                    {
                        found = m;
                        break;
                    }
                if (found != null) break;
            }
            methodCache[key] = found;
            return found;
        }

        public static void Send(Object target, string name, object arg = null, bool hasArg = false)
        {
            MethodInfo m = FindMethod(target.GetType(), name, hasArg ? 1 : 0);
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, hasArg ? new[] { arg } : null);
                // Any message that returns an IEnumerator is started as a coroutine here,
                // including Awake and Update. Unity runs Start and event messages that way but
                // reports an error when Awake, Update, LateUpdate or FixedUpdate is a coroutine.
                if (r is IEnumerator e && target is MonoBehaviour mb && Live(mb.gameObject)) Coroutines.Start(mb, e, null);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        public static List<(GameObject, bool)> Snapshot(GameObject root)
        {
            var list = new List<(GameObject, bool)>();
            foreach (GameObject go in root.AllInSubtree()) list.Add((go, Live(go)));
            return list;
        }

        public static void ApplyChanges(List<(GameObject, bool)> snapshot)
        {
            foreach (var (go, wasLive) in snapshot)
                if (wasLive && !Live(go) && !go.destroyed) DeactivateGameObject(go);
            foreach (var (go, wasLive) in snapshot)
                if (!wasLive && Live(go)) ActivateGameObject(go);
        }

        public static void ActivateGameObject(GameObject go)
        {
            foreach (Component c in go.ComponentList.ToArray())
            {
                if (!Live(go)) return;
                if (c is Behaviour b && !b.destroyed) ActivateBehaviour(b);
            }
        }

        public static void ActivateBehaviour(Behaviour b)
        {
            if (!b.awakeCalled)
            {
                b.awakeCalled = true;
                Send(b, "Awake");
            }
            if (b.enabled && !b.enabledState && !b.destroyed && Live(b.gameObject)) CallEnable(b);
        }

        public static void DeactivateGameObject(GameObject go)
        {
            foreach (Component c in go.ComponentList.ToArray())
            {
                if (c is Behaviour b && b.enabledState) CallDisable(b);
                if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            }
        }

        public static void CallEnable(Behaviour b)
        {
            b.enabledState = true;
            if (b is MonoBehaviour mb && !mb.started && !mb.startPending)
            {
                mb.startPending = true;
                pendingStart.Add(mb);
            }
            Send(b, "OnEnable");
        }

        public static void CallDisable(Behaviour b)
        {
            b.enabledState = false;
            Send(b, "OnDisable");
        }

        public static void CallDestroy(Behaviour b)
        {
            if (b.destroyed || !b.awakeCalled) return;
            b.awakeCalled = false;
            Send(b, "OnDestroy");
        }

        // Behaviours disabled before their Start are dropped here; CallEnable queues them again when enabled.
        public static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                MonoBehaviour[] batch = pendingStart.ToArray();
                pendingStart.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    mb.startPending = false;
                    if (mb.destroyed || mb.started || !mb.enabledState) continue;
                    mb.started = true;
                    Send(mb, "Start");
                }
            }
        }

        public static void RunMessage(string name)
        {
            behaviours.RemoveAll(mb => mb.destroyed);
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.started && mb.enabledState) Send(mb, name);
        }

        public static void Broadcast(string name, object arg, bool hasArg)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.awakeCalled) Send(mb, name, arg, hasArg);
        }
    }
}
