/*
 * Holds a piece of source text together with an audio clip for that text.
 */
using UnityEngine;

namespace Aquifer.Audio
{
    [CreateAssetMenu(fileName = "PregeneratedSpeechData", menuName = "Data/PregeneratedSpeechData")]
    public class PregeneratedSpeechData : ScriptableObject
    {
        public string SourceText;
        public AudioClip Audio;
    }
}
