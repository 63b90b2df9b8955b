// Stand-in for UnityEngine.Playables' PlayableOutput, ScriptPlayableOutput and PlayableOutputExtensions (engine not available here).
using System;

namespace UnityEngine.Playables
{
    public interface IPlayableOutput
    {
        PlayableOutputHandle GetHandle();
    }

    internal enum OutputKind
    {
        Generic,
        Script,
        Animation,
        Audio
    }

    // An output of a graph: its source playable and port, weight, target (Animator, AudioSource) and user data.
    // The evaluator applies the source's result to the target after PrepareFrame.
    internal sealed class OutputData
    {
        public GraphData graph;
        public string name;
        public OutputKind kind;
        public PlayableNode source;
        public int sourcePort;
        public float weight = 1f;
        public Object target;
        public object userData;
        public bool evaluateOnSeek = true;
        public bool destroyed;
        public Action<OutputData, float> evaluator;

        public OutputData(GraphData graph, string name, OutputKind kind)
        {
            this.graph = graph;
            this.name = name;
            this.kind = kind;
            graph.outputs.Add(this);
        }
    }

    public struct PlayableOutputHandle : IEquatable<PlayableOutputHandle>
    {
        internal OutputData m_Output;

        internal PlayableOutputHandle(OutputData output)
        {
            m_Output = output;
        }

        public static PlayableOutputHandle Null => new PlayableOutputHandle(null);

        public bool IsValid() => m_Output != null && !m_Output.destroyed && !m_Output.graph.destroyed;

        internal OutputData Check()
        {
            if (!IsValid()) throw new InvalidOperationException("This PlayableOutput is invalid.");
            return m_Output;
        }

        public bool Equals(PlayableOutputHandle other) => ReferenceEquals(m_Output, other.m_Output);

        public override bool Equals(object obj) => obj is PlayableOutputHandle other && Equals(other);

        public override int GetHashCode() => m_Output == null ? 0 : m_Output.GetHashCode();
    }

    public struct PlayableOutput : IPlayableOutput, IEquatable<PlayableOutput>
    {
        private PlayableOutputHandle m_Handle;

        public PlayableOutput(PlayableOutputHandle handle)
        {
            m_Handle = handle;
        }

        public static PlayableOutput Null => new PlayableOutput(PlayableOutputHandle.Null);

        public PlayableOutputHandle GetHandle() => m_Handle;

        public bool IsOutputValid() => m_Handle.IsValid();

        public bool Equals(PlayableOutput other) => m_Handle.Equals(other.m_Handle);

        public override bool Equals(object obj) => obj is PlayableOutput other && Equals(other);

        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public struct ScriptPlayableOutput : IPlayableOutput
    {
        private PlayableOutputHandle m_Handle;

        /// <summary>
        /// This stub keeps any handle without a type check, unlike Unity, which throws
        /// InvalidCastException when a valid handle is not a ScriptPlayableOutput; so the explicit
        /// cast from PlayableOutput never fails here.
        /// </summary>
        internal ScriptPlayableOutput(PlayableOutputHandle handle)
        {
            m_Handle = handle;
        }

        public static ScriptPlayableOutput Null => new ScriptPlayableOutput(PlayableOutputHandle.Null);

        public static ScriptPlayableOutput Create(PlayableGraph graph, string name)
        {
            return new ScriptPlayableOutput(new PlayableOutputHandle(new OutputData(graph.Check(), name, OutputKind.Script)));
        }

        public PlayableOutputHandle GetHandle() => m_Handle;

        public static implicit operator PlayableOutput(ScriptPlayableOutput output) => new PlayableOutput(output.m_Handle);

        public static explicit operator ScriptPlayableOutput(PlayableOutput output) => new ScriptPlayableOutput(output.GetHandle());
    }

    public static class PlayableOutputExtensions
    {
        public static bool IsOutputNull<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().m_Output == null;

        public static bool IsOutputValid<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().IsValid();

        public static void SetSourcePlayable<U, V>(this U output, V value, int port = 0)
            where U : struct, IPlayableOutput
            where V : struct, IPlayable
        {
            var data = output.GetHandle().Check();
            data.source = value.GetHandle().Node;
            data.sourcePort = port;
        }

        public static Playable GetSourcePlayable<U>(this U output) where U : struct, IPlayableOutput
        {
            var data = output.GetHandle().Check();
            return data.source == null ? Playable.Null : new Playable(data.source);
        }

        public static int GetSourceOutputPort<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().Check().sourcePort;

        public static void SetWeight<U>(this U output, float value) where U : struct, IPlayableOutput => output.GetHandle().Check().weight = value;

        public static float GetWeight<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().Check().weight;

        public static void SetUserData<U>(this U output, Object value) where U : struct, IPlayableOutput => output.GetHandle().Check().userData = value;

        public static Object GetUserData<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().Check().userData as Object;

        public static void SetReferenceObject<U>(this U output, Object value) where U : struct, IPlayableOutput => output.GetHandle().Check().target = value;

        public static Object GetReferenceObject<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().Check().target;
    }
}
