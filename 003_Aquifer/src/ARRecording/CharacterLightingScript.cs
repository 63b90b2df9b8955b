/*
 * LightData is a read-only holder for an intensity, range and color fixed at construction.
 * CharacterLight wraps a Unity Light and copies its range, intensity and color into public fields
 * when it is created. UpdateLight writes those fields back to the light. The SetLightData
 * overloads write to the light directly and leave the fields alone, so a later UpdateLight call
 * restores whatever the fields still hold.
 */
using Aquifer.Flow;
using UnityEngine;

namespace ARRecording
{
    /// <summary>
    /// Data class for lighting
    /// </summary>
    public class LightData
    {
        /// <summary>
        /// These fields are set only in the constructor, and the properties below have getters
        /// only, so a LightData never changes once built.
        /// </summary>
        private float intensity;
        private float range;
        private Color color;

        public LightData(float intensity, float range, Color color)
        {
            this.intensity = intensity;
            this.range = range;
            this.color = color;
        }
        public float Intensity { get => intensity;  }
        public float Range { get => range; }
        public Color Color { get => color; }
    }


    /// <summary>
    /// Light for characters to manipulate
    /// </summary>
    [System.Serializable]
    public class CharacterLight
    {
        public Light light;
        public float range;
        public float intensity;
        public Color color;

        public CharacterLight(Light light)
        {
            // Copying the light's current values means an UpdateLight right after construction
            // leaves the light as it was; a null light throws on the next line.
            this.light = light;
            this.range = this.light.range;
            this.intensity = this.light.intensity;
            this.color = this.light.color;
        }

        /// <summary>
        /// Changes to the public fields, for example made in the Inspector because the class is
        /// Serializable, reach the light only when this is called.
        /// </summary>
        public void UpdateLight()
        {
            light.range = range;
            light.intensity = intensity;
            light.color = color;
        }

        public void SetLightData(bool state, float range, float intensity, Color color)
        {
            // This toggles the light's whole GameObject, so every other component on that object
            // is switched on or off too.
            light.gameObject.SetActive(state);
            light.range = range;
            light.intensity = intensity;
            light.color = color;
        }

        /// <summary>
        /// The active state and the color are left as they are.
        /// </summary>
        public void SetLightData(float range, float intensity)
        {
            light.range = range;
            light.intensity = intensity;
        }

        public void SetLightData(bool state, float range, float intensity)
        {
            light.gameObject.SetActive(state);
            light.range = range;
            light.intensity = intensity;
        }
    }

}
