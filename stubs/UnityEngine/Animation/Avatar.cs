// Stand-in for UnityEngine's Avatar, AvatarBuilder, HumanDescription, AvatarMask and the IK goal enums (engine not
// available here): a human avatar maps HumanBodyBones to the names of transforms under the Animator.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AvatarIKGoal
    {
        LeftFoot = 0,
        RightFoot = 1,
        LeftHand = 2,
        RightHand = 3
    }

    public enum AvatarIKHint
    {
        LeftKnee = 0,
        RightKnee = 1,
        LeftElbow = 2,
        RightElbow = 3
    }

    public enum AvatarMaskBodyPart
    {
        Root = 0,
        Body = 1,
        Head = 2,
        LeftLegs = 3,
        RightLegs = 4,
        LeftArms = 5,
        RightArms = 6,
        LeftFingers = 7,
        RightFingers = 8,
        LeftFootIK = 9,
        RightFootIK = 10,
        LeftHandIK = 11,
        RightHandIK = 12,
        LastBodyPart = 13
    }

    [Serializable]
    public struct HumanBone
    {
        public string boneName;
        public string humanName;
    }

    [Serializable]
    public struct HumanDescription
    {
        public HumanBone[] human;
    }

    public class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> humanBones = new Dictionary<HumanBodyBones, string>();
        private HumanDescription m_Description;

        internal Avatar(bool human, HumanDescription description)
        {
            isHuman = human;
            m_Description = description;
        }

        public bool isHuman { get; }

        /// <summary>
        /// This is always true in the stub. Unity reports false for an avatar that could not be
        /// built, such as one whose description does not fit the skeleton.
        /// </summary>
        public bool isValid => true;

        public HumanDescription humanDescription => m_Description;
    }

    public static class AvatarBuilder
    {
        // humanName is Unity's human bone name ("Hips", "LeftUpperArm", "Left Thumb Proximal"...), boneName the
        // transform's name under the root.
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var avatar = new Avatar(true, humanDescription);
            if (humanDescription.human != null)
            {
                foreach (var bone in humanDescription.human)
                {
                    if (string.IsNullOrEmpty(bone.humanName) || string.IsNullOrEmpty(bone.boneName)) continue;
                    if (Enum.TryParse(bone.humanName.Replace(" ", ""), true, out HumanBodyBones id))
                        avatar.humanBones[id] = bone.boneName;
                }
            }
            return avatar;
        }

        /// <summary>
        /// Both arguments are ignored here, so no root motion transform is recorded. Unity uses
        /// rootMotionTransformName to pick the transform that drives root motion.
        /// </summary>
        public static Avatar BuildGenericAvatar(GameObject go, string rootMotionTransformName)
        {
            return new Avatar(false, new HumanDescription());
        }
    }

    public sealed class AvatarMask : Object
    {
        private readonly bool[] m_BodyParts = new bool[(int)AvatarMaskBodyPart.LastBodyPart];
        private readonly List<string> m_Paths = new List<string>();
        private readonly List<bool> m_Active = new List<bool>();

        public AvatarMask()
        {
            for (int i = 0; i < m_BodyParts.Length; i++) m_BodyParts[i] = true;
        }

        public bool GetHumanoidBodyPartActive(AvatarMaskBodyPart index) => m_BodyParts[(int)index];

        public void SetHumanoidBodyPartActive(AvatarMaskBodyPart index, bool value) => m_BodyParts[(int)index] = value;

        public int transformCount
        {
            get => m_Paths.Count;
            set
            {
                while (m_Paths.Count > value)
                {
                    m_Paths.RemoveAt(m_Paths.Count - 1);
                    m_Active.RemoveAt(m_Active.Count - 1);
                }
                while (m_Paths.Count < value)
                {
                    m_Paths.Add("");
                    m_Active.Add(true);
                }
            }
        }

        public void AddTransformPath(Transform transform, bool recursive = true)
        {
            AddPaths(transform, "", recursive);
        }

        private void AddPaths(Transform transform, string path, bool recursive)
        {
            m_Paths.Add(path);
            m_Active.Add(true);
            if (!recursive) return;
            for (int i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i);
                AddPaths(child, path.Length == 0 ? child.name : path + "/" + child.name, true);
            }
        }

        public string GetTransformPath(int index) => m_Paths[index];

        public void SetTransformPath(int index, string path) => m_Paths[index] = path;

        public bool GetTransformActive(int index) => m_Active[index];

        public void SetTransformActive(int index, bool value) => m_Active[index] = value;

        internal static AvatarMaskBodyPart BodyPartOf(HumanBodyBones bone)
        {
            string name = bone.ToString();
            bool left = name.StartsWith("Left");
            bool right = name.StartsWith("Right");
            if (name.Contains("Thumb") || name.Contains("Index") || name.Contains("Middle") || name.Contains("Ring") || name.Contains("Little"))
                return left ? AvatarMaskBodyPart.LeftFingers : AvatarMaskBodyPart.RightFingers;
            if (name.EndsWith("Eye") || name == "Head" || name == "Neck" || name == "Jaw") return AvatarMaskBodyPart.Head;
            if (left || right)
            {
                bool leg = name.Contains("Leg") || name.Contains("Foot") || name.Contains("Toes");
                if (leg) return left ? AvatarMaskBodyPart.LeftLegs : AvatarMaskBodyPart.RightLegs;
                return left ? AvatarMaskBodyPart.LeftArms : AvatarMaskBodyPart.RightArms;
            }
            return AvatarMaskBodyPart.Body;
        }
    }
}
