/*
 * A list of original-to-override clip pairs that can be read and written by the name of the
 * original clip. Lookups use the first pair whose key name matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

namespace Aquifer.Flow.Playables
{
    public class AnimationClipOverrides : List<KeyValuePair<AnimationClip, AnimationClip>>
    {
        public AnimationClipOverrides(int capacity) : base(capacity) { }

        public AnimationClip this[string name]
        {
            // When no key matches, Find returns a default pair, so the getter returns null.
            get { return Find(x => x.Key.name.Equals(name)).Value; }
            set
            {
                // An unknown name is ignored, so the setter never adds pairs.
                int index = FindIndex(x => x.Key.name.Equals(name));
                if (index != -1)
                    this[index] = new KeyValuePair<AnimationClip, AnimationClip>(this[index].Key, value);
            }
        }
    }
}
