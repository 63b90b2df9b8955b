/*
 * A ScriptableObject asset that holds a pose's display name, its subposes keyed by an integer
 * part, and spacing flags; GetSubposeForPart looks up a subpose by scanning the array.
 */
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    public class Pose : ScriptableObject
    {
        public string DisplayName;
        public Subpose[] Subposes;

        public bool IsCompoundSmartAnimPose { get; set; } = false;
        public bool ShouldDoMinimumFeetSpacing;
        public bool ShouldDoMinArmHeadSpacing;

        /// <summary>
        /// Returns the first subpose for the part, or null.
        /// </summary>
        public Subpose GetSubposeForPart(int part)
        {
            // Subposes must not be null, or the foreach throws. If several entries share a part,
            // only the earliest one is ever returned.
            foreach(var subpose in Subposes)
            {
                if (subpose.Part == part)
                    return subpose;
            }
            return null;
        }
    }
}
