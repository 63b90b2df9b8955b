// Stand-in for the Firebase App SDK (FirebaseApp, AppOptions, FirebaseException): the services behind it are local replacements.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Firebase
{
    public enum DependencyStatus
    {
        Available,
        UnavailableDisabled,
        UnavailableInvalid,
        UnavilableMissing,
        UnavailablePermission,
        UnavailableUpdaterequired,
        UnavailableUpdating,
        UnavailableOther
    }

    public class FirebaseException : Exception
    {
        public FirebaseException() { }
        public FirebaseException(int errorCode) { ErrorCode = errorCode; }
        public FirebaseException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public FirebaseException(int errorCode, string message, Exception inner) : base(message, inner) { ErrorCode = errorCode; }

        public int ErrorCode { get; private set; }
    }

    public sealed class AppOptions
    {
        public string ProjectId { get; set; }
        public string StorageBucket { get; set; }
        public Uri DatabaseUrl { get; set; }
        public string AppId { get; set; }
        public string ApiKey { get; set; }

        // Reads the google-services.json layout: project_info {project_id, storage_bucket, firebase_url},
        // client[0] {client_info.mobilesdk_app_id, api_key[0].current_key}. Returns null for empty or bad text.
        public static AppOptions LoadFromJsonConfig(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            JObject root;
            try { root = JObject.Parse(json); }
            catch (Newtonsoft.Json.JsonException) { return null; }

            var options = new AppOptions();
            var info = root["project_info"] as JObject;
            if (info != null)
            {
                options.ProjectId = (string)info["project_id"];
                options.StorageBucket = (string)info["storage_bucket"];
                string dbUrl = (string)info["firebase_url"];
                if (!string.IsNullOrEmpty(dbUrl) && Uri.TryCreate(dbUrl, UriKind.Absolute, out Uri uri))
                    options.DatabaseUrl = uri;
            }
            var client = (root["client"] as JArray)?.First as JObject;
            if (client != null)
            {
                options.AppId = (string)client.SelectToken("client_info.mobilesdk_app_id");
                options.ApiKey = (string)client.SelectToken("api_key[0].current_key");
            }
            return options;
        }
    }

    public sealed class FirebaseApp
    {
        public const string DefaultName = "[DEFAULT]";
        static readonly Dictionary<string, FirebaseApp> apps = new Dictionary<string, FirebaseApp>();

        FirebaseApp(string name, AppOptions options)
        {
            Name = name;
            Options = options ?? new AppOptions();
        }

        public string Name { get; private set; }
        public AppOptions Options { get; private set; }

        public static FirebaseApp DefaultInstance
        {
            get
            {
                lock (apps)
                {
                    if (!apps.TryGetValue(DefaultName, out FirebaseApp app))
                        apps[DefaultName] = app = new FirebaseApp(DefaultName, null);
                    return app;
                }
            }
        }

        public static FirebaseApp Create(AppOptions options) => Create(options, DefaultName);

        // An app of the same name is kept (and its options replaced), so the services bound to it keep their state.
        public static FirebaseApp Create(AppOptions options, string name)
        {
            lock (apps)
            {
                if (apps.TryGetValue(name, out FirebaseApp app))
                {
                    if (options != null)
                        app.Options = options;
                    return app;
                }
                return apps[name] = new FirebaseApp(name, options);
            }
        }

        /// <summary>
        /// No check is made here: the task is always already complete with Available, while the SDK
        /// checks for required services on the device, such as Google Play services on Android.
        /// </summary>
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync() => Task.FromResult(DependencyStatus.Available);
    }
}
