// Stand-in for UnityEngine's RenderTexture (engine not available here): keeps its settings and a pixel buffer of
// its size (blank until a Camera.Render clear or a Graphics.Blit writes it); nothing is rendered.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Constructing from a RenderTextureFormat maps it to a GraphicsFormat, and the depth bits are
    /// kept as a depth-stencil format that the depth getter maps back. The pixel buffer is sized
    /// width times height when first read or written. Changing the size or calling Release drops
    /// the buffer.
    /// </summary>
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14,
        RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RG16 = 25, R16 = 28
    }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class RenderTexture : Texture
    {
        static RenderTexture activeTexture;
        int rtWidth;
        int rtHeight;
        Color[] pixels;
        bool created;

        static RenderTexture()
        {
            StandInEngine.Resetting += () => activeTexture = null;
        }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            rtWidth = width;
            rtHeight = height;
            this.format = format;
            graphicsFormat = ToGraphicsFormat(format, readWrite);
            this.depth = depth;
        }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
        {
            rtWidth = width;
            rtHeight = height;
            graphicsFormat = format;
            // Only the two float formats map back to their own RenderTextureFormat. Any other
            // GraphicsFormat, even R8_UNorm, gives ARGB32, whereas Unity reports the matching
            // format.
            this.format = format == GraphicsFormat.R16G16B16A16_SFloat ? RenderTextureFormat.ARGBHalf
                : format == GraphicsFormat.R32G32B32A32_SFloat ? RenderTextureFormat.ARGBFloat : RenderTextureFormat.ARGB32;
            this.depth = depth;
        }

        public RenderTexture(RenderTexture other) : this(other.width, other.height, other.depth, other.graphicsFormat)
        {
            format = other.format;
            antiAliasing = other.antiAliasing;
        }

        public static RenderTexture active { get { return activeTexture; } set { activeTexture = value; } }

        public override int width { get { return rtWidth; } set { rtWidth = value; pixels = null; } }
        public override int height { get { return rtHeight; } set { rtHeight = value; pixels = null; } }
        public RenderTextureFormat format { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public bool sRGB { get { return graphicsFormat == GraphicsFormat.R8G8B8A8_SRGB || graphicsFormat == GraphicsFormat.B8G8R8A8_SRGB; } }

        // Depth buffer bits (0, 16, 24 or 32); sets depthStencilFormat to match.
        public int depth
        {
            get
            {
                switch (depthStencilFormat)
                {
                    case GraphicsFormat.None: return 0;
                    case GraphicsFormat.D16_UNorm: return 16;
                    case GraphicsFormat.D24_UNorm: case GraphicsFormat.D24_UNorm_S8_UInt: return 24;
                    default: return 32;
                }
            }
            set
            {
                depthStencilFormat = value <= 0 ? GraphicsFormat.None
                    : value <= 16 ? GraphicsFormat.D16_UNorm
                    : value <= 24 ? GraphicsFormat.D24_UNorm_S8_UInt : GraphicsFormat.D32_SFloat_S8_UInt;
            }
        }

        static GraphicsFormat ToGraphicsFormat(RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            switch (format)
            {
                case RenderTextureFormat.ARGBHalf: case RenderTextureFormat.DefaultHDR: case RenderTextureFormat.ARGB64:
                    return GraphicsFormat.R16G16B16A16_SFloat;
                case RenderTextureFormat.ARGBFloat:
                    return GraphicsFormat.R32G32B32A32_SFloat;
                case RenderTextureFormat.R8:
                    return GraphicsFormat.R8_UNorm;
                case RenderTextureFormat.Depth: case RenderTextureFormat.Shadowmap:
                    return GraphicsFormat.None;
                case RenderTextureFormat.BGRA32:
                    return readWrite == RenderTextureReadWrite.sRGB ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                default:
                    return readWrite == RenderTextureReadWrite.sRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
            }
        }

        public bool Create() { created = true; return true; }
        public bool IsCreated() { return created; }
        public void Release() { created = false; pixels = null; }
        public void DiscardContents() { }

        public static RenderTexture GetTemporary(int width, int height) { return GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) { return GetTemporary(width, height, depthBuffer, format, readWrite, 1); }

        /// <summary>
        /// Every call builds and creates a new texture, and ReleaseTemporary only releases it.
        /// Unity keeps a pool of temporary textures and reuses them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite);
            rt.antiAliasing = antiAliasing;
            rt.name = "TempBuffer " + width + "x" + height;
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (activeTexture == temp) activeTexture = null;
            temp.Release();
        }

        Color[] Pixels()
        {
            int n = Math.Max(0, rtWidth) * Math.Max(0, rtHeight);
            if (pixels == null || pixels.Length != n) pixels = new Color[n];
            return pixels;
        }

        internal override Color[] ReadColors() { return Pixels(); }

        internal void Fill(Color color)
        {
            var p = Pixels();
            for (int i = 0; i < p.Length; i++) p[i] = color;
        }

        internal void WriteColors(Color[] colors)
        {
            var p = Pixels();
            Array.Copy(colors, p, Math.Min(colors.Length, p.Length));
        }
    }
}
