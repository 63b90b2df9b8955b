// Stand-in for the engine's animation update (engine not available here): once per frame, at
// StandInEngine.AfterUpdate (after Update and its coroutines, before LateUpdate, as in Unity), it evaluates
// playing GameTime/UnscaledGameTime PlayableGraphs with Time.deltaTime, then advances playing legacy Animation
// components and Animator states. Scripts' LateUpdate (IK, eyes) then works on the animated pose, as it does after
// Unity's animation step.
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine
{
    internal static class StandInAnimationDriver
    {
        private static bool s_Hooked;
        private static readonly List<GraphData> s_Graphs = new List<GraphData>();
        private static readonly List<Animation> s_Animations = new List<Animation>();
        private static readonly List<Animator> s_Animators = new List<Animator>();

        private static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            StandInEngine.AfterUpdate += Tick;
            StandInEngine.Resetting += Reset;
        }

        public static void Register(GraphData graph)
        {
            Hook();
            s_Graphs.Add(graph);
        }

        public static void Unregister(GraphData graph) => s_Graphs.Remove(graph);

        public static void Track(Animation animation)
        {
            Hook();
            if (!s_Animations.Contains(animation)) s_Animations.Add(animation);
        }

        public static void Track(Animator animator)
        {
            Hook();
            if (!s_Animators.Contains(animator)) s_Animators.Add(animator);
        }

        public static bool HasOutputFor(Animator animator)
        {
            foreach (var graph in s_Graphs)
            {
                if (graph.destroyed) continue;
                foreach (var output in graph.outputs)
                    if (!output.destroyed && output.kind == OutputKind.Animation && ReferenceEquals(output.target, animator)) return true;
            }
            return false;
        }

        private static void Tick()
        {
            // Graphs in UnscaledGameTime mode get this scaled delta as well, whereas Unity
            // advances them by unscaled time.
            float deltaTime = Time.deltaTime;
            foreach (var graph in s_Graphs.ToArray())
            {
                if (graph.destroyed || !graph.playing) continue;
                // DSPClock graphs are never evaluated here, whereas Unity drives them from the
                // audio clock.
                if (graph.updateMode != DirectorUpdateMode.GameTime && graph.updateMode != DirectorUpdateMode.UnscaledGameTime) continue;
                graph.Evaluate(deltaTime, FrameData.EvaluationType.Playback);
            }
            foreach (var animation in s_Animations.ToArray())
            {
                bool keep = false;
                try
                {
                    keep = animation != null && animation.Tick(deltaTime);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
                if (!keep) s_Animations.Remove(animation);
            }
            foreach (var animator in s_Animators.ToArray())
            {
                bool keep = false;
                try
                {
                    keep = animator != null && animator.Tick(deltaTime);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
                if (!keep) s_Animators.Remove(animator);
            }
        }

        private static void Reset()
        {
            foreach (var graph in s_Graphs.ToArray()) graph.Abandon();
            s_Graphs.Clear();
            s_Animations.Clear();
            s_Animators.Clear();
        }
    }
}
