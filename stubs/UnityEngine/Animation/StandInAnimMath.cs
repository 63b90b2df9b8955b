// Stand-in helper for the animation stand-ins (engine not available here): small vector and quaternion math they share.
using System;

namespace UnityEngine
{
    internal static class StandInAnimMath
    {
        /// <summary>
        /// Unlike Unity's Mathf.Repeat, the result is not clamped to the range 0 to length.
        /// </summary>
        public static float Repeat(float t, float length) => t - MathF.Floor(t / length) * length;

        public static float PingPong(float t, float length)
        {
            t = Repeat(t, length * 2f);
            return length - MathF.Abs(t - length);
        }

        public static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        public static Vector3 With(Vector3 v, int i, float value)
        {
            if (i == 0) v.x = value;
            else if (i == 1) v.y = value;
            else v.z = value;
            return v;
        }

        public static float Get(Quaternion q, int i) => i == 0 ? q.x : i == 1 ? q.y : i == 2 ? q.z : q.w;

        public static Quaternion With(Quaternion q, int i, float value)
        {
            if (i == 0) q.x = value;
            else if (i == 1) q.y = value;
            else if (i == 2) q.z = value;
            else q.w = value;
            return q;
        }

        public static Quaternion Normalize(Quaternion q)
        {
            float m = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (m < 1e-8f) return Quaternion.identity;
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(Safe(a.x, b.x), Safe(a.y, b.y), Safe(a.z, b.z));

        private static float Safe(float a, float b) => MathF.Abs(b) < 1e-8f ? 0f : a / b;

        // The shortest rotation taking direction `from` onto direction `to`.
        public static Quaternion FromTo(Vector3 from, Vector3 to)
        {
            float fm = from.magnitude, tm = to.magnitude;
            if (fm < 1e-8f || tm < 1e-8f) return Quaternion.identity;
            from /= fm;
            to /= tm;
            float d = Mathf.Clamp(Vector3.Dot(from, to), -1f, 1f);
            Vector3 axis = Vector3.Cross(from, to);
            if (axis.magnitude < 1e-6f)
            {
                if (d > 0f) return Quaternion.identity;
                axis = Vector3.Cross(from, MathF.Abs(from.x) < 0.9f ? new Vector3(1f, 0f, 0f) : new Vector3(0f, 1f, 0f));
            }
            return Quaternion.AngleAxis(MathF.Acos(d) * (180f / MathF.PI), axis.normalized);
        }
    }
}
