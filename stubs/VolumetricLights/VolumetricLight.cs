// Stand-in for the Volumetric Lights asset's VolumetricLight component (asset not available here; the project
// holds its enums and the PropertiesChangedEvent delegate): plain data, nothing is drawn.
using UnityEngine;

namespace VolumetricLights
{
    public class VolumetricLight : MonoBehaviour
    {
        public float density = 0.2f;
        public float brightness = 1f;
        public Color mediumAlbedo = Color.white;
        public float noiseStrength = 1f;
        public float noiseScale = 5f;

        public Light lightComp => GetComponent<Light>();
    }
}
