// Stand-in for UnityEngine.Animations' AnimationHumanStream and MuscleHandle (engine not available here): IK goals
// over the human bones of the stream's pose, solved as two-bone chains, and muscles read and written as rotations
// of their bone about one axis relative to its default pose.
using System;
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    public struct AnimationHumanStream
    {
        internal AnimPose m_Pose;

        internal AnimationHumanStream(AnimPose pose)
        {
            m_Pose = pose;
        }

        public bool isValid => m_Pose != null;

        /// <summary>
        /// humanScale is fixed at 1 in this stub, whereas Unity returns the avatar's human scale,
        /// so code that scales by it sees no change here.
        /// </summary>
        public float humanScale => 1f;

        private AnimPose Pose
        {
            get
            {
                if (m_Pose == null) throw new InvalidOperationException("The AnimationHumanStream is invalid.");
                return m_Pose;
            }
        }

        private static readonly HumanBodyBones[][] s_Chains =
        {
            new[] { HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot },
            new[] { HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot },
            new[] { HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand },
            new[] { HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand }
        };

        private int EndBone(AvatarIKGoal goal) => Pose.binding.HumanBoneIndex(s_Chains[(int)goal][2]);

        private void RootFrame(out Vector3 position, out Quaternion rotation)
        {
            Pose.GetWorld(0, out position, out rotation, out _);
        }

        public Vector3 GetGoalPositionFromPose(AvatarIKGoal index)
        {
            int end = EndBone(index);
            if (end < 0) return Vector3.zero;
            return Pose.GetWorldPosition(end);
        }

        public Quaternion GetGoalRotationFromPose(AvatarIKGoal index)
        {
            int end = EndBone(index);
            if (end < 0) return Quaternion.identity;
            return Pose.GetWorldRotation(end);
        }

        public Vector3 GetGoalPosition(AvatarIKGoal index)
        {
            var goal = Pose.goals[(int)index];
            if (!goal.positionSet) return GetGoalPositionFromPose(index);
            RootFrame(out var p, out var r);
            return p + r * goal.localPosition;
        }

        public void SetGoalPosition(AvatarIKGoal index, Vector3 pos)
        {
            RootFrame(out var p, out var r);
            SetGoalLocalPosition(index, Quaternion.Inverse(r) * (pos - p));
        }

        public Quaternion GetGoalRotation(AvatarIKGoal index)
        {
            var goal = Pose.goals[(int)index];
            if (!goal.rotationSet) return GetGoalRotationFromPose(index);
            RootFrame(out _, out var r);
            return r * goal.localRotation;
        }

        public void SetGoalRotation(AvatarIKGoal index, Quaternion rot)
        {
            RootFrame(out _, out var r);
            SetGoalLocalRotation(index, Quaternion.Inverse(r) * rot);
        }

        public Vector3 GetGoalLocalPosition(AvatarIKGoal index)
        {
            var goal = Pose.goals[(int)index];
            if (goal.positionSet) return goal.localPosition;
            RootFrame(out var p, out var r);
            return Quaternion.Inverse(r) * (GetGoalPositionFromPose(index) - p);
        }

        public void SetGoalLocalPosition(AvatarIKGoal index, Vector3 pos)
        {
            var goals = Pose.goals;
            goals[(int)index].localPosition = pos;
            goals[(int)index].positionSet = true;
        }

        public Quaternion GetGoalLocalRotation(AvatarIKGoal index)
        {
            var goal = Pose.goals[(int)index];
            if (goal.rotationSet) return goal.localRotation;
            RootFrame(out _, out var r);
            return Quaternion.Inverse(r) * GetGoalRotationFromPose(index);
        }

        public void SetGoalLocalRotation(AvatarIKGoal index, Quaternion rot)
        {
            var goals = Pose.goals;
            goals[(int)index].localRotation = rot;
            goals[(int)index].rotationSet = true;
        }

        public void SetGoalWeightPosition(AvatarIKGoal index, float value) => Pose.goals[(int)index].positionWeight = Mathf.Clamp01(value);

        public void SetGoalWeightRotation(AvatarIKGoal index, float value) => Pose.goals[(int)index].rotationWeight = Mathf.Clamp01(value);

        public float GetGoalWeightPosition(AvatarIKGoal index) => Pose.goals[(int)index].positionWeight;

        public float GetGoalWeightRotation(AvatarIKGoal index) => Pose.goals[(int)index].rotationWeight;

        // Moves each limb whose goal has weight toward the goal (two-bone IK), then turns its end bone toward the goal's rotation.
        public void SolveIK()
        {
            var pose = Pose;
            for (int g = 0; g < 4; g++)
            {
                var goal = pose.goals[g];
                int a = pose.binding.HumanBoneIndex(s_Chains[g][0]);
                int b = pose.binding.HumanBoneIndex(s_Chains[g][1]);
                int c = pose.binding.HumanBoneIndex(s_Chains[g][2]);
                if (a < 0 || b < 0 || c < 0) continue;
                if (goal.positionSet && goal.positionWeight > 0f)
                {
                    var end = pose.GetWorldPosition(c);
                    TwoBone(pose, a, b, c, Vector3.Lerp(end, GetGoalPosition((AvatarIKGoal)g), goal.positionWeight));
                }
                if (goal.rotationSet && goal.rotationWeight > 0f)
                {
                    var current = pose.GetWorldRotation(c);
                    pose.SetWorldRotation(c, Quaternion.Slerp(current, GetGoalRotation((AvatarIKGoal)g), goal.rotationWeight));
                }
            }
        }

        private static void TwoBone(AnimPose pose, int a, int b, int c, Vector3 target)
        {
            var pa = pose.GetWorldPosition(a);
            var pb = pose.GetWorldPosition(b);
            var pc = pose.GetWorldPosition(c);
            float lab = (pb - pa).magnitude;
            float lcb = (pc - pb).magnitude;
            if (lab < 1e-5f || lcb < 1e-5f) return;
            float lat = Mathf.Clamp((target - pa).magnitude, 1e-4f, lab + lcb - 1e-4f);

            // Bend the middle joint so the chain spans the distance to the target.
            float current = Angle(pa - pb, pc - pb);
            float wanted = MathF.Acos(Mathf.Clamp((lab * lab + lcb * lcb - lat * lat) / (2f * lab * lcb), -1f, 1f));
            var axis = Vector3.Cross(pa - pb, pc - pb);
            if (axis.magnitude < 1e-6f) axis = Vector3.Cross(pc - pa, target - pa);
            if (axis.magnitude < 1e-6f) axis = Vector3.Cross(pc - pa, Math.Abs((pc - pa).normalized.y) < 0.9f ? Vector3.up : Vector3.forward);
            var bend = Quaternion.AngleAxis((wanted - current) * (180f / MathF.PI), axis.normalized);
            pose.SetWorldRotation(b, bend * pose.GetWorldRotation(b));

            // Swing the upper bone so the end lies on the line to the target.
            pc = pose.GetWorldPosition(c);
            var swing = StandInAnimMath.FromTo(pc - pa, target - pa);
            pose.SetWorldRotation(a, swing * pose.GetWorldRotation(a));
        }

        private static float Angle(Vector3 u, Vector3 v)
        {
            float d = u.magnitude * v.magnitude;
            if (d < 1e-8f) return 0f;
            return MathF.Acos(Mathf.Clamp(Vector3.Dot(u, v) / d, -1f, 1f));
        }

        public float GetMuscle(MuscleHandle muscle)
        {
            var pose = Pose;
            if (!muscle.Resolve(pose, out int bone, out int axis, out float range)) return 0f;
            var delta = Quaternion.Inverse(pose.binding.defaultRotations[bone]) * pose.GetLocalRotation(bone);
            float angle = StandInAnimMath.Get(delta.eulerAngles, axis);
            if (angle > 180f) angle -= 360f;
            return angle / range;
        }

        public void SetMuscle(MuscleHandle muscle, float value)
        {
            var pose = Pose;
            if (!muscle.Resolve(pose, out int bone, out int axis, out float range)) return;
            var rest = pose.binding.defaultRotations[bone];
            var euler = (Quaternion.Inverse(rest) * pose.GetLocalRotation(bone)).eulerAngles;
            euler = StandInAnimMath.With(euler, axis, value * range);
            pose.SetLocalRotation(bone, rest * Quaternion.Euler(euler));
        }
    }

    // Unity's 95 humanoid muscles by name; each turns its bone about one local axis, ±1 being ±MuscleRange degrees.
    public struct MuscleHandle
    {
        /// <summary>
        /// Every muscle here maps ±1 to a fixed ±60 degrees about one Euler axis of its bone,
        /// measured from the default rotation. Unity instead normalizes muscle values against each
        /// muscle's own limits from the avatar, so values read or written here need not match
        /// Unity's for the same pose.
        /// </summary>
        private const float MuscleRange = 60f;

        internal int m_Index;

        private struct MuscleInfo
        {
            public string name;
            public HumanBodyBones bone;
            public int axis;
        }

        private static MuscleInfo[] s_Muscles;

        private static MuscleInfo[] Muscles
        {
            get
            {
                if (s_Muscles != null) return s_Muscles;
                var list = new List<MuscleInfo>();
                void Add(string name, string bone, int axis) => list.Add(new MuscleInfo { name = name, bone = (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), bone), axis = axis });
                foreach (var part in new[] { "Spine", "Chest", "UpperChest" })
                {
                    Add(part + " Front-Back", part, 0);
                    Add(part + " Left-Right", part, 2);
                    Add(part + " Twist Left-Right", part, 1);
                }
                foreach (var part in new[] { "Neck", "Head" })
                {
                    Add(part + " Nod Down-Up", part, 0);
                    Add(part + " Tilt Left-Right", part, 2);
                    Add(part + " Turn Left-Right", part, 1);
                }
                Add("Left Eye Down-Up", "LeftEye", 0);
                Add("Left Eye In-Out", "LeftEye", 1);
                Add("Right Eye Down-Up", "RightEye", 0);
                Add("Right Eye In-Out", "RightEye", 1);
                Add("Jaw Close", "Jaw", 0);
                Add("Jaw Left-Right", "Jaw", 1);
                foreach (var side in new[] { "Left", "Right" })
                {
                    Add(side + " Upper Leg Front-Back", side + "UpperLeg", 0);
                    Add(side + " Upper Leg In-Out", side + "UpperLeg", 2);
                    Add(side + " Upper Leg Twist In-Out", side + "UpperLeg", 1);
                    Add(side + " Lower Leg Stretch", side + "LowerLeg", 0);
                    Add(side + " Lower Leg Twist In-Out", side + "LowerLeg", 1);
                    Add(side + " Foot Up-Down", side + "Foot", 0);
                    Add(side + " Foot Twist In-Out", side + "Foot", 1);
                    Add(side + " Toes Up-Down", side + "Toes", 0);
                }
                foreach (var side in new[] { "Left", "Right" })
                {
                    Add(side + " Shoulder Down-Up", side + "Shoulder", 2);
                    Add(side + " Shoulder Front-Back", side + "Shoulder", 1);
                    Add(side + " Arm Down-Up", side + "UpperArm", 2);
                    Add(side + " Arm Front-Back", side + "UpperArm", 1);
                    Add(side + " Arm Twist In-Out", side + "UpperArm", 0);
                    Add(side + " Forearm Stretch", side + "LowerArm", 1);
                    Add(side + " Forearm Twist In-Out", side + "LowerArm", 0);
                    Add(side + " Hand Down-Up", side + "Hand", 2);
                    Add(side + " Hand In-Out", side + "Hand", 1);
                }
                foreach (var side in new[] { "Left", "Right" })
                {
                    foreach (var finger in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                    {
                        string prefix = side + "Hand." + finger;
                        Add(prefix + ".1 Stretched", side + finger + "Proximal", 2);
                        Add(prefix + ".Spread", side + finger + "Proximal", 1);
                        Add(prefix + ".2 Stretched", side + finger + "Intermediate", 2);
                        Add(prefix + ".3 Stretched", side + finger + "Distal", 2);
                    }
                }
                s_Muscles = list.ToArray();
                return s_Muscles;
            }
        }

        public static int muscleHandleCount => Muscles.Length;

        public static void GetMuscleHandles(MuscleHandle[] muscleHandles)
        {
            if (muscleHandles == null) throw new ArgumentNullException(nameof(muscleHandles));
            int n = Math.Min(muscleHandles.Length, Muscles.Length);
            for (int i = 0; i < n; i++) muscleHandles[i] = new MuscleHandle { m_Index = i };
        }

        public string name => m_Index >= 0 && m_Index < Muscles.Length ? Muscles[m_Index].name : "";

        internal bool Resolve(AnimPose pose, out int bone, out int axis, out float range)
        {
            bone = -1;
            axis = 0;
            range = MuscleRange;
            if (m_Index < 0 || m_Index >= Muscles.Length) return false;
            var info = Muscles[m_Index];
            axis = info.axis;
            bone = pose.binding.HumanBoneIndex(info.bone);
            return bone >= 0;
        }
    }
}
