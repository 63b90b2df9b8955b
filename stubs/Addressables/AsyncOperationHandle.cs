// Stand-in for Addressables' UnityEngine.ResourceManagement.AsyncOperations (handles, status): operations of the local content loader.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // The shared state behind the handle structs. Poll, when set, is asked each frame whether the work ended.
    internal sealed class ContentOperation
    {
        static readonly List<ContentOperation> pending = new List<ContentOperation>();

        readonly List<KeyValuePair<Delegate, Action>> completed = new List<KeyValuePair<Delegate, Action>>();
        Func<bool> poll;

        static ContentOperation()
        {
            StandInEngine.BeforeUpdate += () =>
            {
                foreach (var op in pending.ToArray())
                    op.Update();
            };
            StandInEngine.Resetting += () => pending.Clear();
        }

        public ContentOperation(string name) { Name = name; }

        public string Name { get; }
        public AsyncOperationStatus Status { get; private set; }
        public object Result { get; private set; }
        public Exception Exception { get; private set; }
        public bool Released { get; set; }
        public bool IsDone => Status != AsyncOperationStatus.None;

        public void WaitFor(Func<bool> poll, Func<object> finish)
        {
            this.poll = () =>
            {
                if (!poll()) return false;
                try { Succeed(finish()); }
                catch (Exception e) { Fail(e); }
                return true;
            };
            pending.Add(this);
        }

        public void Update()
        {
            if (!IsDone && poll != null && poll())
                pending.Remove(this);
        }

        public void Succeed(object result)
        {
            if (IsDone) return;
            Result = result;
            Status = AsyncOperationStatus.Succeeded;
            RaiseCompleted();
        }

        public void Fail(Exception e)
        {
            if (IsDone) return;
            Exception = e;
            Status = AsyncOperationStatus.Failed;
            Debug.LogError(Name + " failed: " + e.Message);
            RaiseCompleted();
        }

        void RaiseCompleted()
        {
            pending.Remove(this);
            foreach (var c in completed.ToArray())
            {
                try { c.Value(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // As in Unity, a callback added to a finished operation runs on the next frame.
        public void AddCompleted(Delegate key, Action call)
        {
            completed.Add(new KeyValuePair<Delegate, Action>(key, call));
            if (IsDone)
                StandInEngine.Post(call);
        }

        public void RemoveCompleted(Delegate key)
        {
            int i = completed.FindIndex(c => Equals(c.Key, key));
            if (i >= 0) completed.RemoveAt(i);
        }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal readonly ContentOperation op;

        internal AsyncOperationHandle(ContentOperation op) { this.op = op; }

        public AsyncOperationStatus Status { get { op?.Update(); return op == null ? AsyncOperationStatus.None : op.Status; } }
        public bool IsDone { get { op?.Update(); return op != null && op.IsDone; } }
        public TObject Result => op != null && op.Result is TObject r ? r : default;
        public Exception OperationException => op?.Exception;
        /// <summary>
        /// Only ever 0 or 1 in this stub, unlike Unity, which reports progress between them while
        /// an operation runs.
        /// </summary>
        public float PercentComplete => IsDone ? 1f : 0f;

        public bool IsValid() => op != null && !op.Released;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                var self = this;
                var callback = value;
                op?.AddCompleted(value, () => callback(self));
            }
            remove { op?.RemoveCompleted(value); }
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.op);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone && op != null;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        internal readonly ContentOperation op;

        internal AsyncOperationHandle(ContentOperation op) { this.op = op; }

        public AsyncOperationStatus Status { get { op?.Update(); return op == null ? AsyncOperationStatus.None : op.Status; } }
        public bool IsDone { get { op?.Update(); return op != null && op.IsDone; } }
        public object Result => op?.Result;
        public Exception OperationException => op?.Exception;
        public float PercentComplete => IsDone ? 1f : 0f;

        public bool IsValid() => op != null && !op.Released;

        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(op);

        public event Action<AsyncOperationHandle> Completed
        {
            add
            {
                var self = this;
                var callback = value;
                op?.AddCompleted(value, () => callback(self));
            }
            remove { op?.RemoveCompleted(value); }
        }

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone && op != null;
        void IEnumerator.Reset() { }
    }
}
