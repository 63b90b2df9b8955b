using UnityEngine;

namespace Aquifer.BelvoLio.Studio.UI
{
    /// <summary>
    /// Holds the scene's confetti effects; the balloon text falls back to popEffect when its own
    /// prefab is not set.
    /// </summary>
    public class ConfettiManager : Singleton<ConfettiManager>
    {
        public GameObject popEffect;
    }
}
