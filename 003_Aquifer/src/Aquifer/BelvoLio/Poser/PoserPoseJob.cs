/*
 * Runs as an animation job that corrects an animated humanoid pose through IK goals. It
 * counterrotates the hand goals against head lean, pushes the feet apart to a minimum spacing,
 * keeps the hands at or below the shoulders and clear of the head, then solves IK. Initialize must
 * run before the job evaluates, to bind transforms and read the character's config, and Dispose
 * frees the native handles afterwards. Each correction returns early when a joint it needs was not
 * bound or its flag is off, and non-humanoid streams are left untouched.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;

namespace Aquifer.BelvoLio.Poser
{
    public struct PoserPoseJob : IAnimationJob, IDisposable
    {
        /// <summary>
        /// Root motion passes through unchanged; only ProcessAnimation modifies the stream.
        /// </summary>
        public void ProcessRootMotion(AnimationStream stream)
        {
            // don't do anything with root motion
            return;
        }

        private void ProcessShoulderCounterroation(AnimationStream stream, AnimationHumanStream humanStream)
        {
            if (!jobTransforms.HasHip || !jobTransforms.HasHead || !jobTransforms.HasLeftShoulder || !jobTransforms.HasRightShoulder)
            {
                return;
            }

            if (DevToolkitRuntime.IsCounterrotationDisabled())
            {
                return;
            }
            
            var headPos = jobTransforms.Head.Value.GetPosition(stream);
            var hipPos = jobTransforms.Hip.Value.GetPosition(stream);
            var leftShoulderPos = jobTransforms.LeftShoulder.Value.GetPosition(stream);
            var rightShoulderPos = jobTransforms.RightShoulder.Value.GetPosition(stream);

            // The lean is the hip-to-head vector projected onto the character's front plane, so
            // forward and backward lean is ignored.
            var headUpVector = headPos - hipPos;

            var headUpVectorPlanePoint = Vector3.ProjectOnPlane(headUpVector, jobTransforms.CharacterBase.Value.GetRotation(stream) * Vector3.forward);

            // Vector3.Angle is never negative, so the side of the lean comes from the dot product
            // with the character's right axis on the next line. For example, a head 10 degrees to
            // the right gives an angle of 10 and a direction of 1.
            var signedUpAngle = Vector3.Angle(jobTransforms.CharacterBase.Value.GetRotation(stream) * Vector3.up, headUpVectorPlanePoint);

            var rotationDirection = Vector3.Dot(jobTransforms.CharacterBase.Value.GetRotation(stream) * Vector3.right, headUpVectorPlanePoint) > 0f ? 1f : -1f;
            
            // The rotation is about the character's back axis, applied around each shoulder. Abs
            // discards the multiplier's sign, so the direction comes only from the side of the
            // lean.
            var jobRotation = Quaternion.AngleAxis(rotationDirection * Mathf.Abs(signedUpAngle * characterConfig.ShoulderCounterrotationMultiplier),
                jobTransforms.CharacterBase.Value.GetRotation(stream) * Vector3.back);

            // The right hand uses a copy of the rotation with y and w negated, not the same
            // rotation.
            var jobRotationMirror = new Quaternion(jobRotation.x, -jobRotation.y, jobRotation.z, -jobRotation.w);
            
            var leftShoulderGoalPos = humanStream.GetGoalPositionFromPose(AvatarIKGoal.LeftHand);
            var rightShoulderGoalPos = humanStream.GetGoalPositionFromPose(AvatarIKGoal.RightHand);
            
            // Each hand goal keeps its distance from its shoulder and is swung around the shoulder
            // by the rotation; position weights of 1 make IK follow the goals fully.
            var leftShoulderDiff = leftShoulderGoalPos - leftShoulderPos;
            var rightShoulderDiff = rightShoulderGoalPos - rightShoulderPos;

            humanStream.SetGoalPosition(AvatarIKGoal.LeftHand, leftShoulderPos + jobRotation * leftShoulderDiff);
            humanStream.SetGoalWeightPosition(AvatarIKGoal.LeftHand, 1.0f);
            
            humanStream.SetGoalPosition(AvatarIKGoal.RightHand, rightShoulderPos + jobRotationMirror * rightShoulderDiff);
            humanStream.SetGoalWeightPosition(AvatarIKGoal.RightHand, 1.0f);
        }

        private void ProcessFootSpacing(AnimationStream stream, AnimationHumanStream humanStream)
        {
            if (!jobTransforms.HasHip || !jobTransforms.HasLeftFootBall || !jobTransforms.HasRightFootBall)
            {
                return;
            }

            if (!shouldDoMinimumFootSpacing)
            {
                return;
            }
            
            var leftFootPos = jobTransforms.LeftFootBall.Value.GetPosition(stream);
            var rightFootPos = jobTransforms.RightFootBall.Value.GetPosition(stream);

            // Only feet closer than MinimumFootSpacing are changed; feet farther apart keep their
            // animated goals.
            var footDist = Vector3.Distance(leftFootPos, rightFootPos);

            if (footDist > characterConfig.MinimumFootSpacing)
            {
                return;
            }

            var midPoint = (leftFootPos + rightFootPos) * 0.5f;

            // leftFootPos minus midPoint points toward the left foot; it is stored as
            // rightFootOffset and then written to the LeftFoot goal, so each foot keeps its own
            // side. With feet 0.04 apart and a spacing of 0.1, each goal lands 0.05 from the
            // midpoint. If the feet coincide, Normalize gives a zero vector and both goals sit on
            // the midpoint.
            var rightFootOffset = Vector3.Normalize(leftFootPos - midPoint);
            var leftFootOffset = Vector3.Normalize(rightFootPos - midPoint);

            var subRightFootPos = midPoint + rightFootOffset * characterConfig.MinimumFootSpacing * 0.5f;
            var subLeftFootPos = midPoint + leftFootOffset * characterConfig.MinimumFootSpacing * 0.5f;

            // Both goals are set to a world height of zero, not to the feet's animated height.
            subLeftFootPos.y = 0f;
            subRightFootPos.y = 0f;
            
            humanStream.SetGoalPosition(AvatarIKGoal.LeftFoot, subRightFootPos);
            humanStream.SetGoalWeightPosition(AvatarIKGoal.LeftFoot, 1.0f);
            humanStream.SetGoalPosition(AvatarIKGoal.RightFoot, subLeftFootPos);
            humanStream.SetGoalWeightPosition(AvatarIKGoal.RightFoot, 1.0f);
        }

        /// <summary>
        /// Needs the head and both shoulders and the caller's flag.
        /// </summary>
        private void ProcessBigHeadArmSpacing(AnimationStream stream, AnimationHumanStream humanStream)
        {
            if (!jobTransforms.HasHead || !jobTransforms.HasLeftShoulder || !jobTransforms.HasRightShoulder)
            {
                return;
            }

            if (!shouldDoMinimumArmHeadSpacing)
            {
                return;
            }

            // Hand goals are read from the pose, not from goals set earlier this frame, so when
            // this step runs its result replaces the counterrotated hand goals.
            var headPos = jobTransforms.Head.Value.GetPosition(stream);
            var leftShoulderPos = jobTransforms.LeftShoulder.Value.GetPosition(stream);
            var rightShoulderPos = jobTransforms.RightShoulder.Value.GetPosition(stream);
            
            var leftShoulderGoalPos = humanStream.GetGoalPositionFromPose(AvatarIKGoal.LeftHand);
            var rightShoulderGoalPos = humanStream.GetGoalPositionFromPose(AvatarIKGoal.RightHand);

            // First clamp: a hand goal above its shoulder is lowered to shoulder height, keeping
            // its x and z; a message is logged each time this applies.
            if (leftShoulderGoalPos.y > leftShoulderPos.y)
            {
                leftShoulderGoalPos.y = leftShoulderPos.y;
                Debug.Log("clampping left hand pos Y to shoulder!");
            }

            if (rightShoulderGoalPos.y > rightShoulderPos.y)
            {
                rightShoulderGoalPos.y = rightShoulderPos.y;
                Debug.Log("clampping right hand pos Y to shoulder!");
            }

            // Second clamp, applied to the lowered goal: a hand 0.06 from the head with a
            // MinimumHeadDistance of 0.1 is moved out along the same direction to 0.1. A goal
            // exactly at the head has a zero normalized vector and stays where it is.
            var leftShoulderPosDiff = leftShoulderGoalPos - headPos;
            if (leftShoulderPosDiff.magnitude < characterConfig.MinimumHeadDistance)
            {
                leftShoulderGoalPos = headPos +
                                      leftShoulderPosDiff.normalized * characterConfig.MinimumHeadDistance;
            }

            var rightShoulderPosDiff = rightShoulderGoalPos - headPos;
            if (rightShoulderPosDiff.magnitude < characterConfig.MinimumHeadDistance)
            {
                rightShoulderGoalPos = headPos +
                                      rightShoulderPosDiff.normalized * characterConfig.MinimumHeadDistance;
            }
            
            humanStream.SetGoalPosition(AvatarIKGoal.LeftHand, leftShoulderGoalPos);
            humanStream.SetGoalWeightPosition(AvatarIKGoal.LeftHand, 1.0f);
            
            humanStream.SetGoalPosition(AvatarIKGoal.RightHand, rightShoulderGoalPos);
            humanStream.SetGoalWeightPosition(AvatarIKGoal.RightHand, 1.0f);
        }

        /// <summary>
        /// Order matters: all three corrections only set goals, and the single SolveIK call applies
        /// whichever goals were written last.
        /// </summary>
        public void ProcessAnimation(AnimationStream stream)
        {
            if (!stream.isHumanStream)
            {
                return;
            }

            var humanStream = stream.AsHuman();
            
            ProcessShoulderCounterroation(stream, humanStream);
            ProcessFootSpacing(stream, humanStream);
            ProcessBigHeadArmSpacing(stream, humanStream);
            
            humanStream.SolveIK();
        }

        private PoserJobTransforms jobTransforms;

        private PoserCharacterConfig characterConfig;

        private bool shouldDoMinimumFootSpacing;
        private bool shouldDoMinimumArmHeadSpacing;

        /// <summary>
        /// When the character has no PoserConfig, a fresh instance with the field defaults is used.
        /// </summary>
        public void Initialize(Character character, bool doMinimumFootSpacing, bool doMinArmHeadSpacing)
        {
            characterConfig = character.PoserConfig;
            if (characterConfig == null)
            {
                characterConfig = ScriptableObject.CreateInstance<PoserCharacterConfig>();
            }
            
            // Joints are resolved on the character before its PoserJointMap is handed to the
            // transforms.
            character.ResolvePoserJoints();

            var animator = character.GetComponentInChildren<Animator>();
            // Without an Animator, the transforms are a default struct with every Has flag false
            // and the spacing flags are not set. Every correction is then skipped, and Dispose has
            // nothing to free.
            if (animator == null)
            {
                jobTransforms = new PoserJobTransforms();
                return;
            }
            
            jobTransforms = new PoserJobTransforms(animator, character.PoserJointMap);

            shouldDoMinimumFootSpacing = doMinimumFootSpacing;

            shouldDoMinimumArmHeadSpacing = doMinArmHeadSpacing;
        }

        private void CleanUpNativeCollections()
        {
            jobTransforms.Dispose();
        }

        public void Dispose()
        {
            CleanUpNativeCollections();
        }
    }
}
