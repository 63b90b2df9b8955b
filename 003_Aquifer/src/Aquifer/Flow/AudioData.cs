/*
 * Holds an audio clip with its name, path, waveform texture, volume and duration, and destroys the
 * clip when the asset itself is destroyed.
 */
using UnityEngine;

namespace Aquifer.Flow
{
    public class AudioData : ScriptableObject
    {
        public string audioName;
        public string audioDataPath;
        public AudioClip audioClip;
        public Texture2D audioWaveform;
        public float audioVolume = 1;
        public float duration = 1;

        private void OnDestroy()
        {
            if(audioClip)
                Destroy(audioClip);
        }
    }
}
