/*
 * Tags a GameObject with the PoserJoint it stands for.
 */
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    public class PoserJointMarker : MonoBehaviour
    {
        [Tooltip("The joint that this marker represents")]
        public PoserJoint Joint;
    }
}
