// Stand-in for Unity.XR.CoreUtils (no AR device here): imported by the project, no type of it is used.
namespace Unity.XR.CoreUtils
{
    public class XROrigin : UnityEngine.MonoBehaviour
    {
    }
}
