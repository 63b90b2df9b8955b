/*
 * Describes a timed animation as a tree of spans: Container spans hold ordered children,
 * PoseSource spans supply a Pose, and Blend spans are gaps between neighbours that take time but
 * produce no pose. Resolve walks the tree, splitting a container's duration across its children by
 * their base and minimum durations and scale weights. It records a start and end time for every
 * span and for a fresh copy of each posed span. A container can repeat its children to reach a
 * pose count read from the parent SmartAnimation's blackboard, directly or derived from a rate,
 * and CalculatePoseBlackboardCounts writes that count or rate back from the tree's own layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    [Serializable]
    public class SmartAnimationDataSpan
    {

        /// <summary>
        /// No switch here handles Unknown: Resolve only records its timing, and the duration
        /// getters return its own fields.
        /// </summary>
        public enum DataMode {
            Blend,
            Container,
            PoseSource,
            Unknown
        }

        public DataMode Mode;

        // Duration
        public float BaseDuration = -1;
        [Tooltip("When deviating from the Base Duration, how much of the deviation should be applied to this span? 0 will not scale, unless all are 0, in which case it will treat them all as even amounts of scaling")]
        public float DurationScaleWeight;
        /// <summary>
        /// As with BaseDuration, -1 means unset and a Container ignores both, summing its children
        /// instead; an unset minimum on a span with positive scale weight is reported as 0.1.
        /// </summary>
        public float MinimumDuration = -1;

        /// <summary>
        /// Used only in Container mode; the duration getters treat null as zero, but Resolve needs
        /// a non-empty list for a container.
        /// </summary>
        public List<SmartAnimationDataSpan> Children;
        public Pose Pose;
        public SubposeKeyMapping[] SubposeOverrideKeys;

        public BlackboardKey PoseCountKey; // NOTE: PoseCountKey and PoseRateKey are checked in an if, if both were set the Count would be used.
        public BlackboardKey PoseRateKey;

        // Used in conjuction with Mode=Container, will return a poseCount that will overwrite any actual PoseCountKey
        public int LoopCountFactor;
        /// <summary>
        /// Clears children, overrides, durations and keys; Mode, Pose, DurationScaleWeight and
        /// LoopCountFactor keep their values.
        /// </summary>
        public void Reset() {
            Children = null;
            SubposeOverrideKeys = null;
            BaseDuration = -1;
            MinimumDuration = -1;
            PoseCountKey = BlackboardKey.Empty;
            PoseRateKey = BlackboardKey.Empty;
        }


        /// <summary>
        /// Returns -1 when there is no blackboard or neither key is on it. A rate gives
        /// floor(duration * rate) + 1 poses, counting both ends: 2 s at 1.5 per second gives 4.
        /// </summary>
        private int GetPoseCount(float duration, SmartAnimation parentSmartAnim = null) {
            int poseCount = -1;
            if (parentSmartAnim?.Blackboard != null) {
                if (PoseCountKey != null && parentSmartAnim.Blackboard.HasKey(PoseCountKey)) {
                    poseCount = Mathf.FloorToInt(parentSmartAnim.Blackboard.Get<float>(PoseCountKey));
                }
                else if (PoseRateKey != null && parentSmartAnim.Blackboard.HasKey(PoseRateKey)) {
                    float rate = parentSmartAnim.Blackboard.Get<float>(PoseRateKey);

                    poseCount = Mathf.FloorToInt(duration * rate) + 1;
                }
            }

            return poseCount;
        }

        /// <summary>
        /// A container sums its children but drops a trailing run of Blend children, since the
        /// counter resets at each non-Blend child: Pose 1, Blend 0.5, Pose 1, Blend 0.5 gives 3 -
        /// 0.5 = 2.5.
        /// </summary>
        public float GetBaseDuration(SmartAnimation parentSmartAnim = null) {
            if (Mode == DataMode.Container) {
                if (Children == null) return 0;

                float totalChildrensDuration = 0;
                float adjacentBlendDurations = 0;
                foreach (SmartAnimationDataSpan child in Children) {
                    totalChildrensDuration += child.GetBaseDuration(parentSmartAnim);
                    if (child.Mode == DataMode.Blend) {
                        adjacentBlendDurations += child.GetBaseDuration(parentSmartAnim);
                    }
                    else {
                        adjacentBlendDurations = 0;
                    }
                }

                return (totalChildrensDuration - adjacentBlendDurations);
            }

            return BaseDuration;
        }

        /// <summary>
        /// Follows the trailing-Blend rule of GetBaseDuration, with negative child minima counted
        /// as 0. A leaf with positive weight and no minimum reports 0.1 so it is never squeezed to
        /// zero; a leaf with no weight returns MinimumDuration as is, possibly -1.
        /// </summary>
        public float GetMinimumDuration(SmartAnimation parentSmartAnim = null) {
            if (Mode == DataMode.Container) {
                if (Children == null) return 0;

                float totalChildrensDuration = 0;
                float adjacentBlendDurations = 0;
                foreach (SmartAnimationDataSpan child in Children) {
                    totalChildrensDuration += Mathf.Max(child.GetMinimumDuration(parentSmartAnim), 0);
                    if (child.Mode == DataMode.Blend) {
                        adjacentBlendDurations += Mathf.Max(child.GetMinimumDuration(parentSmartAnim), 0);
                    }
                    else {
                        adjacentBlendDurations = 0;
                    }
                }

                return (totalChildrensDuration - adjacentBlendDurations);
            }

            if (DurationScaleWeight > 0) {
                if (MinimumDuration >= 0) return MinimumDuration;
                return 0.1f;
            }

            return MinimumDuration;
        }

        /// <summary>
        /// Writes the value GetPoseCount would read back for this layout. The count is the sum of
        /// LoopCountFactor or, when none is positive, the number of non-Blend children. The rate is
        /// (count - 1) / duration: 3 poses over 2.5 s gives 0.8, and GetPoseCount(2.5) then gives
        /// floor(2.0) + 1 = 3. Only Container mode writes anything.
        /// </summary>
        public void CalculatePoseBlackboardCounts(SmartAnimation parentSmartAnim) {
            switch (Mode) {
                case DataMode.Blend:
                case DataMode.PoseSource:
                    break;
                case DataMode.Container:
                    int loopCount = 0;
                    float totalDuration = 0;
                    float adjacentBlendDurations = 0;
                    if (Children != null) {
                        foreach (SmartAnimationDataSpan child in Children) {
                            totalDuration += child.GetBaseDuration(parentSmartAnim);
                            if (child.Mode == DataMode.Blend) {
                                adjacentBlendDurations += child.GetBaseDuration(parentSmartAnim);
                            }
                            else {
                                adjacentBlendDurations = 0;
                            }

                            loopCount += child.LoopCountFactor;
                        }

                        totalDuration -= adjacentBlendDurations;
                        if (!Children.Any(x => x.LoopCountFactor > 0)) {
                            loopCount = Children.Count(x => x.Mode != DataMode.Blend);
                        }
                    }

                    if (parentSmartAnim?.Blackboard != null) {

                        if (PoseCountKey != null && parentSmartAnim.Blackboard.HasKey(PoseCountKey)) {
                            parentSmartAnim.Blackboard.Set<float>(PoseCountKey, loopCount);
                        }
                        else if (PoseRateKey != null && parentSmartAnim.Blackboard.HasKey(PoseRateKey)) {
                            float newRate = (loopCount - 1) / totalDuration;
                            parentSmartAnim.Blackboard.Set<float>(PoseRateKey, newRate);

                            
                            
                            // check to see if our bounds are acceptable.  If they are off by more than 
                            //   the magintude of double or half, they should be set closer to that.
                            parentSmartAnim.Blackboard.GetMinAndMax<float>(PoseRateKey, out float rateMin, out float rateMax);
                            // With newRate 0.8, a minimum above 0.8 becomes 0.4 and a maximum
                            // below 0.8 becomes 1.6; at newRate 4 a minimum of 5 becomes 1.
                            if (rateMin < -1E+15 || rateMin > newRate) {
                                parentSmartAnim.Blackboard.SetMin<float>(PoseRateKey, Mathf.Min(1, newRate*0.5f));  //set min to accept 1, or half of the new rate (whichever is less)
                            }

                            if (rateMax < -1E+15 || rateMax < newRate) {
                                parentSmartAnim.Blackboard.SetMax<float>(PoseRateKey, newRate*2);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Fills spanTimings with every visited span and poses with a cloned Pose per PoseSource
        /// visit, each with absolute start and end. TryAdd keeps the first window when a looping
        /// container visits the same child object again, while poses gains an entry on every visit.
        /// </summary>
        public void Resolve(
            ref Dictionary<SmartAnimationDataSpan, (float min, float max)> spanTimings, 
            ref Dictionary<Pose, (float min, float max)> poses, 
            SmartAnimation parentSmartAnim, 
            float duration,
            bool backfillBlackboard = true,
            float startTime = 0, 
            bool isCompound = false){
            
            spanTimings.TryAdd(this, (startTime, startTime + duration));

            switch (Mode) {
                // We're almost done
                case DataMode.Blend:
                    // A Blend only claims its window; the next sibling starts after it, leaving a
                    // gap between pose entries.
                    return;

    
                case DataMode.Container:
                    float currentStartTime = startTime;
                    float currentTotalDurationScaleWeight = 0;


                    var shouldLoop = Children.Any(x => x.LoopCountFactor>0);
                    
                    
                    int poseCount = GetPoseCount(duration, parentSmartAnim);
                    
                    // this will collect all of the spans we actually want to process
                    List<SmartAnimationDataSpan> spansToResolve = new List<SmartAnimationDataSpan>();

                    // If we have no count (poseCount<0), we just want to pre-process all of the spans
                    if (poseCount < 0) {
                        for (int i = 0; i < Children.Count; i++) {
                            spansToResolve.Add(Children[i]);
                        }
                    }
                    // Otherwise, we want to loop over the poses again and again until we fill up our count.
                    else {
                        int t = 0;
                        // Cycles through the children until the count is met, counting
                        // LoopCountFactor per child when any is positive, otherwise one per
                        // non-Blend child. Children [A, Blend B] with a count of 3 give A, B, A,
                        // B, A; with A's factor 2 they give A, B, A.
                        for (int i = 0; t < poseCount; i++) {
                            spansToResolve.Add(Children[i % Children.Count]);
                            
                            if (shouldLoop) {  //we have looping factors
                                t += Children[i % Children.Count].LoopCountFactor;
                                
                            }
                            else {
                                if (Children[i % Children.Count].Mode != DataMode.Blend) {
                                    t += 1;
                                }
                            }
                        }
                    }

                    // if the last in our list is "Blend", trim it off since we can't "see" it
                    while (spansToResolve.Count > 0 && spansToResolve[spansToResolve.Count - 1].Mode == DataMode.Blend) {
                        // Trimming before the sums below keeps a trailing Blend from taking any of
                        // the duration.
                        spansToResolve.RemoveAt(spansToResolve.Count - 1);
                    }


                    foreach (var child in spansToResolve) {
                        // Summed over the expanded list, so a repeated child's weight counts once
                        // per repetition.
                        currentTotalDurationScaleWeight += child.DurationScaleWeight;
                    }

                    // First, get the total minimum duration required for all of the spans
                    float totalMinimumDuration = 0;
                    foreach (var child in spansToResolve) {
                        totalMinimumDuration += Mathf.Max(child.GetMinimumDuration(parentSmartAnim), 0);
                    }

                    // If the minimum duration requirement is greater than the available space
                    //   we'll need to scale it back up.
                    float scaleFactor = 1;
                    bool scaleUp = false;
                    if (totalMinimumDuration > duration) {
                        // When minima don't fit, each child gets its minimum times duration /
                        // total: minima 1 and 3 in 2 s give 0.5 and 1.5.
                        scaleFactor = duration / totalMinimumDuration;
                        scaleUp = true;
                    }

                    float deviationFromDefault = duration;
                    foreach (var child in spansToResolve) {
                        // Unlike GetBaseDuration, every Blend base is subtracted here; a negative
                        // remainder shrinks children below their base durations.
                        deviationFromDefault -= child.GetBaseDuration(parentSmartAnim);
                    }

                    foreach (var child in spansToResolve) {
                        float duration2 = 0;

                        if (scaleUp) {
                            duration2 = Mathf.Max(child.GetMinimumDuration(parentSmartAnim), 0) * scaleFactor;
                        }
                        else {
                            //Since we have room, we'll use our base duration
                            duration2 = child.GetBaseDuration(parentSmartAnim);
                            
                            
                            
                            // Split the deviationFromDefault into the scaling field field.
                            if (currentTotalDurationScaleWeight > 0) { //we have weights set, so use them
                                // Bases 1 and 1 with weights 1 and 3 in 4 s leave a deviation of
                                // 2, giving 1.5 and 2.5; a result below 0 is clamped to 0.
                                duration2 += (child.DurationScaleWeight / currentTotalDurationScaleWeight) * deviationFromDefault;
                                // sanitize for negative numbers
                                duration2 = Mathf.Max(duration2, 0);
                            }
                            else { //We dont have weights, so split evenly
                                // Without weights each child takes an equal share: bases 1 and 1
                                // in 4 s give 2 each.
                                duration2 += (1f / spansToResolve.Count) * deviationFromDefault;
                            }
                        }


                        // Children are placed back to back from this span's start, and every
                        // descendant is resolved as compound.
                        child.Resolve(
                            ref spanTimings,
                            ref poses,
                            parentSmartAnim, 
                            duration2,
                            backfillBlackboard,
                            currentStartTime,
                            true);
                        
                        currentStartTime += duration2;
                    }


                    break;


                case DataMode.PoseSource:
                    if (Pose == null) return;
                    // Instantiate clones the Pose asset, so the subpose replacements and compound
                    // flag change only this copy.
                    Pose pose = UnityEngine.Object.Instantiate(Pose);
                    pose.IsCompoundSmartAnimPose = isCompound;
                    if (SubposeOverrideKeys != null) {
                        // NOTE: this is sending data back up to the Parent Blackboard

                        if (backfillBlackboard) {
                            // First, get the current Subpose and put it in the value if nothing is specified
                            foreach (var subposeKeyMapping in SubposeOverrideKeys) {
                                // only assume if there is a key for this subpose.
                                if (!subposeKeyMapping.Key.Equals(BlackboardKey.Empty)) {
                                    // For each non-empty key that is on the blackboard but holds
                                    // null, the clone's own subpose for that part is written
                                    // there, so the replacement pass below restores it. This and
                                    // the next loop need parentSmartAnim with a Blackboard.
                                    Subpose subposeToBackfill = pose.Subposes.GetSubposeForPart(subposeKeyMapping.SubposePart);
                                    if(subposeToBackfill == null) continue;

                                    if (parentSmartAnim.Blackboard.HasKey(subposeKeyMapping.Key) && 
                                        parentSmartAnim.Blackboard.GetObject<Subpose>(subposeKeyMapping.Key) == null) {
                                        parentSmartAnim.Blackboard.SetObject(subposeKeyMapping.Key, subposeToBackfill);
                                    }
                                }
                            }
                        }

                        // Next, replace all of the subposes in the pose with the subposes specified
                        foreach (var subposeKeyMapping in SubposeOverrideKeys) {

                            // Each mapping whose key holds a subpose replaces the clone's subpose
                            // for that part; keys holding null leave it unchanged.
                            Subpose subpose = parentSmartAnim.Blackboard.GetObject<Subpose>(subposeKeyMapping.Key);
                            if (subpose == null) continue;
                            pose.Subposes.ReplaceSubposeByPart(subpose);
                        }
                    }



                    // Keyed by the new clone, so each visit adds its own entry with this span's
                    // window.
                    poses.Add(pose, (startTime,startTime+duration));

                    break;
            }




        }
    }
}
