// Stand-in for UnityEngine's AudioSource, AudioListener and AudioSettings (engine not available here): nothing is
// heard, but a playing source's time advances with Time.unscaledTime and its output is read from the clip's samples.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A source keeps its play time as an anchor: a clip position and the unscaled time at which it
    /// held. Position derives the current position from that anchor, wrapping or stopping at the
    /// clip's end, and Play, Pause, UnPause and the time setters move it. GetOutputData reads the
    /// clip's samples just behind that position. GetSpectrumData windows twice that many samples
    /// and transforms them. AudioListener's static settings go back to their defaults when
    /// StandInEngine raises Resetting.
    /// </summary>
    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public class AudioSource : Behaviour
    {
        AudioClip currentClip;
        bool playing;
        bool paused;
        double anchorPosition;    // seconds into the clip at anchorTime
        float anchorTime;         // Time.unscaledTime at which anchorPosition held (or playback starts, when delayed)
        float oneShotEnd = float.NegativeInfinity;

        static float Now { get { return Time.unscaledTime; } }

        public AudioClip clip
        {
            get { return currentClip; }
            set
            {
                if (ReferenceEquals(currentClip, value)) return;
                currentClip = value;
                playing = false;
                paused = false;
                anchorPosition = 0;
            }
        }

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassEffects { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }

        // Seconds into the clip now; a source that runs past the end of a clip that doesn't loop stops.
        double Position()
        {
            if (!playing || paused || currentClip == null) return anchorPosition;
            float now = Now;
            if (now <= anchorTime) return anchorPosition;
            double pos = anchorPosition + (now - anchorTime) * (double)pitch;
            double len = currentClip.length;
            if (pos < 0) pos = 0;
            if (pos >= len)
            {
                if (loop && len > 0) pos %= len;
                else { playing = false; anchorPosition = 0; return 0; }
            }
            return pos;
        }

        public bool isPlaying
        {
            get
            {
                Position();
                return (playing && !paused) || Now < oneShotEnd;
            }
        }

        public float time
        {
            get { return (float)Position(); }
            set
            {
                double len = currentClip != null ? currentClip.length : 0;
                anchorPosition = Math.Max(0, Math.Min(value, len));
                anchorTime = Now;
            }
        }

        public int timeSamples
        {
            get { return currentClip != null ? Math.Min(currentClip.samples - 1, (int)(Position() * currentClip.frequency)) : 0; }
            set { if (currentClip != null) time = (float)((double)value / currentClip.frequency); }
        }

        public void Play()
        {
            if (currentClip == null) return;
            Position();
            if (playing && !paused) anchorPosition = 0;   // playing again restarts the clip
            playing = true;
            paused = false;
            anchorTime = Now;
        }

        public void Play(ulong delay)
        {
            PlayDelayed(currentClip != null ? (float)delay / 44100f : 0f);
        }

        public void PlayDelayed(float delay)
        {
            Play();
            anchorTime = Now + Math.Max(0f, delay);
        }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }

        /// <summary>
        /// Nothing is mixed and volumeScale is ignored. Unity plays the clip on top of the current
        /// one. Here a one-shot only keeps isPlaying true until the clip's length, divided by the
        /// absolute pitch, has passed, and GetOutputData leaves it out.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            float pitchAbs = Math.Abs(pitch) > 1e-6f ? Math.Abs(pitch) : 1f;
            oneShotEnd = Math.Max(oneShotEnd, Now + clip.length / pitchAbs);
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            anchorPosition = 0;
            oneShotEnd = float.NegativeInfinity;
        }

        public void Pause()
        {
            if (!playing || paused) return;
            anchorPosition = Position();
            if (playing) paused = true;
        }

        public void UnPause()
        {
            if (!paused) return;
            paused = false;
            anchorTime = Now;
        }

        float Gain() { return mute ? 0f : volume * (AudioListener.pause && !ignoreListenerPause ? 0f : 1f); }

        // The last samples.Length samples of the channel up to the current position, scaled by volume.
        public void GetOutputData(float[] samples, int channel)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            double position = Position();
            if (!playing || paused || currentClip == null)
            {
                Array.Clear(samples, 0, samples.Length);
                return;
            }
            // Unlike Unity's mixed output, these samples come straight from the clip: no pitch
            // resampling, panStereo, spatialBlend or effects are applied.
            long end = (long)(position * currentClip.frequency);
            float gain = Gain();
            for (int i = 0; i < samples.Length; i++)
            {
                long frame = end - samples.Length + i;
                samples[i] = frame < 0 && !loop ? 0f : currentClip.Sample(frame, channel) * gain;
            }
        }

        // Magnitudes of a 2N-point FFT of the output (N = samples.Length, a power of two from 64 to 8192).
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            int n = samples.Length;
            if (n < 64 || n > 8192 || (n & (n - 1)) != 0) throw new ArgumentException("GetSpectrumData: length of the array must be a power of two between 64 and 8192");
            var signal = new float[2 * n];
            GetOutputData(signal, channel);
            int size = 2 * n;
            var re = new double[size];
            var im = new double[size];
            for (int i = 0; i < size; i++) re[i] = signal[i] * Window(window, i, size);
            Fft(re, im);
            for (int k = 0; k < n; k++) samples[k] = (float)(Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / n);
        }

        static double Window(FFTWindow window, int i, int size)
        {
            double x = 2 * Math.PI * i / (size - 1);
            switch (window)
            {
                case FFTWindow.Triangle: return 1 - Math.Abs((i - (size - 1) / 2.0) / ((size - 1) / 2.0));
                case FFTWindow.Hamming: return 0.54 - 0.46 * Math.Cos(x);
                case FFTWindow.Hanning: return 0.5 - 0.5 * Math.Cos(x);
                case FFTWindow.Blackman: return 0.42 - 0.5 * Math.Cos(x) + 0.08 * Math.Cos(2 * x);
                case FFTWindow.BlackmanHarris: return 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x);
                default: return 1;
            }
        }

        // In-place iterative radix-2 FFT.
        static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = -2 * Math.PI / len;
                double wr = Math.Cos(angle), wi = Math.Sin(angle);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1, ci = 0;
                    for (int k = 0; k < len / 2; k++)
                    {
                        int a = i + k, b = i + k + len / 2;
                        double xr = re[b] * cr - im[b] * ci, xi = re[b] * ci + im[b] * cr;
                        re[b] = re[a] - xr; im[b] = im[a] - xi;
                        re[a] += xr; im[a] += xi;
                        double nr = cr * wr - ci * wi;
                        ci = cr * wi + ci * wr;
                        cr = nr;
                    }
                }
            }
        }
    }

    public class AudioListener : Behaviour
    {
        static AudioListener()
        {
            StandInEngine.Resetting += () => { volume = 1f; pause = false; };
        }

        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed values here, whereas Unity reports the output device's real rate, speaker mode and
        /// buffer sizes. Unity's dspTime counts samples processed by the audio system; here it
        /// follows unscaledTime.
        /// </summary>
        public static int outputSampleRate { get { return 48000; } }
        public static AudioSpeakerMode speakerMode { get { return AudioSpeakerMode.Stereo; } }
        public static AudioSpeakerMode driverCapabilities { get { return AudioSpeakerMode.Stereo; } }
        public static double dspTime { get { return Time.unscaledTime; } }

        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers)
        {
            bufferLength = 1024;
            numBuffers = 4;
        }
    }
}
