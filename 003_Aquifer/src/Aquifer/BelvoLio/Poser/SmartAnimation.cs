/*
 * A smart animation asset describes timing as a tree of SmartAnimationDataSpan objects rooted at
 * Span, and resolves it for the current Duration into start and end times per span and per Pose.
 * Results are cached and rebuilt lazily. Changing Duration or the blackboard marks the cache
 * dirty, and the next read of Poses or GetSpanBeginAndEnd calls Resolve. Resolve also migrates the
 * hidden Pose and SubposeOverrideKeys fields into the span when the span has no usable data.
 */
using System.Collections.Generic;
using System.Linq;
using Aquifer.BelvoLio.Poser;
using Aquifer.BelvoLio.Util;
using JetBrains.Annotations;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    [System.Serializable]
    public class SubposeKeyMapping
    {
        [EnumeratedString(Category = "SubposeParts")]
        public int SubposePart;
        public BlackboardKey Key;
    }

    public class SmartAnimation : ScriptableObject
    {
        public const float DefaultSmartAnimationMinimumPoseDuration = 0.1f;

        /// <summary>
        /// Always the constant 0.1, whatever the asset holds.
        /// </summary>
        public float MinimumPoseDuration => DefaultSmartAnimationMinimumPoseDuration;

        //DEPRECATED CONTRACT, USE THE 'SPAN' FIELD INSTEAD
        [Tooltip("Deprecated and will be removed at earliest convenience, use the 'Span' field instead")]
        [HideInInspector] public Pose Pose;
        [Tooltip("Deprecated and will be removed at earliest convenience, use the 'Span' field instead")]
        [HideInInspector] public BlackboardKey[] SubposeOverrideKeys;
        
        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable means blackboard edits mark the cache
        /// dirty only while the asset is enabled; OnDisable also destroys the resolved poses.
        /// </summary>
        public void OnEnable()
        {
            if (Blackboard != null)
            {
                Blackboard.OnChanged += BlackboardChanged;
            }
        }

        public void OnDisable()
        {
            if (Blackboard != null)
            {
                Blackboard.OnChanged -= BlackboardChanged;
            }
            Cleanup();
        }

        private void BlackboardChanged()
        {
            isDirty = true;
        }

        /// <summary>
        /// Requires Blackboard to be set; a null Blackboard makes Any throw.
        /// </summary>
        public bool HasBlackboardEntries()
        {
            return Blackboard.Any();
        }

        public PoserBlackboard Blackboard;

        public SmartAnimationDataSpan Span;
        
        private float duration;
        private bool isDirty = true;

        private Dictionary<SmartAnimationDataSpan, (float start, float end)> spanTimings;
        private Dictionary<Pose, (float start, float end)> poses;

        /// <summary>
        /// Every Pose key from the last resolve is destroyed immediately; the dictionary itself is
        /// kept until Resolve replaces it.
        /// </summary>
        private void Cleanup()
        {
            if (poses != null)
            {
                foreach (var pose in poses.Keys)
                {
                    DestroyImmediate(pose);
                }
            }
        }
        
        public void Resolve(bool backfillBlackboard = true)
        {
            Cleanup();
            
            // Migration runs when the mode is Unknown, or when the span has neither a Pose nor any
            // children.
            if (Span.Mode == SmartAnimationDataSpan.DataMode.Unknown ||
                ((Span.Pose == null && (Span.Children == null || Span.Children.Count == 0))))
            {
                Span.Mode = SmartAnimationDataSpan.DataMode.PoseSource;

                int subposeOverrideKeyCount = 0;
                if (SubposeOverrideKeys != null)
                {
                    subposeOverrideKeyCount = SubposeOverrideKeys.Length;
                }
                Span.SubposeOverrideKeys = new SubposeKeyMapping[subposeOverrideKeyCount];
                // Array position becomes the part id: with three old keys, parts 0, 1 and 2 map to
                // keys 0, 1 and 2.
                for (int i = 0; i < subposeOverrideKeyCount; i++)
                {
                    Span.SubposeOverrideKeys[i] = new SubposeKeyMapping{SubposePart = i, Key = SubposeOverrideKeys[i]};
                }

                Span.Pose = Pose;
                Span.BaseDuration = 1.0f;
                Span.MinimumDuration = 0.2f;
            }

            // Both maps are rebuilt from empty and filled by the span tree for the current
            // duration; clearing isDirty afterwards lets later reads reuse them.
            spanTimings = new Dictionary<SmartAnimationDataSpan, (float, float)>();
            poses = new Dictionary<Pose, (float, float)>();
            Span.Resolve(ref spanTimings, ref poses, this, duration, backfillBlackboard);
            isDirty = false;
        }

        public bool GetSpanBeginAndEnd(SmartAnimationDataSpan targetSpan, out float startTime, out float endTime)
        {
            if (isDirty)
            {
                Resolve();
            }
            
            // Spans are compared with == in a linear scan; when none matches, both times are set
            // to -1 and the method returns false.
            foreach (var span in spanTimings)
            {
                if (targetSpan == span.Key)
                {
                    startTime = span.Value.start;
                    endTime = span.Value.end;
                    return true;
                }
            }
            
            startTime = -1;
            endTime = -1;
            return false;
        }

        public float GetMinimumDuration()
        {
            return Span.GetMinimumDuration(this);
        }

        public float GetBaseDuration()
        {
            return Span.GetBaseDuration(this);
        }

        public IReadOnlyDictionary<Pose, (float start, float end)> Poses
        {
            get
            {
                if (isDirty)
                {
                    Resolve();
                }
                return poses;
            }
        }

        /// <summary>
        /// Setting the same value still marks the cache dirty.
        /// </summary>
        public float Duration
        {
            get => duration;
            set
            {
                duration = value;
                isDirty = true;
            }
        }

        public void CalculatePoseBlackboardCounts()
        {
            Span.CalculatePoseBlackboardCounts(this);
        }
    }
}
