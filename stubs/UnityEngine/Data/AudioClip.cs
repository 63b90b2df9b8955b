// Stand-in for UnityEngine's AudioClip and the audio enums (engine not available here): a clip keeps its
// interleaved samples in memory; nothing is played.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a clip's samples in one interleaved float array of lengthSamples × channels values.
    /// GetData and SetData index it at frame × channel count and wrap at its end. AudioSource reads
    /// single samples through Sample. On a streamed clip with a reader callback, every GetData
    /// calls that callback instead of reading the array.
    /// </summary>
    public enum AudioType
    {
        UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21,
        XMA = 22, VAG = 23, AUDIOQUEUE = 24
    }

    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] data = new float[0];
        int sampleFrames;
        int channelCount;
        int sampleRate;
        PCMReaderCallback reader;
        PCMSetPositionCallback setPosition;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return Create(name, lengthSamples, channels, frequency, stream, null, null);
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            return Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        }

        // The reader callback fills the samples: all at once here, or on each GetData of a streamed clip.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip();
            clip.name = name;
            clip.sampleFrames = lengthSamples;
            clip.channelCount = channels;
            clip.sampleRate = frequency;
            clip.data = new float[(long)lengthSamples * channels];
            clip.reader = pcmreadercallback;
            clip.setPosition = pcmsetpositioncallback;
            clip.loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad;
            if (pcmreadercallback != null && !stream)
            {
                pcmsetpositioncallback?.Invoke(0);
                pcmreadercallback(clip.data);
            }
            return clip;
        }

        public int samples { get { return sampleFrames; } }
        public int channels { get { return channelCount; } }
        public int frequency { get { return sampleRate; } }
        public float length { get { return sampleRate > 0 ? (float)sampleFrames / sampleRate : 0f; } }
        public AudioClipLoadType loadType { get; private set; }
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        /// <summary>
        /// These three give fixed values here, whereas in Unity they follow the clip's import
        /// settings.
        /// </summary>
        public bool preloadAudioData { get { return true; } }
        public bool loadInBackground { get { return false; } }
        public bool ambisonic { get { return false; } }

        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        /// <summary>
        /// Does nothing here: loadState stays Loaded and the samples stay readable, whereas Unity
        /// frees the sample data and reports Unloaded.
        /// </summary>
        public bool UnloadAudioData() { return true; }

        // offsetSamples counts sample frames; reading and writing wrap around the clip's end, as in Unity.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= sampleFrames) offsetSamples = Mod(offsetSamples, sampleFrames);
            if (reader != null && loadType == AudioClipLoadType.Streaming)
            {
                setPosition?.Invoke(offsetSamples);
                reader(data);
                return true;
            }
            long total = this.data.Length;
            long start = (long)offsetSamples * channelCount;
            for (long i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % total];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= sampleFrames) offsetSamples = Mod(offsetSamples, sampleFrames);
            long total = this.data.Length;
            long start = (long)offsetSamples * channelCount;
            long n = Math.Min(data.Length, total);
            for (long i = 0; i < n; i++) this.data[(start + i) % total] = data[i];
            return true;
        }

        static int Mod(int v, int m) { int r = v % m; return r < 0 ? r + m : r; }

        // One sample of a channel at a frame (wrapping), for AudioSource.
        internal float Sample(long frame, int channel)
        {
            if (data.Length == 0) return 0f;
            long f = frame % sampleFrames;
            if (f < 0) f += sampleFrames;
            return data[f * channelCount + Math.Min(channel, channelCount - 1)];
        }
    }
}
