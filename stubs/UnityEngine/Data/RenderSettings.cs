// Stand-in for UnityEngine's RenderSettings and LightProbes (engine not available here): the scene's render
// settings are kept as data; nothing is lit or drawn.
namespace UnityEngine
{
    /// <summary>
    /// Clear runs when the type loads and again on every engine reset, so each property goes back
    /// to the same defaults. Tetrahedralizing light probes only raises the completion event, and
    /// the async form hands that call to StandInEngine.Post.
    /// </summary>
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        static RenderSettings()
        {
            StandInEngine.Resetting += Clear;
            Clear();
        }

        static void Clear()
        {
            skybox = null;
            sun = null;
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientIntensity = 1f;
            reflectionIntensity = 1f;
            fog = false;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogMode = FogMode.ExponentialSquared;
            fogDensity = 0.01f;
            fogStartDistance = 0f;
            fogEndDistance = 300f;
        }

        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; }
        public static float reflectionIntensity { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
    }

    public sealed class LightProbes : Object
    {
        public static event System.Action tetrahedralizationCompleted;

        public static void Tetrahedralize()
        {
            tetrahedralizationCompleted?.Invoke();
        }

        public static void TetrahedralizeAsync()
        {
            StandInEngine.Post(() => tetrahedralizationCompleted?.Invoke());
        }
    }
}
