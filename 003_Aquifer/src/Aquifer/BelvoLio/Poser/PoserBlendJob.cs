/*
 * Builds each frame of a humanoid character's output pose from two input streams, pose A and pose
 * B, following a mode and a 0–1 Weight that the caller sets before evaluation. Between clips it
 * blends muscles along configured curves, lifts feet along step curves and dips the hip. Inside a
 * clip it runs a spring-and-drag overshoot on the hip and both hand IK goals. Before the first
 * clip or after the last one it pins the hand goals to pose B or pose A. Frame-to-frame history
 * sits in persistent NativeReferences, so copies of the struct share it, and negative infinity
 * marks a value as unset. Initialize must run first to create that state, ProcessAnimation records
 * the last-frame values after each evaluation, and Dispose frees them.
 */
using UnityEngine;
using UnityEngine.Animations;
using Unity.Collections;
using Cinemachine.Utility;
using System.Collections.Generic;
using Aquifer.Flow;

namespace Aquifer.BelvoLio.Poser
{
    /// <summary>
    /// Animation job whose public fields are written by the owner before each evaluation; every
    /// private NativeReference field is allocated in CreateNativeCollections and freed in
    /// CleanUpNativeCollections.
    /// </summary>
    public struct PoserBlendJob : IAnimationJob, System.IDisposable
    {
        // Serialized configuration
        PoserCharacterConfig characterConfig;
        /// <summary>
        /// Holds the optional hip, left foot ball and right foot ball handles; each HasX flag
        /// guards its use, so a character without that joint skips the matching work.
        /// </summary>
        PoserJobTransforms jobTransforms;

        // Public variables
        
        // Assigns the input stream index of the pose that will be assigned to frameA
        public int PoseAIndex;
        // The pose that will take the place of frameA
        public Pose PoseA;

        // Assigns the input stream index of the pose that will be assigned to frameB
        public int PoseBIndex;
        // The pose that will take the place of frameB
        public Pose PoseB;

        // Defines whether we're using both frame A and frame B
        public ClipMode Mode;
        // [0.0f, 1.0f] represents where we are in the frame in-between frameA and frameB
        public float Weight;
        // The amount of time that has passed since the last blend event occurred; used for overshoot
        public float TimeSinceLastEvent;

        // Stores information from the last animation frame
        
        // Used to check what ClipMode was used in the last frame so that certain time sensitive events can be calculated
        NativeReference<ClipMode> lastFrameMode;
        
        // Used to track the local Y position of the hips for hipDip
        NativeReference<int> overshootHipCrossoverCount;
        /// <summary>
        /// Simulated hip position that the overshoot writes to the output; an x of negative
        /// infinity means the simulation has not been seeded yet.
        /// </summary>
        NativeReference<Vector3> currentHipPosition;
        /// <summary>
        /// Hip position read from the output stream at the end of the previous evaluation; the
        /// first in-clip frame after a pose change measures entry velocity against it.
        /// </summary>
        NativeReference<Vector3> lastHipPosition;
        /// <summary>
        /// Hip overshoot velocity in units per second; while its x is negative infinity no
        /// simulation step runs and no hip position is written.
        /// </summary>
        NativeReference<Vector3> hipVelocity;
        
        // Used to track the local Left hand IK position for overshoot calculation
        NativeReference<int> overshootLeftCrossoverCount;
        /// <summary>
        /// Left hand counterpart of currentHipPosition, using the same negative-infinity
        /// convention.
        /// </summary>
        NativeReference<Vector3> currentLeftHandPosition;
        /// <summary>
        /// Left hand IK goal position from the previous frame's output; the reset methods leave it
        /// alone because TrackLastFramePositions overwrites it every frame.
        /// </summary>
        NativeReference<Vector3> lastLeftHandPosition;
        /// <summary>
        /// Left hand overshoot velocity; negative infinity disables the drag and spring step.
        /// </summary>
        NativeReference<Vector3> leftHandVelocity;
        
        // Used to track the local Right hand IK position for overshoot calculation
        NativeReference<int> overshootRightCrossoverCount;
        /// <summary>
        /// Right hand counterpart of currentHipPosition, using the same negative-infinity
        /// convention.
        /// </summary>
        NativeReference<Vector3> currentRightHandPosition;
        /// <summary>
        /// Right hand IK goal position from the previous frame's output, rewritten every frame by
        /// TrackLastFramePositions.
        /// </summary>
        NativeReference<Vector3> lastRightHandPosition;
        /// <summary>
        /// Right hand overshoot velocity; negative infinity disables the drag and spring step.
        /// </summary>
        NativeReference<Vector3> rightHandVelocity;
        
        // Mostly stuff to keep track of in the last frame in relation to the current frame to see what we can do for overshoot calculations
        NativeReference<int> lastPoseAIndex;
        NativeReference<int> lastPoseBIndex;
        /// <summary>
        /// True on the frame after creation or after OnTimelineScrubbed; while it is set, every
        /// overshoot snaps to its target with zero velocity. CopyLastFrameValues clears it at the
        /// end of each evaluation.
        /// </summary>
        NativeReference<bool> didScrub;
        
        private bool isCleanedUp;
        /// <summary>
        /// Lookup from muscle name to handle, filled in Initialize only when an Animator is found.
        /// </summary>
        private Dictionary<string, MuscleHandle> humanoidMuscleHandles;

        /// <summary>
        /// Not used
        /// </summary>
        /// <param name="stream">The animation stream that acts as the input stream we're playing from.</param>
        public void ProcessRootMotion(AnimationStream stream)
        {
        }

        /// <summary>
        /// Raises one foot's IK goal by stepCurve(Weight) × FootStepThresholdCurve(moveDistance),
        /// leaving X and Z alone. For example, a step curve value of 0.5 at the current weight and
        /// a threshold value of 0.2 for the foot's travel lift the goal by 0.1 on Y. isPrimary
        /// picks between the primary and secondary curve sets.
        /// </summary>
        private void ProcessSingleFootStep(AnimationHumanStream humanStream, AnimationHumanStream poseAStream, AnimationHumanStream poseBStream, AvatarIKGoal footIkGoal, float moveDistance, bool isPrimary)
        {
            AnimationCurve stepCurve = isPrimary ? characterConfig.PrimaryFootStepCurve : characterConfig.SecondaryFootStepCurve;
            AnimationCurve sampleCurve = isPrimary ? characterConfig.PrimaryFootStepSampleCurve : characterConfig.SecondaryFootStepSampleCurve;
            _ = sampleCurve.Evaluate(Weight);

            Vector3 stepValue = new Vector3(0, stepCurve.Evaluate(Weight) * characterConfig.FootStepThresholdCurve.Evaluate(moveDistance), 0);
            humanStream.SetGoalLocalPosition(footIkGoal, humanStream.GetGoalLocalPosition(footIkGoal) + stepValue);
            humanStream.SetGoalLocalRotation(footIkGoal, humanStream.GetGoalLocalRotation(footIkGoal));
        }

        /// <summary>
        /// Overrides each configured muscle with a per-muscle lerp from pose A to pose B, where the
        /// lerp factor is that curve evaluated at Weight. For example, a curve value of 0.25 gives
        /// 0.75 × A + 0.25 × B. Muscles not listed keep whatever the output stream already holds.
        /// </summary>
        private void ProcessIndividualMuscleCurves(AnimationStream stream)
        {
            AnimationStream poseA = stream.GetInputStream(PoseAIndex);
            AnimationStream poseB = stream.GetInputStream(PoseBIndex);

            // Muscles and IK goals exist only on humanoid streams, so all three streams must be
            // humanoid before AsHuman is used.
            if (!stream.isHumanStream || !poseA.isHumanStream || !poseB.isHumanStream)
            {
                return;
            }

            AnimationHumanStream humanoidStream = stream.AsHuman();
            AnimationHumanStream poseAStream = poseA.AsHuman();
            AnimationHumanStream poseBStream = poseB.AsHuman();

            foreach (var curveData in characterConfig.MuscleInterpolationCurves)
            {
                foreach (var muscleName in curveData.MuscleNames)
                {
                    // Names with no matching humanoid muscle are skipped rather than failing the
                    // whole pass.
                    if (!humanoidMuscleHandles.TryGetValue(muscleName, out MuscleHandle handle))
                    {
                        continue;
                    }

                    float weight = curveData.Curve.Evaluate(Weight);
                    float currentMuscleValue = 1f - weight;

                    humanoidStream.SetMuscle(handle, currentMuscleValue * poseAStream.GetMuscle(handle) + weight * poseBStream.GetMuscle(handle));
                }
            }
        }

        /// <summary>
        /// Works out how far each foot travels horizontally from pose A to pose B, treats a foot as
        /// stepping only when its height stays within FootHeightStepCancelThreshold, picks which
        /// foot leads, and lifts the stepping feet. It returns true when at least one foot was
        /// lifted; ProcessBetweenClips ignores that result.
        /// </summary>
        private bool ProcessFootSteps(AnimationStream stream)
        {
            AnimationStream poseA = stream.GetInputStream(PoseAIndex);
            AnimationStream poseB = stream.GetInputStream(PoseBIndex);

            if (!stream.isHumanStream || !poseA.isHumanStream || !poseB.isHumanStream)
            {
                return false;
            }

            // Without a hip joint both stay zero, which makes rootMotionTranslation zero and
            // leaves the left foot as the primary foot.
            var hipPositionA = Vector3.zero;
            var hipPositionB = Vector3.zero;

            if (jobTransforms.HasHip)
            {
                hipPositionA = jobTransforms.Hip!.Value.GetLocalPosition(poseA);
                hipPositionB = jobTransforms.Hip!.Value.GetLocalPosition(poseB);
            }

            AnimationHumanStream humanStream = stream.AsHuman();
            AnimationHumanStream poseAStream = poseA.AsHuman();
            AnimationHumanStream poseBStream = poseB.AsHuman();

            // The IK goal positions serve as fallbacks; the foot ball transform replaces them
            // whenever it is mapped.
            var footAPositionDefault = poseAStream.GetGoalLocalPosition(AvatarIKGoal.LeftFoot);
            var footBPositionDefault = poseBStream.GetGoalLocalPosition(AvatarIKGoal.LeftFoot);
            var footAPosition = footAPositionDefault;
            var footBPosition = footBPositionDefault;

            if (jobTransforms.HasLeftFootBall)
            {
                footAPosition = jobTransforms.LeftFootBall!.Value.GetPosition(poseA);
                footBPosition = jobTransforms.LeftFootBall!.Value.GetPosition(poseB);
            }

            // Projecting onto the ground plane drops the vertical part, so footDistance measures
            // only horizontal travel. For example, A (0, 0.1, 0) and B (0.3, 0.1, 0.4) give 0.5.
            Vector3 projectedFootAPosition = footAPosition.ProjectOntoPlane(Vector3.up);
            Vector3 projectedFootBPosition = footBPosition.ProjectOntoPlane(Vector3.up);
            float footDistance = Vector3.Distance(projectedFootAPosition, projectedFootBPosition);
            // A foot whose height changes by more than the threshold between the poses counts as
            // not grounded and gets no step lift.
            bool isGrounded = Mathf.Abs(footAPosition.y - footBPosition.y) <= characterConfig.FootHeightStepCancelThreshold;

            var footAPositionRightDefault = poseAStream.GetGoalLocalPosition(AvatarIKGoal.RightFoot);
            var footBPositionRightDefault = poseBStream.GetGoalLocalPosition(AvatarIKGoal.RightFoot);

            var footARightPosition = footAPositionRightDefault;
            var footBRightPosition = footBPositionRightDefault;

            if (jobTransforms.HasRightFootBall)
            {
                footARightPosition = jobTransforms.RightFootBall!.Value.GetPosition(poseA);
                footBRightPosition = jobTransforms.RightFootBall!.Value.GetPosition(poseB);
            }

            Vector3 projectedFootARightPosition = footARightPosition.ProjectOntoPlane(Vector3.up);
            Vector3 projectedFootBRightPosition = footBRightPosition.ProjectOntoPlane(Vector3.up);
            float footRightDistance = Vector3.Distance(projectedFootARightPosition, projectedFootBRightPosition);
            bool isRightGrounded = Mathf.Abs(footARightPosition.y - footBRightPosition.y) <= characterConfig.FootHeightStepCancelThreshold;

            // Horizontal hip displacement from pose A to pose B, used as the direction the body
            // travels.
            Vector3 rootMotionTranslation = (Cinemachine.Utility.UnityVectorExtensions.ProjectOntoPlane(hipPositionB, Vector3.up)) - Cinemachine.Utility.UnityVectorExtensions.ProjectOntoPlane(hipPositionA, Vector3.up);
            
            bool primaryLeftFootStep = true;

            if (rootMotionTranslation != Vector3.zero)
            {
                // Direction from the left foot to the right foot in pose B. If the hip moves
                // toward the right foot's side, the dot product is at least zero and the left foot
                // leads. For example, with the right foot at +x from the left and the hip moving
                // +x, the dot is positive.
                Vector3 rootMotionDirection = Vector3.Normalize(projectedFootBRightPosition - projectedFootBPosition);
                primaryLeftFootStep = Vector3.Dot(rootMotionTranslation, rootMotionDirection) >= 0;
            }

            bool trackCustomFootSteps = false;

            // With both feet grounded they share the primary and secondary curves by the lead
            // choice; with only one grounded, that foot always uses the primary curves.
            if (isGrounded)
            {
                // Using the right foot.
                if (isRightGrounded)
                {
                    ProcessSingleFootStep(humanStream, poseAStream, poseBStream, AvatarIKGoal.LeftFoot, footDistance, primaryLeftFootStep);
                    ProcessSingleFootStep(humanStream, poseAStream, poseBStream, AvatarIKGoal.RightFoot, footRightDistance, !primaryLeftFootStep);
                    trackCustomFootSteps = true;
                }
                else
                {
                    ProcessSingleFootStep(humanStream, poseAStream, poseBStream, AvatarIKGoal.LeftFoot, footDistance, true);
                    trackCustomFootSteps = true;
                }
            }
            else if (isRightGrounded)
            {
                ProcessSingleFootStep(humanStream, poseAStream, poseBStream, AvatarIKGoal.RightFoot, footRightDistance, true);
                trackCustomFootSteps = true;
            }

            return trackCustomFootSteps;
        }

        /// <summary>
        /// Lerps both hand IK goals from pose A to pose B by Weight and solves IK. The goal weight
        /// lerps 1 or 0 for each pose depending on whether that pose is present. For example, PoseA
        /// null, PoseB set and Weight 0.3 give 0.3; when both are set the weight is 1.
        /// </summary>
        private void ProcessInterpolatedHandIKPositions(AnimationStream stream)
        {
            AnimationStream poseA = stream.GetInputStream(PoseAIndex);
            AnimationStream poseB = stream.GetInputStream(PoseBIndex);

            if (!stream.isHumanStream || !poseA.isHumanStream || !poseB.isHumanStream)
            {
                return;
            }

            AnimationHumanStream humanStream = stream.AsHuman();
            AnimationHumanStream poseAStream = poseA.AsHuman();
            AnimationHumanStream poseBStream = poseB.AsHuman();

            Vector3 leftHandGoalA = poseAStream.GetGoalPositionFromPose(AvatarIKGoal.LeftHand);
            Vector3 leftHandGoalB = poseBStream.GetGoalPositionFromPose(AvatarIKGoal.LeftHand);
            Vector3 rightHandGoalA = poseAStream.GetGoalPositionFromPose(AvatarIKGoal.RightHand);
            Vector3 rightHandGoalB = poseBStream.GetGoalPositionFromPose(AvatarIKGoal.RightHand);

            var posePosition = Mathf.Lerp(
                PoseA != null ? 1f : 0f,
                PoseB != null ? 1f : 0f,
                Weight
            );

            humanStream.SetGoalPosition(AvatarIKGoal.LeftHand, Vector3.Lerp(leftHandGoalA, leftHandGoalB, Weight));
            humanStream.SetGoalWeightPosition(AvatarIKGoal.LeftHand, posePosition);
            humanStream.SetGoalPosition(AvatarIKGoal.RightHand, Vector3.Lerp(rightHandGoalA, rightHandGoalB, Weight));
            humanStream.SetGoalWeightPosition(AvatarIKGoal.RightHand, posePosition);
            humanStream.SolveIK();
        }

        /// <summary>
        /// Adds a vertical offset of HipDipCurve(Weight) × HipDipThresholdCurve(hipB.y − hipA.y) to
        /// the output hip's local position. It applies only when both poses exist, the configured
        /// subpose differs or is flagged ShouldDipIfSame, and the poses are not both compound
        /// smart-anim poses.
        /// </summary>
        private void ProcessHipDip(AnimationStream stream)
        {
            AnimationStream poseA = stream.GetInputStream(PoseAIndex);
            AnimationStream poseB = stream.GetInputStream(PoseBIndex);

            if (!stream.isHumanStream || !poseA.isHumanStream || !poseB.isHumanStream || !jobTransforms.HasHip)
            {
                return;
            }

            float localHipPositionUpA = jobTransforms.Hip!.Value.GetLocalPosition(poseA).y;
            float localHipPositionUpB = jobTransforms.Hip!.Value.GetLocalPosition(poseB).y;
            // Signed local height change of the hip between the poses. For example, A at 0.9 and B
            // at 0.8 give −0.1, which the threshold curve maps to the dip scale.
            float localHipPositionUpOffset = localHipPositionUpB - localHipPositionUpA;

            bool shouldHipDip = true;

            if (PoseA != null && PoseB != null)
            {
                // To avoid making HipDip only apply to certain poses, this part detects if the Subpose we need is marked as Should Dip when transitioning to the same pose
                Subpose subposeA = PoseA.GetSubposeForPart(characterConfig.HipDipSubpose);
                Subpose subposeB = PoseB.GetSubposeForPart(characterConfig.HipDipSubpose);
                // Identical subposes dip only when pose A's subpose carries ShouldDipIfSame.
                shouldHipDip = shouldHipDip && (subposeA.ShouldDipIfSame || !subposeA.Equals(subposeB));

                if (PoseA.IsCompoundSmartAnimPose && PoseB.IsCompoundSmartAnimPose)
                {
                    shouldHipDip = false;
                }
            }
            else
            {
                shouldHipDip = false;
            }

            if (!shouldHipDip)
            {
                return;
            }

            Vector3 hipDipPosition = new Vector3(0, characterConfig.HipDipCurve.Evaluate(Weight), 0) * characterConfig.HipDipThresholdCurve.Evaluate(localHipPositionUpOffset);
            // The offset is added to the hip position already in the output stream, so it lands on
            // top of the muscle blend done earlier in ProcessBetweenClips.
            jobTransforms.Hip!.Value.SetLocalPosition(stream, jobTransforms.Hip!.Value.GetLocalPosition(stream) + hipDipPosition);
        }
        
        /// <summary>
        /// Runs the three between-clip passes in a fixed order: muscles first, then feet, then the
        /// hip dip, so each later pass adjusts the result of the one before.
        /// </summary>
        private void ProcessBetweenClips(AnimationStream stream)
        {
            // Blend the individual muscles between pose A and pose B
            ProcessIndividualMuscleCurves(stream);

            // Try to shift the poses when there is a foot shift to prevent overlapping.
            ProcessFootSteps(stream);

            // This step dips the hip when there's a step
            ProcessHipDip(stream);
        }

        /// <summary>
        /// Simulates the hip as a damped spring chasing pose A's hip. It snaps to the target on a
        /// scrub or on a pose change inside a clip, and it seeds velocity from the last frame's
        /// motion when a clip starts after a between-clips frame. Each step applies drag and
        /// spring, and after more than HipOvershootSnapbackCount crossings of the target the
        /// simulation switches off.
        /// </summary>
        private void ProcessHipOvershoot(AnimationStream stream)
        {
            // Disable overshoot for development purposes
            if (DevToolkitRuntime.IsOvershootDisabled())
            {
                return;
            }
            
            AnimationStream poseA = stream.GetInputStream(PoseAIndex);

            if (!stream.isHumanStream || !poseA.isHumanStream || !jobTransforms.HasHip)
            {
                return;
            }
            
            stream.AsHuman();

            // Get transform of hip
            Vector3 transformedHipPosition = jobTransforms.Hip!.Value.GetPosition(poseA);

            // Initialize the position with transformed hip position
            if (currentHipPosition.Value.x == float.NegativeInfinity)
            {
                // First frame after a reset: start the simulated hip exactly at the target so the
                // spring has no initial offset.
                currentHipPosition.Value = transformedHipPosition;
            }

            // Calculate the velocity
            if (didScrub.Value || (lastFrameMode.Value == ClipMode.InClip && (lastPoseAIndex.Value != PoseAIndex)))
            {
                // A scrub or a new pose A inside a clip snaps to the target with zero velocity, so
                // no overshoot builds up across a jump.
                currentHipPosition.Value = transformedHipPosition;
                hipVelocity.Value = Vector3.zero;
            }
            else if (lastPoseAIndex.Value != PoseAIndex && lastFrameMode.Value == ClipMode.BetweenClips)
            {
                // On the first in-clip frame, currentHipPosition was just set to this frame's
                // target, so this is the target minus the output hip from the previous frame.
                var positionChange = currentHipPosition.Value - lastHipPosition.Value;
                // Only the part of the frame after the blend event counts. For example, deltaTime
                // 0.033 and TimeSinceLastEvent 0.013 give 0.02, so a 0.04 change becomes a
                // velocity of 2 before the multiplier.
                var frameDeltaTime = stream.deltaTime - TimeSinceLastEvent;

                hipVelocity.Value = (positionChange / frameDeltaTime) * characterConfig.HipOvershootMultiplier;
                // The vertical component is scaled separately by HipOvershootYMultiplier, while
                // the horizontal part keeps only the general multiplier.
                var yVelocity = Vector3.Project(hipVelocity.Value, Vector3.up) * characterConfig.HipOvershootYMultiplier;
                var planeVelocity = hipVelocity.Value.ProjectOntoPlane(Vector3.up);
                hipVelocity.Value = yVelocity + planeVelocity;
            }

            // Update the velocity, also checks if the currentHip position crossed the plane to reset overshoot
            if (hipVelocity.Value.x != float.NegativeInfinity)
            {
                // The plane passes through the target with the velocity direction as its normal; a
                // change of side after moving means the hip went past the target.
                Plane movementPlane = new Plane(hipVelocity.Value.normalized, transformedHipPosition);
                bool isOnPositiveSide = movementPlane.GetSide(currentHipPosition.Value);

                // Update velocity by drag
                var dragForce = characterConfig.HipOvershootDragCurve.Evaluate(hipVelocity.Value.magnitude) * -hipVelocity.Value.normalized * stream.deltaTime;
                // ClampMagnitude caps drag at the current speed, so drag can stop the hip but
                // never reverse its direction.
                hipVelocity.Value += Vector3.ClampMagnitude(dragForce, hipVelocity.Value.magnitude);

                // Update velocity by spring
                hipVelocity.Value += characterConfig.HipOvershootSpringCurve.Evaluate(Vector3.Distance(currentHipPosition.Value, transformedHipPosition)) * (transformedHipPosition - currentHipPosition.Value).normalized * stream.deltaTime;

                // Update hip position with velocity
                currentHipPosition.Value += hipVelocity.Value * stream.deltaTime;

                if (isOnPositiveSide != movementPlane.GetSide(currentHipPosition.Value))
                {
                    // The count is cleared only by a reset with shouldResetCrossovers true, which
                    // ProcessAnimation performs in every non-InClip frame.
                    overshootHipCrossoverCount.Value++;

                    if (overshootHipCrossoverCount.Value > characterConfig.HipOvershootSnapbackCount)
                    {
                        // ResetHipOvershoot then sets the velocity to negative infinity, so
                        // nothing is written this frame and no simulation step runs until a later
                        // frame seeds the velocity again.
                        hipVelocity.Value = Vector3.zero;
                        ResetHipOvershoot(false);
                        currentHipPosition.Value = transformedHipPosition;
                    }
                }
            }

            // Write position to output
            if (hipVelocity.Value.x != float.NegativeInfinity)
            {
                // World-space write, matching the GetPosition space used for the target.
                jobTransforms.Hip!.Value.SetPosition(stream, currentHipPosition.Value);
            }
        }

        /// <summary>
        /// Runs the same spring-and-drag scheme as the hip on each hand's IK goal, taking the
        /// target from the output stream's own pose instead of pose A and applying no separate
        /// vertical multiplier. A hand whose arm subpose in pose A has a planted IK gets goal
        /// weight 0 and no simulation. PoseA is dereferenced directly, which relies on
        /// ProcessInClip checking it first.
        /// </summary>
        private void ProcessHandOvershoot(AnimationStream stream)
        {
            // Disable overshoot for development purposes
            if (DevToolkitRuntime.IsOvershootDisabled())
            {
                return;
            }
            
            if (!stream.isHumanStream)
            {
                return;
            }
            
            // The manager's config identifies the biped arm parts needed to match subposes.
            if (PoserManager.Instance == null)
            {
                return;
            }

            AnimationHumanStream characterPose = stream.AsHuman();

            var applyIkToLeftHand = true;
            var applyIkToRightHand = true;
            
            // Check for IK plants so that if they're planted once, the IKs won't reach overshoot position
            foreach (var subpose in PoseA.Subposes)
            {
                // When several subposes match an arm, the last one in the list decides.
                if (subpose.Part == PoserManager.Instance.Config.BipedLeftArm && subpose.IK != null)
                {
                    applyIkToLeftHand = !subpose.IK.IsPlanted;
                }
                
                if (subpose.Part == PoserManager.Instance.Config.BipedRightArm && subpose.IK != null)
                {
                    applyIkToRightHand = !subpose.IK.IsPlanted;
                }
            }
            
            // Left Hand Overshoot
            if (applyIkToLeftHand)
            {
                Vector3 transformedLeftHandPosition = characterPose.GetGoalPositionFromPose(AvatarIKGoal.LeftHand);

                // Initialize the position with transformed left hand position
                if (currentLeftHandPosition.Value.x == float.NegativeInfinity)
                {
                    currentLeftHandPosition.Value = transformedLeftHandPosition;
                }

                // Calculate the velocity
                if (didScrub.Value || (lastFrameMode.Value == ClipMode.InClip && (lastPoseAIndex.Value != PoseAIndex)))
                {
                    currentLeftHandPosition.Value = transformedLeftHandPosition;
                    leftHandVelocity.Value = Vector3.zero;
                }
                else
                {
                    if (lastPoseAIndex.Value != PoseAIndex && lastFrameMode.Value == ClipMode.BetweenClips)
                    {
                        var positionChange = currentLeftHandPosition.Value - lastLeftHandPosition.Value;
                        var frameDeltaTime = stream.deltaTime - TimeSinceLastEvent;

                        // Same seeding as the hip: the position change measured over the part of
                        // the frame after the event, scaled by HandOvershootMultiplier.
                        leftHandVelocity.Value = (positionChange / frameDeltaTime) * characterConfig.HandOvershootMultiplier;
                    }

                    // Update the velocity, also checks if the currentLeftHand position crossed the plane to reset overshoot
                    if (leftHandVelocity.Value.x != float.NegativeInfinity)
                    {
                        Plane movementPlane = new Plane(leftHandVelocity.Value.normalized, transformedLeftHandPosition);
                        bool isOnPositiveSide = movementPlane.GetSide(currentLeftHandPosition.Value);
                        var dragForce = characterConfig.HandOvershootDragCurve.Evaluate(leftHandVelocity.Value.magnitude) * -leftHandVelocity.Value.normalized * stream.deltaTime;
                        // Drag is clamped to the current speed so it cannot reverse the hand's
                        // motion.
                        leftHandVelocity.Value += Vector3.ClampMagnitude(dragForce, leftHandVelocity.Value.magnitude);
                        // Spring acceleration comes from the hand-spring curve evaluated at the
                        // distance to the target, pointed toward the target.
                        leftHandVelocity.Value += characterConfig.HandOvershootSpringCurve.Evaluate(Vector3.Distance(currentLeftHandPosition.Value, transformedLeftHandPosition)) * (transformedLeftHandPosition - currentLeftHandPosition.Value).normalized * stream.deltaTime;
                        // Update left hand position with velocity
                        currentLeftHandPosition.Value += leftHandVelocity.Value * stream.deltaTime;

                        if (isOnPositiveSide != movementPlane.GetSide(currentLeftHandPosition.Value))
                        {
                            overshootLeftCrossoverCount.Value++;

                            // Past the snapback count the hand's velocity becomes negative
                            // infinity through the reset, so later frames hold the hand at its
                            // posed position until a new seed.
                            if (overshootLeftCrossoverCount.Value > characterConfig.HandOvershootSnapbackCount)
                            {
                                leftHandVelocity.Value = Vector3.zero;
                                ResetLeftHandOvershoot(false);
                                currentLeftHandPosition.Value = transformedLeftHandPosition;
                            }
                        }
                    }
                }

                // Write position to output
                characterPose.SetGoalPosition(AvatarIKGoal.LeftHand, currentLeftHandPosition.Value);
                // The goal is written with full weight even while the simulation is idle; in that
                // case currentLeftHandPosition equals the posed target, so the hand stays put.
                characterPose.SetGoalWeightPosition(AvatarIKGoal.LeftHand, 1.0f);
            }
            else
            {
                // Zero weight makes the IK goal have no effect on a planted hand.
                characterPose.SetGoalWeightPosition(AvatarIKGoal.LeftHand, 0.0f);
            }
            
            // Right Hand Overshoot
            if (applyIkToRightHand)
            {
                Vector3 transformedRightHandPosition = characterPose.GetGoalPositionFromPose(AvatarIKGoal.RightHand);

                // Initialize the position with transformed right hand position
                if (currentRightHandPosition.Value.x == float.NegativeInfinity)
                {
                    currentRightHandPosition.Value = transformedRightHandPosition;
                }

                // Calculate the velocity
                if (didScrub.Value || (lastFrameMode.Value == ClipMode.InClip && (lastPoseAIndex.Value != PoseAIndex)))
                {
                    currentRightHandPosition.Value = transformedRightHandPosition;
                    rightHandVelocity.Value = Vector3.zero;
                }
                else
                {
                    if (lastPoseAIndex.Value != PoseAIndex && lastFrameMode.Value == ClipMode.BetweenClips)
                    {
                        var positionChange = currentRightHandPosition.Value - lastRightHandPosition.Value;
                        var frameDeltaTime = stream.deltaTime - TimeSinceLastEvent;
                    
                        rightHandVelocity.Value = (positionChange / frameDeltaTime) * characterConfig.HandOvershootMultiplier;
                    }

                    // Update the velocity, also checks if the transformedRightHandPosition position crossed the plane to reset overshoot
                    if (rightHandVelocity.Value.x != float.NegativeInfinity)
                    {
                        Plane movementPlane = new Plane(rightHandVelocity.Value.normalized, transformedRightHandPosition);
                        bool isOnPositiveSide = movementPlane.GetSide(currentRightHandPosition.Value);
                        var dragForce = characterConfig.HandOvershootDragCurve.Evaluate(rightHandVelocity.Value.magnitude) * -rightHandVelocity.Value.normalized * stream.deltaTime;
                        rightHandVelocity.Value += Vector3.ClampMagnitude(dragForce, rightHandVelocity.Value.magnitude);
                        rightHandVelocity.Value += characterConfig.HandOvershootSpringCurve.Evaluate(Vector3.Distance(currentRightHandPosition.Value, transformedRightHandPosition)) * (transformedRightHandPosition - currentRightHandPosition.Value).normalized * stream.deltaTime;

                        // Update right hand position with velocity
                        currentRightHandPosition.Value += rightHandVelocity.Value * stream.deltaTime;

                        if (isOnPositiveSide != movementPlane.GetSide(currentRightHandPosition.Value))
                        {
                            overshootRightCrossoverCount.Value++;

                            if (overshootRightCrossoverCount.Value > characterConfig.HandOvershootSnapbackCount)
                            {
                                rightHandVelocity.Value = Vector3.zero;
                                ResetRightHandOvershoot(false);
                                currentRightHandPosition.Value = transformedRightHandPosition;
                            }
                        }
                    }
                }

                // Write position to output
                characterPose.SetGoalPosition(AvatarIKGoal.RightHand, currentRightHandPosition.Value);
                characterPose.SetGoalWeightPosition(AvatarIKGoal.RightHand, 1.0f);
            }
            else
            {
                characterPose.SetGoalWeightPosition(AvatarIKGoal.RightHand, 0.0f);
            }
            
            // A single IK solve after both hand goals are set applies them together.
            characterPose.SolveIK();
        }
        
        /// <summary>
        /// Overshoot runs only when pose A exists and the timeline playhead is not moving. The
        /// hands run before the hip, each reading last-frame state that ProcessAnimation updates
        /// only afterwards.
        /// </summary>
        private void ProcessInClip(AnimationStream stream)
        {
            // Skip overshoot logic when user is scrubbing / playing timeline
            // This check exists due to how unity's timeline evaluation works where users can scrub the last frame of pose A
            // Then snap the timeline playhead past pose B. Then proceed to play pose B from the spot where the playhead was paused.
            if (PoseA != null && !(AquiferTimelineController.Instance != null && AquiferTimelineController.Instance.playHeadMoving))
            {
                ProcessHandOvershoot(stream);
                ProcessHipOvershoot(stream);
            }
        }

        /// <summary>
        /// Before the first clip both hands are pinned at full weight to pose B's IK goals, the
        /// upcoming pose.
        /// </summary>
        private void ProcessBeforeClips(AnimationStream stream)
        {
            if (!stream.isHumanStream)
            {
                return;
            }

            AnimationHumanStream characterPose = stream.AsHuman();
            characterPose.SetGoalPosition(AvatarIKGoal.LeftHand, stream.GetInputStream(PoseBIndex).AsHuman().GetGoalPositionFromPose(AvatarIKGoal.LeftHand));
            characterPose.SetGoalWeightPosition(AvatarIKGoal.LeftHand, 1.0f);
            characterPose.SetGoalPosition(AvatarIKGoal.RightHand, stream.GetInputStream(PoseBIndex).AsHuman().GetGoalPositionFromPose(AvatarIKGoal.RightHand));
            characterPose.SetGoalWeightPosition(AvatarIKGoal.RightHand, 1.0f);
            characterPose.SolveIK();
        }
        
        /// <summary>
        /// After the last clip both hands are pinned at full weight to pose A's IK goals, the pose
        /// just finished.
        /// </summary>
        private void ProcessAfterClips(AnimationStream stream)
        {
            if (!stream.isHumanStream)
            {
                return;
            }

            AnimationHumanStream characterPose = stream.AsHuman();
            characterPose.SetGoalPosition(AvatarIKGoal.LeftHand, stream.GetInputStream(PoseAIndex).AsHuman().GetGoalPositionFromPose(AvatarIKGoal.LeftHand));
            characterPose.SetGoalWeightPosition(AvatarIKGoal.LeftHand, 1.0f);
            characterPose.SetGoalPosition(AvatarIKGoal.RightHand, stream.GetInputStream(PoseAIndex).AsHuman().GetGoalPositionFromPose(AvatarIKGoal.RightHand));
            characterPose.SetGoalWeightPosition(AvatarIKGoal.RightHand, 1.0f);
            characterPose.SolveIK();
        }

        // This is used to track the last frame's position values for changes
        private void TrackLastFramePositions(AnimationStream stream)
        {
            // Called at the end of ProcessAnimation, so it records the final output of this frame
            // for the next frame's velocity seeding.
            if (!stream.isHumanStream)
            {
                return;
            }

            AnimationHumanStream characterPose = stream.AsHuman();

            if (jobTransforms.HasHip)
            {
                // Without a hip joint lastHipPosition keeps its previous value.
                lastHipPosition.Value = jobTransforms.Hip!.Value.GetPosition(stream);
            }

            lastLeftHandPosition.Value = characterPose.GetGoalPositionFromPose(AvatarIKGoal.LeftHand);
            lastRightHandPosition.Value = characterPose.GetGoalPositionFromPose(AvatarIKGoal.RightHand);
        }

        /// <summary>
        /// Puts the hip simulation back to the unset state; passing false keeps the crossover
        /// count, which the snapback path relies on.
        /// </summary>
        private void ResetHipOvershoot(bool shouldResetCrossovers)
        {
            currentHipPosition.Value = Vector3.negativeInfinity;
            lastHipPosition.Value = Vector3.negativeInfinity;
            hipVelocity.Value = Vector3.negativeInfinity;

            if (shouldResetCrossovers)
            {
                overshootHipCrossoverCount.Value = 0;
            }
        }

        /// <summary>
        /// Unsets the left hand simulation; lastLeftHandPosition is left for
        /// TrackLastFramePositions to overwrite.
        /// </summary>
        private void ResetLeftHandOvershoot(bool shouldResetCrossovers)
        {
            currentLeftHandPosition.Value = Vector3.negativeInfinity;
            leftHandVelocity.Value = Vector3.negativeInfinity;

            if (shouldResetCrossovers)
            {
                overshootLeftCrossoverCount.Value = 0;
            }
        }

        /// <summary>
        /// Unsets the right hand simulation; lastRightHandPosition is left for
        /// TrackLastFramePositions to overwrite.
        /// </summary>
        private void ResetRightHandOvershoot(bool shouldResetCrossovers)
        {
            currentRightHandPosition.Value = Vector3.negativeInfinity;
            rightHandVelocity.Value = Vector3.negativeInfinity;

            if (shouldResetCrossovers)
            {
                overshootRightCrossoverCount.Value = 0;
            }
        }

        // This step copies the current values as info for the last frame's use
        public void CopyLastFrameValues(bool initial = false)
        {
            // ProcessAnimation calls this with the default false every frame, so a scrub flag set
            // by OnTimelineScrubbed affects only the next evaluation. Passing true marks the next
            // evaluation as a scrub.
            lastFrameMode.Value = Mode;
            lastPoseAIndex.Value = PoseAIndex;
            lastPoseBIndex.Value = PoseBIndex;
            didScrub.Value = initial;
        }

        /// <summary>
        /// Per-frame entry point. It dispatches on Mode, resets all overshoot state in every mode
        /// except InClip so that entering a clip starts from the unset values with zero crossovers,
        /// and only then stores the last-frame values. The store must come last, because the
        /// processing passes compare against the previous frame's values.
        /// </summary>
        public void ProcessAnimation(AnimationStream stream)
        {
            // characterConfig is null until Initialize runs, so evaluations before that leave the
            // output untouched.
            if (characterConfig == null)
            {
                return;
            }

            switch (Mode)
            {
                case ClipMode.BetweenClips:
                    ProcessBetweenClips(stream);
                    break;
                case ClipMode.InClip:
                    ProcessInClip(stream);
                    break;
                case ClipMode.BeforeFirstClip:
                    ProcessBeforeClips(stream);
                    break;
                case ClipMode.AfterLastClip:
                    ProcessAfterClips(stream);
                    break;
                // NoClips does no processing, yet it still goes through the resets and the
                // last-frame bookkeeping below.
                default:
                    break;
            }

            if (Mode != ClipMode.InClip)
            {
                ResetHipOvershoot(true);
                ResetLeftHandOvershoot(true);
                ResetRightHandOvershoot(true);
            }

            CopyLastFrameValues();
            TrackLastFramePositions(stream);
        }

        /// <summary>
        /// Makes the next ProcessAnimation snap every overshoot to its target rather than seeding
        /// velocity from a jump in the pose.
        /// </summary>
        public void OnTimelineScrubbed()
        {
            didScrub.Value = true;
        }

        /// <summary>
        /// Sets up the job for a character: it takes or creates a config, replaces the native
        /// state, resolves joints before building transforms from the joint map, and fills the
        /// muscle lookup. Calling it again disposes the previous native state first, so
        /// re-initialising does not allocate a second set.
        /// </summary>
        public void Initialize(Character character)
        {
            characterConfig = character.PoserConfig;

            if (characterConfig == null)
            {
                // A default config instance lets the job run with default values when the
                // character has none.
                characterConfig = ScriptableObject.CreateInstance<PoserCharacterConfig>();
            }

            // A fresh job starts in BeforeFirstClip, matching the initial value of lastFrameMode.
            Mode = ClipMode.BeforeFirstClip;

            // Native collections clean up

            CleanUpNativeCollections();

            CreateNativeCollections();

            character.ResolvePoserJoints();

            var animator = character.GetComponentInChildren<Animator>();

            // The character's animator may not exist yet, e.g. while it is being set up in the editor.
            // In that case we skip Poser job transform initialization altogether.
            if (animator == null)
            {
                // Leaves jobTransforms default and returns before the muscle lookup is built.
                jobTransforms = new PoserJobTransforms();
                return;
            }

            jobTransforms = new PoserJobTransforms(animator, character.PoserJointMap);

            // Fills a buffer with every humanoid muscle handle so muscles can be found by name in
            // ProcessIndividualMuscleCurves.
            var muscleHandleBuf = new MuscleHandle[MuscleHandle.muscleHandleCount];
            MuscleHandle.GetMuscleHandles(muscleHandleBuf);

            humanoidMuscleHandles = new Dictionary<string, MuscleHandle>();

            foreach (var muscle in muscleHandleBuf)
            {
                humanoidMuscleHandles.Add(muscle.name, muscle);
            }
        }

        /// <summary>
        /// Allocates every NativeReference with the Persistent allocator so it outlives single
        /// frames, then sets its starting value. The last pose indices start at −1 so the first
        /// frame never matches a real index, and didScrub starts true so the first in-clip frame
        /// snaps rather than seeding a velocity.
        /// </summary>
        private void CreateNativeCollections()
        {
            lastFrameMode = new NativeReference<ClipMode>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            lastFrameMode.Value = ClipMode.BeforeFirstClip;

            lastPoseAIndex = new NativeReference<int>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            lastPoseAIndex.Value = -1;

            lastPoseBIndex = new NativeReference<int>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            lastPoseBIndex.Value = -1;

            overshootHipCrossoverCount = new NativeReference<int>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            overshootHipCrossoverCount.Value = 0;

            currentHipPosition = new NativeReference<Vector3>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            currentHipPosition.Value = Vector3.negativeInfinity;

            lastHipPosition = new NativeReference<Vector3>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            lastHipPosition.Value = Vector3.negativeInfinity;

            hipVelocity = new NativeReference<Vector3>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            hipVelocity.Value = Vector3.negativeInfinity;

            overshootLeftCrossoverCount = new NativeReference<int>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            overshootLeftCrossoverCount.Value = 0;

            currentLeftHandPosition = new NativeReference<Vector3>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            currentLeftHandPosition.Value = Vector3.negativeInfinity;

            lastLeftHandPosition = new NativeReference<Vector3>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            lastLeftHandPosition.Value = Vector3.negativeInfinity;

            leftHandVelocity = new NativeReference<Vector3>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            leftHandVelocity.Value = Vector3.negativeInfinity;

            overshootRightCrossoverCount = new NativeReference<int>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            overshootRightCrossoverCount.Value = 0;

            currentRightHandPosition = new NativeReference<Vector3>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            currentRightHandPosition.Value = Vector3.negativeInfinity;

            lastRightHandPosition = new NativeReference<Vector3>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            lastRightHandPosition.Value = Vector3.negativeInfinity;

            rightHandVelocity = new NativeReference<Vector3>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            rightHandVelocity.Value = Vector3.negativeInfinity;

            didScrub = new NativeReference<bool>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            didScrub.Value = true;
        }

        /// <summary>
        /// Disposes jobTransforms unconditionally and each NativeReference only when IsCreated is
        /// true, which skips references never allocated, as on the first Initialize of a default
        /// struct.
        /// </summary>
        private void CleanUpNativeCollections()
        {
            jobTransforms.Dispose();

            if (lastFrameMode.IsCreated)
            {
                lastFrameMode.Dispose();
            }

            if (overshootHipCrossoverCount.IsCreated)
            {
                overshootHipCrossoverCount.Dispose();
            }

            if (currentHipPosition.IsCreated)
            {
                currentHipPosition.Dispose();
            }

            if (lastHipPosition.IsCreated)
            {
                lastHipPosition.Dispose();
            }

            if (hipVelocity.IsCreated)
            {
                hipVelocity.Dispose();
            }

            if (overshootLeftCrossoverCount.IsCreated)
            {
                overshootLeftCrossoverCount.Dispose();
            }

            if (currentLeftHandPosition.IsCreated)
            {
                currentLeftHandPosition.Dispose();
            }

            if (lastLeftHandPosition.IsCreated)
            {
                lastLeftHandPosition.Dispose();
            }

            if (leftHandVelocity.IsCreated)
            {
                leftHandVelocity.Dispose();
            }

            if (overshootRightCrossoverCount.IsCreated)
            {
                overshootRightCrossoverCount.Dispose();
            }

            if (currentRightHandPosition.IsCreated)
            {
                currentRightHandPosition.Dispose();
            }

            if (lastRightHandPosition.IsCreated)
            {
                lastRightHandPosition.Dispose();
            }

            if (rightHandVelocity.IsCreated)
            {
                rightHandVelocity.Dispose();
            }

            if (lastPoseAIndex.IsCreated)
            {
                lastPoseAIndex.Dispose();
            }

            if (lastPoseBIndex.IsCreated)
            {
                lastPoseBIndex.Dispose();
            }

            if (didScrub.IsCreated)
            {
                didScrub.Dispose();
            }
        }

        /// <summary>
        /// Frees the same native state as re-initialisation does; the owner must call it when the
        /// job is no longer evaluated.
        /// </summary>
        public void Dispose()
        {
            CleanUpNativeCollections();
        }

        /// <summary>
        /// Chooses the processing path in ProcessAnimation; NoClips falls through to the default
        /// case and does nothing beyond the resets.
        /// </summary>
        public enum ClipMode
        {
            BetweenClips, InClip, BeforeFirstClip, AfterLastClip, NoClips
        }
    }
}
