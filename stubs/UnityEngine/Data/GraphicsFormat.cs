// Stand-in for UnityEngine.Experimental.Rendering's GraphicsFormat (engine not available here).
namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// Only a small part of Unity's formats is declared; any other format name does not exist in
    /// this stub.
    /// </summary>
    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB = 1,
        R8G8B8_SRGB = 3,
        R8G8B8A8_SRGB = 4,
        R8_UNorm = 5,
        R8G8B8_UNorm = 7,
        R8G8B8A8_UNorm = 8,
        R16G16B16A16_SFloat = 48,
        R32G32B32A32_SFloat = 52,
        B8G8R8A8_SRGB = 58,
        B8G8R8A8_UNorm = 59,
        D16_UNorm = 90,
        D24_UNorm = 91,
        D24_UNorm_S8_UInt = 92,
        D32_SFloat = 93,
        D32_SFloat_S8_UInt = 94
    }
}
