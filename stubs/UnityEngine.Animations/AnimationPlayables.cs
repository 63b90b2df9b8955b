// Stand-in for UnityEngine.Animations' animation playables and AnimationPlayableOutput (engine not available here).
using System;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable, IEquatable<AnimationClipPlayable>
    {
        private PlayableHandle m_Handle;

        internal AnimationClipPlayable(PlayableHandle handle) { m_Handle = handle; }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var node = new PlayableNode(graph.Check(), PlayableKind.AnimationClip, typeof(AnimationClipPlayable), 0) { data = clip };
            if (clip != null) node.duration = clip.length;
            return new AnimationClipPlayable(new PlayableHandle(node));
        }

        public PlayableHandle GetHandle() => m_Handle;

        public AnimationClip GetAnimationClip() => m_Handle.Check().data as AnimationClip;

        public bool Equals(AnimationClipPlayable other) => m_Handle.Equals(other.m_Handle);

        public static implicit operator Playable(AnimationClipPlayable playable) => new Playable(playable.m_Handle);

        public static explicit operator AnimationClipPlayable(Playable playable) => new AnimationClipPlayable(playable.GetHandle());
    }

    public struct AnimationMixerPlayable : IPlayable, IEquatable<AnimationMixerPlayable>
    {
        private PlayableHandle m_Handle;

        internal AnimationMixerPlayable(PlayableHandle handle) { m_Handle = handle; }

        public static AnimationMixerPlayable Null => new AnimationMixerPlayable(PlayableHandle.Null);

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0, bool normalizeWeights = false)
        {
            // The normalizeWeights argument is ignored in this stub, unlike Unity, where true
            // makes the mixer normalize its input weights.
            var node = new PlayableNode(graph.Check(), PlayableKind.AnimationMixer, typeof(AnimationMixerPlayable), inputCount);
            return new AnimationMixerPlayable(new PlayableHandle(node));
        }

        public PlayableHandle GetHandle() => m_Handle;

        public bool Equals(AnimationMixerPlayable other) => m_Handle.Equals(other.m_Handle);

        public static implicit operator Playable(AnimationMixerPlayable playable) => new Playable(playable.m_Handle);

        public static explicit operator AnimationMixerPlayable(Playable playable) => new AnimationMixerPlayable(playable.GetHandle());
    }

    public struct AnimationLayerMixerPlayable : IPlayable, IEquatable<AnimationLayerMixerPlayable>
    {
        private PlayableHandle m_Handle;

        internal AnimationLayerMixerPlayable(PlayableHandle handle) { m_Handle = handle; }

        public static AnimationLayerMixerPlayable Null => new AnimationLayerMixerPlayable(PlayableHandle.Null);

        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
        {
            var node = new PlayableNode(graph.Check(), PlayableKind.AnimationLayerMixer, typeof(AnimationLayerMixerPlayable), inputCount) { data = new LayerData() };
            return new AnimationLayerMixerPlayable(new PlayableHandle(node));
        }

        public PlayableHandle GetHandle() => m_Handle;

        private LayerData Layers(uint layerIndex)
        {
            var node = m_Handle.Check();
            if (layerIndex >= node.inputs.Count)
                throw new ArgumentOutOfRangeException(nameof(layerIndex), $"layerIndex {layerIndex} must be in the range of 0 to {node.inputs.Count - 1}.");
            var layers = (LayerData)node.data;
            while (layers.additive.Count <= layerIndex) layers.additive.Add(false);
            while (layers.masks.Count <= layerIndex) layers.masks.Add(null);
            return layers;
        }

        public bool IsLayerAdditive(uint layerIndex) => Layers(layerIndex).additive[(int)layerIndex];

        public void SetLayerAdditive(uint layerIndex, bool value) => Layers(layerIndex).additive[(int)layerIndex] = value;

        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask)
        {
            if (mask == null) throw new ArgumentNullException(nameof(mask));
            Layers(layerIndex).masks[(int)layerIndex] = mask;
        }

        public bool Equals(AnimationLayerMixerPlayable other) => m_Handle.Equals(other.m_Handle);

        public static implicit operator Playable(AnimationLayerMixerPlayable playable) => new Playable(playable.m_Handle);

        public static explicit operator AnimationLayerMixerPlayable(Playable playable) => new AnimationLayerMixerPlayable(playable.GetHandle());
    }

    public struct AnimationScriptPlayable : IPlayable, IEquatable<AnimationScriptPlayable>
    {
        private PlayableHandle m_Handle;

        internal AnimationScriptPlayable(PlayableHandle handle) { m_Handle = handle; }

        public static AnimationScriptPlayable Null => new AnimationScriptPlayable(PlayableHandle.Null);

        // The job is kept boxed; changes it makes to itself while processing persist, SetJobData replaces it.
        public static AnimationScriptPlayable Create<T>(PlayableGraph graph, T jobData, int inputCount = 0) where T : struct, IAnimationJob
        {
            var node = new PlayableNode(graph.Check(), PlayableKind.AnimationScript, typeof(AnimationScriptPlayable), inputCount)
            {
                data = new ScriptJobData { job = jobData }
            };
            return new AnimationScriptPlayable(new PlayableHandle(node));
        }

        public PlayableHandle GetHandle() => m_Handle;

        public T GetJobData<T>() where T : struct, IAnimationJob
        {
            var data = (ScriptJobData)m_Handle.Check().data;
            if (!(data.job is T)) throw new InvalidOperationException($"The job of this playable is not a {typeof(T).Name}.");
            return (T)data.job;
        }

        /// <summary>
        /// This stub puts any IAnimationJob in place without checking its type, unlike Unity, which
        /// throws when T is not the job type the playable was created with.
        /// </summary>
        public void SetJobData<T>(T jobData) where T : struct, IAnimationJob
        {
            ((ScriptJobData)m_Handle.Check().data).job = jobData;
        }

        public void SetProcessInputs(bool value) => ((ScriptJobData)m_Handle.Check().data).processInputs = value;

        public bool GetProcessInputs() => ((ScriptJobData)m_Handle.Check().data).processInputs;

        public bool Equals(AnimationScriptPlayable other) => m_Handle.Equals(other.m_Handle);

        public static implicit operator Playable(AnimationScriptPlayable playable) => new Playable(playable.m_Handle);

        public static explicit operator AnimationScriptPlayable(Playable playable) => new AnimationScriptPlayable(playable.GetHandle());
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        private PlayableOutputHandle m_Handle;

        internal AnimationPlayableOutput(PlayableOutputHandle handle) { m_Handle = handle; }

        public static AnimationPlayableOutput Null => new AnimationPlayableOutput(PlayableOutputHandle.Null);

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var output = new OutputData(graph.Check(), name, OutputKind.Animation) { target = target, evaluator = AnimationEvaluator.EvaluateOutput };
            return new AnimationPlayableOutput(new PlayableOutputHandle(output));
        }

        public PlayableOutputHandle GetHandle() => m_Handle;

        public Animator GetTarget() => m_Handle.Check().target as Animator;

        public void SetTarget(Animator value) => m_Handle.Check().target = value;

        public static implicit operator PlayableOutput(AnimationPlayableOutput output) => new PlayableOutput(output.m_Handle);

        public static explicit operator AnimationPlayableOutput(PlayableOutput output) => new AnimationPlayableOutput(output.GetHandle());
    }
}
