/*
 * Base asset for IK targets that holds a display name, a planting flag and per-solve-group
 * settings, and lets subclasses compute a snap position and surface normal for a chain.
 * FindSolveGroupData picks the settings that apply to an IKGroup, and the base
 * GetPositionAndNormal only reports an error.
 */
using UnityEngine;
using System.Linq;

namespace Aquifer.BelvoLio.Poser
{
    /// <summary>
    /// Base for any types of IKTargets, does not do anything on its own, subclass this and override
    /// GetPositionAndNormal to make a custom IKTarget
    /// </summary>
    public class IKTarget : ScriptableObject
    {
        [Tooltip("The name to display in the properties panel, if used in a blackboard set")]
        public string DisplayName;
        [Tooltip("Does using this IKTarget mean that the ends of the IK chains are firmly touching/resting on something")]
        public bool IsPlanted = true;
        [Tooltip("For this target, which groups on the character should get solved, any group not solved will use the animated position only")]
        public IKTargetGroupData[] SolveGroups;

        /// <summary>
        /// Returns the first SolveGroups entry whose SolveGroup equals the group's, or null when
        /// none match; IKTargetJoint treats null as no axis constraint.
        /// </summary>
        public IKTargetGroupData FindSolveGroupData(IKGroup group)
        {
            var filteredGroups = SolveGroups.Where(x => x.SolveGroup == group.SolveGroup);
            if (filteredGroups.Any() == false)
            {
                return null;
            }
            return filteredGroups.First();
        }
        
        /// <summary>
        /// Per-solve-group options; IKTargetJoint applies AxisConstraint only when
        /// EnableAxisConstraint is set and the vector's squared length exceeds 0.001.
        /// </summary>
        [System.Serializable]
        public class IKTargetGroupData
        {
            [EnumeratedString(Category = "IKSolveGroup")]
            [Tooltip("The solve group used with this IKTarget")]
            public int SolveGroup;
            [Tooltip("Enables the features that project the relevant ik directions onto an axis")]
            public bool EnableAxisConstraint;
            [Tooltip("Projects calculated ik directions onto an axis, examples for IK target types below:\n" +
                "\tIKTargetJoint: constrains the movement to this axis, relative to the target joint transform")]
            public Vector3 AxisConstraint;
            [Tooltip("True if we need to compensate for non-flatness against the target point in the rotation.  Used in cases like the arm in palm on hip, where the fingers may otherwise clip.  Do not use if not necessary, has the potential to make unexpected rotations")]
            public bool ShouldCompensateRotation;
        }
        
        public virtual (Vector3, Vector3) GetPositionAndNormal(IKGroup group, IKChain chain, Character currentCharacter)
        {
            // Negative-infinity vectors are the failure result, the same pair IKTargetJoint
            // returns when the character lacks its joint.
            Debug.LogError("No implementation for base IKTarget");
            return (Vector3.negativeInfinity, Vector3.negativeInfinity);
        }
    }
}
