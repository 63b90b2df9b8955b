/*
 * Binds the character's root transform and six marked joints to an Animator, so an animation job
 * can read their positions from the stream. Each handle lives in a persistently allocated
 * NativeReference, so the owner must call Dispose; PoserPoseJob does this in its own Dispose. The
 * Has flags record which joints were found in the joint map. Job code checks them before reading a
 * handle, because an unbound handle stays zeroed.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;

namespace Aquifer.BelvoLio.Poser
{
    public struct PoserJobTransforms : IDisposable
    {
        /// <summary>
        /// This is a scene handle, unlike the stream handles below; the job reads only its
        /// rotation, to get the character's forward, up, right and back axes.
        /// </summary>
        public NativeReference<TransformSceneHandle> CharacterBase;
        public NativeReference<TransformStreamHandle> Hip;
        public NativeReference<TransformStreamHandle> Head;
        public NativeReference<TransformStreamHandle> LeftShoulder;
        public NativeReference<TransformStreamHandle> RightShoulder;
        public NativeReference<TransformStreamHandle> LeftFootBall;
        public NativeReference<TransformStreamHandle> RightFootBall;

        /// <summary>
        /// Set only by the constructor; a default-constructed instance has all of them false, which
        /// makes every PoserPoseJob step skip.
        /// </summary>
        public bool HasHip { get; private set; }
        public bool HasHead { get; private set; }
        public bool HasLeftShoulder { get; private set; }
        public bool HasRightShoulder { get; private set; }
        public bool HasLeftFootBall { get; private set; }
        public bool HasRightFootBall { get; private set; }
        
        // the constructor instantiates all of our native references
        public PoserJobTransforms(Animator characterAnimator, Dictionary<PoserJoint, PoserJointMarker> jointTransforms)
        {
            // ClearMemory zeroes each handle, so a joint missing from the map keeps an empty
            // handle rather than leftover memory.
            CharacterBase = new NativeReference<TransformSceneHandle>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            
            Hip = new NativeReference<TransformStreamHandle>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            Head = new NativeReference<TransformStreamHandle>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            LeftShoulder = new NativeReference<TransformStreamHandle>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            RightShoulder = new NativeReference<TransformStreamHandle>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            LeftFootBall = new NativeReference<TransformStreamHandle>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            RightFootBall = new NativeReference<TransformStreamHandle>(Allocator.Persistent, NativeArrayOptions.ClearMemory);

            HasHip = false;
            HasHead = false;
            HasLeftShoulder = false;
            HasRightShoulder = false;
            HasLeftFootBall = false;
            HasRightFootBall = false;
            
            // Binds the transform the Animator sits on, which is the character base rather than a
            // joint from the map.
            CharacterBase.Value = characterAnimator.BindSceneTransform(characterAnimator.transform);

            // Each joint is optional: a key missing from the dictionary leaves its handle cleared
            // and its flag false, with no error.
            if (jointTransforms.TryGetValue(PoserJoint.Hips, out var hipJoint))
            {
                // BindStreamTransform lets the job read the joint's animated pose from the
                // AnimationStream rather than from the scene.
                Hip.Value = characterAnimator.BindStreamTransform(hipJoint.transform);
                HasHip = true;
            }
            
            if (jointTransforms.TryGetValue(PoserJoint.Head, out var headJoint))
            {
                Head.Value = characterAnimator.BindStreamTransform(headJoint.transform);
                HasHead = true;
            }

            if (jointTransforms.TryGetValue(PoserJoint.LeftShoulder, out var leftShoulderJoint))
            {
                LeftShoulder.Value = characterAnimator.BindStreamTransform(leftShoulderJoint.transform);
                HasLeftShoulder = true;
            }
            
            if (jointTransforms.TryGetValue(PoserJoint.RightShoulder, out var rightShoulderJoint))
            {
                RightShoulder.Value = characterAnimator.BindStreamTransform(rightShoulderJoint.transform);
                HasRightShoulder = true;
            }

            if (jointTransforms.TryGetValue(PoserJoint.LeftFootBall, out var leftFootBallJoint))
            {
                LeftFootBall.Value = characterAnimator.BindStreamTransform(leftFootBallJoint.transform);
                HasLeftFootBall = true;
            }
            
            if (jointTransforms.TryGetValue(PoserJoint.RightFootBall, out var rightFootBallJoint))
            {
                RightFootBall.Value = characterAnimator.BindStreamTransform(rightFootBallJoint.transform);
                HasRightFootBall = true;
            }
        }
        
        /// <summary>
        /// Each reference is checked with IsCreated, so Dispose on a default instance, as made when
        /// no Animator is found, frees nothing and skips every release.
        /// </summary>
        public void Dispose()
        {
            if (CharacterBase.IsCreated)
            {
                CharacterBase.Dispose();
            }

            if (Hip.IsCreated)
            {
                Hip.Dispose();
            }

            if (Head.IsCreated)
            {
                Head.Dispose();
            }

            if (LeftShoulder.IsCreated)
            {
                LeftShoulder.Dispose();
            }

            if (RightShoulder.IsCreated)
            {
                RightShoulder.Dispose();
            }

            if (LeftFootBall.IsCreated)
            {
                LeftFootBall.Dispose();
            }

            if (RightFootBall.IsCreated)
            {
                RightFootBall.Dispose();
            }
        }
    }
}
