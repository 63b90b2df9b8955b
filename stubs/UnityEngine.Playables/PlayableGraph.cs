// Stand-in for UnityEngine.Playables' PlayableGraph (engine not available here): keeps the playables and outputs
// and evaluates them: time advance, PrepareFrame top-down, animation/audio outputs, ProcessFrame bottom-up.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        DSPClock = 0,
        GameTime = 1,
        UnscaledGameTime = 2,
        Manual = 3
    }

    public enum PlayState
    {
        Paused = 0,
        Playing = 1,
        Delayed = 2
    }

    public struct PlayableGraph
    {
        internal GraphData m_Graph;

        internal PlayableGraph(GraphData graph)
        {
            m_Graph = graph;
        }

        public static PlayableGraph Create() => Create(null);

        public static PlayableGraph Create(string name) => new PlayableGraph(new GraphData(name));

        public bool IsValid() => m_Graph != null && !m_Graph.destroyed;

        internal GraphData Check()
        {
            if (!IsValid()) throw new InvalidOperationException("This PlayableGraph is invalid (destroyed or never created).");
            return m_Graph;
        }

        public string GetEditorName() => Check().name;

        public void Play() => Check().Play();

        public void Stop() => Check().Stop();

        public bool IsPlaying() => IsValid() && m_Graph.playing;

        /// <summary>
        /// This stub always answers false; Unity reports whether the graph's playables are done.
        /// </summary>
        public bool IsDone() => false;

        public void Evaluate() => Evaluate(0f);

        public void Evaluate(float deltaTime) => Check().Evaluate(deltaTime, FrameData.EvaluationType.Evaluate);

        public void Destroy() => Check().Destroy();

        public void SetTimeUpdateMode(DirectorUpdateMode value) => Check().updateMode = value;

        public DirectorUpdateMode GetTimeUpdateMode() => Check().updateMode;

        public int GetPlayableCount() => Check().nodes.Count;

        public int GetOutputCount() => Check().outputs.Count;

        public PlayableOutput GetOutput(int index) => new PlayableOutput(new PlayableOutputHandle(Check().outputs[index]));

        public int GetRootPlayableCount()
        {
            int count = 0;
            foreach (var node in Check().nodes)
                if (node.OutputsUsed() == 0) count++;
            return count;
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            var src = source.GetHandle().Node;
            var dst = destination.GetHandle().Node;
            if (src == null || dst == null)
            {
                Debug.LogError("Cannot connect invalid playables.");
                return false;
            }
            PlayableNode.Connect(src, sourceOutputPort, dst, destinationInputPort);
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            var node = input.GetHandle().Node;
            if (node != null) node.DisconnectInput(inputPort);
        }

        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable
        {
            var node = playable.GetHandle().Node;
            if (node != null) node.Destroy();
        }

        public void DestroySubgraph<U>(U playable) where U : struct, IPlayable
        {
            var node = playable.GetHandle().Node;
            if (node == null) return;
            var all = new List<PlayableNode>();
            node.Collect(all);
            foreach (var n in all) n.Destroy();
        }
    }

    // The graph's state. One evaluation: advance the time of the playing playables that the outputs reach,
    // PrepareFrame on each (outputs first, parents before their inputs), let each animation/audio output
    // apply its result, then ProcessFrame on each (inputs before their parents).
    internal sealed class GraphData
    {
        public string name;
        public readonly List<PlayableNode> nodes = new List<PlayableNode>();
        public readonly List<OutputData> outputs = new List<OutputData>();
        public DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        public bool playing;
        public bool destroyed;
        public ulong frameId;
        public bool inEvaluation;

        public GraphData(string name)
        {
            this.name = name;
            StandInAnimationDriver.Register(this);
        }

        public void Play()
        {
            StartBehaviours();
            playing = true;
            foreach (var node in nodes.ToArray())
            {
                if (node.playState == PlayState.Playing) node.NotifyPlay(new FrameData());
            }
        }

        public void Stop()
        {
            playing = false;
            foreach (var node in nodes.ToArray())
            {
                node.NotifyPause(new FrameData());
            }
            foreach (var node in nodes.ToArray())
            {
                if (node.graphStarted)
                {
                    node.graphStarted = false;
                    if (node.behaviour != null) PlayableNode.Safe(() => node.behaviour.OnGraphStop(new Playable(node)));
                }
            }
        }

        public void Destroy()
        {
            if (destroyed) return;
            if (playing) Stop();
            foreach (var node in nodes.ToArray())
            {
                if (node.graphStarted)
                {
                    node.graphStarted = false;
                    if (node.behaviour != null) PlayableNode.Safe(() => node.behaviour.OnGraphStop(new Playable(node)));
                }
            }
            foreach (var node in nodes.ToArray()) node.Destroy();
            foreach (var output in outputs) output.destroyed = true;
            outputs.Clear();
            destroyed = true;
            StandInAnimationDriver.Unregister(this);
        }

        // Used by StandInEngine.Reset: drops the graph without calling back into objects being torn down.
        public void Abandon()
        {
            foreach (var node in nodes) node.destroyed = true;
            foreach (var output in outputs) output.destroyed = true;
            nodes.Clear();
            outputs.Clear();
            destroyed = true;
            playing = false;
        }

        private void StartBehaviours()
        {
            foreach (var node in nodes.ToArray())
            {
                if (node.graphStarted || node.destroyed) continue;
                node.graphStarted = true;
                if (node.behaviour != null) PlayableNode.Safe(() => node.behaviour.OnGraphStart(new Playable(node)));
            }
        }

        public void Evaluate(float deltaTime, FrameData.EvaluationType evaluationType)
        {
            if (inEvaluation) return;
            inEvaluation = true;
            try
            {
                frameId++;
                StartBehaviours();

                var order = new List<PlayableNode>();
                var weights = new List<float>();
                var owners = new List<OutputData>();
                foreach (var output in outputs.ToArray())
                {
                    if (output.destroyed || output.source == null || output.source.destroyed) continue;
                    Traverse(output.source, output.weight, output, order, weights, owners);
                }

                foreach (var node in order)
                {
                    node.frameDelta = 0f;
                    if (node.playState != PlayState.Playing) continue;
                    node.previousTime = node.time;
                    node.time += deltaTime * node.speed;
                    node.frameDelta = (float)(deltaTime * node.speed);
                    if (node.time >= node.duration && node.duration < double.MaxValue) node.done = true;
                }

                for (int i = 0; i < order.Count; i++)
                {
                    var node = order[i];
                    if (node.behaviour == null || node.destroyed) continue;
                    var info = MakeFrameData(node, deltaTime, weights[i], owners[i], evaluationType);
                    PlayableNode.Safe(() => node.behaviour.PrepareFrame(new Playable(node), info));
                }

                foreach (var output in outputs.ToArray())
                {
                    if (output.destroyed || output.source == null || output.source.destroyed) continue;
                    output.evaluator?.Invoke(output, deltaTime);
                }

                for (int i = order.Count - 1; i >= 0; i--)
                {
                    var node = order[i];
                    if (node.behaviour == null || node.destroyed) continue;
                    var info = MakeFrameData(node, deltaTime, weights[i], owners[i], evaluationType);
                    var playerData = owners[i].userData ?? owners[i].target;
                    PlayableNode.Safe(() => node.behaviour.ProcessFrame(new Playable(node), info, playerData));
                }
            }
            finally
            {
                inEvaluation = false;
            }
        }

        private FrameData MakeFrameData(PlayableNode node, float deltaTime, float weight, OutputData owner, FrameData.EvaluationType evaluationType)
        {
            // Both weight and effectiveWeight get the weight already multiplied down from the
            // output, and effectiveSpeed is only this node's own speed. In Unity, weight is the
            // playable's own weight, and effectiveWeight and effectiveSpeed are both accumulated
            // over the traversal.
            return new FrameData
            {
                frameId = frameId,
                deltaTime = node.frameDelta,
                weight = weight,
                effectiveWeight = weight,
                effectiveSpeed = node.speed,
                evaluationType = evaluationType,
                effectivePlayState = node.playState,
                seekOccurred = evaluationType == FrameData.EvaluationType.Evaluate,
                output = new PlayableOutput(new PlayableOutputHandle(owner))
            };
        }

        private void Traverse(PlayableNode node, float weight, OutputData owner, List<PlayableNode> order, List<float> weights, List<OutputData> owners)
        {
            if (node == null || node.destroyed || node.visitFrame == frameId) return;
            node.visitFrame = frameId;
            order.Add(node);
            weights.Add(weight);
            owners.Add(owner);
            for (int i = 0; i < node.inputs.Count; i++)
            {
                var input = node.inputs[i];
                if (input.node != null) Traverse(input.node, weight * input.weight, owner, order, weights, owners);
            }
        }
    }
}
