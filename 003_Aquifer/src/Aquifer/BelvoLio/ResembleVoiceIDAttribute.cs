/*
 * Data-free field marker attribute; only its presence carries meaning.
 */
using UnityEngine;

namespace Aquifer.BelvoLio
{
    public class ResembleVoiceIDAttribute : PropertyAttribute
    {
        public ResembleVoiceIDAttribute()
        {
        }
    }
}
