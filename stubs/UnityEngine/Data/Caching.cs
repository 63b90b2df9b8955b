// Stand-in for UnityEngine's Caching (engine not available here): the asset bundle cache is always ready and empty.
namespace UnityEngine
{
    public static class Caching
    {
        public static bool ready { get { return true; } }
        public static bool compressionEnabled { get; set; } = true;
        public static bool ClearCache() { return true; }
        public static bool ClearCache(int expiration) { return true; }
    }
}
