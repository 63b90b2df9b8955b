// Stand-in for UnityEngine's Gradient, GradientColorKey, GradientAlphaKey and GradientMode (engine not available here).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set => m_ColorKeys = value == null ? new GradientColorKey[0] : value.OrderBy(k => k.time).ToArray();
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set => m_AlphaKeys = value == null ? new GradientAlphaKey[0] : value.OrderBy(k => k.time).ToArray();
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0)
            {
                Vector4 v = Sample(n, i => m_ColorKeys[i].time, i => (Vector4)m_ColorKeys[i].color, time);
                c = new Color(v.x, v.y, v.z, 1f);
            }
            int m = m_AlphaKeys.Length;
            c.a = m > 0 ? Sample(m, i => m_AlphaKeys[i].time, i => new Vector4(m_AlphaKeys[i].alpha, 0f, 0f, 0f), time).x : 1f;
            return c;
        }

        Vector4 Sample(int n, Func<int, float> timeOf, Func<int, Vector4> valueOf, float time)
        {
            if (time <= timeOf(0)) return valueOf(0);
            if (time >= timeOf(n - 1)) return valueOf(n - 1);
            for (int i = 0; i < n - 1; i++)
            {
                float t0 = timeOf(i), t1 = timeOf(i + 1);
                if (time >= t0 && time <= t1)
                {
                    // Only Fixed is special-cased, so PerceptualBlend blends linearly in RGB here,
                    // unlike Unity, which blends PerceptualBlend keys in Oklab color space.
                    if (mode == GradientMode.Fixed) return valueOf(i + 1);
                    float s = t1 > t0 ? (time - t0) / (t1 - t0) : 1f;
                    return Vector4.Lerp(valueOf(i), valueOf(i + 1), s);
                }
            }
            return valueOf(n - 1);
        }
    }
}
