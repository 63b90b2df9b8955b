// Stand-in for UnityEngine.Networking's DownloadHandlerAudioClip and UnityWebRequestMultimedia (engine not
// available here): decodes WAV itself, Ogg Vorbis through NVorbis and MP3 through NLayer, into an AudioClip.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type;
        float[] samples;
        int frames, channelCount, rate;
        AudioClip clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            requestUrl = url;
            type = audioType;
        }

        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri?.OriginalString, audioType) { }

        /// <summary>
        /// streamAudio and compressed are kept but never read in this stub. The clip is always
        /// fully decoded to floats and created non-streamed, whereas Unity uses them to stream the
        /// clip or keep it compressed in memory.
        /// </summary>
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip => clip;

        internal override void Receive(byte[] body, string type, long code, string url)
        {
            base.Receive(body, type, code, url);
            if (code >= 400) return;
            try
            {
                AudioDecoder.Decode(body, this.type, out samples, out frames, out channelCount, out rate);
                if (frames <= 0) errorText = "Failed to decode audio: no samples";
            }
            catch (Exception e)
            {
                samples = null;
                errorText = "Failed to decode audio: " + e.Message;
            }
        }

        internal override void FinishOnMainThread()
        {
            if (samples == null || frames <= 0) return;
            string name = "";
            try { name = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(requestUrl ?? "").Split('?')[0]); }
            catch (ArgumentException) { }
            float[] decoded = samples;
            clip = AudioClip.Create(name ?? "", frames, channelCount, rate, false);
            clip.SetData(decoded, 0);
            samples = null;
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            var handler = www.downloadHandler as DownloadHandlerAudioClip;
            if (handler == null) throw new InvalidOperationException("The UnityWebRequest's download handler is not a DownloadHandlerAudioClip");
            return handler.audioClip;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);

        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri.OriginalString, audioType);
    }

    // Interleaved float samples from WAV, Ogg Vorbis or MP3 bytes; the header decides, the declared type otherwise.
    internal static class AudioDecoder
    {
        public static void Decode(byte[] bytes, AudioType declared, out float[] samples, out int frames, out int channels, out int rate)
        {
            if (bytes == null || bytes.Length < 4) throw new InvalidDataException("empty or truncated file");
            string magic = Encoding.ASCII.GetString(bytes, 0, 4);
            AudioType kind = declared;
            if (magic == "RIFF") kind = AudioType.WAV;
            else if (magic == "OggS") kind = AudioType.OGGVORBIS;
            else if (magic.StartsWith("ID3", StringComparison.Ordinal) || (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0)) kind = AudioType.MPEG;

            switch (kind)
            {
                case AudioType.WAV: DecodeWav(bytes, out samples, out frames, out channels, out rate); break;
                case AudioType.OGGVORBIS: DecodeOgg(bytes, out samples, out frames, out channels, out rate); break;
                case AudioType.MPEG: DecodeMp3(bytes, out samples, out frames, out channels, out rate); break;
                // In this stub only WAV, Ogg Vorbis and MP3 decode, so a type Unity can load, such
                // as AIFF, throws here and ends as a decoding error.
                default: throw new NotSupportedException("audio type " + declared + " can't be decoded here");
            }
        }

        static void DecodeWav(byte[] b, out float[] samples, out int frames, out int channels, out int rate)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            int format = 0, bits = 0;
            channels = 0;
            rate = 0;
            int dataStart = -1, dataLength = 0;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                long size = BitConverter.ToUInt32(b, pos + 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    dataStart = body;
                    dataLength = (int)Math.Min(size, b.Length - body);
                    break;
                }
                pos = (int)Math.Min((long)body + size + (size & 1), int.MaxValue);
            }
            if (channels <= 0 || rate <= 0 || bits <= 0) throw new InvalidDataException("WAV has no valid fmt chunk");
            if (dataStart < 0) throw new InvalidDataException("WAV has no data chunk");
            if (format != 1 && format != 3) throw new NotSupportedException("WAV format " + format + " (only PCM and IEEE float)");

            int bytesPerSample = bits / 8;
            int count = dataLength / bytesPerSample;
            frames = count / channels;
            count = frames * channels;
            samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                int o = dataStart + i * bytesPerSample;
                switch (format == 3 ? -bits : bits)
                {
                    case 8: samples[i] = (b[o] - 128) / 128f; break;
                    case 16: samples[i] = BitConverter.ToInt16(b, o) / 32768f; break;
                    case 24: samples[i] = ((b[o] | (b[o + 1] << 8) | (b[o + 2] << 16)) << 8 >> 8) / 8388608f; break;
                    case 32: samples[i] = BitConverter.ToInt32(b, o) / 2147483648f; break;
                    case -32: samples[i] = BitConverter.ToSingle(b, o); break;
                    case -64: samples[i] = (float)BitConverter.ToDouble(b, o); break;
                    default: throw new NotSupportedException(bits + "-bit WAV");
                }
            }
        }

        static void DecodeOgg(byte[] b, out float[] samples, out int frames, out int channels, out int rate)
        {
            using (var reader = new NVorbis.VorbisReader(new MemoryStream(b), true))
            {
                channels = reader.Channels;
                rate = reader.SampleRate;
                samples = ReadAll((buffer, count) => reader.ReadSamples(buffer, 0, count), channels);
                frames = samples.Length / channels;
            }
        }

        static void DecodeMp3(byte[] b, out float[] samples, out int frames, out int channels, out int rate)
        {
            using (var reader = new NLayer.MpegFile(new MemoryStream(b)))
            {
                channels = reader.Channels;
                rate = reader.SampleRate;
                samples = ReadAll((buffer, count) => reader.ReadSamples(buffer, 0, count), channels);
                frames = samples.Length / channels;
            }
        }

        static float[] ReadAll(Func<float[], int, int> read, int channels)
        {
            var all = new List<float>();
            var buffer = new float[4096 * Math.Max(1, channels)];
            int n;
            while ((n = read(buffer, buffer.Length)) > 0)
                for (int i = 0; i < n; i++) all.Add(buffer[i]);
            int whole = all.Count - all.Count % Math.Max(1, channels);
            return all.GetRange(0, whole).ToArray();
        }
    }
}
