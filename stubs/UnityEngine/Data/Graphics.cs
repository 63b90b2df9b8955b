// Stand-in for UnityEngine's Graphics (engine not available here): Blit copies pixels between textures
// (nearest sample when sizes differ); a material passed in is not applied.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, (Material)null); }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            RenderTexture target = dest != null ? dest : RenderTexture.active;
            if (source == null || target == null) return;
            Color[] src = source.ReadColors();
            int sw = source.width, sh = source.height, dw = target.width, dh = target.height;
            var result = new Color[dw * dh];
            if (src != null && sw > 0 && sh > 0)
            {
                for (int y = 0; y < dh; y++)
                {
                    int sy = (int)((y + 0.5f) * sh / dh);
                    if (sy >= sh) sy = sh - 1;
                    for (int x = 0; x < dw; x++)
                    {
                        int sx = (int)((x + 0.5f) * sw / dw);
                        if (sx >= sw) sx = sw - 1;
                        result[y * dw + x] = src[sy * sw + sx];
                    }
                }
            }
            target.WriteColors(result);
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            Color[] colors = src != null ? src.ReadColors() : null;
            // Textures of different sizes are left as they were, with no message, while Unity
            // reports an error for mismatched sizes.
            if (colors == null || dst == null || src.width != dst.width || src.height != dst.height) return;
            var rt = dst as RenderTexture;
            if (rt != null) rt.WriteColors(colors);
            var t2 = dst as Texture2D;
            if (t2 != null) t2.WriteColors(colors);
        }
    }
}
