/*
 * Serializable settings classes for face shapes. A stop-motion profile lists face files, each
 * chosen by a target blendshape and threshold, plus a closed-mouth face. A phoneme face pairs a
 * blendshape with a priority modifier and thresholds, and each threshold's max defaults to 100.
 */
using UnityEngine;

namespace Aquifer.Flow
{
    [System.Serializable]
    public class StopMotionProfile
    {
        public TextAsset closedMouthFace;
        public System.Collections.Generic.List<StopMotionFace> faces = new System.Collections.Generic.List<StopMotionFace>();
    }

    [System.Serializable]
    public class StopMotionFace
    {
        public TextAsset faceFile;
        public string targetBlendshapeName;
        public float threshold;
    }

    [System.Serializable]
    public class PhonemeFace
    {
        public string phonemeBlendshapeName = "";
        public float priorityModifier = 1f;
        public System.Collections.Generic.List<BlendshapeThreshold> thresholds = new System.Collections.Generic.List<BlendshapeThreshold>();
    }

    [System.Serializable]
    public class BlendshapeThreshold
    {
        public string targetBlendshapeName;
        public float threshold;
        public float max = 100f;
    }
}
