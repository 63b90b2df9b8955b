using Aquifer.BelvoLio.Poser;
using Aquifer.BelvoLio.Util;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Scripting;

namespace Aquifer.BelvoLio.Poser
{
    /// <summary>
    /// Marker component with no behavior.
    /// </summary>
    public class PoserSkeleton : MonoBehaviour
    {
        
    }
}
