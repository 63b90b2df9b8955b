// Stand-in for Cinemachine 2.x's paths (package not available here): CinemachinePath interpolates its waypoints
// linearly, CinemachineSmoothPath with Catmull-Rom; positions are in the path's local space.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinemachine
{
    public abstract class CinemachinePathBase : MonoBehaviour
    {
        public enum PositionUnits { PathUnits, Distance, Normalized }

        public int m_Resolution = 20;

        public abstract float MinPos { get; }
        public abstract float MaxPos { get; }
        public abstract bool Looped { get; }
        public virtual int DistanceCacheSampleStepsPerSegment => m_Resolution;

        // Local position at a native path unit (segment index + fraction).
        protected abstract Vector3 LocalPosition(float pos);
        protected abstract float LocalRoll(float pos);

        public virtual float StandardizePos(float pos)
        {
            if (Looped && MaxPos > 0)
            {
                pos %= MaxPos;
                if (pos < 0) pos += MaxPos;
                return pos;
            }
            return Mathf.Clamp(pos, MinPos, MaxPos);
        }

        public Vector3 EvaluatePosition(float pos) => transform.TransformPoint(LocalPosition(StandardizePos(pos)));

        public Vector3 EvaluateTangent(float pos)
        {
            pos = StandardizePos(pos);
            float d = 0.001f;
            float a = Looped ? pos - d : Mathf.Max(MinPos, pos - d);
            float b = Looped ? pos + d : Mathf.Min(MaxPos, pos + d);
            if (b <= a) return transform.rotation * Vector3.forward;
            return transform.TransformDirection(LocalPosition(StandardizePos(b)) - LocalPosition(StandardizePos(a))).normalized;
        }

        public Quaternion EvaluateOrientation(float pos)
        {
            Vector3 fwd = EvaluateTangent(pos);
            if (fwd.sqrMagnitude < 1e-8f) return transform.rotation;
            Quaternion q = Quaternion.LookRotation(fwd, transform.up);
            return q * Quaternion.AngleAxis(LocalRoll(StandardizePos(pos)), Vector3.forward);
        }

        public Vector3 EvaluatePositionAtUnit(float pos, PositionUnits units) => EvaluatePosition(ToNativePathUnits(pos, units));
        public Vector3 EvaluateTangentAtUnit(float pos, PositionUnits units) => EvaluateTangent(ToNativePathUnits(pos, units));
        public Quaternion EvaluateOrientationAtUnit(float pos, PositionUnits units) => EvaluateOrientation(ToNativePathUnits(pos, units));

        public float PathLength
        {
            get
            {
                float[] cum = Cumulative();
                return cum[cum.Length - 1];
            }
        }

        public float StandardizeUnit(float pos, PositionUnits units)
        {
            if (units == PositionUnits.PathUnits) return StandardizePos(pos);
            if (units == PositionUnits.Normalized) return Looped ? Mathf.Repeat(pos, 1f) : Mathf.Clamp01(pos);
            float len = PathLength;
            return Looped && len > 0 ? Mathf.Repeat(pos, len) : Mathf.Clamp(pos, 0, len);
        }

        public float ToNativePathUnits(float pos, PositionUnits units)
        {
            if (units == PositionUnits.PathUnits) return pos;
            float len = PathLength;
            if (len < 1e-6f) return MinPos;
            float distance = units == PositionUnits.Normalized ? StandardizeUnit(pos, units) * len : StandardizeUnit(pos, units);
            return DistanceToNative(distance);
        }

        public float FromPathNativeUnits(float pos, PositionUnits units)
        {
            if (units == PositionUnits.PathUnits) return pos;
            float len = PathLength;
            float distance = NativeToDistance(StandardizePos(pos));
            return units == PositionUnits.Normalized ? (len > 0 ? distance / len : 0) : distance;
        }

        // Arc length at each sample (steps per unit), from MinPos to MaxPos.
        float[] Cumulative()
        {
            int steps = Mathf.Max(1, DistanceCacheSampleStepsPerSegment);
            int count = Mathf.Max(1, Mathf.CeilToInt((MaxPos - MinPos) * steps));
            var cum = new float[count + 1];
            Vector3 prev = EvaluatePosition(MinPos);
            for (int i = 1; i <= count; i++)
            {
                Vector3 p = EvaluatePosition(Mathf.Lerp(MinPos, MaxPos, (float)i / count));
                cum[i] = cum[i - 1] + Vector3.Distance(prev, p);
                prev = p;
            }
            return cum;
        }

        float DistanceToNative(float distance)
        {
            float[] cum = Cumulative();
            int count = cum.Length - 1;
            for (int i = 1; i <= count; i++)
            {
                if (distance <= cum[i] || i == count)
                {
                    float seg = cum[i] - cum[i - 1];
                    float f = seg > 1e-6f ? Mathf.Clamp01((distance - cum[i - 1]) / seg) : 0f;
                    return Mathf.Lerp(MinPos, MaxPos, (i - 1 + f) / count);
                }
            }
            return MaxPos;
        }

        float NativeToDistance(float pos)
        {
            float[] cum = Cumulative();
            int count = cum.Length - 1;
            float x = MaxPos > MinPos ? (pos - MinPos) / (MaxPos - MinPos) * count : 0;
            int i = Mathf.Clamp(Mathf.FloorToInt(x), 0, count - 1);
            return Mathf.Lerp(cum[i], cum[i + 1], x - i);
        }
    }

    public class CinemachinePath : CinemachinePathBase
    {
        [Serializable]
        public struct Waypoint
        {
            public Vector3 position;
            /// <summary>
            /// The tangent is never read in this stub, so segments run straight between waypoints.
            /// Cinemachine's CinemachinePath uses the tangents to bend each segment into a Bezier
            /// curve.
            /// </summary>
            public Vector3 tangent;
            public float roll;
        }

        public bool m_Looped;
        public Waypoint[] m_Waypoints = new Waypoint[0];

        public override float MinPos => 0;
        public override float MaxPos
        {
            get
            {
                int n = m_Waypoints == null ? 0 : m_Waypoints.Length;
                if (n == 0) return 0;
                return m_Looped ? n : n - 1;
            }
        }
        public override bool Looped => m_Looped;
        public override int DistanceCacheSampleStepsPerSegment => 1;

        void Segment(float pos, out int a, out int b, out float t)
        {
            int n = m_Waypoints.Length;
            a = Mathf.Clamp(Mathf.FloorToInt(pos), 0, Mathf.Max(0, (int)MaxPos - 1));
            t = pos - a;
            b = m_Looped ? (a + 1) % n : Mathf.Min(a + 1, n - 1);
        }

        protected override Vector3 LocalPosition(float pos)
        {
            if (m_Waypoints == null || m_Waypoints.Length == 0) return Vector3.zero;
            if (m_Waypoints.Length == 1) return m_Waypoints[0].position;
            Segment(pos, out int a, out int b, out float t);
            return Vector3.Lerp(m_Waypoints[a].position, m_Waypoints[b].position, t);
        }

        protected override float LocalRoll(float pos)
        {
            if (m_Waypoints == null || m_Waypoints.Length == 0) return 0;
            if (m_Waypoints.Length == 1) return m_Waypoints[0].roll;
            Segment(pos, out int a, out int b, out float t);
            return Mathf.Lerp(m_Waypoints[a].roll, m_Waypoints[b].roll, t);
        }
    }

    public class CinemachineSmoothPath : CinemachinePathBase
    {
        [Serializable]
        public struct Waypoint
        {
            public Vector3 position;
            public float roll;
        }

        public bool m_Looped;
        public Waypoint[] m_Waypoints = new Waypoint[0];

        public override float MinPos => 0;
        public override float MaxPos
        {
            get
            {
                int n = m_Waypoints == null ? 0 : m_Waypoints.Length;
                if (n == 0) return 0;
                return m_Looped ? n : n - 1;
            }
        }
        public override bool Looped => m_Looped;

        Waypoint At(int i)
        {
            int n = m_Waypoints.Length;
            if (m_Looped) return m_Waypoints[((i % n) + n) % n];
            return m_Waypoints[Mathf.Clamp(i, 0, n - 1)];
        }

        protected override Vector3 LocalPosition(float pos)
        {
            if (m_Waypoints == null || m_Waypoints.Length == 0) return Vector3.zero;
            if (m_Waypoints.Length == 1) return m_Waypoints[0].position;
            int a = Mathf.Clamp(Mathf.FloorToInt(pos), 0, Mathf.Max(0, (int)MaxPos - 1));
            float t = pos - a;
            Vector3 p0 = At(a - 1).position, p1 = At(a).position, p2 = At(a + 1).position, p3 = At(a + 2).position;
            if (!m_Looped)
            {
                if (a == 0) p0 = 2f * p1 - p2;
                if (a + 2 > m_Waypoints.Length - 1) p3 = 2f * p2 - p1;
            }
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        protected override float LocalRoll(float pos)
        {
            if (m_Waypoints == null || m_Waypoints.Length == 0) return 0;
            int a = Mathf.Clamp(Mathf.FloorToInt(pos), 0, Mathf.Max(0, (int)MaxPos - 1));
            return Mathf.Lerp(At(a).roll, At(a + 1).roll, pos - a);
        }
    }
}
