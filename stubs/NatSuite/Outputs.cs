// Stand-in for NatSuite.Devices' delivery of microphone buffers (no audio hardware here): silence, paced by a real clock.
using System;
using System.Diagnostics;
using System.Threading;
using Debug = UnityEngine.Debug;

namespace NatSuite.Devices.Outputs
{
    internal sealed class SampleBufferOutput
    {
        private const int FramesPerBuffer = 1024;
        private readonly int sampleRate;
        private readonly int channelCount;
        private readonly SampleBufferDelegate deliver;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly long startNanoseconds;
        private readonly object gate = new object();
        private readonly Timer timer;
        private long framesDelivered;
        private bool stopped;

        public SampleBufferOutput(int sampleRate, int channelCount, SampleBufferDelegate deliver)
        {
            this.sampleRate = sampleRate;
            this.channelCount = channelCount;
            this.deliver = deliver;
            startNanoseconds = (long)(Stopwatch.GetTimestamp() * (1e9 / Stopwatch.Frequency));
            int period = Math.Max(1, FramesPerBuffer * 1000 / Math.Max(1, sampleRate) / 2);
            timer = new Timer(_ => Pump(), null, period, period);
        }

        private void Pump()
        {
            lock (gate)
            {
                long due = (long)(clock.Elapsed.TotalSeconds * sampleRate);
                while (!stopped && due - framesDelivered >= FramesPerBuffer)
                {
                    long timestamp = startNanoseconds + framesDelivered * 1_000_000_000L / sampleRate;
                    framesDelivered += FramesPerBuffer;
                    try
                    {
                        deliver(new float[FramesPerBuffer * channelCount], timestamp);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                stopped = true;
            }
            timer.Dispose();
        }
    }
}
