/*
 * Pairs a keyword string with a float time value.
 */
using UnityEngine;

namespace Aquifer.Audio
{
    public struct WordTiming
    {
        public string keyword;
        public float time;
    }
}
