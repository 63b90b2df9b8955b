// Stand-in for BoingKit's Vector3Spring and BoingMath (package partly in the project; the rest not available here).
using UnityEngine;

namespace BoingKit
{
    public static class BoingMath
    {
        // The fraction of the gap left after deltaTime when half of it closes every halfLife.
        public static float HalfLifeDecay(float halfLife, float deltaTime)
        {
            if (halfLife <= 0f) return 0f;
            return Mathf.Pow(0.5f, deltaTime / halfLife);
        }
    }

    public struct Vector3Spring
    {
        public Vector3 Value;
        public Vector3 Velocity;

        public void Reset()
        {
            Value = Vector3.zero;
            Velocity = Vector3.zero;
        }

        public void Reset(Vector3 initValue)
        {
            Value = initValue;
            Velocity = Vector3.zero;
        }

        // Closes half of the gap to the target every halfLife seconds.
        public Vector3 TrackExponential(Vector3 targetValue, float halfLife, float deltaTime)
        {
            Vector3 previous = Value;
            Value = targetValue + (Value - targetValue) * BoingMath.HalfLifeDecay(halfLife, deltaTime);
            Velocity = deltaTime > 0f ? (Value - previous) / deltaTime : Vector3.zero;
            return Value;
        }
    }
}
