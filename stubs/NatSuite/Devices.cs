// Stand-in for NatSuite.Devices (NatDevice; no audio hardware is reached here): the microphones are the stand-in
// engine's Microphone.devices; a running AudioDevice delivers silence, in real time, on a background thread.
using System;
using System.Collections;
using System.Collections.Generic;
using NatSuite.Devices.Outputs;
using UnityEngine;

namespace NatSuite.Devices
{
    public delegate void SampleBufferDelegate(float[] sampleBuffer, long timestamp);

    public interface IMediaDevice
    {
        string uniqueID { get; }
        string name { get; }
        bool running { get; }
    }

    public sealed class AudioDevice : IMediaDevice
    {
        private static readonly Dictionary<string, AudioDevice> known = new Dictionary<string, AudioDevice>();
        private SampleBufferOutput output;

        static AudioDevice()
        {
            StandInEngine.Resetting += () =>
            {
                List<AudioDevice> devices;
                lock (known)
                {
                    devices = new List<AudioDevice>(known.Values);
                    known.Clear();
                }
                foreach (var device in devices) device.StopRunning();
            };
        }

        private AudioDevice(string name)
        {
            this.name = name;
        }

        // One object per microphone, as the same hardware is found by every query.
        internal static AudioDevice For(string name)
        {
            lock (known)
            {
                if (!known.TryGetValue(name, out var device)) known[name] = device = new AudioDevice(name);
                return device;
            }
        }

        /// <summary>
        /// The ID is built from the device name here rather than reported by the platform.
        /// </summary>
        public string uniqueID => "stand-in-microphone:" + name;
        public string name { get; }
        public int sampleRate { get; set; } = 44100;
        public int channelCount { get; set; } = 1;
        public bool running => output != null;

        public void StartRunning(SampleBufferDelegate @delegate)
        {
            if (@delegate == null) throw new ArgumentNullException(nameof(@delegate));
            if (running) throw new InvalidOperationException("The audio device is already running");
            output = new SampleBufferOutput(sampleRate, channelCount, @delegate);
        }

        // No buffer is delivered once this returns.
        public void StopRunning()
        {
            var o = output;
            output = null;
            o?.Stop();
        }
    }

    public static class MediaDeviceCriteria
    {
        public static readonly Predicate<IMediaDevice> AudioDevice = device => device is AudioDevice;
    }

    public sealed class MediaDeviceQuery : IEnumerable<IMediaDevice>
    {
        private readonly List<IMediaDevice> devices = new List<IMediaDevice>();

        public MediaDeviceQuery(Predicate<IMediaDevice> criterion = null)
        {
            // Only microphones from Microphone.devices are listed here, whereas the real query
            // also finds cameras.
            foreach (string name in Microphone.devices)
            {
                IMediaDevice device = AudioDevice.For(name);
                if (criterion == null || criterion(device)) devices.Add(device);
            }
        }

        public IMediaDevice current => devices.Count > 0 ? devices[0] : null;

        public IEnumerator<IMediaDevice> GetEnumerator() => devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
