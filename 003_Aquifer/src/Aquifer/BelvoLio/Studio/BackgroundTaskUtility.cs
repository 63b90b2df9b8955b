/*
 * Tracks named background tasks in a static map and broadcasts their start, progress and
 * completion. A task entry is made the first time a record or subscribe call mentions its name.
 * The first record fires the started events and each progress record fires progress events.
 * Completion sets progress to 1, fires progress then completion events, and freezes the task.
 * Per-task callbacks fire before the matching global Any delegates.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Aquifer.BelvoLio.Studio
{
    public static class BackgroundTaskUtility
    {
        private class BgTask
        {
            public float progress = 0f;
            public bool hasStarted = false;
            public bool hasCompleted = false;
            public TaskStartedEvent startedEvent;
            public ProgressUpdateEvent progressEvent;
            public CompletedEvent completionEvent;
        }

        private static Dictionary<string, BgTask> backgroundTasks;

        public delegate void ProgressUpdateEvent(string name, float progress);
        public delegate void CompletedEvent(string name);
        public delegate void TaskStartedEvent(string name);

        public static TaskStartedEvent AnyTaskStarted;
        public static ProgressUpdateEvent AnyProgressUpdated;
        public static CompletedEvent AnyTaskCompleted;

        /// <summary>
        /// Creates the map before the first scene loads; every other method assumes it exists, and
        /// a fresh play session starts with no tasks.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            backgroundTasks = new Dictionary<string, BgTask>();
        }

        private static void EnsureBgTask(string name)
        {
            if (backgroundTasks.ContainsKey(name)) return;

            backgroundTasks.Add(name, new BgTask());
        }

        /// <summary>
        /// For a new task, RecordTaskProgress("Upload", 0.4f) fires the started events, then
        /// progress 0.4.
        /// </summary>
        public static void RecordTaskProgress(string name, float progress)
        {
            EnsureBgTask(name);

            // A completed task ignores later progress, so a late 0.5 after completion does not
            // undo the 1.0.
            if (backgroundTasks[name].hasCompleted) return;

            if (!backgroundTasks[name].hasStarted)
            {
                backgroundTasks[name].hasStarted = true;
                backgroundTasks[name].startedEvent?.Invoke(name);
                AnyTaskStarted?.Invoke(name);
            }

            // Progress is stored as given, with no clamping or ordering check.
            backgroundTasks[name].progress = progress;
            backgroundTasks[name].progressEvent?.Invoke(name, progress);
            AnyProgressUpdated?.Invoke(name, progress);
        }

        public static void RecordTaskCompletion(string name)
        {
            EnsureBgTask(name);

            if (backgroundTasks[name].hasCompleted) return;

            // Completing a task that never reported progress still fires its started events first,
            // keeping the order started, progress, completed.
            if (!backgroundTasks[name].hasStarted)
            {
                backgroundTasks[name].hasStarted = true;
                backgroundTasks[name].startedEvent?.Invoke(name);
                AnyTaskStarted?.Invoke(name);
            }

            backgroundTasks[name].progress = 1.0f;
            backgroundTasks[name].progressEvent?.Invoke(name, 1.0f);
            AnyProgressUpdated?.Invoke(name, 1.0f);

            backgroundTasks[name].hasCompleted = true;
            backgroundTasks[name].completionEvent?.Invoke(name);
            AnyTaskCompleted?.Invoke(name);
        }

        public static void LogBackgroundTasks()
        {
            var sb = new StringBuilder("Background Tasks:\n==============================");
            foreach (var entry in backgroundTasks)
            {
                sb.AppendFormat("\n\t{0}: {1}, hasStarted[{2}], hasCompleted[{3}]", entry.Key, entry.Value.progress, entry.Value.hasStarted, entry.Value.hasCompleted);
            }
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Returns a new dictionary, so callers can keep it while tasks change.
        /// </summary>
        public static Dictionary<string, float> PollAllTaskProgress()
        {
            Dictionary<string, float> results = new Dictionary<string, float>();

            foreach (var entry in backgroundTasks)
            {
                results.Add(entry.Key, entry.Value.progress);
            }

            return results;
        }

        public static void RemoveAllTasks()
        {
            backgroundTasks.Clear();
        }

        /// <summary>
        /// Removing a task also drops its subscribers; a later record with the same name starts a
        /// new task and fires started again.
        /// </summary>
        public static void RemoveTask(string name)
        {
            backgroundTasks.Remove(name);
        }

        public static void SubscribeProgressEvents(string name, ProgressUpdateEvent callback)
        {
            // Subscribing creates the entry, so callbacks can be attached before the task first
            // reports.
            EnsureBgTask(name);
            backgroundTasks[name].progressEvent += callback;
        }

        public static void UnsubscribeProgressEvents(string name, ProgressUpdateEvent callback)
        {
            // Unsubscribing from an unknown name does nothing and creates no entry.
            if (!backgroundTasks.ContainsKey(name)) return;

            backgroundTasks[name].progressEvent -= callback;
        }

        public static void SubscribeCompletionEvent(string name, CompletedEvent callback)
        {
            EnsureBgTask(name);
            backgroundTasks[name].completionEvent += callback;
        }

        public static void UnsubscribeCompletionEvent(string name, CompletedEvent callback)
        {
            if (!backgroundTasks.ContainsKey(name)) return;

            backgroundTasks[name].completionEvent -= callback;
        }
    }
}
