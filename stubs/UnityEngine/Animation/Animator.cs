// Stand-in for UnityEngine's Animator (engine not available here): holds avatar, controller, speed and triggers,
// finds human bones by the avatar's names, and plays a state by sampling the controller's clip of that name each frame
// (calling the clip's events as its time passes them); switched off, it loses its state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private Avatar m_Avatar;
        private AnimatorBinding m_Binding;
        private readonly Dictionary<HumanBodyBones, Transform> m_Bones = new Dictionary<HumanBodyBones, Transform>();
        private readonly HashSet<string> m_Triggers = new HashSet<string>();
        internal string stateName;
        internal AnimationClip stateClip;
        internal float stateTime;

        public Avatar avatar
        {
            get => m_Avatar;
            set
            {
                m_Avatar = value;
                m_Bones.Clear();
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public float speed { get; set; } = 1f;

        /// <summary>
        /// This value is only stored. Nothing here moves the object by root motion, unlike Unity,
        /// where a set flag lets the clip's root movement drive the transform.
        /// </summary>
        public bool applyRootMotion { get; set; }

        public bool isHuman => m_Avatar != null && m_Avatar.isHuman;

        public bool hasBoundPlayables => StandInAnimationDriver.HasOutputFor(this);

        public Vector3 rootPosition { get; set; }

        public Quaternion rootRotation { get; set; } = Quaternion.identity;

        internal AnimatorBinding Binding
        {
            get
            {
                if (m_Binding == null) m_Binding = new AnimatorBinding(transform, this);
                return m_Binding;
            }
        }

        public void Rebind()
        {
            m_Binding = null;
            m_Bones.Clear();
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            if (m_Bones.TryGetValue(humanBoneId, out var cached) && cached != null) return cached;
            if (!m_Avatar.humanBones.TryGetValue(humanBoneId, out var boneName)) return null;
            var found = FindByName(transform, boneName);
            if (found != null) m_Bones[humanBoneId] = found;
            return found;
        }

        private static Transform FindByName(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var found = FindByName(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// The layer argument is never read: every state is looked up in the controller's one list
        /// of clips. Unity plays the state on that layer, or searches the layers when the value is
        /// -1.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            bool same = this.stateName == stateName;
            this.stateName = stateName;
            stateClip = runtimeAnimatorController != null ? runtimeAnimatorController.FindClip(stateName) : null;
            float length = stateClip != null ? stateClip.length : 0f;
            if (!float.IsNegativeInfinity(normalizedTime)) stateTime = normalizedTime * length;
            else if (!same) stateTime = 0f;
            if (stateClip != null) StandInAnimationDriver.Track(this);
        }

        /// <summary>
        /// Triggers are only stored here. Nothing reads them, so setting one never starts a
        /// transition or gets used up, unlike Unity.
        /// </summary>
        public void SetTrigger(string name) => m_Triggers.Add(name);

        public void ResetTrigger(string name) => m_Triggers.Remove(name);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            float length = stateClip != null ? stateClip.length : 0f;
            return new AnimatorStateInfo
            {
                m_Name = stateName,
                shortNameHash = stateName == null ? 0 : StringToHash(stateName),
                fullPathHash = stateName == null ? 0 : StringToHash("Base Layer." + stateName),
                length = length,
                normalizedTime = length > 0f ? stateTime / length : 0f,
                speed = speed,
                loop = stateClip != null && stateClip.isLooping
            };
        }

        // Unity hashes state and parameter names with CRC32.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        void OnDisable()
        {
            stateName = null;
            stateClip = null;
        }

        // Called each frame by the driver while a state with a clip plays.
        internal bool Tick(float deltaTime)
        {
            if (stateClip == null) return false;
            if (!enabled || !gameObject.activeInHierarchy || StandInAnimationDriver.HasOutputFor(this)) return true;
            float before = stateTime;
            stateTime += deltaTime * speed;
            float length = stateClip.length;
            float t = stateTime;
            if (length > 0f) t = stateClip.isLooping ? StandInAnimMath.Repeat(stateTime, length) : Mathf.Clamp(stateTime, 0f, length);
            var pose = new UnityEngine.Animations.AnimPose(Binding);
            UnityEngine.Animations.ClipSampler.Sample(stateClip, t, pose);
            Binding.Apply(pose);
            // Each event's time is checked against the unwrapped stateTime, not against t. On a
            // looping clip, an event therefore fires only during the first pass through the clip,
            // while Unity calls it again on every loop.
            foreach (var e in stateClip.events)
                if (e.time > before && e.time <= stateTime)
                    foreach (var receiver in GetComponents<MonoBehaviour>()) Lifecycle.Send(receiver, e.functionName);
            return true;
        }
    }
}
