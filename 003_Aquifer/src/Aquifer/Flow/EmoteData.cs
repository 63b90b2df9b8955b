/*
 * Describes one emote as an asset: display name, optional catchphrase, face and body clips,
 * timeline sizing limits, an optional blendshape mask and override flags. Duration is derived from
 * the clips. GetPromptString turns the display name and search tags into a single line of text.
 * FormerlySerializedAs keeps FaceAnimation loading from assets saved under the older field name
 * Animation.
 */
using System.Collections.Generic;
using Aquifer.BelvoLio;
using UnityEngine;
using UnityEngine.Serialization;

namespace Aquifer.Flow
{
    [CreateAssetMenu(fileName = "EmoteData", menuName = "Data/Emote/EmoteData")]
    public class EmoteData : ScriptableObject
    {
        //the name that shows up in editor
        public string DisplayName;
        //what the character will say with this emote (if it is a speech emote)
        public string CatchPhrase;
        //animation data that makes the face
        [FormerlySerializedAs("Animation")] public AnimationClip FaceAnimation;
        //animatioin data that makes the body
        public AnimationClip BodyAnimation;

        /// <summary>
        /// The face clip wins over the body clip, so a 1.2 s face clip with a 3 s body clip gives
        /// 1.2. With neither clip set the result is 0.
        /// </summary>
        public float Duration
        {
            get
            {
                if (FaceAnimation != null)
                {
                    return FaceAnimation.length;
                }
                else if (BodyAnimation != null)
                {
                    return BodyAnimation.length;
                }
                else
                {
                    return 0f;
                }
            }
        }

        [Space(10)]
        [Tooltip("If set to true, emote track will not be able to be resized by the user ")]
        public bool fixedLength;
        /// <summary>
        /// Only the fixed-length flag, minimum and default sizes are stored here; how a track
        /// editor enforces them is decided by whoever reads these fields.
        /// </summary>
        [Space(10)]
        [Tooltip("How small (in seconds) this emote track will be allowed to be resized. Unused if fixedLength = true.")]
        public float minTrackDuration = 0.3f;
        [Space(10)]
        [Tooltip("The default length of newly created tracks with this emote ")]
        public float defaultTrackDuration = 0.5f;

        [Space(10)]
        [Tooltip("If provided, the runtime weight will be multiplied by the mask blendshape weight ")]
        public EmoteMask Mask;

        [Space(10)]
        [Tooltip("Overrides mouth speaking movements when set to true ")]
        public bool OverrideSpeakingMovements;

        [Space(10)]
        [Tooltip("Overrides mood face when set to true.")]
        public bool OverrideMood;

        [Space(10)]
        [Tooltip("Overrides camera eye lock when set to true.")]
        public bool OverrideEyeLock = true;


        [Space(10)]
        [HideInInspector]
        public AssetHash EmoteHash;

        [HideInInspector]
        public int CharacterIndex;

        /// <summary>
        /// Starts as an empty list rather than null, so GetPromptString can read Count on a freshly
        /// created asset.
        /// </summary>
        public List<string> searchTags = new List<string>();

        /// <summary>
        /// Tags "happy" and "wave" on an emote named Smile give "Smile: happy, wave". With no tags
        /// the result is an empty string, so untagged emotes contribute nothing to a combined
        /// prompt.
        /// </summary>
        public string GetPromptString()
        {
            string emoteTagsStr = string.Join(", ", searchTags);
            if (searchTags.Count > 0)
            {
                return DisplayName + ": " + emoteTagsStr;
            }
            else
            {
                return "";
            }
        }
    }
}
