// Stand-in for Cinemachine 2.x's NoiseSettings asset (package not available here): position and orientation
// noise channels, evaluated with Perlin noise (or a sine wave for constant channels).
using System;
using UnityEngine;

namespace Cinemachine
{
    public abstract class SignalSourceAsset : ScriptableObject
    {
        public abstract float SignalDuration { get; }
        public abstract void GetSignal(float timeSinceSignalStart, out Vector3 pos, out Quaternion rot);
    }

    public sealed class NoiseSettings : SignalSourceAsset
    {
        [Serializable]
        public struct NoiseParams
        {
            public float Frequency;
            public float Amplitude;
            public bool Constant;

            public float GetValueAt(float time, float timeOffset)
            {
                float t = Frequency * time + timeOffset;
                if (Constant) return Mathf.Cos(t * 2f * Mathf.PI) * Amplitude * 0.5f;
                return (Mathf.PerlinNoise(t, 0f) - 0.5f) * Amplitude;
            }
        }

        [Serializable]
        public struct TransformNoiseParams
        {
            public NoiseParams X;
            public NoiseParams Y;
            public NoiseParams Z;

            public Vector3 GetValueAt(float time, Vector3 timeOffsets) =>
                new Vector3(X.GetValueAt(time, timeOffsets.x), Y.GetValueAt(time, timeOffsets.y), Z.GetValueAt(time, timeOffsets.z));
        }

        public TransformNoiseParams[] PositionNoise = new TransformNoiseParams[0];
        public TransformNoiseParams[] OrientationNoise = new TransformNoiseParams[0];

        public override float SignalDuration => 0f;

        public static Vector3 GetCombinedFilterResults(TransformNoiseParams[] noiseParams, float time, Vector3 timeOffsets)
        {
            Vector3 sum = Vector3.zero;
            if (noiseParams != null)
                foreach (TransformNoiseParams p in noiseParams) sum += p.GetValueAt(time, timeOffsets);
            return sum;
        }

        public override void GetSignal(float timeSinceSignalStart, out Vector3 pos, out Quaternion rot)
            => GetSignal(timeSinceSignalStart, Vector3.zero, out pos, out rot);

        public void GetSignal(float time, Vector3 seed, out Vector3 pos, out Quaternion rot)
        {
            pos = GetCombinedFilterResults(PositionNoise, time, seed);
            rot = Quaternion.Euler(GetCombinedFilterResults(OrientationNoise, time, seed));
        }
    }
}
