// Stand-in for UnityEngine's WebCamTexture and WebCamDevice (engine not available here): this machine has no
// camera, so `devices` are the front-facing webcams named in AQUIFER_STANDIN_WEBCAM_DEVICES (comma list; none when
// unset; tests may set them) and a playing texture never receives a frame.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum WebCamKind { WideAngle = 1, Telephoto = 2, ColorAndDepth = 3, UltraWideAngle = 4 }

    public struct WebCamDevice
    {
        public WebCamDevice(string name, bool isFrontFacing)
        {
            this.name = name;
            this.isFrontFacing = isFrontFacing;
        }

        public string name { get; }
        public bool isFrontFacing { get; }
        public WebCamKind kind { get { return WebCamKind.WideAngle; } }
        public string depthCameraName { get { return null; } }
        public bool isAutoFocusPointSupported { get { return false; } }
        public Resolution[] availableResolutions { get { return null; } }
    }

    public sealed class WebCamTexture : Texture
    {
        static WebCamDevice[] deviceList = Configured();
        bool playing;

        static WebCamTexture()
        {
            StandInEngine.Resetting += () => deviceList = Configured();
        }

        static WebCamDevice[] Configured() => (Environment.GetEnvironmentVariable("AQUIFER_STANDIN_WEBCAM_DEVICES") ?? "").Split(',')
            .Select(d => d.Trim()).Where(d => d.Length > 0).Select(d => new WebCamDevice(d, true)).ToArray();

        public WebCamTexture() : this(null, 0, 0, 0) { }
        public WebCamTexture(string deviceName) : this(deviceName, 0, 0, 0) { }
        public WebCamTexture(int requestedWidth, int requestedHeight) : this(null, requestedWidth, requestedHeight, 0) { }
        public WebCamTexture(int requestedWidth, int requestedHeight, int requestedFPS) : this(null, requestedWidth, requestedHeight, requestedFPS) { }
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight) : this(deviceName, requestedWidth, requestedHeight, 0) { }

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            this.deviceName = deviceName;
            this.requestedWidth = requestedWidth;
            this.requestedHeight = requestedHeight;
            this.requestedFPS = requestedFPS;
        }

        // Stand-in API: the cameras this machine offers (those of AQUIFER_STANDIN_WEBCAM_DEVICES by default).
        public static WebCamDevice[] devices
        {
            get { return (WebCamDevice[])deviceList.Clone(); }
            set { deviceList = value ?? new WebCamDevice[0]; }
        }

        public string deviceName { get; set; }
        public int requestedWidth { get; set; }
        public int requestedHeight { get; set; }
        public float requestedFPS { get; set; }
        public bool isPlaying { get { return playing; } }
        public bool didUpdateThisFrame { get { return false; } }
        public int videoRotationAngle { get { return 0; } }
        public bool videoVerticallyMirrored { get { return false; } }

        // Like Unity before the first frame arrives.
        public override int width { get { return 16; } set { } }
        public override int height { get { return 16; } set { } }

        /// <summary>
        /// In this stub Play marks the texture as playing even when deviceName matches no listed
        /// camera or no camera exists at all; Unity fails to start the device in that case.
        /// </summary>
        public void Play() { playing = true; }
        public void Pause() { playing = false; }
        public void Stop() { playing = false; }
    }
}
