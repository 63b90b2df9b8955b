// Stand-in for UnityEngine's AnimationClip, Motion and AnimationEvent (engine not available here): a clip keeps
// its curves by (path, type, property) and samples them onto a hierarchy's transforms and blendshape weights.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Motion : Object
    {
        public bool isLooping => this is AnimationClip clip && clip.wrapMode == WrapMode.Loop;
    }

    public sealed class AnimationClip : Motion
    {
        internal sealed class ClipCurve
        {
            public string path;
            public Type type;
            public string propertyName;
            public AnimationCurve curve;
        }

        internal readonly List<ClipCurve> curves = new List<ClipCurve>();
        private readonly List<AnimationEvent> m_Events = new List<AnimationEvent>();

        public AnimationClip() { }

        public float frameRate { get; set; } = 60f;

        public bool legacy { get; set; }

        public WrapMode wrapMode { get; set; }

        public bool empty => curves.Count == 0;

        public float length
        {
            get
            {
                float end = 0f;
                foreach (var c in curves)
                {
                    var keys = c.curve.keys;
                    if (keys.Length > 0) end = Mathf.Max(end, keys[keys.Length - 1].time);
                }
                return end;
            }
        }

        public AnimationEvent[] events
        {
            get => m_Events.ToArray();
            set
            {
                m_Events.Clear();
                if (value != null) m_Events.AddRange(value);
                m_Events.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public void AddEvent(AnimationEvent evt)
        {
            if (evt == null) throw new ArgumentNullException(nameof(evt));
            m_Events.Add(evt);
            m_Events.Sort((a, b) => a.time.CompareTo(b.time));
        }

        // A null curve removes the binding, as in Unity.
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            relativePath = relativePath ?? "";
            int found = curves.FindIndex(c => c.path == relativePath && c.type == type && c.propertyName == propertyName);
            if (curve == null)
            {
                if (found >= 0) curves.RemoveAt(found);
                return;
            }
            var entry = new ClipCurve { path = relativePath, type = type, propertyName = propertyName, curve = curve };
            if (found >= 0) curves[found] = entry;
            else curves.Add(entry);
        }

        public void ClearCurves()
        {
            curves.Clear();
        }

        /// <summary>
        /// The body is empty, so keys are left as they are. Unity's version flips quaternion keys
        /// so that neighbouring keys turn the short way, and a rotation curve sampled here can
        /// still swing the long way between two keys.
        /// </summary>
        public void EnsureQuaternionContinuity() { }

        // Writes the curves' values at `time` onto the hierarchy under `go`: transform channels and blendshape weights.
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            var binding = new AnimatorBinding(go.transform, null);
            var pose = new UnityEngine.Animations.AnimPose(binding);
            UnityEngine.Animations.ClipSampler.Sample(this, time, pose);
            binding.Apply(pose);
        }
    }

    [Serializable]
    public sealed class AnimationEvent
    {
        public string stringParameter = "";
        public float floatParameter;
        public int intParameter;
        public Object objectReferenceParameter;
        public string functionName = "";
        public float time;

        public AnimationEvent() { }
    }
}
