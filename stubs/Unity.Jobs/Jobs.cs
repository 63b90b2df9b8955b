// Stand-in for Unity.Jobs (engine not available here): Schedule runs the job at once on the calling thread.
using System;
using System.Reflection;
using Unity.Collections;

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public struct JobHandle
    {
        internal bool m_Scheduled;

        public bool IsCompleted => true;

        public void Complete() { }

        public static void CompleteAll(ref JobHandle job0, ref JobHandle job1) { }
    }

    public static class IJobExtensions
    {
        /// <summary>
        /// dependsOn is ignored in this stub; any earlier job has already run during its own
        /// Schedule call, so the order still holds.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            Run(jobData);
            return new JobHandle { m_Scheduled = true };
        }

        public static void Run<T>(this T jobData) where T : struct, IJob
        {
            jobData.Execute();
            DeallocateMarkedFields(jobData);
        }

        // Fields marked [DeallocateOnJobCompletion] are disposed once the job has run, as in Unity.
        private static void DeallocateMarkedFields(object jobData)
        {
            foreach (var field in jobData.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.GetCustomAttribute<DeallocateOnJobCompletionAttribute>() == null) continue;
                if (field.GetValue(jobData) is IDisposable disposable)
                {
                    try { disposable.Dispose(); }
                    catch (ObjectDisposedException) { }
                }
            }
        }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        public static int JobWorkerCount => Math.Max(1, Environment.ProcessorCount - 1);
    }
}
