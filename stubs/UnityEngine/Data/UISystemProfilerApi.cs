// Stand-in for UnityEngine's UISystemProfilerApi (engine not available here): there is no profiler, markers are dropped.
namespace UnityEngine
{
    public static class UISystemProfilerApi
    {
        public static void AddMarker(string name, Object obj) { }
    }
}
