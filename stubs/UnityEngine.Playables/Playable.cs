// Stand-in for UnityEngine.Playables' Playable, PlayableHandle, FrameData and PlayableExtensions (engine not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    public struct PlayableHandle : IEquatable<PlayableHandle>
    {
        internal PlayableNode m_Node;

        internal PlayableHandle(PlayableNode node)
        {
            m_Node = node;
        }

        public static PlayableHandle Null => new PlayableHandle(null);

        public bool IsValid() => m_Node != null && !m_Node.destroyed && !m_Node.graph.destroyed;

        internal PlayableNode Node => IsValid() ? m_Node : null;

        internal PlayableNode Check()
        {
            if (!IsValid()) throw new InvalidOperationException("This Playable is invalid (null or destroyed).");
            return m_Node;
        }

        public Type GetPlayableType() => Check().type;

        public bool Equals(PlayableHandle other) => ReferenceEquals(m_Node, other.m_Node);

        public override bool Equals(object obj) => obj is PlayableHandle other && Equals(other);

        public override int GetHashCode() => m_Node == null ? 0 : m_Node.GetHashCode();

        public static bool operator ==(PlayableHandle a, PlayableHandle b) => a.Equals(b);

        public static bool operator !=(PlayableHandle a, PlayableHandle b) => !a.Equals(b);
    }

    public struct Playable : IPlayable, IEquatable<Playable>
    {
        private PlayableHandle m_Handle;

        internal Playable(PlayableNode node)
        {
            m_Handle = new PlayableHandle(node);
        }

        public Playable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        public static Playable Null => new Playable(PlayableHandle.Null);

        public static Playable Create(PlayableGraph graph, int inputCount = 0)
        {
            return new Playable(new PlayableNode(graph.Check(), PlayableKind.Generic, typeof(Playable), inputCount));
        }

        public PlayableHandle GetHandle() => m_Handle;

        public bool IsPlayableOfType<T>() where T : struct, IPlayable => m_Handle.IsValid() && m_Handle.m_Node.type == typeof(T);

        public Type GetPlayableType() => m_Handle.GetPlayableType();

        public bool Equals(Playable other) => m_Handle.Equals(other.m_Handle);

        public override bool Equals(object obj) => obj is Playable other && Equals(other);

        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public struct FrameData
    {
        public enum EvaluationType
        {
            Evaluate = 0,
            Playback = 1
        }

        public ulong frameId { get; internal set; }
        public float deltaTime { get; internal set; }
        public float weight { get; internal set; }
        public float effectiveWeight { get; internal set; }
        public double effectiveSpeed { get; internal set; }
        public EvaluationType evaluationType { get; internal set; }
        public bool seekOccurred { get; internal set; }
        public bool timeLooped { get; internal set; }
        public bool timeHeld { get; internal set; }
        public PlayableOutput output { get; internal set; }
        public PlayState effectivePlayState { get; internal set; }
    }

    internal enum PlayableKind
    {
        Generic,
        Script,
        AnimationClip,
        AnimationMixer,
        AnimationLayerMixer,
        AnimationScript,
        AudioClip,
        AudioMixer
    }

    internal struct PlayableInput
    {
        public PlayableNode node;
        public int port;
        public float weight;
    }

    // One playable of a graph: its inputs (with weights), its output ports, its time and play state, its
    // behaviour (script playables) and the data of its kind (clip, job, layers, audio clip).
    internal sealed class PlayableNode
    {
        public readonly GraphData graph;
        public readonly PlayableKind kind;
        public readonly Type type;
        public readonly List<PlayableInput> inputs = new List<PlayableInput>();
        public readonly List<PlayableNode> outputs = new List<PlayableNode> { null };
        public double time;
        public double previousTime;
        public double duration = double.MaxValue;
        public double speed = 1.0;
        public PlayState playState = PlayState.Playing;
        public bool propagateSetTime;
        public bool done;
        public bool destroyed;
        public IPlayableBehaviour behaviour;
        public bool graphStarted;
        public bool behaviourPlaying;
        public object data;
        public ulong visitFrame;
        public float frameDelta;
        public object evalKey;
        public ulong evalFrame;
        public object evalResult;

        public PlayableNode(GraphData graph, PlayableKind kind, Type type, int inputCount)
        {
            this.graph = graph;
            this.kind = kind;
            this.type = type;
            SetInputCount(inputCount);
            graph.nodes.Add(this);
        }

        public static void Safe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public int OutputsUsed()
        {
            int count = 0;
            foreach (var o in outputs) if (o != null) count++;
            return count;
        }

        public void SetInputCount(int count)
        {
            if (count < 0) count = 0;
            while (inputs.Count > count) DisconnectInput(inputs.Count - 1, remove: true);
            while (inputs.Count < count) inputs.Add(new PlayableInput { port = -1 });
        }

        public void SetOutputCount(int count)
        {
            if (count < 0) count = 0;
            while (outputs.Count > count)
            {
                var dst = outputs[outputs.Count - 1];
                if (dst != null)
                {
                    for (int i = 0; i < dst.inputs.Count; i++)
                        if (dst.inputs[i].node == this && dst.inputs[i].port == outputs.Count - 1) dst.DisconnectInput(i);
                }
                outputs.RemoveAt(outputs.Count - 1);
            }
            while (outputs.Count < count) outputs.Add(null);
        }

        public static void Connect(PlayableNode src, int srcPort, PlayableNode dst, int dstPort)
        {
            if (srcPort < 0 || dstPort < 0) throw new ArgumentOutOfRangeException("port");
            if (srcPort >= src.outputs.Count) src.SetOutputCount(srcPort + 1);
            if (dstPort >= dst.inputs.Count) dst.SetInputCount(dstPort + 1);
            var previous = src.outputs[srcPort];
            if (previous != null)
            {
                for (int i = 0; i < previous.inputs.Count; i++)
                    if (previous.inputs[i].node == src && previous.inputs[i].port == srcPort) previous.DisconnectInput(i);
            }
            dst.DisconnectInput(dstPort);
            var input = dst.inputs[dstPort];
            input.node = src;
            input.port = srcPort;
            dst.inputs[dstPort] = input;
            src.outputs[srcPort] = dst;
        }

        public void DisconnectInput(int index, bool remove = false)
        {
            if (index < 0 || index >= inputs.Count) return;
            var input = inputs[index];
            if (input.node != null && input.port >= 0 && input.port < input.node.outputs.Count && input.node.outputs[input.port] == this)
                input.node.outputs[input.port] = null;
            if (remove)
            {
                inputs.RemoveAt(index);
                return;
            }
            input.node = null;
            input.port = -1;
            inputs[index] = input;
        }

        public void SetTime(double value)
        {
            previousTime = value;
            time = value;
            done = false;
            if (!propagateSetTime) return;
            foreach (var input in inputs)
                if (input.node != null && !input.node.destroyed) input.node.SetTime(value);
        }

        public void NotifyPlay(FrameData info)
        {
            if (behaviourPlaying || destroyed) return;
            behaviourPlaying = true;
            if (behaviour != null) Safe(() => behaviour.OnBehaviourPlay(new Playable(this), info));
        }

        public void NotifyPause(FrameData info)
        {
            if (!behaviourPlaying || destroyed) return;
            behaviourPlaying = false;
            if (behaviour != null) Safe(() => behaviour.OnBehaviourPause(new Playable(this), info));
        }

        public void Collect(List<PlayableNode> all)
        {
            if (destroyed || all.Contains(this)) return;
            all.Add(this);
            foreach (var input in inputs) input.node?.Collect(all);
        }

        public void Destroy()
        {
            if (destroyed) return;
            if (behaviour != null) Safe(() => behaviour.OnPlayableDestroy(new Playable(this)));
            for (int i = 0; i < inputs.Count; i++) DisconnectInput(i);
            for (int port = 0; port < outputs.Count; port++)
            {
                var dst = outputs[port];
                if (dst == null) continue;
                for (int i = 0; i < dst.inputs.Count; i++)
                    if (dst.inputs[i].node == this && dst.inputs[i].port == port) dst.DisconnectInput(i);
            }
            destroyed = true;
            graph.nodes.Remove(this);
            foreach (var output in graph.outputs)
                if (output.source == this) output.source = null;
        }
    }

    /// <summary>
    /// Unlike Unity's PlayableExtensions, this stub has no traversal-mode or lead-time methods.
    /// </summary>
    public static class PlayableExtensions
    {
        private static PlayableNode N<U>(U playable) where U : struct, IPlayable => playable.GetHandle().Check();

        public static bool IsNull<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().m_Node == null;

        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();

        public static void Destroy<U>(this U playable) where U : struct, IPlayable => N(playable).Destroy();

        public static PlayableGraph GetGraph<U>(this U playable) where U : struct, IPlayable => new PlayableGraph(N(playable).graph);

        public static PlayState GetPlayState<U>(this U playable) where U : struct, IPlayable => N(playable).playState;

        public static void Play<U>(this U playable) where U : struct, IPlayable
        {
            var node = N(playable);
            node.playState = PlayState.Playing;
            if (node.graph.playing) node.NotifyPlay(new FrameData());
        }

        public static void Pause<U>(this U playable) where U : struct, IPlayable
        {
            var node = N(playable);
            node.playState = PlayState.Paused;
            node.NotifyPause(new FrameData());
        }

        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => N(playable).speed = value;

        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => N(playable).speed;

        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable => N(playable).duration = value;

        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => N(playable).duration;

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => N(playable).SetTime(value);

        public static double GetTime<U>(this U playable) where U : struct, IPlayable => N(playable).time;

        public static double GetPreviousTime<U>(this U playable) where U : struct, IPlayable => N(playable).previousTime;

        public static void SetDone<U>(this U playable, bool value) where U : struct, IPlayable => N(playable).done = value;

        public static bool IsDone<U>(this U playable) where U : struct, IPlayable => N(playable).done;

        public static void SetPropagateSetTime<U>(this U playable, bool value) where U : struct, IPlayable => N(playable).propagateSetTime = value;

        public static bool GetPropagateSetTime<U>(this U playable) where U : struct, IPlayable => N(playable).propagateSetTime;

        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => N(playable).inputs.Count;

        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable => N(playable).SetInputCount(value);

        public static int GetOutputCount<U>(this U playable) where U : struct, IPlayable => N(playable).outputs.Count;

        public static void SetOutputCount<U>(this U playable, int value) where U : struct, IPlayable => N(playable).SetOutputCount(value);

        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            var node = N(playable);
            if (inputPort < 0 || inputPort >= node.inputs.Count) return Playable.Null;
            var input = node.inputs[inputPort].node;
            return input == null ? Playable.Null : new Playable(input);
        }

        public static Playable GetOutput<U>(this U playable, int outputPort) where U : struct, IPlayable
        {
            var node = N(playable);
            if (outputPort < 0 || outputPort >= node.outputs.Count) return Playable.Null;
            var output = node.outputs[outputPort];
            return output == null ? Playable.Null : new Playable(output);
        }

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var node = N(playable);
            if (inputIndex < 0 || inputIndex >= node.inputs.Count)
            {
                Debug.LogError($"SetInputWeight: input index {inputIndex} is out of range (input count {node.inputs.Count}).");
                return;
            }
            var input = node.inputs[inputIndex];
            input.weight = weight;
            node.inputs[inputIndex] = input;
        }

        public static void SetInputWeight<U, V>(this U playable, V input, float weight)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            var node = N(playable);
            var inputNode = input.GetHandle().Node;
            for (int i = 0; i < node.inputs.Count; i++)
                if (node.inputs[i].node == inputNode) playable.SetInputWeight(i, weight);
        }

        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            var node = N(playable);
            if (inputIndex < 0 || inputIndex >= node.inputs.Count) return 0f;
            return node.inputs[inputIndex].weight;
        }

        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            ConnectInput(playable, inputIndex, sourcePlayable, sourceOutputIndex, 0f);
        }

        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex, float weight)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            PlayableNode.Connect(N(sourcePlayable), sourceOutputIndex, N(playable), inputIndex);
            playable.SetInputWeight(inputIndex, weight);
        }

        public static int AddInput<U, V>(this U playable, V sourcePlayable, int sourceOutputIndex, float weight = 0f)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            var node = N(playable);
            int index = node.inputs.Count;
            node.SetInputCount(index + 1);
            ConnectInput(playable, index, sourcePlayable, sourceOutputIndex, weight);
            return index;
        }

        public static void DisconnectInput<U>(this U playable, int inputPort) where U : struct, IPlayable => N(playable).DisconnectInput(inputPort);
    }
}
