// Stand-in for Unity Gaming Services' Core, Environments and Analytics (packages not available here): plain;
// initialization, the environment and the analytics events are written to the log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public class InitializationOptions
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public InitializationOptions SetOption(string key, string value) { values[key] = value; return this; }
        public InitializationOptions SetOption(string key, int value) { values[key] = value; return this; }
        public InitializationOptions SetOption(string key, float value) { values[key] = value; return this; }
        public InitializationOptions SetOption(string key, bool value) { values[key] = value; return this; }

        public bool TryGetOption(string key, out string option)
        {
            option = values.TryGetValue(key, out object v) ? v as string : null;
            return option != null;
        }
    }

    public static class UnityServices
    {
        static bool hooked;

        public static ServicesInitializationState State { get; private set; }
        public static string Environment { get; private set; } = "production";

        public static Task InitializeAsync() => InitializeAsync(new InitializationOptions());

        public static Task InitializeAsync(InitializationOptions options)
        {
            if (!hooked)
            {
                hooked = true;
                StandInEngine.Resetting += () => { State = ServicesInitializationState.Uninitialized; Environment = "production"; };
            }
            if (options != null && options.TryGetOption("com.unity.services.core.environment-name", out string env)) Environment = env;
            State = ServicesInitializationState.Initialized;
            Debug.Log("[UnityServices] initialized, environment " + Environment);
            // InitializeAsync sets the state to Initialized and returns a task that has already
            // completed. It only reads the environment name option and writes a log line. Unity's
            // version initializes the registered service packages asynchronously.
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Core.Environments
{
    public static class EnvironmentsOptionsExtensions
    {
        public static InitializationOptions SetEnvironmentName(this InitializationOptions self, string environmentName)
        {
            if (string.IsNullOrEmpty(environmentName)) throw new ArgumentException("Environment name can't be empty", nameof(environmentName));
            return self.SetOption("com.unity.services.core.environment-name", environmentName);
        }
    }
}

namespace Unity.Services.Analytics
{
    using Unity.Services.Core;

    public interface IAnalyticsService
    {
        void StartDataCollection();
        void StopDataCollection();
        void CustomData(string eventName);
        void CustomData(string eventName, IDictionary<string, object> eventParams);
        void Flush();
        string GetAnalyticsUserID();
    }

    public static class AnalyticsService
    {
        public static IAnalyticsService Instance { get; } = new LoggingAnalytics();

        sealed class LoggingAnalytics : IAnalyticsService
        {
            bool collecting;

            void Check()
            {
                if (UnityServices.State != ServicesInitializationState.Initialized)
                    throw new InvalidOperationException("Unity Services must be initialized before Analytics is used (call UnityServices.InitializeAsync)");
            }

            public void StartDataCollection()
            {
                Check();
                collecting = true;
                Debug.Log("[Analytics] data collection started (" + UnityServices.Environment + ")");
            }

            public void StopDataCollection()
            {
                collecting = false;
                Debug.Log("[Analytics] data collection stopped");
            }

            public void CustomData(string eventName) => CustomData(eventName, null);

            public void CustomData(string eventName, IDictionary<string, object> eventParams)
            {
                Check();
                if (!collecting) return;
                string args = eventParams == null ? "" : string.Join(", ", eventParams.Select(kv => kv.Key + "=" + kv.Value));
                // Events are only written to the log in this stub, whereas Unity's Analytics
                // queues them for upload to its service.
                Debug.Log("[Analytics] event " + eventName + (args.Length > 0 ? " {" + args + "}" : ""));
            }

            /// <summary>
            /// Flush only writes a log line here, while Unity's Analytics uploads the buffered
            /// events.
            /// </summary>
            public void Flush() => Debug.Log("[Analytics] flush");

            public string GetAnalyticsUserID() => SystemInfo.deviceUniqueIdentifier;
        }
    }
}
