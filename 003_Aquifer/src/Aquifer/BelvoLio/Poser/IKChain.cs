/*
 * Holds a serializable bone chain ordered from root to end, plus an optional transform used as the
 * chain's visual end point; GetEndReference returns that override when set, otherwise the chain's
 * last transform.
 */
using System.Linq;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    [System.Serializable]
    public class IKChain
    {
        [Tooltip("Transforms to create the IK chain from, first is the root, last is the end")]
        public Transform[] Transforms;
        [Tooltip("Position to use as the target for visually lining up this IK chain, uses the last transform in the chain if not set")]
        public Transform EndReferencePositionOverride;

        /// <summary>
        /// Throws if there is no override and Transforms is empty.
        /// </summary>
        public Transform GetEndReference()
        {
            // Unity's overloaded == also treats a destroyed override as null, so the last
            // transform is used then too.
            if (EndReferencePositionOverride != null)
            {
                return EndReferencePositionOverride;
            }
            return Transforms.Last();
        }
    }
}
