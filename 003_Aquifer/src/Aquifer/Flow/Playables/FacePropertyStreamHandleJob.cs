/*
 * Animation job that, on each animation pass, writes a weight into every blend shape property
 * handle, pairing handles and weights by index. It also carries head, neck and twist transform
 * handles with target rotations.
 */
using UnityEngine;
using UnityEngine.Animations;
using Unity.Collections;

namespace Aquifer.Flow.Playables
{
    public struct FacePropertyStreamHandleJob : IAnimationJob
    {
        //BlendShape
        public NativeArray<PropertyStreamHandle> blendShapeHandles;
        /// <summary>
        /// Indexed in parallel with blendShapeHandles and must have at least as many elements.
        /// </summary>
        public NativeArray<float> blendShapeWeights;

        //Head
        public TransformStreamHandle headTransformHandle;
        public Quaternion headRotation;

        //Neck
        public TransformStreamHandle neckTransformHandle;
        public Quaternion neckRotation;

        //Twist
        public TransformStreamHandle twistTransformHandle;
        public Quaternion twistRotation;
        
        public void ProcessRootMotion(AnimationStream stream)
        {
        }

        public void ProcessAnimation(AnimationStream stream)
        {
            for (int i = 0; i < blendShapeHandles.Length; i++)
            {
                blendShapeHandles[i].SetFloat(stream, blendShapeWeights[i]);
            }
        }
    }
}
