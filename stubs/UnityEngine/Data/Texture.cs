// Stand-in for UnityEngine's Texture and its enums (engine not available here): keeps size and sampling settings.
namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        YUY2 = 21, BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27, ETC_RGB4 = 34, ETC2_RGB = 45, ETC2_RGBA8 = 47,
        ASTC_4x4 = 48, ASTC_6x6 = 50, ASTC_8x8 = 51, RG16 = 62, R8 = 63
    }

    public class Texture : Object
    {
        int storedWidth;
        int storedHeight;

        public virtual int width { get { return storedWidth; } set { storedWidth = value; } }
        public virtual int height { get { return storedHeight; } set { storedHeight = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public bool isReadable { get { return true; } }

        // The pixels (bottom row first) for copies between textures; null when the texture keeps none.
        internal virtual Color[] ReadColors() { return null; }
    }
}
