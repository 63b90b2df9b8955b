// Stand-in for NatSuite.Recorders.Inputs (NatCorder's inputs; nothing is rendered here): CameraInput commits one frame
// to its recorder at the end of each engine frame, stamped by its clock; TextureInput commits the frames it is given;
// AudioInput commits its audio listener's output (silence: nothing is heard here) at the engine's output rate.
using System;
using NatSuite.Recorders.Clocks;
using UnityEngine;

namespace NatSuite.Recorders.Inputs
{
    public sealed class CameraInput : IDisposable
    {
        private readonly IMediaRecorder recorder;
        private readonly IClock clock;
        private readonly Camera[] cameras;
        private readonly byte[] pixelBuffer;
        private bool disposed;

        public CameraInput(IMediaRecorder recorder, IClock clock, params Camera[] cameras)
        {
            this.recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
            this.clock = clock;
            this.cameras = cameras;
            var (width, height) = recorder.frameSize;
            pixelBuffer = new byte[width * height * 4];
            StandInEngine.AfterLateUpdate += OnFrame;
            StandInEngine.Resetting += Dispose;
        }

        // The cameras draw nothing here, so each frame is blank.
        private void OnFrame()
        {
            recorder.CommitFrame(pixelBuffer, clock != null ? clock.timestamp : 0L);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            StandInEngine.AfterLateUpdate -= OnFrame;
            StandInEngine.Resetting -= Dispose;
        }
    }

    public sealed class TextureInput : IDisposable
    {
        private readonly IMediaRecorder recorder;
        private bool disposed;

        public TextureInput(IMediaRecorder recorder)
        {
            this.recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
        }

        public void CommitFrame(Texture texture, long timestamp)
        {
            if (disposed) throw new ObjectDisposedException(nameof(TextureInput));
            if (texture is Texture2D texture2D)
            {
                recorder.CommitFrame(texture2D.GetPixels32(), timestamp);
                return;
            }
            var (width, height) = recorder.frameSize;
            recorder.CommitFrame(new byte[width * height * 4], timestamp);
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    public sealed class AudioInput : IDisposable
    {
        private readonly IMediaRecorder recorder;
        private readonly IClock clock;
        private readonly float startTime;
        private long committedFrames;
        private bool disposed;

        public AudioInput(IMediaRecorder recorder, IClock clock, AudioListener audioListener)
        {
            this.recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
            this.clock = clock;
            startTime = Time.unscaledTime;
            StandInEngine.AfterLateUpdate += OnFrame;
            StandInEngine.Resetting += Dispose;
        }

        // Once a frame, the sample frames due since the last commit, interleaved over the speaker mode's channels.
        private void OnFrame()
        {
            long due = (long)((Time.unscaledTime - startTime) * AudioSettings.outputSampleRate);
            if (due <= committedFrames) return;
            recorder.CommitSamples(new float[(due - committedFrames) * (int)AudioSettings.speakerMode], clock != null ? clock.timestamp : 0L);
            committedFrames = due;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            StandInEngine.AfterLateUpdate -= OnFrame;
            StandInEngine.Resetting -= Dispose;
        }
    }
}
