/*
 * Shared asset holding blend shape weights keyed by name plus an optional exaggeration profile;
 * both fields are NonSerialized, so they exist only at runtime and are not saved with the asset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.AnimationCapture
{
    [CreateAssetMenu(fileName = "BlendShapeDictionary", menuName = "Data/BlendShapeDictionary")]
    public class BlendShapeDictionaryVariable : ScriptableObject
    {
        [System.NonSerialized]
        public ExaggerationProfile RunTimeExaggerationProfile = null;

        [System.NonSerialized]
        public Dictionary<string, float> Value = new Dictionary<string, float>();
    }
}
