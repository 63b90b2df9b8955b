// Stand-in for UnityEngine.Playables' PlayableBehaviour and ScriptPlayable<T> (engine not available here).
using System;
using System.Reflection;

namespace UnityEngine.Playables
{
    public interface IPlayableBehaviour
    {
        void OnGraphStart(Playable playable);
        void OnGraphStop(Playable playable);
        void OnPlayableCreate(Playable playable);
        void OnPlayableDestroy(Playable playable);
        void OnBehaviourPlay(Playable playable, FrameData info);
        void OnBehaviourPause(Playable playable, FrameData info);
        void PrepareFrame(Playable playable, FrameData info);
        void ProcessFrame(Playable playable, FrameData info, object playerData);
    }

    [Serializable]
    public abstract class PlayableBehaviour : IPlayableBehaviour, ICloneable
    {
        public virtual void OnGraphStart(Playable playable) { }

        public virtual void OnGraphStop(Playable playable) { }

        public virtual void OnPlayableCreate(Playable playable) { }

        public virtual void OnPlayableDestroy(Playable playable) { }

        public virtual void OnBehaviourPlay(Playable playable, FrameData info) { }

        public virtual void OnBehaviourPause(Playable playable, FrameData info) { }

        public virtual void PrepareFrame(Playable playable, FrameData info) { }

        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData) { }

        public virtual object Clone() => MemberwiseClone();
    }

    public struct ScriptPlayable<T> : IPlayable, IEquatable<ScriptPlayable<T>> where T : class, IPlayableBehaviour, new()
    {
        private PlayableHandle m_Handle;

        /// <summary>
        /// This stub keeps any handle without a type check, unlike Unity, whose constructor throws
        /// InvalidCastException when a valid handle's playable type is not assignable to T; so the
        /// explicit cast from Playable never fails here.
        /// </summary>
        internal ScriptPlayable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        public static ScriptPlayable<T> Null => new ScriptPlayable<T>(PlayableHandle.Null);

        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0) => Create(graph, null, inputCount);

        // A template is copied (member-wise), as Unity clones it, so the playable gets its own behaviour.
        public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0)
        {
            var node = new PlayableNode(graph.Check(), PlayableKind.Script, typeof(ScriptPlayable<T>), inputCount);
            node.behaviour = template == null ? new T() : Clone(template);
            var playable = new ScriptPlayable<T>(new PlayableHandle(node));
            PlayableNode.Safe(() => node.behaviour.OnPlayableCreate(new Playable(node)));
            return playable;
        }

        private static T Clone(T template)
        {
            if (template is ICloneable cloneable) return (T)cloneable.Clone();
            var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            return (T)clone.Invoke(template, null);
        }

        public PlayableHandle GetHandle() => m_Handle;

        public T GetBehaviour() => m_Handle.Check().behaviour as T;

        public bool Equals(ScriptPlayable<T> other) => m_Handle.Equals(other.m_Handle);

        public override bool Equals(object obj) => obj is ScriptPlayable<T> other && Equals(other);

        public override int GetHashCode() => m_Handle.GetHashCode();

        public static implicit operator Playable(ScriptPlayable<T> playable) => new Playable(playable.m_Handle);

        public static explicit operator ScriptPlayable<T>(Playable playable) => new ScriptPlayable<T>(playable.GetHandle());
    }
}
