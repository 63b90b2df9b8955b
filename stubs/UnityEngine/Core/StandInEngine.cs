// Stand-in for the Unity engine's player loop (engine not available here): the control API that the start program and the tests drive.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandInEngine
    {
        static int mainThreadId = Thread.CurrentThread.ManagedThreadId;
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        static bool started;
        static readonly List<string> resourceFolders = new List<string> { Path.Combine(AppContext.BaseDirectory, "Resources") };

        public static event Action Resetting;
        public static event Action BeforeUpdate;
        public static event Action AfterUpdate;
        public static event Action AfterLateUpdate;

        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("AQUIFER_STANDIN_ROOT");
                if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "aquifer-standin");
                Directory.CreateDirectory(root);
                return root;
            }
        }

        public static string PathUnder(string relative)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(path);
            return path;
        }

        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;

        public static List<string> ResourceFolders => resourceFolders;

        public static void Post(Action action)
        {
            if (action != null) posted.Enqueue(action);
        }

        // Calls every [RuntimeInitializeOnLoadMethod] static method of the loaded assemblies, once per process.
        public static void Start()
        {
            if (started) return;
            started = true;
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            var methods = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (Assembly assembly in UserAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) methods.Add((m, attr.loadType));
                    }
            }
            // AfterSceneLoad methods sort last but still run here, before any Frame and so before
            // any scene a builder creates, whereas Unity runs them after the first scene has
            // loaded.
            foreach (var (m, _) in methods.OrderBy(x => LoadOrder(x.Item2)))
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        static int LoadOrder(RuntimeInitializeLoadType t)
        {
            switch (t)
            {
                case RuntimeInitializeLoadType.SubsystemRegistration: return 0;
                case RuntimeInitializeLoadType.AfterAssembliesLoaded: return 1;
                case RuntimeInitializeLoadType.BeforeSplashScreen: return 2;
                case RuntimeInitializeLoadType.BeforeSceneLoad: return 3;
                default: return 4;
            }
        }

        static IEnumerable<Assembly> UserAssemblies()
        {
            var seen = new Dictionary<string, Assembly>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (queue.Count > 0)
            {
                Assembly a = queue.Dequeue();
                string name = a.GetName().Name;
                if (seen.ContainsKey(name) || IsSystemAssembly(name) || a.IsDynamic) continue;
                seen[name] = a;
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                {
                    if (seen.ContainsKey(r.Name) || IsSystemAssembly(r.Name)) continue;
                    try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { }
                }
            }
            return seen.Values;
        }

        static bool IsSystemAssembly(string name)
        {
            string[] prefixes = { "System", "Microsoft", "netstandard", "mscorlib", "xunit", "Newtonsoft", "SixLabors", "testhost", "JetBrains" };
            return prefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal));
        }

        // One frame: posted actions, scene loads, Start, FixedUpdate, BeforeUpdate, Update, coroutines and Invokes,
        // AfterUpdate (the animation step), LateUpdate, AfterLateUpdate, WaitForEndOfFrame coroutines, pending Destroy calls, then Time advances.
        public static void Frame()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(PostingContext.Instance);
            try
            {
                Coroutines.BeginFrame();
                int n = posted.Count;
                for (int i = 0; i < n && posted.TryDequeue(out Action action); i++)
                    Guard(action);
                SceneManager.ProcessPending();
                Lifecycle.RunStarts();
                // FixedUpdate and its coroutines run exactly once per frame here, whereas Unity
                // runs zero or more fixed steps per frame, depending on elapsed time and
                // fixedDeltaTime.
                Lifecycle.RunMessage(Lifecycle.FixedUpdateName);
                Coroutines.Resume(CoroutinePhase.FixedUpdate);
                Raise(BeforeUpdate);
                Lifecycle.RunMessage(Lifecycle.UpdateName);
                Coroutines.RunInvokes();
                Coroutines.Resume(CoroutinePhase.Update);
                Raise(AfterUpdate);
                Lifecycle.RunMessage(Lifecycle.LateUpdateName);
                Raise(AfterLateUpdate);
                Coroutines.Resume(CoroutinePhase.EndOfFrame);
                Object.ProcessPendingDestroys();
                Time.Advance();
            }
            finally
            {
                Coroutines.EndFrame();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        public static bool RunUntil(Func<bool> done, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Frame();
                // Real work on other threads (a Task, a web request) gets a moment of wall-clock time per frame
                // when a coroutine waits on it, or once the wait has run for a while.
                if (i >= 30 || Coroutines.WaitingOnOutsideWork) Thread.Sleep(1);
            }
            return done();
        }

        // Between tests: destroys every object, clears scenes, coroutines, time, posted actions, then raises Resetting.
        // The calling thread becomes the main thread, with the engine's context between frames too, as Unity's main
        // thread always has it: an await begun there resumes on it at a frame's start.
        public static void Reset()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(PostingContext.Instance);
            Object.DestroyEverything();
            Coroutines.Clear();
            Lifecycle.Clear();
            while (posted.TryDequeue(out _)) { }
            SceneManager.ResetScenes();
            Resources.ClearRegistered();
            PlayerPrefs.ClearCache();
            Application.ResetState();
            Time.ResetTime();
            Raise(Resetting);
        }

        static void Raise(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action a in handlers.GetInvocationList()) Guard(a);
        }

        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Async continuations started inside a frame come back on the main thread at the next frame, as in Unity.
        sealed class PostingContext : SynchronizationContext
        {
            public static readonly PostingContext Instance = new PostingContext();
            public override void Post(SendOrPostCallback d, object state) => StandInEngine.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) d(state);
                else
                {
                    using (var done = new ManualResetEventSlim())
                    {
                        StandInEngine.Post(() => { try { d(state); } finally { done.Set(); } });
                        done.Wait();
                    }
                }
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
