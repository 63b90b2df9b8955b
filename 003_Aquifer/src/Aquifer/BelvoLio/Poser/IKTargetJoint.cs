using System.Linq;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    /// <summary>
    /// IK Target that tries to snap to a specific joint transform, computing estimates of possible collisions
    /// to fill in the position, normal, and vector directives like stand on ground and don't penetrate skin
    /// </summary>
    [CreateAssetMenu(fileName = "TestIKTarget", menuName = "Data/Poser/IKTargetJoint")]
    public class IKTargetJoint : IKTarget
    {
        [SerializeField] private PoserJoint targetJoint;
        [SerializeField] private LayerMask targetLayers;
        
        // We cast the 'target ray' backwards by this amount, since it is possible for forward hit detection with physX & co
        // to miss the transform we are trying to hit if we cast it at the end of the system
        private const float raycastBacktrackOffset = 0.5f;

        public override (Vector3, Vector3) GetPositionAndNormal(IKGroup group, IKChain chain, Character currentCharacter)
        {
            // get the joint transform
            if (currentCharacter.PoserJointMap.TryGetValue(targetJoint, out var transformJointMap))
            {
                // May be null, and then no axis constraint applies.
                var axisConstraintEntry = FindSolveGroupData(group);
                
                var endtf = chain.EndReferencePositionOverride;
                var rayOrigintf = chain.Transforms.Last();
                if (endtf == null)
                {
                    endtf = rayOrigintf;
                }

                Vector3? worldSpaceAxisConstraint = null;
                if (axisConstraintEntry != null && axisConstraintEntry.EnableAxisConstraint)
                {
                    // Constraints shorter than about 0.03 in length are ignored as zero.
                    if (axisConstraintEntry.AxisConstraint.sqrMagnitude > 0.001f)
                    {
                        // The axis is given in the target joint's local space.
                        worldSpaceAxisConstraint = transformJointMap.transform.rotation * axisConstraintEntry.AxisConstraint;
                    }
                }

                // find the 'nearest' surface we can snap to
                // starting at the end of the chain, cast either against the axis constraint or towards the target transform,
                // and pick the closest hit to the end of the chain
                
                Vector3 defaultNormal = new Vector3(0.0f, 0.0f, 1.0f);
                // Offset from the chain's last bone to its reference point; it is subtracted from
                // the snap point later, so the bone itself gets placed.
                Vector3 chainRayOrigin = endtf.position - rayOrigintf.position;
                Vector3 targetVec = transformJointMap.transform.position - endtf.position;
                Vector3 unrotateToSnapPoint = Vector3.zero;

                // With a constraint, the ray runs against the axis; unrotateToSnapPoint records
                // the change from the direct direction.
                if (worldSpaceAxisConstraint != null)
                {
                    unrotateToSnapPoint = targetVec;
                    targetVec = -worldSpaceAxisConstraint.Value;
                    unrotateToSnapPoint = targetVec - unrotateToSnapPoint;
                }
                
                float distToTarget = targetVec.magnitude;
                // A zero vector cannot be normalised; falls back to up with a small length.
                if (distToTarget == 0.0f)
                {
                    distToTarget = 0.01f;
                    targetVec = Vector3.up;
                }
                targetVec = targetVec / distToTarget;
                // Starts 0.5 before the origin so a surface right at the start is still hit.
                Vector3 deltaStart = endtf.position - (targetVec * raycastBacktrackOffset);
                if (worldSpaceAxisConstraint != null)
                {
                    // With a constraint the ray starts from the target joint, not the chain end.
                    deltaStart = transformJointMap.transform.position - (targetVec * raycastBacktrackOffset);
                }
                Ray targetRay = new Ray(deltaStart, targetVec);
                // The backtrack is added back so the ray still reaches the target, e.g. distance
                // 0.3 gives length 0.8.
                float rayLength = distToTarget + raycastBacktrackOffset;
                RaycastHit[] hits = Physics.RaycastAll(targetRay, distToTarget + raycastBacktrackOffset, targetLayers);
                
                Vector3 targetSnapPoint = Vector3.negativeInfinity;
                
                // Without hits the joint position is the snap point.
                if (hits == null || hits.Length == 0)
                {
                    // No skin to snap against, snap to target point
                    targetSnapPoint = transformJointMap.transform.position;
                }
                else
                {
                    // Pick closes hit point
                    targetSnapPoint = hits[0].point;
                    defaultNormal = hits[0].normal;
                    // RaycastAll results come in no set order, so the nearest hit to the chain end
                    // is searched for.
                    for (int i = 1; i < hits.Length; i++)
                    {
                        if ((hits[i].point - endtf.position).sqrMagnitude < (targetSnapPoint - endtf.position).sqrMagnitude)
                        {
                            targetSnapPoint = hits[i].point;
                            defaultNormal = hits[i].normal;
                        }
                    }
                }

                targetSnapPoint -= (chainRayOrigin); // offset backwards by the ray origin
                if (DevToolkitRuntime.ShowIKDebug())
                {
                    int ikDebugIdx = DevToolkitRuntime.GetIKDebugIndex();
                    Transform parent = chain.Transforms[0].parent;
                    if (ikDebugIdx < 0 || (ikDebugIdx < parent.childCount && parent.GetChild(ikDebugIdx) == chain.Transforms[0]))
                    {
                        // Draw the animation target refernece
                        Debug.DrawLine(targetRay.origin, targetRay.origin + targetRay.direction * rayLength, Color.magenta);
                        foreach (RaycastHit h in hits)
                        {
                            Debug.DrawLine(h.point, h.point + (h.normal * 0.05f), Color.red);
                        }
                    }
                }

                // Now find the how much empty space we have between the surface base transform and the ik chain end
                // We send a ray back towards the surface transform from the ik chain end, we find how much 'drag back' we can do on the end of the ik chain
                // Then shift if forward by the same amount, since its empty space, we can still maintain the same 'surface' distance while regaining
                // the actual physical contraint distance of the ik chains
                var rngReturnOrigin = new Ray(transformJointMap.transform.position, -targetVec);
                if (worldSpaceAxisConstraint != null)
                {
                    rngReturnOrigin.origin = endtf.position + targetVec * raycastBacktrackOffset;
                }
                
                // Twice the target distance, to reach self skin beyond the chain end.
                var hits2 = Physics.RaycastAll(rngReturnOrigin, distToTarget * 2.0f, (int)group.SelfLayers);
                Vector3 IKChainOffset = Vector3.negativeInfinity;
                
                // How far shortest distance would be if we extended the ray infinitely, used for ik chain correction
                Vector3 IKChainOffsetIfItWereInfinite = Vector3.negativeInfinity;
                // With no self hit the offset is zero, so the snap point is used as is.
                if (hits2.Length == 0)
                {
                    // We don't have an empty space problem if we can't find one, this may not be the right behavior generally
                    IKChainOffset = Vector3.zero;
                    IKChainOffsetIfItWereInfinite = endtf.position - rayOrigintf.position;
                }
                else
                {
                    IKChainOffset = hits2[0].point - endtf.position;
                    IKChainOffsetIfItWereInfinite = hits2[0].point - transformJointMap.transform.position;
                    for (int i = 1; i < hits2.Length; i++)
                    {
                        // Picks the self hit nearest the joint, and the offset is measured from
                        // the chain end.
                        if ((hits2[i].point - transformJointMap.transform.position).sqrMagnitude < IKChainOffsetIfItWereInfinite.sqrMagnitude)
                        {
                            IKChainOffset = hits2[i].point - endtf.position;
                            IKChainOffsetIfItWereInfinite = hits2[i].point - transformJointMap.transform.position;
                        }
                    }
                }
                
                if (DevToolkitRuntime.ShowIKDebug())
                {
                    int ikDebugIdx = DevToolkitRuntime.GetIKDebugIndex();
                    Transform parent = chain.Transforms[0].parent;
                    if (ikDebugIdx < 0 || (ikDebugIdx < parent.childCount && parent.GetChild(ikDebugIdx) == chain.Transforms[0]))
                    {
                        // Ray back towards the surface position
                        Debug.DrawLine(rngReturnOrigin.origin, rngReturnOrigin.origin + (rngReturnOrigin.direction * distToTarget), Color.cyan);
                        foreach (RaycastHit h in hits2)
                        {
                            Debug.DrawLine(h.point, h.point + (h.normal * 0.05f), Color.blue);
                        }
                    }
                }

                if (DevToolkitRuntime.ShowIKDebug())
                {
                    // Draw the final endpoint
                    int ikDebugIdx = DevToolkitRuntime.GetIKDebugIndex();
                    Transform parent = chain.Transforms[0].parent;
                    if (ikDebugIdx < 0 || (ikDebugIdx < parent.childCount && parent.GetChild(ikDebugIdx) == chain.Transforms[0]))
                    {
                        Debug.DrawLine(targetSnapPoint - IKChainOffset, targetSnapPoint - IKChainOffset + defaultNormal * 0.1f, Color.green);
                    }
                }

                // Subtracting the gap moves the end forward by the empty space between the chain
                // end and its own skin.
                return (targetSnapPoint - IKChainOffset, defaultNormal);
            }
            
            // Failure value matches the base class.
            Debug.LogError($"{nameof(IKTargetJoint)}: Character does not have joint {targetJoint} set up");
            return (Vector3.negativeInfinity, Vector3.negativeInfinity);
        }
    }
}
