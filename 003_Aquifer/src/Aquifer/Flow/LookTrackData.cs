using System.Collections.Generic;
using Aquifer.BelvoLio;
using UnityEngine;
using UnityEngine.Serialization;

namespace Aquifer.Flow
{
    /// <summary>
    /// Look clip asset for a character's eyes and head.
    /// </summary>
    [CreateAssetMenu(fileName = "LookTrackData", menuName = "Data/LookTrackData")]

    public class LookTrackData : ScriptableObject
    {
        //the name that shows up in editor
        public string displayName;


        //animation data that makes the eyes and head movements
        public AnimationClip clip;

        //how many seconds on the timeline the trackdata is when you put it on a looktrack from the menu
        public float defaultTrackLength = 0.5f;

        // BlendInLength for the TrackData
        public float blendInTime = 0.1f;

        //search tags
        public List<string> searchTags = new List<string>();

        /// <summary>
        /// Hash and index are set when loaded.
        /// </summary>
        [HideInInspector]
        public AssetHash lookAnimHash;

        [HideInInspector]
        public int CharacterIndex;

        /// <summary>
        /// Untagged looks return an empty string, for example "Glance: left, quick" when tagged.
        /// </summary>
        public string GetPromptString()
        {
            string lookTagsStr = string.Join(", ", searchTags);
            if (searchTags.Count > 0)
            {
                return displayName + ": " + lookTagsStr;
            } else
            {
                return ""; 
            }
        }
    }
}
