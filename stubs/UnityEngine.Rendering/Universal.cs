// Stand-in for UnityEngine.Rendering.Universal (URP, engine not available here): the depth of field override,
// the pipeline asset and the camera's additional data, as plain data.
using System;

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off = 0, Gaussian = 1, Bokeh = 2 }

    [Serializable]
    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        public DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter gaussianStart = new MinFloatParameter(10f, 0f);
        public MinFloatParameter gaussianEnd = new MinFloatParameter(30f, 0f);
        public ClampedFloatParameter gaussianMaxRadius = new ClampedFloatParameter(1f, 0.5f, 1.5f);
        public BoolParameter highQualitySampling = new BoolParameter(false);
        public MinFloatParameter focusDistance = new MinFloatParameter(10f, 0.1f);
        public ClampedFloatParameter aperture = new ClampedFloatParameter(5.6f, 1f, 32f);
        public ClampedFloatParameter focalLength = new ClampedFloatParameter(50f, 1f, 300f);
        public ClampedIntParameter bladeCount = new ClampedIntParameter(5, 3, 9);
        public ClampedFloatParameter bladeCurvature = new ClampedFloatParameter(1f, 0f, 1f);
        public ClampedFloatParameter bladeRotation = new ClampedFloatParameter(0f, -180f, 180f);

        public bool IsActive() => active && mode.value != DepthOfFieldMode.Off;
    }

    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2 }
    public enum CameraRenderType { Base = 0, Overlay = 1 }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public int msaaSampleCount { get; set; } = 1;
        /// <summary>
        /// These properties store any value in this stub, unlike URP, whose setters clamp the
        /// render scale to between 0.1 and 2 and keep the shadow distance from going below zero.
        /// </summary>
        public float renderScale { get; set; } = 1f;
        public bool supportsHDR { get; set; } = true;
        public float shadowDistance { get; set; } = 50f;
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool renderShadows { get; set; } = true;
        public bool requiresDepthTexture { get; set; }
        public bool requiresColorTexture { get; set; }
        public bool stopNaN { get; set; }
        public bool dithering { get; set; }
        public CameraRenderType renderType { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public Transform volumeTrigger { get; set; }
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            GameObject go = camera.gameObject;
            UniversalAdditionalCameraData data = go.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : go.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
