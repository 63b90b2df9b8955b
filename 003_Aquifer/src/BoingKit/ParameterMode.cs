/*
 * Chooses exponential, or oscillation given by half-life or by damping ratio.
 */
using System;
using Math = BoingKit.BoingMath;

namespace BoingKit
{
    public enum ParameterMode
    {
        Exponential,
        OscillationByHalfLife,
        OscillationByDampingRatio,
    }
}
