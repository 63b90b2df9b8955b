// Stand-in for UnityEngine's legacy Animation component and AnimationState (engine not available here): playing
// states advance each frame and their clips are sampled onto the GameObject's hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AnimationState
    {
        internal AnimationState(string name, AnimationClip clip)
        {
            this.name = name;
            this.clip = clip;
        }

        public string name { get; set; }
        public AnimationClip clip { get; }
        public bool enabled { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; } = 1f;
        public int layer { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip != null ? clip.length : 0f;

        public float normalizedTime
        {
            get => length > 0f ? time / length : 0f;
            set => time = value * length;
        }
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        private readonly List<AnimationState> m_States = new List<AnimationState>();

        public AnimationClip clip { get; set; }

        public bool playAutomatically { get; set; } = true;

        public WrapMode wrapMode { get; set; }

        public bool isPlaying
        {
            get
            {
                foreach (var state in m_States) if (state.enabled) return true;
                return false;
            }
        }

        public AnimationState this[string name] => Find(name);

        private AnimationState Find(string name)
        {
            foreach (var state in m_States) if (state.name == name) return state;
            return null;
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) return;
            var existing = Find(newName);
            if (existing != null) m_States.Remove(existing);
            m_States.Add(new AnimationState(newName, clip) { wrapMode = clip.wrapMode });
        }

        public void RemoveClip(AnimationClip clip)
        {
            m_States.RemoveAll(s => s.clip == clip);
            if (this.clip == clip) this.clip = null;
        }

        public void RemoveClip(string clipName)
        {
            m_States.RemoveAll(s => s.name == clipName);
        }

        public AnimationClip GetClip(string name) => Find(name)?.clip;

        public int GetClipCount() => m_States.Count;

        public bool IsPlaying(string name) => Find(name)?.enabled ?? false;

        public bool Play() => clip != null && Play(clip.name);

        // Plays the state from its start, stopping the other states of its layer.
        public bool Play(string animation)
        {
            var state = Find(animation);
            if (state == null && clip != null && clip.name == animation)
            {
                AddClip(clip, animation);
                state = Find(animation);
            }
            if (state == null)
            {
                Debug.LogWarning($"The AnimationClip '{animation}' used by the Animation component '{name}' must be added first.");
                return false;
            }
            foreach (var other in m_States)
                if (other != state && other.layer == state.layer) other.enabled = false;
            state.enabled = true;
            // Unlike Unity, this always rewinds the state to time 0, even when it is already
            // playing; Unity's Play leaves an already playing animation at its current time.
            state.time = 0f;
            StandInAnimationDriver.Track(this);
            Sample();
            return true;
        }

        public void Stop()
        {
            // Stopping here only disables the states and leaves their time where it was, whereas
            // Unity's Stop also rewinds each state to its start.
            foreach (var state in m_States) state.enabled = false;
        }

        public void Stop(string name)
        {
            var state = Find(name);
            if (state != null) state.enabled = false;
        }

        public void Sample()
        {
            // Weight and layer are not used for blending: each enabled state is sampled in turn,
            // so a later state overwrites what an earlier one set. Unity instead blends the
            // enabled states by weight.
            foreach (var state in m_States)
            {
                if (!state.enabled || state.clip == null) continue;
                state.clip.SampleAnimation(gameObject, WrappedTime(state));
            }
        }

        private static float WrappedTime(AnimationState state)
        {
            float length = state.length;
            if (length <= 0f) return 0f;
            switch (state.wrapMode)
            {
                case WrapMode.Loop:
                    return StandInAnimMath.Repeat(state.time, length);
                case WrapMode.PingPong:
                    return StandInAnimMath.PingPong(state.time, length);
                default:
                    return Mathf.Clamp(state.time, 0f, length);
            }
        }

        // Called each frame by the driver; returns false once nothing plays.
        internal bool Tick(float deltaTime)
        {
            if (!isPlaying) return false;
            if (!enabled || !gameObject.activeInHierarchy) return true;
            foreach (var state in m_States)
            {
                if (!state.enabled) continue;
                state.time += deltaTime * state.speed;
                bool ends = state.wrapMode != WrapMode.Loop && state.wrapMode != WrapMode.PingPong && state.wrapMode != WrapMode.ClampForever;
                if (ends && state.time >= state.length)
                {
                    state.time = state.length;
                    state.clip?.SampleAnimation(gameObject, state.length);
                    state.enabled = false;
                    state.time = 0f;
                }
            }
            Sample();
            return isPlaying;
        }

        public IEnumerator GetEnumerator() => m_States.GetEnumerator();
    }
}
