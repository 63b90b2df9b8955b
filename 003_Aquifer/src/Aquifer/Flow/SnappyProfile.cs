using UnityEngine;
using System.Collections.Generic;
namespace Aquifer.Flow
{
    [System.Serializable]
    public class SnappyProfile
    {
        /// <summary>
        /// One entry per face snapped to when its thresholds are met.
        /// </summary>
        public List<SnappyFace> faces = new List<SnappyFace>();
    }

    [System.Serializable]
    public class SnappyFace
    {
        public bool snapEyes = false;
        public bool blendOut = false;
        public TextAsset faceFile;
        /// <summary>
        /// Applied per fixed step, so the blend rate depends on the fixed timestep.
        /// </summary>
        public float lerpTime = 10f; //ragdoll adjusts based on time (on fixed update), so no deltatime required
        public List<BlendshapeThreshold> thresholds = new List<BlendshapeThreshold>();
    }
}
