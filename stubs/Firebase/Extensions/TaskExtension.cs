// Stand-in for Firebase.Extensions (ContinueWithOnMainThread): continuations run on the stand-in engine's main thread.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        // The continuation is posted to the main thread once the task ends and runs at the start of a frame;
        // the returned task ends after it (faulted if it threw) and can be yielded by a coroutine.
        public static Task ContinueWithOnMainThread(this Task task, Action<Task> continuation)
        {
            return Run(task, () => { continuation(task); return (object)null; });
        }

        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            return Run(task, () => { continuation(task); return (object)null; });
        }

        static Task<TResult> Run<TResult>(Task task, Func<TResult> body)
        {
            var done = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            task.ContinueWith(_ => StandInEngine.Post(() =>
            {
                try
                {
                    done.SetResult(body());
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done.SetException(e);
                }
            }), TaskContinuationOptions.ExecuteSynchronously);
            return done.Task;
        }
    }
}
