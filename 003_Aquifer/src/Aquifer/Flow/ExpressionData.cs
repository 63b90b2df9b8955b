/*
 * Stores one expression placed on a timeline: its name, the mood it draws on (by hash and name),
 * the owning character index, start time, length and a layering seed. GetPromptString summarises
 * it for text search.
 */
using System.Collections.Generic;
using System.Linq;
using Aquifer.BelvoLio;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Serialization;

namespace Aquifer.Flow
{
    /// scriptable object wrapper for editor
    [CreateAssetMenu(fileName = "ExpressionData", menuName = "Data/Expression")]

    
    public class ExpressionData : ScriptableObject
    {
        public string expressionName;

        [HideInInspector]
        public AssetHash moodHash;

        public string moodName;
        public int characterIndex;
        public float startTime;
        
        public float length;
        
        public int layeringSeed;

        // PROPERTIES --

        public List<FaceLayerSnippet> layerSnippets
        {
            // The backing field is private without SerializeField, so Unity does not save it. The
            // snippet list exists only at runtime and stays null until something assigns it.
            get { return _layerSnippets; }
            set { _layerSnippets = value; }
        }

        // PRIVATE --
        private List<FaceLayerSnippet> _layerSnippets;
        
            //tags for searching
        public List<string> searchTags = new List<string>();

        /// <summary>
        /// Labels the result with moodName rather than expressionName, for example "Calm: relaxed,
        /// soft". With no search tags it returns an empty string.
        /// </summary>
        public string GetPromptString()
        {
            string expressionTagsStr = string.Join(", ", searchTags);
            if (searchTags.Count > 0)
            {
                return moodName + ": " + expressionTagsStr;
            }
            else
            {
                return "";
            }
        }
    }
}
