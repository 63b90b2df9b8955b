// Stand-in for RootMotion.FinalIK's IKSolver, IKSolverFABRIK and RotationLimit (package not available here): a
// FABRIK solver that holds its bones, IK position and weight, and turns the bones so the chain's end reaches it.
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    /// <summary>
    /// The package's RotationLimit is abstract, whereas this one can be added as it is and changes
    /// nothing.
    /// </summary>
    public class RotationLimit : MonoBehaviour
    {
        // Plain limit: lets every rotation through.
        public virtual Quaternion LimitRotation(Quaternion localRotation) => localRotation;
    }

    [Serializable]
    public abstract class IKSolver
    {
        [Serializable]
        public class Point
        {
            public Transform transform;
            public float weight = 1f;
            public Vector3 solverPosition;
        }

        [Serializable]
        public class Bone : Point
        {
            public float length;
            public RotationLimit rotationLimit;

            public Bone() { }

            public Bone(Transform transform)
            {
                this.transform = transform;
            }

            public Bone(Transform transform, float weight)
            {
                this.transform = transform;
                this.weight = weight;
            }
        }

        public Vector3 IKPosition;
        public float IKPositionWeight = 1f;
        public bool initiated { get; private set; }

        protected Transform root;

        public void Initiate(Transform root)
        {
            this.root = root;
            initiated = OnInitiate();
        }

        public void Update()
        {
            if (!initiated || IKPositionWeight <= 0f) return;
            OnUpdate();
        }

        public Vector3 GetIKPosition() => IKPosition;

        public void SetIKPosition(Vector3 position) => IKPosition = position;

        public float GetIKPositionWeight() => IKPositionWeight;

        public void SetIKPositionWeight(float weight) => IKPositionWeight = Mathf.Clamp(weight, 0f, 1f);

        public Transform GetRoot() => root;

        protected abstract bool OnInitiate();

        protected abstract void OnUpdate();
    }

    [Serializable]
    public class IKSolverHeuristic : IKSolver
    {
        public Transform target;
        public float tolerance;
        public int maxIterations = 4;
        public bool useRotationLimits = true;
        public Bone[] bones = new Bone[0];

        protected override bool OnInitiate()
        {
            if (bones == null || bones.Length < 2) return false;
            foreach (var bone in bones)
                if (bone == null || bone.transform == null) return false;
            return true;
        }

        protected override void OnUpdate() { }
    }

    [Serializable]
    public class IKSolverFABRIK : IKSolverHeuristic
    {
        protected override void OnUpdate()
        {
            if (target != null) IKPosition = target.position;
            int n = bones.Length;
            var positions = new Vector3[n];
            var lengths = new float[n - 1];
            float total = 0f;
            for (int i = 0; i < n; i++) positions[i] = bones[i].transform.position;
            for (int i = 0; i < n - 1; i++)
            {
                lengths[i] = (positions[i + 1] - positions[i]).magnitude;
                bones[i].length = lengths[i];
                total += lengths[i];
            }
            Vector3 origin = positions[0];
            Vector3 goal = Vector3.Lerp(positions[n - 1], IKPosition, IKPositionWeight);

            if ((goal - origin).magnitude >= total)
            {
                Vector3 direction = (goal - origin).normalized;
                for (int i = 1; i < n; i++) positions[i] = positions[i - 1] + direction * lengths[i - 1];
            }
            else
            {
                int iterations = Mathf.Max(1, maxIterations);
                for (int it = 0; it < iterations; it++)
                {
                    positions[n - 1] = goal;
                    for (int i = n - 2; i >= 0; i--)
                        positions[i] = positions[i + 1] + (positions[i] - positions[i + 1]).normalized * lengths[i];
                    positions[0] = origin;
                    for (int i = 1; i < n; i++)
                        positions[i] = positions[i - 1] + (positions[i] - positions[i - 1]).normalized * lengths[i - 1];
                    if (tolerance > 0f && (positions[n - 1] - goal).magnitude <= tolerance) break;
                }
            }

            // Turn each bone so that its child lies on the solved position.
            for (int i = 0; i < n - 1; i++)
            {
                var bone = bones[i].transform;
                Vector3 current = bones[i + 1].transform.position - bone.position;
                Vector3 wanted = positions[i + 1] - bone.position;
                bone.rotation = FromTo(current, wanted) * bone.rotation;
                // Limits act only once, after the chain is solved, so a limited bone can leave its
                // child off the solved position, which solverPosition still records; the package
                // applies its limits within its iterations.
                if (useRotationLimits && bones[i].rotationLimit != null)
                    bone.localRotation = bones[i].rotationLimit.LimitRotation(bone.localRotation);
                bones[i].solverPosition = positions[i];
            }
            bones[n - 1].solverPosition = positions[n - 1];
        }

        private static Quaternion FromTo(Vector3 from, Vector3 to)
        {
            if (from.magnitude < 1e-6f || to.magnitude < 1e-6f) return Quaternion.identity;
            Vector3 axis = Vector3.Cross(from, to);
            float angle = Vector3.Angle(from, to);
            if (axis.magnitude < 1e-6f) return Quaternion.identity;
            return Quaternion.AngleAxis(angle, axis.normalized);
        }
    }
}
