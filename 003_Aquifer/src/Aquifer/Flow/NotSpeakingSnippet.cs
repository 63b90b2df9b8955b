using System;
using UnityEngine;

namespace Aquifer.Flow
{
    /// <summary>
    /// Struct that describes a range of time where a character was supposed to describe a face that didn't include talking.
    /// it is used to evaluate which blendshape weights should be applied (usually just the eyes) between the range
    /// </summary>
    [Serializable]
    public struct NotSpeakingSnippet
    {
        /// <summary>
        /// start and end bound the range; duration is stored as given and is not derived from them
        /// here.
        /// </summary>
        public float start;
        public float end;
        public float duration;

        public NotSpeakingSnippet(float start, float end, float duration)
        {
            this.start = start;
            this.end = end;
            this.duration = duration;
        }
    }

}
