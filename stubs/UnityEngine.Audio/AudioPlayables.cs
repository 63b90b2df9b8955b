// Stand-in for UnityEngine.Audio's AudioClipPlayable, AudioMixerPlayable and AudioPlayableOutput (engine not
// available here). Nothing is heard: each evaluation the output marks which clip playables carry weight, and a
// clip playable's channel counts as playing while its graph plays it within the clip's length.
using System;
using UnityEngine.Playables;

namespace UnityEngine.Audio
{
    internal sealed class AudioClipData
    {
        public AudioClip clip;
        public bool looped;
        public bool audible;
    }

    public struct AudioClipPlayable : IPlayable, IEquatable<AudioClipPlayable>
    {
        private PlayableHandle m_Handle;

        internal AudioClipPlayable(PlayableHandle handle) { m_Handle = handle; }

        public static AudioClipPlayable Create(PlayableGraph graph, AudioClip clip, bool looping = false)
        {
            var node = new PlayableNode(graph.Check(), PlayableKind.AudioClip, typeof(AudioClipPlayable), 0)
            {
                data = new AudioClipData { clip = clip, looped = looping }
            };
            if (clip != null) node.duration = clip.length;
            return new AudioClipPlayable(new PlayableHandle(node));
        }

        public PlayableHandle GetHandle() => m_Handle;

        private AudioClipData Data => (AudioClipData)m_Handle.Check().data;

        public AudioClip GetClip() => Data.clip;

        public void SetClip(AudioClip value) => Data.clip = value;

        public bool GetLooped() => Data.looped;

        public void SetLooped(bool value) => Data.looped = value;

        public bool IsChannelPlaying()
        {
            var node = m_Handle.Node;
            if (node == null) return false;
            var data = (AudioClipData)node.data;
            if (!node.graph.playing || node.playState != PlayState.Playing || !data.audible || data.clip == null) return false;
            return data.looped || node.time < data.clip.length;
        }

        public void Seek(double startTime, double startDelay, double duration = 0)
        {
            // The startDelay argument is ignored in this stub, unlike Unity, which waits that long
            // before the clip starts to play.
            var node = m_Handle.Check();
            node.SetTime(startTime);
            if (duration > 0) node.duration = startTime + duration;
        }

        public bool Equals(AudioClipPlayable other) => m_Handle.Equals(other.m_Handle);

        public static implicit operator Playable(AudioClipPlayable playable) => new Playable(playable.m_Handle);

        public static explicit operator AudioClipPlayable(Playable playable) => new AudioClipPlayable(playable.GetHandle());
    }

    public struct AudioMixerPlayable : IPlayable, IEquatable<AudioMixerPlayable>
    {
        private PlayableHandle m_Handle;

        internal AudioMixerPlayable(PlayableHandle handle) { m_Handle = handle; }

        public static AudioMixerPlayable Create(PlayableGraph graph, int inputCount = 0, bool normalizeInputVolumes = false)
        {
            // The normalizeInputVolumes argument is ignored in this stub, unlike Unity, where true
            // normalizes the input volumes.
            var node = new PlayableNode(graph.Check(), PlayableKind.AudioMixer, typeof(AudioMixerPlayable), inputCount);
            return new AudioMixerPlayable(new PlayableHandle(node));
        }

        public PlayableHandle GetHandle() => m_Handle;

        public bool Equals(AudioMixerPlayable other) => m_Handle.Equals(other.m_Handle);

        public static implicit operator Playable(AudioMixerPlayable playable) => new Playable(playable.m_Handle);

        public static explicit operator AudioMixerPlayable(Playable playable) => new AudioMixerPlayable(playable.GetHandle());
    }

    public struct AudioPlayableOutput : IPlayableOutput
    {
        private PlayableOutputHandle m_Handle;

        internal AudioPlayableOutput(PlayableOutputHandle handle) { m_Handle = handle; }

        public static AudioPlayableOutput Null => new AudioPlayableOutput(PlayableOutputHandle.Null);

        public static AudioPlayableOutput Create(PlayableGraph graph, string name, AudioSource target)
        {
            var output = new OutputData(graph.Check(), name, OutputKind.Audio) { target = target, evaluator = Evaluate };
            return new AudioPlayableOutput(new PlayableOutputHandle(output));
        }

        public PlayableOutputHandle GetHandle() => m_Handle;

        public AudioSource GetTarget() => m_Handle.Check().target as AudioSource;

        public void SetTarget(AudioSource value) => m_Handle.Check().target = value;

        public bool GetEvaluateOnSeek() => m_Handle.Check().evaluateOnSeek;

        public void SetEvaluateOnSeek(bool value) => m_Handle.Check().evaluateOnSeek = value;

        public static implicit operator PlayableOutput(AudioPlayableOutput output) => new PlayableOutput(output.m_Handle);

        public static explicit operator AudioPlayableOutput(PlayableOutput output) => new AudioPlayableOutput(output.GetHandle());

        private static void Evaluate(OutputData output, float deltaTime)
        {
            Mark(output.source, output.weight);
        }

        // A clip playable reached through weights above zero is audible this evaluation.
        private static void Mark(PlayableNode node, float weight)
        {
            if (node == null || node.destroyed) return;
            if (node.data is AudioClipData data)
            {
                data.audible = weight > 0f;
                return;
            }
            foreach (var input in node.inputs) Mark(input.node, weight * input.weight);
        }
    }
}
