// Stand-in for UnityEngine.Rendering's IndexFormat (engine not available here).
namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
