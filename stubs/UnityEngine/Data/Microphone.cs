// Stand-in for UnityEngine's Microphone (engine not available here): devices come from the environment variable
// AQUIFER_STANDIN_MIC_DEVICES (comma list; default one device "Stand-in Microphone"); recording fills a silent
// clip whose write position advances with Time.unscaledTime.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each Start stores its recording under the resolved device name in a table that an engine
    /// reset empties. IsRecording and GetPosition work out the state from the unscaled time elapsed
    /// since Start. A recording that does not loop is dropped at the first query after its clip's
    /// samples have run out.
    /// </summary>
    public static class Microphone
    {
        class Recording
        {
            public AudioClip clip;
            public bool loop;
            public float startTime;
        }

        static readonly Dictionary<string, Recording> recordings = new Dictionary<string, Recording>();

        static Microphone()
        {
            StandInEngine.Resetting += () => recordings.Clear();
        }

        public static string[] devices
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("AQUIFER_STANDIN_MIC_DEVICES");
                if (env == null) return new[] { "Stand-in Microphone" };
                return env.Split(',').Select(d => d.Trim()).Where(d => d.Length > 0).ToArray();
            }
        }

        // null or "" is the first device; an unknown name gives null.
        static string Resolve(string deviceName)
        {
            var list = devices;
            if (string.IsNullOrEmpty(deviceName)) return list.Length > 0 ? list[0] : null;
            return list.Contains(deviceName) ? deviceName : null;
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Resolve(deviceName);
            if (device == null)
            {
                Debug.LogError("Microphone.Start: no microphone device '" + deviceName + "'");
                return null;
            }
            if (lengthSec <= 0 || frequency <= 0)
            {
                Debug.LogError("Microphone.Start: length and frequency must be greater than 0");
                return null;
            }
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            recordings[device] = new Recording { clip = clip, loop = loop, startTime = Time.unscaledTime };
            return clip;
        }

        static Recording Active(string deviceName)
        {
            string device = Resolve(deviceName);
            Recording r;
            if (device == null || !recordings.TryGetValue(device, out r)) return null;
            if (r.clip == null) { recordings.Remove(device); return null; }
            if (!r.loop && (Time.unscaledTime - r.startTime) * r.clip.frequency >= r.clip.samples)
            {
                recordings.Remove(device);
                return null;
            }
            return r;
        }

        public static bool IsRecording(string deviceName) { return Active(deviceName) != null; }

        public static int GetPosition(string deviceName)
        {
            var r = Active(deviceName);
            if (r == null) return 0;
            long frames = (long)((Time.unscaledTime - r.startTime) * (double)r.clip.frequency);
            return (int)(frames % r.clip.samples);
        }

        public static void End(string deviceName)
        {
            string device = Resolve(deviceName);
            if (device != null) recordings.Remove(device);
        }

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            // Both values are always 0, which Unity uses to mean the device supports any
            // frequency.
            minFreq = 0;
            maxFreq = 0;
        }
    }
}
