using System.Collections.Generic;
using Aquifer.BelvoLio;
using UnityEngine;

namespace Aquifer.Flow
{
    /// <summary>
    /// Hash and index are hidden because they are filled in when loaded, not authored.
    /// </summary>
    [CreateAssetMenu(fileName = "EmphasisData", menuName = "Data/EmphasisData")]
    public class EmphasisData : ScriptableObject
    {
        //the name that shows up in editor
        public string DisplayName;
        //animation data that makes the body
        public AnimationClip Animation;
        /// <summary>
        /// Seconds that shift the animation against its placement on the timeline.
        /// </summary>
        public float TimeOffset;

        //tag filtering
        [EnumeratedString(Category = "AnimationTags")]
        public List<int> Tags;

        [HideInInspector]
        public AssetHash EmphasisHash;

        [HideInInspector]
        public int CharacterIndex;


    }
}
