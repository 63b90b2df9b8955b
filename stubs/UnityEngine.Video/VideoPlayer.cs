// Stand-in for UnityEngine.Video's VideoPlayer and VideoClip (engine not available here): nothing is decoded;
// Play sets isPlaying and time advances with the frames (stopping or looping at the clip's length when known).
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoAspectRatio { NoScaling = 0, FitVertically = 1, FitHorizontally = 2, FitInside = 3, FitOutside = 4, Stretch = 5 }
    public enum VideoTimeReference { Freerun = 0, InternalTime = 1, ExternalTime = 2 }

    public sealed class VideoClip : Object
    {
        public string originalPath { get; set; }
        public double length { get; set; }
        public double frameRate { get; set; } = 30;
        public ulong frameCount => (ulong)System.Math.Round(length * frameRate);
        public uint width { get; set; } = 1920;
        public uint height { get; set; } = 1080;
        public ushort audioTrackCount { get; set; }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        static readonly List<VideoPlayer> running = new List<VideoPlayer>();
        static bool hooked;

        readonly Dictionary<ushort, AudioSource> audioTargets = new Dictionary<ushort, AudioSource>();
        double timeValue;
        bool pendingPrepared, pendingStarted;

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event EventHandler seekCompleted;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public string url { get => urlValue; set { urlValue = value; source = VideoSource.Url; Unprepare(); } }
        string urlValue = "";
        public VideoClip clip { get => clipValue; set { clipValue = value; source = VideoSource.VideoClip; Unprepare(); } }
        VideoClip clipValue;

        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool isLooping { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public bool canSetTime => true;
        public bool canSetPlaybackSpeed => true;
        public VideoTimeReference timeReference { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public RenderTexture targetTexture { get; set; }
        public Camera targetCamera { get; set; }
        public float targetCameraAlpha { get; set; } = 1f;
        public Renderer targetMaterialRenderer { get; set; }
        public string targetMaterialProperty { get; set; } = "_MainTex";
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.AudioSource;
        public ushort controlledAudioTrackCount { get; set; } = 1;

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused => isPrepared && !isPlaying;

        /// <summary>
        /// A Url source reports zero length and size and 30 frames per second here; Unity reads
        /// these from the stream once it is prepared.
        /// </summary>
        public double length => source == VideoSource.VideoClip && clipValue != null ? clipValue.length : 0;
        public float frameRate => source == VideoSource.VideoClip && clipValue != null ? (float)clipValue.frameRate : 30f;
        public ulong frameCount => (ulong)System.Math.Round(length * frameRate);
        public uint width => clipValue != null && source == VideoSource.VideoClip ? clipValue.width : 0;
        public uint height => clipValue != null && source == VideoSource.VideoClip ? clipValue.height : 0;

        public double time
        {
            get => timeValue;
            set
            {
                timeValue = value < 0 ? 0 : value;
                if (length > 0 && timeValue > length) timeValue = length;
                seekCompleted?.Invoke(this);
            }
        }

        public long frame
        {
            get => (long)System.Math.Floor(timeValue * frameRate);
            set => time = value / (double)frameRate;
        }

        bool HasSource => source == VideoSource.Url ? !string.IsNullOrEmpty(urlValue) : clipValue != null;

        void OnEnable()
        {
            if (playOnAwake && HasSource) Play();
        }

        void OnDisable() => Stop();

        public void Prepare()
        {
            if (isPrepared || pendingPrepared) return;
            if (!HasSource)
            {
                errorReceived?.Invoke(this, "VideoPlayer has no source to prepare");
                return;
            }
            pendingPrepared = true;
            Track();
        }

        public void Play()
        {
            if (!HasSource)
            {
                errorReceived?.Invoke(this, "VideoPlayer has no source to play");
                return;
            }
            if (isPlaying) return;
            if (!isPrepared) Prepare();
            isPlaying = true;
            pendingStarted = true;
            Track();
        }

        public void Pause()
        {
            if (!HasSource) return;
            if (!isPrepared) Prepare();
            isPlaying = false;
        }

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
            pendingPrepared = false;
            pendingStarted = false;
            timeValue = 0;
        }

        public void StepForward()
        {
            if (!isPrepared) return;
            frame = frame + 1;
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => audioTargets[trackIndex] = source;
        public AudioSource GetTargetAudioSource(ushort trackIndex) => audioTargets.TryGetValue(trackIndex, out AudioSource s) ? s : null;
        /// <summary>
        /// Enabling a track and setting direct volume are ignored, and every track reads as
        /// enabled; Unity keeps the state set through these calls.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public bool IsAudioTrackEnabled(ushort trackIndex) => true;
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { }

        void Unprepare()
        {
            bool wasPlaying = isPlaying;
            isPrepared = false;
            isPlaying = false;
            timeValue = 0;
            if (wasPlaying) Play();
        }

        void Track()
        {
            if (!hooked)
            {
                hooked = true;
                StandInEngine.BeforeUpdate += Tick;
                StandInEngine.Resetting += () => running.Clear();
            }
            if (!running.Contains(this)) running.Add(this);
        }

        static void Tick()
        {
            foreach (VideoPlayer p in running.ToArray())
            {
                if (p == null) { running.Remove(p); continue; }
                p.Step();
                if (!p.isPlaying && !p.pendingPrepared) running.Remove(p);
            }
        }

        // One frame: a pending Prepare completes, then a playing video advances by the frame's time.
        void Step()
        {
            if (pendingPrepared)
            {
                pendingPrepared = false;
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                return;
            }
            if (!isPlaying || !isPrepared) return;
            if (pendingStarted)
            {
                pendingStarted = false;
                started?.Invoke(this);
            }
            long before = frame;
            // Time always advances by the frame's delta times playbackSpeed, whatever
            // timeReference, waitForFirstFrame and skipOnDrop say; in Unity these settings change
            // how playback is paced.
            timeValue += Time.deltaTime * playbackSpeed;
            if (length > 0 && timeValue >= length)
            {
                if (isLooping) timeValue %= length;
                else
                {
                    timeValue = length;
                    isPlaying = false;
                }
                loopPointReached?.Invoke(this);
            }
            if (sendFrameReadyEvents && frame != before) frameReady?.Invoke(this, frame);
        }
    }
}
