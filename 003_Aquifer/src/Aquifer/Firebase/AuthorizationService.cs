/*
 * Acts as a persistent singleton that owns the Firebase app and creates its Auth, Storage,
 * Functions and Database handles on first access. The app is built from a JSON config loaded from
 * Resources, and a development config is used when the production one is empty. Callable cloud
 * functions check the app version and fetch a license key that is handed to SGComState.
 * Token-refresh helpers, including coroutines that refresh the token and then run a given action,
 * keep the signed-in user's credentials current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

using Newtonsoft.Json;

using UnityEngine;

using Firebase;
using Firebase.Auth;
using Firebase.Extensions;
using Firebase.Functions;
using Firebase.Storage;
using Firebase.Database;

using User = Firebase.Auth.FirebaseUser;

namespace Aquifer.Firebase
{
    public class AuthorizationService : MonoBehaviour
    {
        private static AuthorizationService _instance;
        /// <summary>
        /// Creates a host GameObject on first access if Awake has not already set the instance, so
        /// the getter builds one on demand.
        /// </summary>
        public static AuthorizationService Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("AuthorizationService");
                    _instance = go.AddComponent<AuthorizationService>();
                    DontDestroyOnLoad(go);
                }

                return _instance;
            }
        }

        FirebaseApp _firebaseApp;
        /// <summary>
        /// Each service handle below goes through this property, so the first access to any of them
        /// creates the FirebaseApp.
        /// </summary>
        public FirebaseApp FirebaseAppInstance => _firebaseApp ?? (_firebaseApp = GetAquiferFirebaseInstance());

        FirebaseAuth _auth;

        public FirebaseAuth Auth => _auth ?? (_auth = FirebaseAuth.GetAuth(FirebaseAppInstance));

        FirebaseStorage _storage;

        public FirebaseStorage Storage => _storage ??
            (_storage = FirebaseStorage.GetInstance(FirebaseAppInstance));

        FirebaseFunctions _functions;

        public FirebaseFunctions Functions => _functions ?? (_functions = FirebaseFunctions.GetInstance(FirebaseAppInstance));

        FirebaseDatabase _database;

        public FirebaseDatabase Database => _database ?? (_database = FirebaseDatabase.GetInstance(FirebaseAppInstance));

        public User User { get; set; }

        public static string SgKey { get; private set; }

        /// <summary>
        /// Keeps the first instance and destroys the GameObject of any later duplicate.
        /// </summary>
        private void Awake()
        {
            if (_instance == null)
            {
                _instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Sends the given version under the "appVersion" key to the validateAppVersion callable.
        /// </summary>
        async Task<HttpsCallableResult> ValidateBuildVersionAsync(string version)
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "appVersion", version }
            };

            return await Functions.GetHttpsCallable("validateAppVersion").CallAsync(data);
        }

        async Task<HttpsCallableResult> ValidateSGLicenseAsync()
        {
            return await Functions.GetHttpsCallable("getSgKey").CallAsync();
        }

        public async Task CheckSgKeyAsync()
        {
            // The static key is fetched once; after it is set, later calls return at once.
            if (!string.IsNullOrEmpty(SgKey))
                return;

            HttpsCallableResult result = await ValidateSGLicenseAsync();

            if (result != null)
            {
                // The function result is cast directly to string, and the key is stored in
                // SGComState before its APIs are initialised.
                SgKey = (string)result.Data;
                SGComState.license = SgKey;
                SG_Singleton<SGComState>.Instance.InitialiseAPIs();
            }
            else
            {
                Debug.LogError("Failed to retrieve SG Com License!");
            }
        }

        public async Task<AppVersionResponse> CheckAppVersionAsync()
        {
            HttpsCallableResult result = await ValidateBuildVersionAsync(Application.version);

            // The callable must return a JSON string, and its fields are read into
            // AppVersionResponse.
            return JsonConvert.DeserializeObject<AppVersionResponse>((string)result.Data);
        }

        static FirebaseApp GetAquiferFirebaseInstance()
        {
            Debug.Log("GetAquiferFirebaseInstance");
            string firebaseConfig = "";
            string resourcePath = "aquifer-firebase-conf-prod";
            string environment = "aquifer-prod";

            UnityEngine.CrashReportHandler.CrashReportHandler.SetUserMetadata("Environment", environment);

            if (!string.IsNullOrEmpty(resourcePath))
            {
                firebaseConfig = LoadResourceTextfile(resourcePath);
                Debug.Log("Loading " + resourcePath + " Firebase configuration...");
            }

            // An empty production config falls back to the development one.
            if (string.IsNullOrEmpty(firebaseConfig))
            {
                firebaseConfig = LoadResourceTextfile("aquifer-firebase-conf-dev");
            }

            AppOptions appOpts = AppOptions.LoadFromJsonConfig(firebaseConfig);

            return FirebaseApp.Create(appOpts);
        }

        public static string LoadResourceTextfile(string path)
        {
            Debug.Log("Loading config from: " + path);
            // Resources.Load takes paths without extension, so ".json" is stripped; a missing
            // asset makes targetFile null and an empty string is returned.
            TextAsset targetFile = Resources.Load<TextAsset>(path.Replace(".json", ""));
            return targetFile != null ? targetFile.text : "";
        }

        public async Task ReauthenticateAsync(string email, string password)
        {
            Credential credential = EmailAuthProvider.GetCredential(email, password);

            // User must be set beforehand; a FirebaseException is logged rather than rethrown, and
            // other exception types propagate to the caller.
            try
            {
                await User.ReauthenticateAndRetrieveDataAsync(credential);
                Debug.Log("Re-authenticate successful");
            }
            catch (FirebaseException e)
            {
                Debug.Log("Re-authenticate failed: " + e);
            }
        }

        public async Task WaitUntilReauthenticated()
        {
            await Instance.RefreshFirebaseToken();
        }

        /// <summary>
        /// Waits on the main thread for the refresh task to finish, then runs the action whether or
        /// not the refresh succeeded.
        /// </summary>
        public IEnumerator ReAuthenticateAndRetry(Action firebaseFunction)
        {
            bool isDone = false;
            Instance.RefreshFirebaseToken().ContinueWithOnMainThread(task => {
                isDone = true;
            });
            yield return new WaitUntil(() => isDone == true);
            firebaseFunction();
        }

        /// <summary>
        /// Works like the overload above, but passes one argument through to the action.
        /// </summary>
        public IEnumerator ReAuthenticateAndRetry<T>(Action<T> firebaseFunction, T parameter)
        {
            bool isDone = false;
            Instance.RefreshFirebaseToken().ContinueWithOnMainThread(task => {
                isDone = true;
            });
            yield return new WaitUntil(() => isDone == true);
            firebaseFunction(parameter);
        }


        // Refresh Firebase token
        public async Task<bool> RefreshFirebaseToken()
        {
            // Reads the _auth field rather than the Auth property, so Auth must have been accessed
            // at least once before this is called.
            FirebaseUser user = _auth.CurrentUser;
            if (user != null)
            {
                try
                {
                    // Passing true forces a new ID token even if the cached one is still valid;
                    // the returned token is not kept.
                    string token = await user.TokenAsync(true);
                    Debug.Log("Token refreshed.");
                    return true;
                }
                catch (Exception e)
                {
                    Debug.Log($"TokenAsync encountered an error: {e.Message}");
                    return false;
                }
            }
            else
            {
                Debug.Log("User is not authenticated.");
                return false;
            }
        }

        /// <summary>
        /// Filled by Newtonsoft.Json from the validateAppVersion result, with fields matched by
        /// name against the JSON keys.
        /// </summary>
        public struct AppVersionResponse
        {
            public bool upgradeRequired;
            public bool upgradeRecommended;
            public string minVersion;
            public string recommendedVersion;
        }
    }
}
