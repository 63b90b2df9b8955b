// Stand-in for UnityEngine.Animations' animation jobs: IAnimationJob, AnimationStream, the stream/scene handles and
// the Animator binding extensions (engine not available here). A stream is the pose a script playable computes.
using System;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public interface IAnimationJob
    {
        void ProcessAnimation(AnimationStream stream);
        void ProcessRootMotion(AnimationStream stream);
    }

    public struct AnimationStream
    {
        internal AnimPose m_Pose;
        internal PlayableNode m_Node;
        internal EvalContext m_Context;

        internal AnimationStream(AnimPose pose, PlayableNode node, EvalContext context)
        {
            m_Pose = pose;
            m_Node = node;
            m_Context = context;
        }

        public bool isValid => m_Pose != null;

        internal AnimPose CheckPose()
        {
            if (m_Pose == null) throw new InvalidOperationException("The AnimationStream is invalid.");
            return m_Pose;
        }

        public float deltaTime => m_Context != null ? m_Context.deltaTime : 0f;

        public bool isHumanStream => m_Pose != null && m_Pose.binding.isHuman;

        public AnimationHumanStream AsHuman()
        {
            if (!isHumanStream) throw new InvalidOperationException("Cannot create an AnimationHumanStream for a generic rig.");
            return new AnimationHumanStream(m_Pose);
        }

        public int inputStreamCount => m_Node != null ? m_Node.inputs.Count : 0;

        // The pose of the input playable, whatever its weight; an invalid stream when the input is absent.
        public AnimationStream GetInputStream(int index)
        {
            if (m_Node == null || index < 0 || index >= m_Node.inputs.Count) return new AnimationStream();
            var input = m_Node.inputs[index].node;
            var pose = AnimationEvaluator.Evaluate(input, m_Context);
            return pose == null ? new AnimationStream() : new AnimationStream(pose, input, m_Context);
        }

        public float GetInputWeight(int index)
        {
            if (m_Node == null || index < 0 || index >= m_Node.inputs.Count) return 0f;
            return m_Node.inputs[index].weight;
        }

        /// <summary>
        /// This is always zero in this stub, unlike Unity, which gives the stream's root motion
        /// velocity.
        /// </summary>
        public Vector3 velocity => Vector3.zero;

        /// <summary>
        /// This is always zero in this stub, unlike Unity, which gives the stream's root motion
        /// angular velocity.
        /// </summary>
        public Vector3 angularVelocity => Vector3.zero;

        public Vector3 rootMotionPosition => CheckPose().GetLocalPosition(0);

        public Quaternion rootMotionRotation => CheckPose().GetLocalRotation(0);
    }

    public struct TransformStreamHandle
    {
        internal AnimatorBinding m_Binding;
        internal int m_Index;

        public bool IsValid(AnimationStream stream) => m_Binding != null && m_Index >= 0 && stream.m_Pose != null && stream.m_Pose.binding == m_Binding;

        /// <summary>
        /// Here IsResolved only repeats IsValid and Resolve does nothing, unlike Unity, which
        /// tracks whether the handle was resolved for the stream.
        /// </summary>
        public bool IsResolved(AnimationStream stream) => IsValid(stream);

        public void Resolve(AnimationStream stream) { }

        private AnimPose Check(AnimationStream stream)
        {
            if (m_Binding == null || m_Index < 0) throw new InvalidOperationException("The TransformStreamHandle is invalid. Please use proper function to create the handle.");
            var pose = stream.CheckPose();
            if (pose.binding != m_Binding) throw new InvalidOperationException("The TransformStreamHandle belongs to another Animator than the stream.");
            return pose;
        }

        public Vector3 GetPosition(AnimationStream stream) => Check(stream).GetWorldPosition(m_Index);

        public void SetPosition(AnimationStream stream, Vector3 position) => Check(stream).SetWorldPosition(m_Index, position);

        public Quaternion GetRotation(AnimationStream stream) => Check(stream).GetWorldRotation(m_Index);

        public void SetRotation(AnimationStream stream, Quaternion rotation) => Check(stream).SetWorldRotation(m_Index, rotation);

        public Vector3 GetLocalPosition(AnimationStream stream) => Check(stream).GetLocalPosition(m_Index);

        public void SetLocalPosition(AnimationStream stream, Vector3 position) => Check(stream).SetLocalPosition(m_Index, position);

        public Quaternion GetLocalRotation(AnimationStream stream) => Check(stream).GetLocalRotation(m_Index);

        public void SetLocalRotation(AnimationStream stream, Quaternion rotation) => Check(stream).SetLocalRotation(m_Index, rotation);

        public Vector3 GetLocalScale(AnimationStream stream) => Check(stream).GetLocalScale(m_Index);

        public void SetLocalScale(AnimationStream stream, Vector3 scale) => Check(stream).SetLocalScale(m_Index, scale);
    }

    public struct PropertyStreamHandle
    {
        internal AnimatorBinding m_Binding;
        internal int m_Index;

        public bool IsValid(AnimationStream stream) =>
            m_Binding != null && m_Index >= 0 && stream.m_Pose != null && stream.m_Pose.binding == m_Binding &&
            m_Binding.properties[m_Index].kind != PropertyBinding.Unbound;

        /// <summary>
        /// As with TransformStreamHandle, IsResolved only repeats IsValid and Resolve does nothing
        /// in this stub, unlike Unity, which tracks resolution per stream.
        /// </summary>
        public bool IsResolved(AnimationStream stream) => IsValid(stream);

        public void Resolve(AnimationStream stream) { }

        private AnimPose Check(AnimationStream stream)
        {
            if (m_Binding == null || m_Index < 0) throw new InvalidOperationException("The PropertyStreamHandle is invalid. Please use proper function to create the handle.");
            var pose = stream.CheckPose();
            if (pose.binding != m_Binding) throw new InvalidOperationException("The PropertyStreamHandle belongs to another Animator than the stream.");
            return pose;
        }

        public float GetFloat(AnimationStream stream) => Check(stream).GetValue(m_Index);

        public void SetFloat(AnimationStream stream, float value) => Check(stream).SetValue(m_Index, value);
    }

    // Reads the scene's transform itself, not the stream.
    public struct TransformSceneHandle
    {
        internal Transform m_Transform;

        public bool IsValid(AnimationStream stream) => m_Transform != null;

        private Transform Check()
        {
            if (m_Transform == null) throw new InvalidOperationException("The TransformSceneHandle is invalid.");
            return m_Transform;
        }

        public Vector3 GetPosition(AnimationStream stream) => Check().position;

        public Quaternion GetRotation(AnimationStream stream) => Check().rotation;

        public Vector3 GetLocalPosition(AnimationStream stream) => Check().localPosition;

        public Quaternion GetLocalRotation(AnimationStream stream) => Check().localRotation;

        public Vector3 GetLocalScale(AnimationStream stream) => Check().localScale;
    }

    public static class AnimatorJobExtensions
    {
        public static TransformStreamHandle BindStreamTransform(this Animator animator, Transform transform)
        {
            var binding = animator.Binding;
            return new TransformStreamHandle { m_Binding = binding, m_Index = binding.IndexOf(transform) };
        }

        public static PropertyStreamHandle BindStreamProperty(this Animator animator, Transform transform, Type type, string property)
        {
            var binding = animator.Binding;
            return new PropertyStreamHandle { m_Binding = binding, m_Index = binding.PropertyIndex(transform, type, property) };
        }

        public static TransformSceneHandle BindSceneTransform(this Animator animator, Transform transform)
        {
            return new TransformSceneHandle { m_Transform = transform };
        }
    }
}
