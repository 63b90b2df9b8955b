// Stand-in for Naiwen's URP temporal anti-aliasing volume override (package not available here): plain data.
using UnityEngine.Rendering;

namespace Naiwen.TAA
{
    public sealed class TemporalAntiAliasing : VolumeComponent
    {
        public ClampedFloatParameter jitterSpread = new ClampedFloatParameter(0.75f, 0.1f, 1f);
        public ClampedFloatParameter sharpness = new ClampedFloatParameter(0.25f, 0f, 3f);
        public ClampedFloatParameter feedback = new ClampedFloatParameter(0.9f, 0f, 1f);

        public bool IsActive() => active;
    }
}
