// Stand-in for UnityEngine.CrashReportHandler (Unity Cloud Diagnostics, engine not available here): user metadata
// is kept and written to the log.
using System.Collections.Generic;

namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        static readonly Dictionary<string, string> metadata = new Dictionary<string, string>();

        public static bool enableCaptureExceptions { get; set; } = true;
        public static uint logBufferSize { get; set; } = 10;

        public static void SetUserMetadata(string key, string value)
        {
            lock (metadata)
            {
                if (value == null) metadata.Remove(key);
                else metadata[key] = value;
            }
            Debug.Log("[CrashReportHandler] metadata " + key + " = " + (value ?? "(removed)"));
        }

        public static string GetUserMetadata(string key)
        {
            lock (metadata) return metadata.TryGetValue(key, out string v) ? v : null;
        }
    }
}
