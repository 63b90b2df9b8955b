/*
 * Defines a body-animation asset: its source (a plain clip or a SmartAnimation), emphasis timing,
 * prop settings, tags and quick-create prompt text. ClipLength and IsSinglePoseSmartAnim both read
 * whichever source is set. The two prompt methods turn search tags and subpose tags into "name:
 * tag, tag" text. GetSubposePromptStrings only returns entries for a single-pose SmartAnimation
 * with useSubposesInQuickCreate on.
 */
using Aquifer.BelvoLio;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Aquifer.BelvoLio.Poser;

namespace Aquifer.Flow
{
    [CreateAssetMenu(fileName = "AnimationData", menuName = "Data/BodyAnimation")]
    public class AnimationData : ScriptableObject
    {
        
        [HideInInspector]
        public Character character;
        [HideInInspector]
        public int characterPresetIndex;
        public string animationName;

        public AnimationClip clip;
        public SmartAnimation smartAnimation;
        public AnimationClip extraJointsClip; //Optional extra animation exported from SmartAnimation

        public List<EmphasisTime> animationEmphasisPoints = new List<EmphasisTime>();

        public PropData prop;
        public int positionIndex;
        public bool useProp;
        public int propIndex;
        public bool supressesEyeLock;
        public bool canOverlayEmphasis;

        // A unique hash used to track this file when we move/rename it
        public AssetHash animHash;

        [EnumeratedString(Category = "AnimationTags")]
        public List<int> Tags;
        public List<string> searchTags = new List<string>();

        [EnumeratedString(Category ="AnimationCategories")]
        public int FilterCategory;

        public bool useSubposesInQuickCreate;
        public bool useDefaultExtraJointMovement = true;
        public bool useIKFootPositions = true;
        
        
        // Floats are BPM @ 1.0 emphasis
        public Dictionary<float, float> audioEmphasisPoints = new Dictionary<float, float>();

        public List<string> scriptTags = new List<string>();

        /// <summary>
        /// A set clip wins over smartAnimation, and with neither set the duration is 1. The result
        /// never drops below 0.5, so a 0.2 s clip reports 0.5.
        /// </summary>
        public float ClipLength
        {
            get
            {
                float duration = 1;
                if (clip != null)
                {
                    duration = clip.length;
                }
                else if (smartAnimation != null)
                {
                    duration = smartAnimation.GetBaseDuration();
                }
                duration = Mathf.Max(duration, 0.5f);
                return duration;
            }
        }

        public bool IsSinglePoseSmartAnim    // Can not blend or play back as actual animation
        {
            get
            {
                return smartAnimation != null && (smartAnimation.Span.Mode == SmartAnimationDataSpan.DataMode.PoseSource || smartAnimation.Pose != null);
            }
        }

        /// <summary>
        /// Returns an empty string when there are no search tags. For example, name "Wave" with
        /// tags "hello" and "hand" gives "Wave: hello, hand".
        /// </summary>
        public string GetPromptString()
        {
            string tags_str = string.Join(", ", searchTags);

            if (searchTags.Count > 0)
            {
                return animationName + ": " + tags_str;
            }
            return "";
        }

        /// <summary>
        /// Walks the blackboard entries of Subpose kind and joins every subpose option as a
        /// "DisplayName: tags" line, with lines separated by newlines. Each joined string is keyed
        /// by the Part of the entry's first subpose. Both gates return a fresh empty dictionary, so
        /// callers never get null.
        /// </summary>
        public Dictionary<int, string> GetSubposePromptStrings()
        {
            if (!useSubposesInQuickCreate)
                return new Dictionary<int, string>();

            if (!IsSinglePoseSmartAnim)
                return new Dictionary<int, string>();

            Dictionary<int, string> result = new Dictionary<int, string>();

            foreach (var entry in smartAnimation.Blackboard)
            {
                if (smartAnimation.Blackboard.GetEntryKind(entry) == PoserBlackboard.ValueKind.Subpose)
                {
                    // A keepPart of -1 means no subpose has been seen yet. An entry with no
                    // Subpose options therefore lands under key -1 with an empty string. Later
                    // options with a different Part do not change the key.
                    int keepPart = -1;
                    string promptStr = "";

                    IEnumerable<Object> options = smartAnimation.Blackboard.GetObjectOptions(entry);

                    foreach (var obj in options)
                    {
                        if (obj is Subpose subpose)
                        {
                            if (keepPart < 0)
                                keepPart = subpose.Part;

                            // Separate subposes with new lines
                            if (!string.IsNullOrEmpty(promptStr))
                                promptStr += "\n";

                            string prompt = subpose.QuickCreateTags != null ? string.Join(", ", subpose.QuickCreateTags) : ""; // Avoids a crash in case of invalid kit
                            promptStr += subpose.DisplayName + ": " + prompt;
                        }
                    }

                    // Two subpose entries may resolve to the same part, or both find no subpose
                    // and use -1; the first one is kept.
                    if (!result.ContainsKey(keepPart))
                        result.Add(keepPart, promptStr);
                }
            }
            return result;
        }


        /// <summary>
        /// Pairs an emphasis with the time it starts, for animationEmphasisPoints.
        /// </summary>
        public struct EmphasisTime
        {
            public EmphasisData Emphasis;
            public float startTime;
        } 
    }
}
