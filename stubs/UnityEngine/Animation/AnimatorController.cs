// Stand-in for UnityEngine's RuntimeAnimatorController, AnimatorOverrideController and AnimatorStateInfo (engine not
// available here). Controllers hold only their clips; a state is played by the clip of the same name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] m_Clips = new AnimationClip[0];

        // Stand-in only: the setter lets a loader or test fill the clips an asset would hold.
        public virtual AnimationClip[] animationClips
        {
            get => m_Clips;
            set => m_Clips = value ?? new AnimationClip[0];
        }

        internal virtual AnimationClip FindClip(string stateName)
        {
            foreach (var clip in animationClips)
                if (clip != null && (clip.name == stateName || "Base Layer." + clip.name == stateName)) return clip;
            return null;
        }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> m_Overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController() { }

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            runtimeAnimatorController = controller;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public override AnimationClip[] animationClips
        {
            get
            {
                var source = runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : new AnimationClip[0];
                var result = new AnimationClip[source.Length];
                for (int i = 0; i < source.Length; i++) result[i] = this[source[i]] ?? source[i];
                return result;
            }
            // Values given to this setter are dropped. The list is always rebuilt from the wrapped
            // controller, with each overridden clip put in place of its original.
            set { }
        }

        public int overridesCount => runtimeAnimatorController != null ? runtimeAnimatorController.animationClips.Length : 0;

        public AnimationClip this[AnimationClip clip]
        {
            get => clip != null && m_Overrides.TryGetValue(clip, out var value) ? value : null;
            set
            {
                if (clip == null) return;
                if (value == null) m_Overrides.Remove(clip);
                else m_Overrides[clip] = value;
            }
        }

        public AnimationClip this[string name]
        {
            get
            {
                foreach (var clip in Originals()) if (clip.name == name) return this[clip];
                return null;
            }
            set
            {
                foreach (var clip in Originals()) if (clip.name == name) this[clip] = value;
            }
        }

        private IEnumerable<AnimationClip> Originals()
        {
            if (runtimeAnimatorController == null) yield break;
            foreach (var clip in runtimeAnimatorController.animationClips) if (clip != null) yield return clip;
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            if (overrides == null) throw new ArgumentNullException(nameof(overrides));
            overrides.Clear();
            foreach (var clip in Originals()) overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(clip, this[clip]));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            if (overrides == null) throw new ArgumentNullException(nameof(overrides));
            foreach (var pair in overrides) this[pair.Key] = pair.Value;
        }
    }

    public struct AnimatorStateInfo
    {
        internal string m_Name;

        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public bool loop { get; internal set; }

        public bool IsName(string name)
        {
            if (m_Name == null || name == null) return false;
            return name == m_Name || name == "Base Layer." + m_Name;
        }
    }
}
