// Stand-in for UnityEngine's Screen (engine not available here): a 1920x1080 screen by default; width and
// height can be set (stand-in API) or changed with SetResolution.
namespace UnityEngine
{
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, Landscape = 3, LandscapeRight = 4, AutoRotation = 5 }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        static Screen()
        {
            StandInEngine.Resetting += Clear;
        }

        static void Clear()
        {
            width = 1920;
            height = 1080;
            fullScreen = true;
            fullScreenMode = FullScreenMode.FullScreenWindow;
            orientation = ScreenOrientation.LandscapeLeft;
            sleepTimeout = SleepTimeout.SystemSetting;
            dpi = 96f;
        }

        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static bool autorotateToPortrait { get; set; } = true;
        public static bool autorotateToPortraitUpsideDown { get; set; } = true;
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;

        public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }
        /// <summary>
        /// Only the current resolution is listed in this stub, while Unity lists every full-screen
        /// resolution the monitor supports.
        /// </summary>
        public static Resolution[] resolutions { get { return new[] { currentResolution }; } }
        /// <summary>
        /// In this stub the safe area is always the whole screen; in Unity it shrinks on devices
        /// with notches or rounded corners.
        /// </summary>
        public static Rect safeArea { get { return new Rect(0f, 0f, width, height); } }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }

        /// <summary>
        /// In this stub preferredRefreshRate is ignored, and currentResolution keeps reporting 60
        /// Hz; Unity asks the display for the requested rate.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate) { SetResolution(width, height, fullscreen); }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            SetResolution(width, height, fullscreenMode != FullScreenMode.Windowed);
            fullScreenMode = fullscreenMode;
        }
    }
}
