// Stand-in for UnityEngine.Rendering's render pipeline settings (engine not available here): plain data.
namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
        public virtual string renderPipelineShaderTag => "";
    }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset asset;
        static bool hooked;

        public static RenderPipelineAsset renderPipelineAsset
        {
            get => asset;
            set
            {
                if (!hooked) { hooked = true; StandInEngine.Resetting += () => asset = null; }
                asset = value;
            }
        }

        public static RenderPipelineAsset defaultRenderPipeline { get => renderPipelineAsset; set => renderPipelineAsset = value; }
        /// <summary>
        /// This stub always returns the one asset set in GraphicsSettings. Unity returns the active
        /// quality level's pipeline asset when one is set.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => renderPipelineAsset;
        public static bool lightsUseLinearIntensity { get; set; }
        public static bool useScriptableRenderPipelineBatching { get; set; }
    }
}
