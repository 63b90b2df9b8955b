/*
 * A ScriptableObject asset that maps text tags to animator trigger names. Init must run before any
 * lookup, because it builds the dictionary from the serialized mappings. Until then the dictionary
 * is null, and ContainsKey or TryGetValue would throw. Each call to Init rebuilds the dictionary
 * from scratch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.Core.Animation
{
    [CreateAssetMenu(fileName = "New AnimTagConfig", menuName = "Aquifer/Animation/AnimTagConfig")]
    public class AnimationTagConfig : ScriptableObject
    {
        [SerializeField] private AnimTagMapping[] _tagMappings;
        
        private Dictionary<string, string> _tagToAnimTriggerLUT;

        public void Init()
        {
            _tagToAnimTriggerLUT = new ();
            
            foreach (var mapping in _tagMappings)
            {
                foreach (var tag in mapping.tags)
                {
                    // The first mapping to list a tag wins. For example, if mapping A lists "hi"
                    // and a later mapping B also lists "hi", then "hi" keeps A's trigger and B's
                    // entry is only logged. Lookups are case-sensitive.
                    if (!_tagToAnimTriggerLUT.ContainsKey(tag))
                    {
                        _tagToAnimTriggerLUT.Add(tag, mapping.animTrigger);
                    }
                    else
                    {
                        Debug.LogWarning("Duplicate mapping for tag: " + tag);
                    }
                }
            }
        }

        public bool ContainsKey(string key)
        {
            return _tagToAnimTriggerLUT.ContainsKey(key);
        }
        
        public bool TryGetValue(string tag, out string value)
        {
            return _tagToAnimTriggerLUT.TryGetValue(tag, out value);
        }

        [Serializable]
        public struct AnimTagMapping
        {
            public string[] tags;
            public string animTrigger;
        }
    }
}
