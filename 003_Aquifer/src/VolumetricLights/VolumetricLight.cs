/*
 * Enums for volumetric light settings, and a delegate that receives a VolumetricLight when its
 * properties change.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace VolumetricLights
{
    public enum BlendMode
    {
        Additive = 0, Blend = 1, PreMultiply = 2
    }

    public enum ShadowBakeMode
    {
        HalfSphere, CubemapOneFacePerFrame, CubemapAll6FacesPerFrame
    }

    public enum ShadowOrientation
    {
        ToCamera, FixedDirection
    }

    public enum ShadowBakeInterval
    {
        OnStart, EveryFrame
    }

    public enum AttenuationMode
    {
        Simple, Quadratic
    }

    public enum RaymarchPresets
    {
        /// <summary>
        /// Preset values step by ten, with UserDefined at zero, so each preset keeps a fixed
        /// number.
        /// </summary>
        UserDefined = 0, Default = 10, Faster = 20, EvenFaster = 30, LightSpeed = 40
    }

    public delegate void PropertiesChangedEvent(VolumetricLight volumetricLight);
}
