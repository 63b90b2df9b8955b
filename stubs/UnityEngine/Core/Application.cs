// Stand-in for UnityEngine.Application (engine not available here): data paths under StandInEngine.Root, platform, version, URLs, quit.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2
    }

    public enum UserAuthorization
    {
        WebCam = 1,
        Microphone = 2
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        // Settable here so that tests can pose as another platform or version; Reset restores the defaults. The device's
        // platform comes from AQUIFER_STANDIN_PLATFORM (a RuntimePlatform name, e.g. IPhonePlayer; default LinuxPlayer).
        public static RuntimePlatform platform { get; set; } = DevicePlatform;
        public static string version { get; set; } = "1.0.0";
        public static string identifier { get; set; } = "com.bellalor.aquifer";   // the app's own bundle identifier
        public static string productName { get; set; } = "Aquifer";
        public static string companyName { get; set; } = "Aquifer";
        public static string unityVersion => "2020.3.0f1";
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        // URLs passed to OpenURL, and whether Quit was called, for tests to look at.
        public static List<string> OpenedURLs { get; } = new List<string>();
        public static bool QuitRequested { get; private set; }

        // Authorizations answered by HasUserAuthorization; RequestUserAuthorization grants the ones asked for.
        public static HashSet<UserAuthorization> GrantedAuthorizations { get; } = new HashSet<UserAuthorization>();

        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;

        public static string persistentDataPath => Dir("persistent");
        public static string temporaryCachePath => Dir("temp");
        public static string dataPath => Dir("data");
        public static string streamingAssetsPath => Dir("streaming");

        static string Dir(string name) => StandInEngine.PathUnder(name).Replace('\\', '/');

        /// <summary>
        /// Nothing is opened, unlike Unity, which hands the URL to the system; it is only logged
        /// and recorded.
        /// </summary>
        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
            OpenedURLs.Add(url);
        }

        public static void Quit() => Quit(0);

        /// <summary>
        /// The exit code is ignored and the process keeps running, unlike Unity's player, which
        /// stops; only the flag, OnApplicationQuit and quitting happen.
        /// </summary>
        public static void Quit(int exitCode)
        {
            QuitRequested = true;
            Lifecycle.Broadcast("OnApplicationQuit", null, false);
            quitting?.Invoke();
        }

        public static bool HasUserAuthorization(UserAuthorization mode) => GrantedAuthorizations.Contains(mode);

        /// <summary>
        /// No one is asked, unlike Unity; the operation returned is already complete.
        /// </summary>
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            GrantedAuthorizations.Add(mode);
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        // Sends OnApplicationPause(bool) to every behaviour, as the OS pausing the app would.
        public static void SimulatePause(bool paused) => Lifecycle.Broadcast("OnApplicationPause", paused, true);

        internal static void RaiseLog(string message, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(message, stackTrace, type);
        }

        static RuntimePlatform DevicePlatform =>
            Enum.TryParse(Environment.GetEnvironmentVariable("AQUIFER_STANDIN_PLATFORM"), out RuntimePlatform device) ? device : RuntimePlatform.LinuxPlayer;

        internal static void ResetState()
        {
            platform = DevicePlatform;
            version = "1.0.0";
            identifier = "com.bellalor.aquifer";
            internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            OpenedURLs.Clear();
            QuitRequested = false;
            GrantedAuthorizations.Clear();
            targetFrameRate = -1;
        }
    }
}
