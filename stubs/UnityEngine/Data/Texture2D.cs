// Stand-in for UnityEngine's Texture2D (engine not available here): keeps its pixels (bottom row first) and
// loads/encodes PNG and JPG through SixLabors.ImageSharp.
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        int texWidth;
        int texHeight;
        Color32[] pixels32;   // 8-bit formats
        Color[] pixelsF;      // half and float formats

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; } = 1;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // linear is ignored, so this stub keeps no record of colour space; Unity samples a
            // linear texture without sRGB conversion.
            Allocate(width, height, textureFormat, mipChain);
        }

        public override int width { get { return texWidth; } set { throw new Exception("Texture2D.width can't be set; use Reinitialize."); } }
        public override int height { get { return texHeight; } set { throw new Exception("Texture2D.height can't be set; use Reinitialize."); } }

        void Allocate(int w, int h, TextureFormat fmt, bool mipChain)
        {
            if (w < 0 || h < 0) throw new ArgumentException("Texture2D size must not be negative");
            texWidth = w;
            texHeight = h;
            format = fmt;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2)) : 1;
            if (IsFloatFormat(fmt)) { pixelsF = new Color[w * h]; pixels32 = null; }
            else { pixels32 = new Color32[w * h]; pixelsF = null; }
        }

        static bool IsFloatFormat(TextureFormat fmt)
        {
            switch (fmt)
            {
                case TextureFormat.RHalf: case TextureFormat.RGHalf: case TextureFormat.RGBAHalf:
                case TextureFormat.RFloat: case TextureFormat.RGFloat: case TextureFormat.RGBAFloat:
                case TextureFormat.BC6H:
                    return true;
            }
            return false;
        }

        internal static Color32 ToColor32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        static byte ToByte(float v)
        {
            if (float.IsNaN(v) || v <= 0f) return 0;
            if (v >= 1f) return 255;
            return (byte)Math.Round(v * 255f);
        }

        internal static Color ToColor(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        Color Get(int i) { return pixels32 != null ? ToColor(pixels32[i]) : pixelsF[i]; }

        void Set(int i, Color c)
        {
            if (pixels32 != null) pixels32[i] = ToColor32(c);
            else pixelsF[i] = c;
        }

        int Wrap(int v, int size)
        {
            if (size <= 0) return 0;
            if (wrapMode == TextureWrapMode.Clamp) return v < 0 ? 0 : (v >= size ? size - 1 : v);
            int m = v % size;
            return m < 0 ? m + size : m;
        }

        int Index(int x, int y) { return Wrap(y, texHeight) * texWidth + Wrap(x, texWidth); }

        public Color GetPixel(int x, int y)
        {
            if (texWidth == 0 || texHeight == 0) return new Color(0, 0, 0, 0);
            return Get(Index(x, y));
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (texWidth == 0 || texHeight == 0) return;
            Set(Index(x, y), color);
        }

        public Color[] GetPixels() { return GetPixels(0, 0, texWidth, texHeight); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = Get((y + j) * texWidth + x + i);
            return result;
        }

        public void SetPixels(Color[] colors) { SetPixels(0, 0, texWidth, texHeight, colors); }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("SetPixels: array is too small");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    Set((y + j) * texWidth + x + i, colors[j * blockWidth + i]);
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[texWidth * texHeight];
            for (int i = 0; i < result.Length; i++) result[i] = pixels32 != null ? pixels32[i] : ToColor32(pixelsF[i]);
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < texWidth * texHeight) throw new ArgumentException("SetPixels32: array is too small");
            for (int i = 0; i < texWidth * texHeight; i++)
            {
                if (pixels32 != null) pixels32[i] = colors[i];
                else pixelsF[i] = ToColor(colors[i]);
            }
        }

        void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > texWidth || y + h > texHeight)
                throw new ArgumentException("Texture2D: block (" + x + "," + y + "," + w + "," + h + ") is outside the " + texWidth + "x" + texHeight + " texture");
        }

        /// <summary>
        /// In this stub Apply does nothing, because pixels live only in these arrays and no mip
        /// levels are ever built; Unity uploads the pixels to the GPU and regenerates the mipmaps.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool Reinitialize(int width, int height) { Allocate(width, height, format, mipmapCount > 1); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { Allocate(width, height, format, hasMipMap); return true; }
        public bool Resize(int width, int height) { return Reinitialize(width, height); }
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) { return Reinitialize(width, height, format, hasMipMap); }

        // Copies a block of RenderTexture.active (bottom-left origin) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // When no RenderTexture is active there is no screen image to read, so every pixel
            // copied here becomes transparent black; Unity reads the back buffer instead.
            var rt = RenderTexture.active;
            int srcW = rt != null ? rt.width : Screen.width;
            int srcH = rt != null ? rt.height : Screen.height;
            Color[] src = rt != null ? rt.ReadColors() : null;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                int ty = destY + j, ry = sy + j;
                if (ty < 0 || ty >= texHeight) continue;
                for (int i = 0; i < w; i++)
                {
                    int tx = destX + i, rx = sx + i;
                    if (tx < 0 || tx >= texWidth) continue;
                    Color c = new Color(0, 0, 0, 0);
                    if (src != null && rx >= 0 && rx < srcW && ry >= 0 && ry < srcH) c = src[ry * srcW + rx];
                    Set(ty * texWidth + tx, c);
                }
            }
        }

        internal override Color[] ReadColors()
        {
            var result = new Color[texWidth * texHeight];
            for (int i = 0; i < result.Length; i++) result[i] = Get(i);
            return result;
        }

        internal void WriteColors(Color[] colors)
        {
            for (int i = 0; i < texWidth * texHeight && i < colors.Length; i++) Set(i, colors[i]);
        }

        // Raw bytes in the layout of the texture's format (RGBA32 layout for formats not laid out here).
        public byte[] GetRawTextureData()
        {
            // This stub returns only the top mip level, even when mipmapCount is above 1; Unity's
            // raw data also holds every smaller mip level.
            int n = texWidth * texHeight;
            switch (format)
            {
                case TextureFormat.Alpha8:
                {
                    var b = new byte[n];
                    for (int i = 0; i < n; i++) b[i] = ToColor32(Get(i)).a;
                    return b;
                }
                case TextureFormat.R8:
                {
                    var b = new byte[n];
                    for (int i = 0; i < n; i++) b[i] = ToColor32(Get(i)).r;
                    return b;
                }
                case TextureFormat.RGB24:
                {
                    var b = new byte[n * 3];
                    for (int i = 0; i < n; i++) { var c = ToColor32(Get(i)); b[i * 3] = c.r; b[i * 3 + 1] = c.g; b[i * 3 + 2] = c.b; }
                    return b;
                }
                case TextureFormat.RGBAFloat:
                {
                    var f = new float[n * 4];
                    for (int i = 0; i < n; i++) { var c = Get(i); f[i * 4] = c.r; f[i * 4 + 1] = c.g; f[i * 4 + 2] = c.b; f[i * 4 + 3] = c.a; }
                    var b = new byte[f.Length * 4];
                    Buffer.BlockCopy(f, 0, b, 0, b.Length);
                    return b;
                }
                default:
                {
                    var b = new byte[n * 4];
                    for (int i = 0; i < n; i++)
                    {
                        var c = ToColor32(Get(i));
                        if (format == TextureFormat.ARGB32) { b[i * 4] = c.a; b[i * 4 + 1] = c.r; b[i * 4 + 2] = c.g; b[i * 4 + 3] = c.b; }
                        else if (format == TextureFormat.BGRA32) { b[i * 4] = c.b; b[i * 4 + 1] = c.g; b[i * 4 + 2] = c.r; b[i * 4 + 3] = c.a; }
                        else { b[i * 4] = c.r; b[i * 4 + 1] = c.g; b[i * 4 + 2] = c.b; b[i * 4 + 3] = c.a; }
                    }
                    return b;
                }
            }
        }

        // Decodes PNG/JPG (and the other formats ImageSharp reads); the texture takes the image's size.
        public bool LoadImage(byte[] data) { return LoadImage(data, false); }

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // In this stub markNonReadable is ignored, so the pixels stay readable; Unity drops
            // its CPU copy, and later GetPixels calls fail.
            if (data == null || data.Length == 0) return false;
            Image<Rgba32> image;
            try { image = Image.Load<Rgba32>(data); }
            catch (Exception) { return false; }
            using (image)
            {
                var fmt = IsFloatFormat(format) ? format : TextureFormat.RGBA32;
                Allocate(image.Width, image.Height, fmt, mipmapCount > 1);
                for (int y = 0; y < image.Height; y++)
                {
                    int row = (image.Height - 1 - y) * image.Width;
                    for (int x = 0; x < image.Width; x++)
                    {
                        var p = image[x, y];
                        var c = new Color32(p.R, p.G, p.B, p.A);
                        if (pixels32 != null) pixels32[row + x] = c; else pixelsF[row + x] = ToColor(c);
                    }
                }
            }
            return true;
        }

        Image<Rgba32> ToImage()
        {
            var image = new Image<Rgba32>(Math.Max(1, texWidth), Math.Max(1, texHeight));
            for (int y = 0; y < texHeight; y++)
            {
                int row = (texHeight - 1 - y) * texWidth;
                for (int x = 0; x < texWidth; x++)
                {
                    var c = pixels32 != null ? pixels32[row + x] : ToColor32(pixelsF[row + x]);
                    image[x, y] = new Rgba32(c.r, c.g, c.b, c.a);
                }
            }
            return image;
        }

        public byte[] EncodeToPNG()
        {
            using (var image = ToImage())
            using (var stream = new MemoryStream())
            {
                image.SaveAsPng(stream);
                return stream.ToArray();
            }
        }

        public byte[] EncodeToJPG() { return EncodeToJPG(75); }

        public byte[] EncodeToJPG(int quality)
        {
            using (var image = ToImage())
            using (var stream = new MemoryStream())
            {
                image.SaveAsJpeg(stream, new JpegEncoder { Quality = Math.Max(1, Math.Min(100, quality)) });
                return stream.ToArray();
            }
        }
    }
}
