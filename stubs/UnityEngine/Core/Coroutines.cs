// Stand-in for Unity's coroutine scheduler and yield instructions (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    // Waits on Time.realtimeSinceStartup, which here is the simulated unscaled time.
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
        public override void Reset() { until = -1f; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal object waitingOn;
        internal CoroutinePhase phase;
        internal int frame;
        internal float resumeAt;
        internal Coroutine() { }
    }

    // Base of every asynchronous operation (scene loads, web requests, ...). Subclasses report progress with
    // SetProgress and finish with Complete(); Complete may be called from any thread: isDone turns true and
    // `completed` is raised on the main thread (at the start of the next frame when called from another thread).
    public class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        float progressValue;
        Action<AsyncOperation> completedHandlers;

        public virtual bool isDone => done;
        public virtual float progress => done ? 1f : progressValue;
        public int priority { get; set; }
        public virtual bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (done) value?.Invoke(this);
                else completedHandlers += value;
            }
            remove => completedHandlers -= value;
        }

        protected internal void SetProgress(float value) => progressValue = value;

        protected internal void Complete()
        {
            if (!StandInEngine.IsMainThread) { StandInEngine.Post(Complete); return; }
            if (done) return;
            progressValue = 1f;
            done = true;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            if (handlers != null) StandInEngine.Guard(() => handlers(this));
        }
    }

    internal enum CoroutinePhase { FixedUpdate, Update, EndOfFrame }

    internal static class Coroutines
    {
        sealed class Invocation
        {
            public MonoBehaviour owner;
            public string method;
            public Action action;
            public float time;
            public float repeat;
        }

        static readonly List<Coroutine> active = new List<Coroutine>();
        static readonly List<Invocation> invokes = new List<Invocation>();
        static bool inFrame;
        static CoroutinePhase currentPhase;

        public static void Clear()
        {
            foreach (Coroutine c in active) c.done = true;
            active.Clear();
            invokes.Clear();
            inFrame = false;
        }

        static int NextFrame => inFrame ? Time.frameCount + 1 : Time.frameCount;

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var co = new Coroutine { owner = owner, root = routine, methodName = methodName };
            co.stack.Push(routine);
            active.Add(co);
            Step(co);
            return co;
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            co.stack.Clear();
            active.Remove(co);
        }

        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                if (!Wait(co, top.Current)) return;
            }
        }

        // Records what the coroutine waits on; returns true when it can go on at once.
        static bool Wait(Coroutine co, object y)
        {
            co.waitingOn = null;
            co.phase = CoroutinePhase.Update;
            co.frame = NextFrame;
            co.resumeAt = 0f;
            switch (y)
            {
                case null:
                    return false;
                case WaitForSeconds w:
                    co.resumeAt = Time.time + w.seconds;
                    return false;
                case WaitForEndOfFrame _:
                    co.phase = CoroutinePhase.EndOfFrame;
                    co.frame = inFrame && currentPhase == CoroutinePhase.EndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                    return false;
                case WaitForFixedUpdate _:
                    co.phase = CoroutinePhase.FixedUpdate;
                    return false;
                case Coroutine other:
                    if (other.done) return true;
                    co.waitingOn = other;
                    return false;
                case CustomYieldInstruction custom:
                    if (!custom.keepWaiting) return true;
                    co.waitingOn = custom;
                    return false;
                case IEnumerator nested:
                    co.stack.Push(nested);
                    return true;
                case AsyncOperation op:
                    co.waitingOn = op;
                    return false;
                // A yielded Task holds the coroutine here until the task completes; Unity has no
                // such case and resumes after one frame for any object it does not know.
                case Task task:
                    co.waitingOn = task;
                    return false;
                default:
                    return false;
            }
        }

        static bool Ready(Coroutine co, CoroutinePhase phase)
        {
            if (co.phase != phase || Time.frameCount < co.frame) return false;
            if (co.resumeAt > 0f && Time.time < co.resumeAt) return false;
            switch (co.waitingOn)
            {
                case null: return true;
                case Coroutine other: return other.done;
                case CustomYieldInstruction custom: return !custom.keepWaiting;
                case AsyncOperation op: return op.isDone;
                case Task task: return task.IsCompleted;
                default: return true;
            }
        }

        public static void BeginFrame()
        {
            inFrame = true;
            currentPhase = CoroutinePhase.FixedUpdate;
        }

        public static void EndFrame() => inFrame = false;

        public static bool WaitingOnOutsideWork =>
            active.Exists(co => !co.done && (co.waitingOn is Task t && !t.IsCompleted || co.waitingOn is AsyncOperation op && !op.isDone));

        public static void Resume(CoroutinePhase phase)
        {
            inFrame = true;
            currentPhase = phase;
            foreach (Coroutine co in active.ToArray())
            {
                if (co.done) continue;
                if (!Object.IsAlive(co.owner)) { Finish(co); continue; }
                bool ready;
                try { ready = Ready(co, phase); }
                catch (Exception e) { Debug.LogException(e); Finish(co); continue; }
                if (ready) Step(co);
            }
        }

        public static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && routine.owner == owner) Finish(routine);
        }

        public static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in active.ToArray())
                if (co.owner == owner && co.root == routine) Finish(co);
        }

        public static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in active.ToArray())
                if (co.owner == owner && co.methodName == methodName) Finish(co);
        }

        public static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in active.ToArray())
                if (ReferenceEquals(co.owner, owner)) Finish(co);
        }

        public static void AddInvoke(MonoBehaviour owner, string method, float delay, float repeat)
        {
            invokes.Add(new Invocation { owner = owner, method = method, time = Time.time + delay, repeat = repeat });
        }

        public static void AddTimed(float time, Action action)
        {
            invokes.Add(new Invocation { action = action, time = time, repeat = -1f });
        }

        public static void CancelInvoke(MonoBehaviour owner, string method)
        {
            invokes.RemoveAll(i => i.owner == owner && (method == null || i.method == method));
        }

        public static bool IsInvoking(MonoBehaviour owner, string method)
        {
            return invokes.Exists(i => i.owner == owner && (method == null || i.method == method));
        }

        public static void RunInvokes()
        {
            foreach (Invocation inv in invokes.ToArray())
            {
                if (Time.time < inv.time) continue;
                if (inv.action != null)
                {
                    invokes.Remove(inv);
                    StandInEngine.Guard(inv.action);
                    continue;
                }
                if (!Object.IsAlive(inv.owner)) { invokes.Remove(inv); continue; }
                if (inv.repeat > 0f) inv.time += inv.repeat;
                else invokes.Remove(inv);
                if (inv.owner.isActiveAndEnabled || inv.repeat <= 0f) Lifecycle.Send(inv.owner, inv.method);
            }
        }
    }
}
