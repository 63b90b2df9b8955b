// Stand-in for NatSuite.Recorders (NatCorder; its native encoders can't be had here): WAVRecorder writes the committed
// samples as a 16-bit PCM WAV file; MP4Recorder (no video encoder here) writes a small file that records what was
// committed. Both return the file's path from FinishWriting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using NatSuite.Recorders.Internal;

namespace NatSuite.Recorders
{
    public interface IMediaRecorder
    {
        (int width, int height) frameSize { get; }
        void CommitFrame<T>(T[] pixelBuffer, long timestamp) where T : unmanaged;
        void CommitSamples(float[] sampleBuffer, long timestamp);
        Task<string> FinishWriting();
    }

    public sealed class WAVRecorder : IMediaRecorder
    {
        private readonly int sampleRate;
        private readonly int channelCount;
        private readonly MemoryStream pcm = new MemoryStream();
        private bool finished;

        public WAVRecorder(int sampleRate, int channelCount)
        {
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            if (channelCount <= 0) throw new ArgumentOutOfRangeException(nameof(channelCount));
            this.sampleRate = sampleRate;
            this.channelCount = channelCount;
        }

        public (int width, int height) frameSize => (0, 0);

        public void CommitFrame<T>(T[] pixelBuffer, long timestamp) where T : unmanaged
        {
            throw new InvalidOperationException("WAVRecorder records audio only");
        }

        public void CommitSamples(float[] sampleBuffer, long timestamp = default)
        {
            if (sampleBuffer == null) throw new ArgumentNullException(nameof(sampleBuffer));
            lock (pcm)
            {
                if (finished) throw new InvalidOperationException("The recorder has finished writing");
                foreach (float s in sampleBuffer)
                {
                    short v = (short)Math.Round(Math.Clamp(s, -1f, 1f) * short.MaxValue);
                    pcm.WriteByte((byte)(v & 0xff));
                    pcm.WriteByte((byte)((v >> 8) & 0xff));
                }
            }
        }

        public Task<string> FinishWriting()
        {
            byte[] data;
            lock (pcm)
            {
                if (finished) throw new InvalidOperationException("The recorder has already finished writing");
                finished = true;
                data = pcm.ToArray();
            }
            string path = Utility.GetPath(".wav");
            return Task.Run(() =>
            {
                using (var writer = new BinaryWriter(File.Create(path)))
                {
                    writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                    writer.Write(36 + data.Length);
                    writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                    writer.Write(Encoding.ASCII.GetBytes("fmt "));
                    writer.Write(16);
                    writer.Write((short)1);
                    writer.Write((short)channelCount);
                    writer.Write(sampleRate);
                    writer.Write(sampleRate * channelCount * 2);
                    writer.Write((short)(channelCount * 2));
                    writer.Write((short)16);
                    writer.Write(Encoding.ASCII.GetBytes("data"));
                    writer.Write(data.Length);
                    writer.Write(data);
                }
                return path;
            });
        }
    }

    public sealed class MP4Recorder : IMediaRecorder
    {
        private readonly int width;
        private readonly int height;
        private readonly float frameRate;
        private readonly int sampleRate;
        private readonly int channelCount;
        private readonly int videoBitRate;
        private readonly object gate = new object();
        private int frameCount;
        private long sampleCount;
        private long firstTimestamp = -1;
        private long lastTimestamp = -1;
        private bool finished;

        public MP4Recorder(int width, int height, float frameRate, int sampleRate = 0, int channelCount = 0, int videoBitRate = 10_000_000)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "The frame size must be positive");
            this.width = width;
            this.height = height;
            this.frameRate = frameRate;
            this.sampleRate = sampleRate;
            this.channelCount = channelCount;
            this.videoBitRate = videoBitRate;
        }

        public (int width, int height) frameSize => (width, height);

        public void CommitFrame<T>(T[] pixelBuffer, long timestamp) where T : unmanaged
        {
            if (pixelBuffer == null) throw new ArgumentNullException(nameof(pixelBuffer));
            lock (gate)
            {
                if (finished) throw new InvalidOperationException("The recorder has finished writing");
                // The pixels are never read and only the count and timestamps are kept, whereas
                // NatCorder encodes each frame into the video.
                frameCount++;
                Stamp(timestamp);
            }
        }

        public void CommitSamples(float[] sampleBuffer, long timestamp)
        {
            if (sampleBuffer == null) throw new ArgumentNullException(nameof(sampleBuffer));
            lock (gate)
            {
                if (finished) throw new InvalidOperationException("The recorder has finished writing");
                // Sample values are dropped as well, and only frames per channel are counted, so
                // 2048 floats at 2 channels add 1024, and with channelCount 0 nothing is counted.
                if (channelCount > 0) sampleCount += sampleBuffer.Length / channelCount;
                Stamp(timestamp);
            }
        }

        private void Stamp(long timestamp)
        {
            if (firstTimestamp < 0) firstTimestamp = timestamp;
            lastTimestamp = timestamp;
        }

        // No video encoder here: the file holds an MP4 'ftyp' box and a 'free' box describing what was committed.
        public Task<string> FinishWriting()
        {
            string summary;
            lock (gate)
            {
                if (finished) throw new InvalidOperationException("The recorder has already finished writing");
                finished = true;
                double seconds = firstTimestamp < 0 ? 0 : (lastTimestamp - firstTimestamp) / 1e9;
                summary = $"stand-in recording: {width}x{height} at {frameRate} fps, {videoBitRate} bit/s, {frameCount} frames, " +
                          $"{sampleCount} audio frames at {sampleRate} Hz x {channelCount}, {seconds:0.###} s\n";
            }
            string path = Utility.GetPath(".mp4");
            return Task.Run(() =>
            {
                byte[] text = Encoding.UTF8.GetBytes(summary);
                using (var writer = new BinaryWriter(File.Create(path)))
                {
                    // Unlike NatCorder's output, no moov or mdat box follows the ftyp and free
                    // boxes, so players find no tracks to play.
                    WriteBoxHeader(writer, 24, "ftyp");
                    writer.Write(Encoding.ASCII.GetBytes("isom"));
                    WriteBigEndian(writer, 512);
                    writer.Write(Encoding.ASCII.GetBytes("isommp41"));
                    WriteBoxHeader(writer, 8 + text.Length, "free");
                    writer.Write(text);
                }
                return path;
            });
        }

        private static void WriteBoxHeader(BinaryWriter writer, int size, string type)
        {
            WriteBigEndian(writer, size);
            writer.Write(Encoding.ASCII.GetBytes(type));
        }

        private static void WriteBigEndian(BinaryWriter writer, int value)
        {
            writer.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }
    }
}
