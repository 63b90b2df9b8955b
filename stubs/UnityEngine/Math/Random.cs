// Stand-in for UnityEngine's Random (engine not available here). Xorshift128 generator with a settable state.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.Fields)]
        public struct State
        {
            internal uint s0;
            internal uint s1;
            internal uint s2;
            internal uint s3;
        }

        static readonly object gate = new object();
        static State current = Seeded(Environment.TickCount ^ Guid.NewGuid().GetHashCode());

        static State Seeded(int seed)
        {
            var s = new State();
            s.s0 = (uint)seed;
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        public static void InitState(int seed)
        {
            lock (gate) current = Seeded(seed);
        }

        public static State state
        {
            get { lock (gate) return current; }
            set { lock (gate) current = value; }
        }

        static uint NextUInt()
        {
            lock (gate)
            {
                uint t = current.s0 ^ (current.s0 << 11);
                current.s0 = current.s1;
                current.s1 = current.s2;
                current.s2 = current.s3;
                current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
                return current.s3;
            }
        }

        // 0..1 inclusive.
        public static float value => (NextUInt() & 0x7FFFFFu) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive)
            {
                long span = (long)maxExclusive - minInclusive;
                return (int)(minInclusive + (long)(NextUInt() % (ulong)span));
            }
            // Reversed bounds: a value in (maxExclusive, minInclusive].
            long back = (long)minInclusive - maxExclusive;
            return (int)(minInclusive - (long)(NextUInt() % (ulong)back));
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    float sq = v.sqrMagnitude;
                    if (sq <= 1f && sq > 1e-6f) return v / (float)Math.Sqrt(sq);
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Quaternion rotation => rotationUniform;

        public static Quaternion rotationUniform
        {
            get
            {
                float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI;
                float a = (float)Math.Sqrt(1f - u1), b = (float)Math.Sqrt(u1);
                return new Quaternion(a * (float)Math.Sin(u2), a * (float)Math.Cos(u2), b * (float)Math.Sin(u3), b * (float)Math.Cos(u3));
            }
        }

        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax) =>
            ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) =>
            ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            Color c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }
}
