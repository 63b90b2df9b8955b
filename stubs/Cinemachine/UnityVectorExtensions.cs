// Stand-in for Cinemachine.Utility's vector extensions (package not available here): real math.
using UnityEngine;

namespace Cinemachine.Utility
{
    public static class UnityVectorExtensions
    {
        public const float Epsilon = 0.0001f;

        /// <summary>
        /// This divides by the normal's squared length, so unlike Cinemachine's version it gives
        /// the true projection for a normal that is not unit length, and it returns the vector
        /// unchanged for a near-zero normal.
        /// </summary>
        public static Vector3 ProjectOntoPlane(this Vector3 vector, Vector3 planeNormal)
        {
            float sqr = planeNormal.sqrMagnitude;
            if (sqr < Epsilon * Epsilon) return vector;
            return vector - planeNormal * (Vector3.Dot(vector, planeNormal) / sqr);
        }

        public static bool AlmostZero(this Vector3 v) => v.sqrMagnitude < Epsilon * Epsilon;
    }
}
