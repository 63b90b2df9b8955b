// Stand-in for VoxelBusters.NativePlugins (Cross Platform Native Plugins; no native side here): the types the project
// names, and the Rate My App binding and settings, which keep what is set on them.
using UnityEngine;

namespace VoxelBusters.NativePlugins
{
    [System.Flags]
    public enum NotificationType
    {
        None = 0,
        Badge = 1,
        Sound = 2,
        Alert = 4
    }

    public enum eLeaderboardTimeScope
    {
        TODAY = 0,
        WEEK = 1,
        ALL_TIME = 2
    }

    public class AddressBookContact
    {
    }

    public class Leaderboard
    {
    }

    public interface IRateMyAppDelegate
    {
        bool CanShowRateMyAppDialog();
        void OnBeforeShowingRateMyAppDialog();
    }

    public class RateMyApp
    {
        public IRateMyAppDelegate Delegate { get; set; }
    }

    public class UtilityBinding
    {
        public RateMyApp RateMyApp { get; } = new RateMyApp();
    }

    public class RateMyAppSettings
    {
        public string Message { get; set; }
    }

    public class UtilitySettings
    {
        public RateMyAppSettings RateMyApp { get; } = new RateMyAppSettings();
    }

    public static class NPBinding
    {
        static NPBinding()
        {
            StandInEngine.Resetting += () => Utility = new UtilityBinding();
        }

        public static UtilityBinding Utility { get; private set; } = new UtilityBinding();
    }

    public static class NPSettings
    {
        static NPSettings()
        {
            StandInEngine.Resetting += () => Utility = new UtilitySettings();
        }

        public static UtilitySettings Utility { get; private set; } = new UtilitySettings();
    }
}

namespace VoxelBusters.NativePlugins.Demo
{
    public class NPDisabledFeatureDemo : MonoBehaviour
    {
    }
}
