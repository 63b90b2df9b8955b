/*
 * Serializable settings for one IK group: the subpose part and solve group it belongs to, the
 * layers of its own colliders, and its chains.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    [System.Serializable]
    public class IKGroup
    {
        [EnumeratedString(Category = "SubposeParts")]
        public int SubposePart;
        /// <summary>
        /// Matched against IKTargetGroupData.SolveGroup by IKTarget.FindSolveGroupData.
        /// </summary>
        [EnumeratedString(Category = "IKSolveGroup")]
        public int SolveGroup;
        [Tooltip("The Physics layers for the colliders on this IK chain, used for finding the 'skin' nearest to the end of this IK chain, should be different than any layers set on the IK Target")]
        public LayerMask SelfLayers;
        public List<IKChain> Chains;
    }
}
