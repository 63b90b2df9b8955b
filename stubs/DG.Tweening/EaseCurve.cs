// Stand-in for DOTween's ease equations (package not available here): the standard Penner curves, t and result in 0..1.
using System;

namespace DG.Tweening
{
    /// <summary>
    /// Turns a progress fraction t into the eased fraction for one Ease with Penner's formulas.
    /// Tween.Goto passes t in 0..1, mirrored on a Yoyo tween's odd loops, and lerps from the start
    /// value to the end value by the result, which the Back and Elastic curves push past 0..1.
    /// </summary>
    internal static class EaseCurve
    {
        const float Overshoot = 1.70158f;
        const float PI = (float)Math.PI;

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - (float)Math.Cos(t * PI / 2f);
                case Ease.OutSine: return (float)Math.Sin(t * PI / 2f);
                case Ease.InOutSine: return -0.5f * ((float)Math.Cos(PI * t) - 1f);
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return -t * (t - 2f);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: { float u = t - 1f; return u * u * u + 1f; }
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f + 4f * (t - 1f) * (t - 1f) * (t - 1f);
                case Ease.InQuart: return t * t * t * t;
                case Ease.OutQuart: { float u = t - 1f; return 1f - u * u * u * u; }
                case Ease.InOutQuart: { if (t < 0.5f) return 8f * t * t * t * t; float u = t - 1f; return 1f - 8f * u * u * u * u; }
                case Ease.InQuint: return t * t * t * t * t;
                case Ease.OutQuint: { float u = t - 1f; return u * u * u * u * u + 1f; }
                case Ease.InOutQuint: { if (t < 0.5f) return 16f * t * t * t * t * t; float u = t - 1f; return 1f + 16f * u * u * u * u * u; }
                case Ease.InExpo: return t <= 0f ? 0f : (float)Math.Pow(2, 10 * (t - 1f));
                case Ease.OutExpo: return t >= 1f ? 1f : 1f - (float)Math.Pow(2, -10 * t);
                case Ease.InOutExpo:
                    if (t <= 0f) return 0f;
                    if (t >= 1f) return 1f;
                    return t < 0.5f ? 0.5f * (float)Math.Pow(2, 20 * t - 10) : 1f - 0.5f * (float)Math.Pow(2, -20 * t + 10);
                case Ease.InCirc: return 1f - (float)Math.Sqrt(1f - t * t);
                case Ease.OutCirc: { float u = t - 1f; return (float)Math.Sqrt(1f - u * u); }
                case Ease.InOutCirc:
                    return t < 0.5f ? 0.5f * (1f - (float)Math.Sqrt(1f - 4f * t * t)) : 0.5f * ((float)Math.Sqrt(1f - (2f * t - 2f) * (2f * t - 2f)) + 1f);
                case Ease.InElastic:
                    if (t <= 0f || t >= 1f) return t <= 0f ? 0f : 1f;
                    return -(float)(Math.Pow(2, 10 * (t - 1)) * Math.Sin(((t - 1) - 0.075) * (2 * Math.PI) / 0.3));
                case Ease.OutElastic:
                    if (t <= 0f || t >= 1f) return t <= 0f ? 0f : 1f;
                    return (float)(Math.Pow(2, -10 * t) * Math.Sin((t - 0.075) * (2 * Math.PI) / 0.3) + 1);
                case Ease.InOutElastic:
                    if (t <= 0f || t >= 1f) return t <= 0f ? 0f : 1f;
                    {
                        double s = 2 * t - 1;
                        if (s < 0) return (float)(-0.5 * Math.Pow(2, 10 * s) * Math.Sin((s - 0.1125) * (2 * Math.PI) / 0.45));
                        return (float)(Math.Pow(2, -10 * s) * Math.Sin((s - 0.1125) * (2 * Math.PI) / 0.45) * 0.5 + 1);
                    }
                case Ease.InBack: return t * t * ((Overshoot + 1f) * t - Overshoot);
                case Ease.OutBack: { float u = t - 1f; return u * u * ((Overshoot + 1f) * u + Overshoot) + 1f; }
                case Ease.InOutBack:
                    {
                        float s = Overshoot * 1.525f;
                        if (t < 0.5f) { float u = 2f * t; return 0.5f * (u * u * ((s + 1f) * u - s)); }
                        float v = 2f * t - 2f;
                        return 0.5f * (v * v * ((s + 1f) * v + s) + 2f);
                    }
                case Ease.InBounce: return 1f - OutBounce(1f - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce: return t < 0.5f ? 0.5f * (1f - OutBounce(1f - 2f * t)) : 0.5f * OutBounce(2f * t - 1f) + 0.5f;
                case Ease.INTERNAL_Zero: return 1f;
                // Flash, InFlash, OutFlash, InOutFlash and INTERNAL_Custom land here and move
                // linearly in this stub, unlike DOTween, which gives the flash eases their own
                // curves and evaluates custom ones.
                default: return t;
            }
        }

        static float OutBounce(float t)
        {
            if (t < 1f / 2.75f) return 7.5625f * t * t;
            if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
            if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
            t -= 2.625f / 2.75f;
            return 7.5625f * t * t + 0.984375f;
        }
    }
}
