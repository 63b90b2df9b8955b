// Stand-in for UnityEngine's ImageConversion and the NativeArray side of Texture2D (engine not available here):
// PNG encoding goes through SixLabors.ImageSharp; NativeArrays come from the Unity.Collections stand-in.
using System;
using System.IO;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public partial class Texture2D
    {
        // A copy of the raw data (Unity hands out a view; writes to the copy don't reach the texture).
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            byte[] raw = GetRawTextureData();
            T[] items = MemoryMarshal.Cast<byte, T>(new ReadOnlySpan<byte>(raw)).ToArray();
            return new NativeArray<T>(items, Allocator.Persistent);
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) { return tex.LoadImage(data); }
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) { return tex.LoadImage(data, markNonReadable); }
        public static byte[] EncodeToPNG(Texture2D tex) { return tex.EncodeToPNG(); }
        public static byte[] EncodeToJPG(Texture2D tex) { return tex.EncodeToJPG(); }
        public static byte[] EncodeToJPG(Texture2D tex, int quality) { return tex.EncodeToJPG(quality); }

        // Encodes rows of raw pixels (first row at the bottom, as Texture2D keeps them) to PNG.
        public static NativeArray<byte> EncodeNativeArrayToPNG<T>(NativeArray<T> input, GraphicsFormat format, uint width, uint height, uint rowBytes = 0) where T : struct
        {
            byte[] raw = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(input.ToArray())).ToArray();
            byte[] png = EncodeArrayToPNG(raw, format, width, height, rowBytes);
            return new NativeArray<byte>(png, Allocator.Persistent);
        }

        public static byte[] EncodeArrayToPNG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            byte[] raw = array as byte[];
            if (raw == null)
            {
                raw = new byte[Buffer.ByteLength(array)];
                Buffer.BlockCopy(array, 0, raw, 0, raw.Length);
            }
            int w = (int)width, h = (int)height;
            int bpp = BytesPerPixel(format);
            int stride = rowBytes != 0 ? (int)rowBytes : w * bpp;
            using (var image = new Image<Rgba32>(Math.Max(1, w), Math.Max(1, h)))
            {
                for (int y = 0; y < h; y++)
                {
                    int row = (h - 1 - y) * stride;
                    for (int x = 0; x < w; x++)
                    {
                        int i = row + x * bpp;
                        if (i + bpp > raw.Length) continue;
                        image[x, y] = ReadPixel(raw, i, format);
                    }
                }
                using (var stream = new MemoryStream())
                {
                    image.SaveAsPng(stream);
                    return stream.ToArray();
                }
            }
        }

        static int BytesPerPixel(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8_UNorm: case GraphicsFormat.R8_SRGB: return 1;
                case GraphicsFormat.R8G8B8_UNorm: case GraphicsFormat.R8G8B8_SRGB: return 3;
                case GraphicsFormat.R32G32B32A32_SFloat: return 16;
                // A format not listed here is read as four bytes per pixel in R, G, B, A order
                // (ReadPixel swaps B8G8R8A8), whereas Unity reads each format it supports by that
                // format's own layout.
                default: return 4;
            }
        }

        static Rgba32 ReadPixel(byte[] raw, int i, GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8_UNorm: case GraphicsFormat.R8_SRGB: return new Rgba32(raw[i], raw[i], raw[i], 255);
                case GraphicsFormat.R8G8B8_UNorm: case GraphicsFormat.R8G8B8_SRGB: return new Rgba32(raw[i], raw[i + 1], raw[i + 2], 255);
                case GraphicsFormat.B8G8R8A8_UNorm: case GraphicsFormat.B8G8R8A8_SRGB: return new Rgba32(raw[i + 2], raw[i + 1], raw[i], raw[i + 3]);
                case GraphicsFormat.R32G32B32A32_SFloat:
                {
                    var c = Texture2D.ToColor32(new Color(BitConverter.ToSingle(raw, i), BitConverter.ToSingle(raw, i + 4), BitConverter.ToSingle(raw, i + 8), BitConverter.ToSingle(raw, i + 12)));
                    return new Rgba32(c.r, c.g, c.b, c.a);
                }
                default: return new Rgba32(raw[i], raw[i + 1], raw[i + 2], raw[i + 3]);
            }
        }
    }
}
