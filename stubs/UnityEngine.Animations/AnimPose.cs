// Stand-in for the engine's animation stream data (engine not available here): one pose of an AnimatorBinding
// (local TRS per transform, a value per float property, IK goals) plus the sampling, mixing and layering of poses.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    internal struct IKGoalState
    {
        public bool positionSet;
        public bool rotationSet;
        public Vector3 localPosition;
        public Quaternion localRotation;
        public float positionWeight;
        public float rotationWeight;
    }

    internal sealed class AnimPose
    {
        public readonly AnimatorBinding binding;
        public Vector3[] positions = new Vector3[0];
        public Quaternion[] rotations = new Quaternion[0];
        public Vector3[] scales = new Vector3[0];
        public byte[] transformFlags = new byte[0];
        public float[] values = new float[0];
        public bool[] propertyFlags = new bool[0];
        public readonly IKGoalState[] goals = new IKGoalState[4];

        public AnimPose(AnimatorBinding binding)
        {
            this.binding = binding;
            Sync();
        }

        // Grows the arrays to the binding's entries, new ones holding their defaults.
        public void Sync()
        {
            int n = binding.transforms.Count;
            if (positions.Length < n)
            {
                int old = positions.Length;
                Array.Resize(ref positions, n);
                Array.Resize(ref rotations, n);
                Array.Resize(ref scales, n);
                Array.Resize(ref transformFlags, n);
                for (int i = old; i < n; i++)
                {
                    positions[i] = binding.defaultPositions[i];
                    rotations[i] = binding.defaultRotations[i];
                    scales[i] = binding.defaultScales[i];
                }
            }
            int m = binding.properties.Count;
            if (values.Length < m)
            {
                int old = values.Length;
                Array.Resize(ref values, m);
                Array.Resize(ref propertyFlags, m);
                for (int p = old; p < m; p++) values[p] = binding.defaultValues[p];
            }
        }

        public Vector3 GetLocalPosition(int i) { Sync(); return positions[i]; }
        public Quaternion GetLocalRotation(int i) { Sync(); return rotations[i]; }
        public Vector3 GetLocalScale(int i) { Sync(); return scales[i]; }

        public void SetLocalPosition(int i, Vector3 v) { Sync(); positions[i] = v; transformFlags[i] |= AnimatorBinding.Position; }
        public void SetLocalRotation(int i, Quaternion q) { Sync(); rotations[i] = StandInAnimMath.Normalize(q); transformFlags[i] |= AnimatorBinding.Rotation; }
        public void SetLocalScale(int i, Vector3 v) { Sync(); scales[i] = v; transformFlags[i] |= AnimatorBinding.Scale; }

        public float GetValue(int p)
        {
            Sync();
            var b = binding.properties[p];
            if (b.kind != PropertyBinding.TransformChannel) return values[p];
            int i = b.transformIndex;
            switch (b.channel)
            {
                case 0: return StandInAnimMath.Get(GetLocalPosition(i), b.component);
                case 1: return StandInAnimMath.Get(GetLocalRotation(i), b.component);
                case 2: return StandInAnimMath.Get(GetLocalScale(i), b.component);
                default: return StandInAnimMath.Get(GetLocalRotation(i).eulerAngles, b.component);
            }
        }

        public void SetValue(int p, float v)
        {
            Sync();
            var b = binding.properties[p];
            propertyFlags[p] = true;
            if (b.kind != PropertyBinding.TransformChannel)
            {
                values[p] = v;
                return;
            }
            int i = b.transformIndex;
            switch (b.channel)
            {
                case 0: SetLocalPosition(i, StandInAnimMath.With(GetLocalPosition(i), b.component, v)); break;
                case 1: rotations[i] = StandInAnimMath.With(rotations[i], b.component, v); transformFlags[i] |= AnimatorBinding.Rotation; break;
                case 2: SetLocalScale(i, StandInAnimMath.With(GetLocalScale(i), b.component, v)); break;
                default: SetLocalRotation(i, Quaternion.Euler(StandInAnimMath.With(GetLocalRotation(i).eulerAngles, b.component, v))); break;
            }
        }

        // The scene transform above the root gives the world frame of the pose.
        private static void SceneWorld(Transform t, out Vector3 p, out Quaternion r, out Vector3 s)
        {
            if (t == null)
            {
                p = Vector3.zero;
                r = Quaternion.identity;
                s = new Vector3(1f, 1f, 1f);
                return;
            }
            SceneWorld(t.parent, out var pp, out var pr, out var ps);
            p = pp + pr * StandInAnimMath.Mul(ps, t.localPosition);
            r = pr * t.localRotation;
            s = StandInAnimMath.Mul(ps, t.localScale);
        }

        public void GetWorld(int i, out Vector3 p, out Quaternion r, out Vector3 s)
        {
            Sync();
            if (i < 0)
            {
                SceneWorld(binding.root.parent, out p, out r, out s);
                return;
            }
            GetWorld(binding.parents[i], out var pp, out var pr, out var ps);
            p = pp + pr * StandInAnimMath.Mul(ps, positions[i]);
            r = pr * rotations[i];
            s = StandInAnimMath.Mul(ps, scales[i]);
        }

        public Vector3 GetWorldPosition(int i)
        {
            GetWorld(i, out var p, out _, out _);
            return p;
        }

        public Quaternion GetWorldRotation(int i)
        {
            GetWorld(i, out _, out var r, out _);
            return r;
        }

        public void SetWorldPosition(int i, Vector3 world)
        {
            GetWorld(binding.parents[i], out var pp, out var pr, out var ps);
            SetLocalPosition(i, StandInAnimMath.Div(Quaternion.Inverse(pr) * (world - pp), ps));
        }

        public void SetWorldRotation(int i, Quaternion world)
        {
            GetWorld(binding.parents[i], out _, out var pr, out _);
            SetLocalRotation(i, Quaternion.Inverse(pr) * world);
        }

        public AnimPose Clone()
        {
            Sync();
            var copy = new AnimPose(binding);
            copy.Sync();
            Array.Copy(positions, copy.positions, positions.Length);
            Array.Copy(rotations, copy.rotations, rotations.Length);
            Array.Copy(scales, copy.scales, scales.Length);
            Array.Copy(transformFlags, copy.transformFlags, transformFlags.Length);
            Array.Copy(values, copy.values, values.Length);
            Array.Copy(propertyFlags, copy.propertyFlags, propertyFlags.Length);
            return copy;
        }

        // Weighted blend of poses; when the weights sum below 1 the rest is the default pose, above 1 they are normalized.
        public static AnimPose Mix(AnimatorBinding binding, List<(AnimPose pose, float weight)> inputs)
        {
            var result = new AnimPose(binding);
            float total = 0f;
            foreach (var input in inputs) total += input.weight;
            if (total <= 0f) return result;
            foreach (var input in inputs) input.pose.Sync();
            result.Sync();
            float scale = total > 1f ? 1f / total : 1f;
            float rest = total < 1f ? 1f - total : 0f;
            int n = result.positions.Length;
            for (int i = 0; i < n; i++)
            {
                byte flags = 0;
                foreach (var input in inputs) flags |= input.pose.transformFlags[i];
                if (flags == 0) continue;
                Vector3 def = binding.defaultPositions[i];
                Vector3 defScale = binding.defaultScales[i];
                Quaternion defRot = binding.defaultRotations[i];
                Vector3 p = def * rest;
                Vector3 s = defScale * rest;
                Quaternion q = new Quaternion(defRot.x * rest, defRot.y * rest, defRot.z * rest, defRot.w * rest);
                foreach (var input in inputs)
                {
                    float w = input.weight * scale;
                    p += input.pose.positions[i] * w;
                    s += input.pose.scales[i] * w;
                    var r = input.pose.rotations[i];
                    if (StandInAnimMath.Dot(r, defRot) < 0f) w = -w;
                    q = new Quaternion(q.x + r.x * w, q.y + r.y * w, q.z + r.z * w, q.w + r.w * w);
                }
                result.positions[i] = p;
                result.scales[i] = s;
                result.rotations[i] = StandInAnimMath.Normalize(q);
                result.transformFlags[i] = flags;
            }
            int m = result.values.Length;
            for (int k = 0; k < m; k++)
            {
                bool touched = false;
                foreach (var input in inputs) touched |= input.pose.propertyFlags[k];
                if (!touched) continue;
                float v = binding.defaultValues[k] * rest;
                foreach (var input in inputs) v += input.pose.values[k] * input.weight * scale;
                result.values[k] = v;
                result.propertyFlags[k] = true;
            }
            return result;
        }

        // Puts a layer on top of this pose where the layer animates and its mask allows: overriding (blend toward
        // the layer by weight) or additive (add the layer's difference from the defaults, by weight).
        public void Layer(AnimPose layer, float weight, bool additive, AvatarMask mask)
        {
            Sync();
            layer.Sync();
            bool[] transformFilter = null, propertyFilter = null;
            if (mask != null) binding.MaskFilter(mask, out transformFilter, out propertyFilter);
            int n = positions.Length;
            for (int i = 0; i < n; i++)
            {
                byte flags = layer.transformFlags[i];
                if (flags == 0 || (transformFilter != null && (i >= transformFilter.Length || !transformFilter[i]))) continue;
                if ((flags & AnimatorBinding.Position) != 0)
                    positions[i] = additive ? positions[i] + (layer.positions[i] - binding.defaultPositions[i]) * weight : Vector3.Lerp(positions[i], layer.positions[i], weight);
                if ((flags & AnimatorBinding.Rotation) != 0)
                {
                    if (additive)
                    {
                        var delta = Quaternion.Inverse(binding.defaultRotations[i]) * layer.rotations[i];
                        rotations[i] = StandInAnimMath.Normalize(rotations[i] * Quaternion.Slerp(Quaternion.identity, delta, weight));
                    }
                    else
                    {
                        rotations[i] = StandInAnimMath.Normalize(Quaternion.Slerp(rotations[i], layer.rotations[i], weight));
                    }
                }
                if ((flags & AnimatorBinding.Scale) != 0)
                    scales[i] = additive ? scales[i] + (layer.scales[i] - binding.defaultScales[i]) * weight : Vector3.Lerp(scales[i], layer.scales[i], weight);
                transformFlags[i] |= flags;
            }
            int m = values.Length;
            for (int k = 0; k < m; k++)
            {
                if (!layer.propertyFlags[k] || (propertyFilter != null && (k >= propertyFilter.Length || !propertyFilter[k]))) continue;
                values[k] = additive ? values[k] + (layer.values[k] - binding.defaultValues[k]) * weight : values[k] + (layer.values[k] - values[k]) * weight;
                propertyFlags[k] = true;
            }
        }
    }

    internal static class ClipSampler
    {
        // Writes the clip's curve values at `time` into the pose: transform channels by path, other floats
        // (blendshape weights) as properties of the transform at the path.
        public static void Sample(AnimationClip clip, float time, AnimPose pose)
        {
            var binding = pose.binding;
            Dictionary<int, Quaternion> rotations = null;
            Dictionary<int, Vector3> eulers = null;
            foreach (var c in clip.curves)
            {
                float value = c.curve.Evaluate(time);
                if (typeof(Transform).IsAssignableFrom(c.type) && AnimatorBinding.ParseTransformProperty(c.propertyName, out int channel, out int component))
                {
                    int i = binding.PathToIndex(c.path);
                    if (i < 0) continue;
                    switch (channel)
                    {
                        case 0:
                            pose.SetLocalPosition(i, StandInAnimMath.With(pose.GetLocalPosition(i), component, value));
                            break;
                        case 2:
                            pose.SetLocalScale(i, StandInAnimMath.With(pose.GetLocalScale(i), component, value));
                            break;
                        case 1:
                            if (rotations == null) rotations = new Dictionary<int, Quaternion>();
                            if (!rotations.TryGetValue(i, out var q)) q = pose.GetLocalRotation(i);
                            rotations[i] = StandInAnimMath.With(q, component, value);
                            break;
                        default:
                            if (eulers == null) eulers = new Dictionary<int, Vector3>();
                            if (!eulers.TryGetValue(i, out var e)) e = pose.GetLocalRotation(i).eulerAngles;
                            eulers[i] = StandInAnimMath.With(e, component, value);
                            break;
                    }
                }
                else
                {
                    var t = AnimatorBinding.FindPath(binding.root, c.path);
                    if (t == null) continue;
                    int p = binding.PropertyIndex(t, c.type, c.propertyName);
                    if (p >= 0) pose.SetValue(p, value);
                }
            }
            if (rotations != null) foreach (var pair in rotations) pose.SetLocalRotation(pair.Key, pair.Value);
            if (eulers != null) foreach (var pair in eulers) pose.SetLocalRotation(pair.Key, Quaternion.Euler(pair.Value));
        }
    }

    internal sealed class EvalContext
    {
        public ulong frame;
        public AnimatorBinding binding;
        public float deltaTime;
    }

    internal sealed class LayerData
    {
        public readonly List<bool> additive = new List<bool>();
        public readonly List<AvatarMask> masks = new List<AvatarMask>();
    }

    internal sealed class ScriptJobData
    {
        public object job;
        public bool processInputs = true;
    }

    // Computes the pose a playable gives for an animator in one evaluation (cached per evaluation): clips sample
    // their curves at the playable's time, layer mixers layer their inputs, script playables mix their inputs and
    // run their IAnimationJob, every other playable mixes its inputs by weight.
    internal static class AnimationEvaluator
    {
        public static void EvaluateOutput(OutputData output, float deltaTime)
        {
            var animator = output.target as Animator;
            if (animator == null || !animator.enabled || !animator.gameObject.activeInHierarchy) return;
            var binding = animator.Binding;
            var context = new EvalContext { frame = output.graph.frameId, binding = binding, deltaTime = deltaTime };
            var pose = Evaluate(output.source, context) ?? new AnimPose(binding);
            if (output.weight < 1f) pose = AnimPose.Mix(binding, new List<(AnimPose, float)> { (pose, Mathf.Max(0f, output.weight)) });
            binding.Apply(pose);
        }

        public static AnimPose Evaluate(PlayableNode node, EvalContext context)
        {
            if (node == null || node.destroyed) return null;
            if (node.evalFrame == context.frame && ReferenceEquals(node.evalKey, context.binding)) return node.evalResult as AnimPose;
            node.evalFrame = context.frame;
            node.evalKey = context.binding;
            node.evalResult = null;
            AnimPose pose;
            switch (node.kind)
            {
                case PlayableKind.AudioClip:
                case PlayableKind.AudioMixer:
                    return null;
                case PlayableKind.AnimationClip:
                    pose = SampleClip(node, context);
                    break;
                case PlayableKind.AnimationLayerMixer:
                    pose = EvaluateLayers(node, context);
                    break;
                case PlayableKind.AnimationScript:
                    pose = RunJob(node, context);
                    break;
                default:
                    pose = MixInputs(node, context);
                    break;
            }
            node.evalResult = pose;
            return pose;
        }

        private static AnimPose SampleClip(PlayableNode node, EvalContext context)
        {
            var pose = new AnimPose(context.binding);
            var clip = node.data as AnimationClip;
            if (clip == null) return pose;
            float time = (float)node.time;
            float length = clip.length;
            if (length > 0f) time = clip.isLooping ? StandInAnimMath.Repeat(time, length) : Mathf.Clamp(time, 0f, length);
            ClipSampler.Sample(clip, time, pose);
            return pose;
        }

        private static AnimPose MixInputs(PlayableNode node, EvalContext context)
        {
            var inputs = new List<(AnimPose, float)>();
            foreach (var input in node.inputs)
            {
                if (input.node == null || input.weight <= 0f) continue;
                var pose = Evaluate(input.node, context);
                if (pose != null) inputs.Add((pose, input.weight));
            }
            if (inputs.Count == 1 && Math.Abs(inputs[0].Item2 - 1f) < 1e-6f) return inputs[0].Item1.Clone();
            return AnimPose.Mix(context.binding, inputs);
        }

        private static AnimPose EvaluateLayers(PlayableNode node, EvalContext context)
        {
            var layers = node.data as LayerData;
            AnimPose result = null;
            for (int l = 0; l < node.inputs.Count; l++)
            {
                var input = node.inputs[l];
                if (input.node == null) continue;
                var mask = layers != null && l < layers.masks.Count ? layers.masks[l] : null;
                bool additive = layers != null && l < layers.additive.Count && layers.additive[l];
                if (result == null)
                {
                    result = new AnimPose(context.binding);
                    if (input.weight <= 0f) continue;
                    var first = Evaluate(input.node, context);
                    if (first != null) result.Layer(first, Mathf.Min(1f, input.weight), false, mask);
                    continue;
                }
                if (input.weight <= 0f) continue;
                var pose = Evaluate(input.node, context);
                if (pose != null) result.Layer(pose, input.weight, additive, mask);
            }
            return result ?? new AnimPose(context.binding);
        }

        private static AnimPose RunJob(PlayableNode node, EvalContext context)
        {
            var data = (ScriptJobData)node.data;
            var pose = data.processInputs ? MixInputs(node, context) : new AnimPose(context.binding);
            // These two callbacks run here synchronously inside the evaluation, ProcessRootMotion
            // before ProcessAnimation, on the calling thread; Unity instead schedules animation
            // jobs through its job system on worker threads.
            if (data.job is IAnimationJob job)
            {
                var stream = new AnimationStream(pose, node, context);
                try
                {
                    job.ProcessRootMotion(stream);
                    job.ProcessAnimation(stream);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return pose;
        }
    }
}
