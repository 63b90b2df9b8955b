// Stand-in for UnityEngine's SystemInfo (engine not available here): facts about this machine; the graphics
// device is the stand-in's (no GPU is used).
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";

        // Stable for this machine and user: a SHA-1 of the machine and user names.
        public static string deviceUniqueIdentifier
        {
            get
            {
                using (var sha = SHA1.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
                    var sb = new StringBuilder();
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
        }

        public static string deviceName { get { return Environment.MachineName; } }
        public static string deviceModel { get { return "Stand-in PC"; } }
        public static DeviceType deviceType { get { return DeviceType.Desktop; } }
        public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        /// <summary>
        /// This stub gives only the process architecture name, such as X64, where Unity reports the
        /// processor's model name.
        /// </summary>
        public static string processorType { get { return RuntimeInformation.ProcessArchitecture.ToString(); } }
        /// <summary>
        /// This stub counts the memory the .NET garbage collector may use, in MiB, which can be
        /// below the installed RAM that Unity reports.
        /// </summary>
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }
        public static string graphicsDeviceName { get { return "Stand-in Graphics"; } }
        public static string graphicsDeviceVendor { get { return "Stand-in"; } }
        public static string graphicsDeviceVersion { get { return "Stand-in 1.0"; } }
        public static int graphicsMemorySize { get { return 1024; } }
        public static int maxTextureSize { get { return 16384; } }
        public static bool supportsComputeShaders { get { return false; } }
        public static bool supportsInstancing { get { return false; } }
        public static bool supportsAudio { get { return true; } }
        public static bool supportsGyroscope { get { return false; } }
        public static bool supportsAccelerometer { get { return false; } }
        public static bool supportsVibration { get { return false; } }
        public static bool supportsLocationService { get { return false; } }
        public static float batteryLevel { get { return -1f; } }
    }
}
