// Stand-in for UnityEngine's AnimationCurve, Keyframe, WrapMode and WeightedMode (engine not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1
    }

    public enum WeightedMode
    {
        None = 0,
        In = 1,
        Out = 2,
        Both = 3
    }

    [Serializable]
    [JsonObject(MemberSerialization.Fields)]
    public struct Keyframe
    {
        const float kDefaultWeight = 1f / 3f;

        [JsonProperty("time")] float m_Time;
        [JsonProperty("value")] float m_Value;
        [JsonProperty("inSlope")] float m_InTangent;
        [JsonProperty("outSlope")] float m_OutTangent;
        [JsonProperty("tangentMode")] int m_TangentMode;
        [JsonProperty("weightedMode")] WeightedMode m_WeightedMode;
        [JsonProperty("inWeight")] float m_InWeight;
        [JsonProperty("outWeight")] float m_OutWeight;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f, kDefaultWeight, kDefaultWeight) { }

        public Keyframe(float time, float value, float inTangent, float outTangent) : this(time, value, inTangent, outTangent, kDefaultWeight, kDefaultWeight) { }

        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
            m_TangentMode = 0;
            m_WeightedMode = WeightedMode.None;
            m_InWeight = inWeight;
            m_OutWeight = outWeight;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
        public float inWeight { get => m_InWeight; set => m_InWeight = value; }
        public float outWeight { get => m_OutWeight; set => m_OutWeight = value; }
        public WeightedMode weightedMode { get => m_WeightedMode; set => m_WeightedMode = value; }
        public int tangentMode { get => m_TangentMode; set => m_TangentMode = value; }
    }

    // Evaluated as cubic Hermite segments from the keys' tangents (weights are ignored).
    [Serializable]
    [JsonObject(MemberSerialization.Fields)]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        [JsonProperty("m_Curve")] List<Keyframe> m_Keys = new List<Keyframe>();
        [JsonProperty("m_PreInfinity")] WrapMode m_PreWrapMode = WrapMode.ClampForever;
        [JsonProperty("m_PostInfinity")] WrapMode m_PostWrapMode = WrapMode.ClampForever;

        public AnimationCurve() { }

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null) this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set => m_Keys = value == null ? new List<Keyframe>() : value.OrderBy(k => k.time).ToList();
        }

        public int length => m_Keys.Count;

        public Keyframe this[int index] => m_Keys[index];

        public WrapMode preWrapMode { get => m_PreWrapMode; set => m_PreWrapMode = value; }
        public WrapMode postWrapMode { get => m_PostWrapMode; set => m_PostWrapMode = value; }

        public int AddKey(float time, float value)
        {
            int index = AddKey(new Keyframe(time, value));
            if (index < 0) return index;
            // Smooth tangent from the neighbours; flat at the ends.
            float slope = 0f;
            if (index > 0 && index < m_Keys.Count - 1)
            {
                Keyframe prev = m_Keys[index - 1], next = m_Keys[index + 1];
                float dt = next.time - prev.time;
                if (dt > 0f) slope = (next.value - prev.value) / dt;
            }
            Keyframe k = m_Keys[index];
            k.inTangent = slope;
            k.outTangent = slope;
            m_Keys[index] = k;
            return index;
        }

        public int AddKey(Keyframe key)
        {
            int index = 0;
            while (index < m_Keys.Count && m_Keys[index].time < key.time) index++;
            if (index < m_Keys.Count && m_Keys[index].time == key.time) return -1;
            m_Keys.Insert(index, key);
            return index;
        }

        public int MoveKey(int index, Keyframe key)
        {
            if (index < 0 || index >= m_Keys.Count) throw new ArgumentOutOfRangeException(nameof(index));
            float oldTime = m_Keys[index].time;
            m_Keys.RemoveAt(index);
            int i = 0;
            while (i < m_Keys.Count && m_Keys[i].time < key.time) i++;
            if (i < m_Keys.Count && m_Keys[i].time == key.time)
            {
                // Another key holds that time: the moved key keeps its old time.
                key.time = oldTime;
                m_Keys.Insert(index, key);
                return index;
            }
            m_Keys.Insert(i, key);
            return i;
        }

        public void RemoveKey(int index)
        {
            if (index < 0 || index >= m_Keys.Count) throw new ArgumentOutOfRangeException(nameof(index));
            m_Keys.RemoveAt(index);
        }

        public void ClearKeys() => m_Keys.Clear();

        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0) return 0f;
            if (n == 1) return m_Keys[0].value;
            float start = m_Keys[0].time, end = m_Keys[n - 1].time, span = end - start;
            if (time < start)
            {
                if (span <= 0f) return m_Keys[0].value;
                if (m_PreWrapMode == WrapMode.Loop) time = start + Mathf.Repeat(time - start, span);
                else if (m_PreWrapMode == WrapMode.PingPong) time = start + Mathf.PingPong(time - start, span);
                else return m_Keys[0].value;
            }
            else if (time > end)
            {
                if (span <= 0f) return m_Keys[n - 1].value;
                if (m_PostWrapMode == WrapMode.Loop) time = start + Mathf.Repeat(time - start, span);
                else if (m_PostWrapMode == WrapMode.PingPong) time = start + Mathf.PingPong(time - start, span);
                else return m_Keys[n - 1].value;
            }

            // Last key whose time is <= time, kept below the final key.
            int lo = 0, hi = n - 2;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (m_Keys[mid].time <= time) lo = mid;
                else hi = mid - 1;
            }
            Keyframe k0 = m_Keys[lo], k1 = m_Keys[lo + 1];
            return Hermite(k0, k1, time);
        }

        static float Hermite(Keyframe k0, Keyframe k1, float time)
        {
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return time >= k1.time ? k1.value : k0.value;
            float s = Mathf.Clamp01((time - k0.time) / dt);
            float s2 = s * s, s3 = s2 * s;
            float m0 = k0.outTangent * dt, m1 = k1.inTangent * dt;
            return (2f * s3 - 3f * s2 + 1f) * k0.value + (s3 - 2f * s2 + s) * m0 + (-2f * s3 + 3f * s2) * k1.value + (s3 - s2) * m1;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, value));
            return new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public bool Equals(AnimationCurve other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            return m_PreWrapMode == other.m_PreWrapMode && m_PostWrapMode == other.m_PostWrapMode && m_Keys.SequenceEqual(other.m_Keys);
        }

        public override bool Equals(object o) => o is AnimationCurve c && Equals(c);

        public override int GetHashCode()
        {
            int h = 17;
            foreach (var k in m_Keys) h = h * 31 + k.time.GetHashCode() ^ k.value.GetHashCode();
            return h;
        }
    }
}
