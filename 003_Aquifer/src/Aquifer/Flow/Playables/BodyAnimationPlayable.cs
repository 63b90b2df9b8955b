/*
 * Drives one character's body animation from timeline track data by building a Playables chain in
 * which every clip or pose feeds both a base mixer and a script playable running PoserBlendJob;
 * that script playable feeds a one-layer mixer connected to the owner. Initialize gathers
 * time-ranged inputs from the track data, or falls back to a default animation, then wires the
 * graph and runs one blend update. Each PrepareFrame repeats that update: it picks the active or
 * last-ended input as pose A and the next upcoming one as pose B, sets the mixer weights and the
 * job's mode and weight, and retargets IK before pushing the job data. Destroying the playable
 * removes the scrub handler and disposes the pose behaviours and the blend job.
 */
using System;
using System.Collections.Generic;
using Aquifer.BelvoLio.Studio;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Aquifer.BelvoLio.Poser;
using System.Linq;
using RootMotion.FinalIK;
using static Aquifer.BelvoLio.Poser.IKTarget;
using Pose = Aquifer.BelvoLio.Poser.Pose;

namespace Aquifer.Flow.Playables
{
    public class BodyAnimationPlayable : AquiferTrackPlayable
    {
        /// <summary>
        /// One time-ranged entry on the body track; exactly one of Clip or Pose is set, depending
        /// on whether it came from a plain clip or from a smart animation pose.
        /// </summary>
        class BodyAnimationInput
        {
            public float StartTime;
            public float StopTime;
            public AnimationClip Clip;
            public Pose Pose;
        }

        /// <summary>
        /// The layer mixer gets a single input, and slot baseAnimationLayerIndex is where the blend
        /// playable connects.
        /// </summary>
        private static int allLayerMixerCount = 1;
        private static int baseAnimationLayerIndex = 0;

        /// <summary>
        /// Graph chain: each input's playable feeds baseAnimationMixer and poserBlendPlayable,
        /// baseAnimationMixer feeds the last blend slot, and the blend playable feeds
        /// allLayersMixer, which feeds the owner.
        /// </summary>
        AnimationLayerMixerPlayable allLayersMixer;
        PoserBlendJob poserBlendJob;
        AnimationScriptPlayable poserBlendPlayable;
        AnimationMixerPlayable baseAnimationMixer;

        Animator animator;
        Character currentCharacter;

        /// <summary>
        /// Source of the current time read by UpdatePoserBlend; it defaults to the timeline
        /// controller's GetTime when Initialize gets no accessor.
        /// </summary>
        Func<float> timeAccessorFunction;
        /// <summary>
        /// When non-null, it replaces the character's bodyTrackData as the input source returned by
        /// GetTrackData.
        /// </summary>
        List<FlowTrackData> trackDataOverride;
        List<BodyAnimationInput> bodyAnimationInputs;
        /// <summary>
        /// Indexed in step with bodyAnimationInputs and the mixer slots; entries whose add failed
        /// hold a null playable, which the IsValid check in UpdatePoserBlend skips.
        /// </summary>
        Playable[] animationPlayables;
        /// <summary>
        /// Kept only so OnPlayableDestroy can dispose each pose behaviour.
        /// </summary>
        List<ScriptPlayable<PosePlayable>> posePlayables;

        public override List<FlowTrackData> GetTrackData()
        {
            if (trackDataOverride != null)
                return trackDataOverride;

            return currentCharacter.bodyTrackData;
        }

        /// <summary>
        /// Wires a pose into slot index of both mixers: the pose playable's output 0 goes to the
        /// base mixer and its job playable's output 1 goes to the blend playable. A null pose logs
        /// an error and returns a null playable, leaving that slot unconnected.
        /// </summary>
        private Playable AddPose(PlayableGraph graph, int index, Pose pose)
        {
            if (pose == null)
            {
                Debug.LogError("Tried to add empty pose to body playable");
                return ScriptPlayable<PosePlayable>.Null;
            }

            var posePlayable = ScriptPlayable<PosePlayable>.Create(graph);
            var posePlayableBehaviour = posePlayable.GetBehaviour();
            posePlayableBehaviour.Initialize(graph, currentCharacter, animator, posePlayable, pose);

            graph.Connect(posePlayable, 0, baseAnimationMixer, index);

            // A second output is needed so output 1 can be routed into the blend playable.
            posePlayableBehaviour.PoseJobPlayable.SetOutputCount(2);
            graph.Connect(posePlayableBehaviour.PoseJobPlayable, 1, poserBlendPlayable, index);
            // Per-input blend slots start at zero; Initialize gives weight 1 only to the base
            // mixer slot at index Count.
            poserBlendPlayable.SetInputWeight(index, 0f);

            posePlayables.Add(posePlayable);

            return posePlayable;
        }

        /// <summary>
        /// Same two-way wiring as AddPose for a plain clip: output 0 to the base mixer, output 1 to
        /// the blend playable, both at slot index. A null clip logs and returns Playable.Null.
        /// </summary>
        private Playable AddRetroBodyAnimation(PlayableGraph graph, int index, AnimationClip clip)
        {
            if (clip == null)
            {
                Debug.LogError("animData.clip cannot be null if no Smart Animation is set");
                return Playable.Null;
            }

            var clipPlayable = AnimationClipPlayable.Create(graph, clip);
            clipPlayable.SetOutputCount(2);
            clipPlayable.SetDuration(clip.length);

            graph.Connect(clipPlayable, 0, baseAnimationMixer, index);
            graph.Connect(clipPlayable, 1, poserBlendPlayable, index);

            poserBlendPlayable.SetInputWeight(index, 0f);

            return clipPlayable;
        }

        /// <summary>
        /// PoserBlendJob is a struct job, so after the local copy changes it must be pushed back
        /// with SetJobData or the running playable keeps the old data.
        /// </summary>
        private void OnTimelineScrubbed()
        {
            poserBlendJob.OnTimelineScrubbed();
            poserBlendPlayable.SetJobData(poserBlendJob);
        }

        /// <summary>
        /// Turns a smart animation's per-pose offsets into absolute times within the track window.
        /// Example: window 10 to 20 and a pose with offsets (2, 5) gives an input from 12 to 15;
        /// Duration is set to 10 first.
        /// </summary>
        private void CollectSmartAnimInputs(SmartAnimation smartAnimation, float startTime, float stopTime)
        {
            smartAnimation.Duration = stopTime - startTime;

            foreach (var keyValue in smartAnimation.Poses)
            {
                bodyAnimationInputs.Add(new BodyAnimationInput
                {
                    Clip = null,
                    Pose = keyValue.Key,
                    StartTime = startTime + keyValue.Value.Item1,
                    StopTime = startTime + keyValue.Value.Item2
                });
            }
        }

        /// <summary>
        /// A smart animation takes precedence over a clip; data with neither adds no input.
        /// </summary>
        private void CollectBodyInputs(AnimationData animData, float startTime, float stopTime)
        {
            if (animData.smartAnimation != null)
            {
                CollectSmartAnimInputs(animData.smartAnimation, startTime, stopTime);
            }
            else if (animData.clip != null)
            {
                bodyAnimationInputs.Add(new BodyAnimationInput
                {
                    Clip = animData.clip,
                    Pose = null,
                    StartTime = startTime,
                    StopTime = stopTime
                });
            }
        }

        /// <summary>
        /// Collects inputs, builds the graph and runs the first blend update, so it must run before
        /// the graph evaluates; mixer and blend slot counts are fixed here from the input count.
        /// </summary>
        public void Initialize(Character character, int animLayer, Playable owner, PlayableGraph graph, Func<float> timeAccessor = null, List<FlowTrackData> trackDataOverride = null)
        {
            posePlayables = new List<ScriptPlayable<PosePlayable>>();

            if (timeAccessor == null)
            {
                timeAccessorFunction = Singleton<AquiferTimelineController>.Instance.GetTime;
            }
            else
            {
                timeAccessorFunction = timeAccessor;
            }

            // The Animator may sit on a child; a missing one only warns, and the null is still
            // passed to every pose behaviour.
            animator = character.GetComponentInChildren<Animator>();
            if (animator == null)
            {
                Debug.LogWarning($"Animator not found on character {character.name}");
            }

            currentCharacter = character;
            this.trackDataOverride = trackDataOverride;

            // Owner slot 0 is the only input and gets full weight; durations in this method are a
            // fixed 30.
            allLayersMixer = AnimationLayerMixerPlayable.Create(graph, allLayerMixerCount);
            owner.SetInputCount(1);
            owner.SetDuration(30);

            graph.Connect(allLayersMixer, 0, owner, 0);
            owner.SetInputWeight(0, 1);

            if (animator != null)
            {
                // Root transform is reset only when an animator exists.
                animator.rootPosition = Vector3.zero;
                animator.rootRotation = Quaternion.identity;
            }

            var bodyData = GetTrackData();
            bodyAnimationInputs = new List<BodyAnimationInput>();
            if (bodyData != null && bodyData.Count > 0)
            {
                for (int i = 0; i < bodyData.Count; i++)
                {
                    // Track entries whose object is not AnimationData are skipped.
                    var animData = bodyData[i].obj as AnimationData;
                    if (animData == null) continue;

                    CollectBodyInputs(animData, bodyData[i].startTime, bodyData[i].stopTime);
                }
            }

            if (bodyAnimationInputs.Count == 0) // if there are no valid inputs, use default
            {
                if (character.DefaultAnim != null)
                {
                    // The fallback covers the whole timeline, from 0 to TimelineLength.
                    CollectBodyInputs(character.DefaultAnim, 0, Singleton<AquiferTimelineController>.Instance.TimelineLength);
                }
                else
                {
                    CollectSmartAnimInputs(Singleton<PoserManager>.Instance.Config.DefaultSmartAnimation, 0, Singleton<AquiferTimelineController>.Instance.TimelineLength);
                }
            }

            poserBlendJob = new PoserBlendJob();
            poserBlendJob.Initialize(currentCharacter);
            // One blend slot per input plus one final slot, index Count, for the base mixer.
            poserBlendPlayable = AnimationScriptPlayable.Create(graph, poserBlendJob, bodyAnimationInputs.Count + 1);
            allLayersMixer.SetDuration(30);

            graph.Connect(poserBlendPlayable, 0, allLayersMixer, baseAnimationLayerIndex);
            allLayersMixer.SetInputWeight(baseAnimationLayerIndex, 1f);

            // Create the base animation playables
            baseAnimationMixer = AnimationMixerPlayable.Create(graph, bodyAnimationInputs.Count);
            poserBlendPlayable.SetDuration(30);

            // The base mixer output is the only blend input with weight 1 here.
            graph.Connect(baseAnimationMixer, 0, poserBlendPlayable, bodyAnimationInputs.Count);
            poserBlendPlayable.SetInputWeight(bodyAnimationInputs.Count, 1);

            animationPlayables = new Playable[bodyAnimationInputs.Count + 1];

            // Using i for the mixer slot, blend slot and array entry keeps them aligned with
            // bodyAnimationInputs, which UpdatePoserBlend relies on when it weights slots by
            // index.
            for (int i = 0; i < bodyAnimationInputs.Count; i++)
            {
                if (bodyAnimationInputs[i].Pose != null)
                {
                    animationPlayables[i] = AddPose(graph, i, bodyAnimationInputs[i].Pose);
                }
                else
                {
                    animationPlayables[i] = AddRetroBodyAnimation(graph, i, bodyAnimationInputs[i].Clip);
                }
            }

            // The initialize flag makes the job copy its last-frame values before the first
            // SetJobData.
            UpdatePoserBlend(true);

            // Removed again in OnPlayableDestroy.
            AquiferTimelineController.TimelineScrubbed += OnTimelineScrubbed;
        }

        /// <summary>
        /// Clears every base mixer slot so UpdatePoserBlend can then set weights on just the one or
        /// two chosen inputs.
        /// </summary>
        private void SetAllBlendsToZero()
        {
            for (int i = 0; i < bodyAnimationInputs.Count; i++)
            {
                baseAnimationMixer.SetInputWeight(i, 0);
            }
        }

        /// <summary>
        /// For each runtime IK group, finds the subpose part matching the group and reads the IK
        /// targets of pose A and pose B for that part. A target that lists solve groups not
        /// including this group is dropped and its getters cleared. The remaining cases set goal
        /// weight, rotation compensation and a position getter per chain, then one solve is queued.
        /// </summary>
        public void SetIKTargetsAndWeights(ref PoserBlendJob poserBlendData)
        {
            if (currentCharacter.RuntimeIK == null)
                return;

            foreach (var ikGroup in currentCharacter.RuntimeIK)
            {
                for (int i = 0; i < Singleton<EnumeratedStringManager>.Instance.GetOptionCountForCategory("SubposeParts"); i++)
                {
                    // The loop only locates the index equal to the group's SubposePart; other part
                    // indices are skipped.
                    if (ikGroup.Key.SubposePart != i) continue;

                    IKTarget subposeATarget = poserBlendData.PoseA?.GetSubposeForPart(i)?.IK;
                    IKTarget subposeBTarget = poserBlendData.PoseB?.GetSubposeForPart(i)?.IK;

                    if(subposeATarget?.SolveGroups != null && !subposeATarget.SolveGroups.Any(x => x.SolveGroup == ikGroup.Key.SolveGroup))
                    {
                        foreach (var ikChain in ikGroup.Value.IKSolvers)
                        {
                            ikGroup.Value.SetIKTargetPositionGetter(ikChain.Key, null);
                        }
                        subposeATarget = null;
                    }
                    if (subposeBTarget?.SolveGroups != null && !subposeBTarget.SolveGroups.Any(x => x.SolveGroup == ikGroup.Key.SolveGroup))
                    {
                        foreach (var ikChain in ikGroup.Value.IKSolvers)
                        {
                            ikGroup.Value.SetIKTargetPositionGetter(ikChain.Key, null);
                        }
                        subposeBTarget = null;
                    }

                    if (subposeATarget != null)
                    {
                        if(subposeBTarget != null)
                        {
                            var ikGroupDataA = subposeATarget.FindSolveGroupData(ikGroup.Key);
                            var ikGroupDataB = subposeBTarget.FindSolveGroupData(ikGroup.Key);

                            if(subposeATarget != subposeBTarget)
                            {
                                // Fades IK out toward the midpoint and back in: Weight 0 gives 1,
                                // 0.5 gives 0, 1 gives 1.
                                ikGroup.Value.SetGoalWeight(2f * Mathf.Abs(poserBlendData.Weight - .5f));

                                if (ikGroupDataA != null && ikGroupDataA.ShouldCompensateRotation)
                                {
                                    if (ikGroupDataB != null && ikGroupDataB.ShouldCompensateRotation)
                                        ikGroup.Value.RotationCompensation = 2f * Mathf.Abs(poserBlendData.Weight - .5f);
                                    else
                                        ikGroup.Value.RotationCompensation = Mathf.Clamp01(2f * (.5f - poserBlendData.Weight));
                                        
                                }
                                else if(ikGroupDataB != null && ikGroupDataB.ShouldCompensateRotation)
                                {
                                    // Only B compensates: 0 up to Weight 0.5, rising to 1 at
                                    // Weight 1.
                                    ikGroup.Value.RotationCompensation = Mathf.Clamp01(2f * (poserBlendData.Weight - .5f));
                                }
                                else
                                {
                                    ikGroup.Value.RotationCompensation = 0f;
                                }
                            }
                            else
                            {
                                // Both poses share one target object, so IK stays fully on with no
                                // fade.
                                ikGroup.Value.SetGoalWeight(1f);
                                ikGroup.Value.RotationCompensation = (ikGroupDataA != null && ikGroupDataA.ShouldCompensateRotation) ? 1f : 0f;
                            }

                            foreach (var ikChain in ikGroup.Value.IKSolvers)
                            {
                                // The weight is copied into a local so each getter keeps the value
                                // from this update.
                                float blendWeight = poserBlendData.Weight;
                                ikGroup.Value.SetIKTargetPositionGetter(ikChain.Key, () =>
                                {
                                    (Vector3 posA, Vector3 normA) = subposeATarget.GetPositionAndNormal(ikGroup.Key, ikChain.Key, currentCharacter);
                                    (Vector3 posB, Vector3 normB) = subposeBTarget.GetPositionAndNormal(ikGroup.Key, ikChain.Key, currentCharacter);
                                    
                                    // Normals are slerped and positions lerped with the same
                                    // weight, so Weight 0 gives pose A's target and 1 gives pose
                                    // B's.
                                    Vector3 lerpedNormal = Vector3.Slerp(normA, normB, blendWeight);

                                    return (Vector3.Lerp(posA, posB, blendWeight), lerpedNormal);
                                });
                            }
                        }
                        else
                        {
                            var ikGroupData = subposeATarget.FindSolveGroupData(ikGroup.Key);

                            // No upcoming pose means A holds full weight; otherwise A's IK fades
                            // out as Weight rises toward B.
                            if (poserBlendData.PoseBIndex < 0)
                            {
                                ikGroup.Value.SetGoalWeight(1f);
                                ikGroup.Value.RotationCompensation = (ikGroupData != null && ikGroupData.ShouldCompensateRotation) ? 1f : 0f;
                            }
                            else
                            {
                                ikGroup.Value.SetGoalWeight(1f - poserBlendData.Weight);
                                ikGroup.Value.RotationCompensation = (ikGroupData != null && ikGroupData.ShouldCompensateRotation) ? 1f - poserBlendData.Weight : 0f;
                            }

                            foreach (var ikChain in ikGroup.Value.IKSolvers)
                            {
                                ikGroup.Value.SetIKTargetPositionGetter(ikChain.Key, () =>
                                {
                                    return subposeATarget.GetPositionAndNormal(ikGroup.Key, ikChain.Key, currentCharacter);
                                });
                                
                            }
                        }
                        
                    }
                    else if (subposeBTarget != null)
                    {
                        // Only B has a target, so its IK fades in with Weight.
                        ikGroup.Value.SetGoalWeight(poserBlendData.Weight);

                        var ikGroupData = subposeBTarget.FindSolveGroupData(ikGroup.Key);
                        ikGroup.Value.RotationCompensation = (ikGroupData != null && ikGroupData.ShouldCompensateRotation) ? poserBlendData.Weight : 0f;

                        foreach (var ikChain in ikGroup.Value.IKSolvers)
                        {
                            ikGroup.Value.SetIKTargetPositionGetter(ikChain.Key, () =>
                            {
                                return subposeBTarget.GetPositionAndNormal(ikGroup.Key, ikChain.Key, currentCharacter);
                            });
                        }
                    }
                    else
                    {
                        // Neither pose has a target for this group, so getters are cleared and
                        // weights zeroed.
                        foreach (var ikChain in ikGroup.Value.IKSolvers)
                        {
                            ikGroup.Value.SetIKTargetPositionGetter(ikChain.Key, null);
                        }

                        ikGroup.Value.SetGoalWeight(0f);
                        ikGroup.Value.RotationCompensation = 0f;
                    }
                }
            }

            // Queued once after all groups are updated.
            currentCharacter.QueueIKSolve();
        }

        /// <summary>
        /// Chooses pose A and pose B for the current time, advances each input's playable, sets
        /// base mixer weights and the job's mode and weight, updates IK and pushes the job data.
        /// </summary>
        void UpdatePoserBlend(bool initialize = false)
        {
            curTime = timeAccessorFunction();

            poserBlendJob.PoseAIndex = -1;
            poserBlendJob.PoseA = null;
            double poseAStartTime = double.MinValue;
            double poseAEndTime = double.MaxValue;
            float poseAWeight = 0;

            poserBlendJob.PoseBIndex = -1;
            poserBlendJob.PoseB = null;
            double poseBStartTime = double.MinValue;

            bool isPlayingPoseA;
            bool isPlayingPoseB;
            float inputWeight;

            for(int i = 0; i < bodyAnimationInputs.Count;  i++)
            {
                var input = bodyAnimationInputs[i];
                float inputStartTime = curTime - input.StartTime;
                float singleClipDuration = input.StopTime - input.StartTime;

                // An input at or past its start is a candidate for pose A.
                if (curTime >= input.StartTime) //current time is after the clip started
                {
                    double inputStopTime = curTime - input.StopTime;

                    // An input covering the current time wins outright: B is cleared and the loop
                    // stops, so later inputs are not examined.
                    if (curTime < input.StopTime) //clip is currently playing
                    {
                        poserBlendJob.PoseAIndex = i;
                        if (input.Pose != null)
                        {
                            poserBlendJob.PoseA = input.Pose;
                        }
                        else
                        {
                            poserBlendJob.PoseA = null;
                        }
                        poseAStartTime = inputStartTime;
                        poseAEndTime = inputStopTime;

                        // Equals progress through the input: start 10, stop 14, time 11 gives 1 -
                        // 3/4 = 0.25.
                        poseAWeight = 1 - (float)(-poseAEndTime / singleClipDuration);

                        poserBlendJob.PoseBIndex = -1;
                        poserBlendJob.PoseB = null;
                        poseBStartTime = 0;
                        break;
                    }
                    else if (inputStopTime < poseAEndTime) //keep track of the clip whose end time is closest to the current time
                    {
                        poserBlendJob.PoseAIndex = i;
                        if (input.Pose != null)
                        {
                            poserBlendJob.PoseA = input.Pose;
                        }
                        else
                        {
                            poserBlendJob.PoseA = null;
                        }
                        poseAStartTime = inputStartTime;
                        poseAEndTime = inputStopTime;

                        poseAWeight = 1;
                    }
                }
                else //current time is before the clip started
                {
                    // Negative for a future input; the value closest to zero marks the soonest
                    // start, starting from MinValue.
                    double inputStartTimeDiff = curTime - input.StartTime;

                    if (inputStartTimeDiff > poseBStartTime) //keep track of the clip whose time is closest to its start time
                    {
                        poserBlendJob.PoseBIndex = i;
                        if (input.Pose != null)
                        {
                            poserBlendJob.PoseB = input.Pose;
                        }
                        else
                        {
                            poserBlendJob.PoseB = null;
                        }
                        poseBStartTime = inputStartTimeDiff;
                    }
                }
            }

            for (int i = 0; i < bodyAnimationInputs.Count; i++)
            {
                var input = bodyAnimationInputs[i];
                // Clip time is held inside the input window: start 10, stop 14 gives 0 at time 5
                // and 3.99 at time 20.
                float singleClipTime = Mathf.Clamp(curTime - input.StartTime, 0, input.StopTime - input.StartTime - .01f);
                if (animationPlayables[i].IsValid())
                    animationPlayables[i].SetTime(singleClipTime);
            }

            isPlayingPoseA = poserBlendJob.PoseAIndex >= 0;
            isPlayingPoseB = poserBlendJob.PoseBIndex >= 0;
            // In a gap, this is A's share: A stopped at 10 and B starts at 14, so at time 11 it is
            // -3 / (-3 - 1) = 0.75, falling from 1 at 10 to 0 at 14.
            inputWeight = (float)poseBStartTime / ((float)poseBStartTime - (float)poseAEndTime);

            // An optional curve reshapes that share before use.
            if(currentCharacter?.PoserConfig?.InterpolationCurve != null)
                inputWeight = currentCharacter.PoserConfig.InterpolationCurve.Evaluate(inputWeight);

            SetAllBlendsToZero();

            if (isPlayingPoseA)
            {
                if (isPlayingPoseB)
                {
                    // A gets the remaining share in the mixer and the job weight is B's share,
                    // matching the IK lerp from A to B.
                    poserBlendJob.Mode = PoserBlendJob.ClipMode.BetweenClips;
                    poserBlendJob.Weight = 1 - inputWeight;

                    baseAnimationMixer.SetInputWeight(poserBlendJob.PoseAIndex, inputWeight);
                    baseAnimationMixer.SetInputWeight(poserBlendJob.PoseBIndex, 1 - inputWeight);
                }
                else
                {
                    // A is playing, or ended with nothing upcoming; weight is its progress, or 1
                    // once it has ended.
                    poserBlendJob.Mode = PoserBlendJob.ClipMode.InClip;
                    poserBlendJob.TimeSinceLastEvent = (float)poseAStartTime;
                    poserBlendJob.Weight = poseAWeight;

                    baseAnimationMixer.SetInputWeight(poserBlendJob.PoseAIndex, 1);
                }
            }
            else if(isPlayingPoseB)
            {
                // Nothing has started yet, so the first upcoming input plays at full weight.
                poserBlendJob.Mode = PoserBlendJob.ClipMode.BeforeFirstClip;
                poserBlendJob.Weight = 1;

                baseAnimationMixer.SetInputWeight(poserBlendJob.PoseBIndex, 1);
            }
            else
            {
                // Reached only with no inputs, since each input either has started and can become
                // A or has not and can become B.
                poserBlendJob.Mode = PoserBlendJob.ClipMode.NoClips;
                poserBlendJob.Weight = 1;
            }

            // IK reads the mode-independent weight and indices just set on the job.
            SetIKTargetsAndWeights(ref poserBlendJob);

            if (initialize)
            {
                poserBlendJob.CopyLastFrameValues(true);
            }

            // Pushes the updated struct copy to the script playable.
            poserBlendPlayable.SetJobData(poserBlendJob);
        }

        /// <summary>
        /// Runs the blend update each frame before the graph evaluates.
        /// </summary>
        public override void PrepareFrame(Playable playable, FrameData info)
        {
            UpdatePoserBlend();
        }

        public override void OnPlayableDestroy(Playable playable)
        {
            // Unsubscribed first, so it happens even when no inputs were built.
            AquiferTimelineController.TimelineScrubbed -= OnTimelineScrubbed;

            // posePlayables is assigned at the start of Initialize, so null here means Initialize
            // never ran and there is no job to dispose.
            if (posePlayables == null)
                return;

            foreach (var posePlayable in posePlayables)
            {
                var posePlayableBehaviour = posePlayable.GetBehaviour();
                posePlayableBehaviour.Dispose();
            }
            
            poserBlendJob.Dispose();
        }
    }
}
