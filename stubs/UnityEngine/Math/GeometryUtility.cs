// Stand-in for UnityEngine's GeometryUtility (engine not available here).
// Partial: the Camera overload of CalculateFrustumPlanes can live beside the Camera stand-in.

namespace UnityEngine
{
    public static partial class GeometryUtility
    {
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            for (int i = 0; i < planes.Length; i++)
            {
                Vector3 n = planes[i].normal;
                float r = e.x * System.Math.Abs(n.x) + e.y * System.Math.Abs(n.y) + e.z * System.Math.Abs(n.z);
                if (planes[i].GetDistanceToPoint(c) + r < 0f) return false;
            }
            return true;
        }

        // Planes in Unity's order: left, right, bottom, top, near, far; normals point inwards.
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(worldToProjectionMatrix, planes);
            return planes;
        }

        /// <summary>
        /// A planes array longer than six is accepted here with its extra entries left untouched,
        /// and a shorter one fails with an index error, unlike Unity, which throws
        /// ArgumentException unless the length is exactly six.
        /// </summary>
        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            Vector4 r0 = worldToProjectionMatrix.GetRow(0), r1 = worldToProjectionMatrix.GetRow(1);
            Vector4 r2 = worldToProjectionMatrix.GetRow(2), r3 = worldToProjectionMatrix.GetRow(3);
            planes[0] = FromRow(r3 + r0);
            planes[1] = FromRow(r3 - r0);
            planes[2] = FromRow(r3 + r1);
            planes[3] = FromRow(r3 - r1);
            planes[4] = FromRow(r3 + r2);
            planes[5] = FromRow(r3 - r2);
        }

        static Plane FromRow(Vector4 v)
        {
            var n = new Vector3(v.x, v.y, v.z);
            float mag = n.magnitude;
            if (mag < 1e-12f) return new Plane(Vector3.up, 0f);
            var p = new Plane();
            p.normal = n / mag;
            p.distance = v.w / mag;
            return p;
        }

        /// <summary>
        /// A null or empty positions array gives a zero-size bounds at the origin here, unlike
        /// Unity, which throws.
        /// </summary>
        public static Bounds CalculateBounds(Vector3[] positions, Matrix4x4 transform)
        {
            if (positions == null || positions.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var b = new Bounds(transform.MultiplyPoint3x4(positions[0]), Vector3.zero);
            for (int i = 1; i < positions.Length; i++) b.Encapsulate(transform.MultiplyPoint3x4(positions[i]));
            return b;
        }
    }
}
