// Stand-in for the engine's animation bindings (engine not available here): the transforms and float properties
// under an Animator (or a sampled GameObject) that animation reads and writes, with their default values.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// PropertyBinding records one requested float property and what it resolved to: a blendshape
    /// weight, a transform channel component, or Unbound. AnimatorBinding keeps parallel lists
    /// indexed by transform entry (transform, parent index, default local values, bound flags) and
    /// by property entry. Each addition raises version, so the filters MaskFilter caches per mask
    /// are rebuilt once entries grow. Apply ORs the pose's flags into the bound flags before
    /// writing, and writes only transforms and blendshape weights, so transform-channel properties
    /// are left to other code.
    /// </summary>
    internal sealed class PropertyBinding
    {
        public const int Unbound = 0;
        public const int BlendShape = 1;
        public const int TransformChannel = 2;

        public Transform transform;
        public Type type;
        public string name;
        public int kind;
        public SkinnedMeshRenderer renderer;
        public int blendShapeIndex = -1;
        public int transformIndex = -1;
        public int channel;
        public int component;
    }

    // Entries are added on demand (a clip's path, a bound handle, a human bone) together with each one's
    // parents up to the root, and keep the value they had when added as their default. An entry that the graph
    // has written once stays "bound": it is written every evaluation after, with its default when nothing animates it.
    internal sealed class AnimatorBinding
    {
        public const byte Position = 1, Rotation = 2, Scale = 4;

        public readonly Animator animator;
        public readonly Transform root;
        public readonly List<Transform> transforms = new List<Transform>();
        public readonly List<int> parents = new List<int>();
        public readonly List<Vector3> defaultPositions = new List<Vector3>();
        public readonly List<Quaternion> defaultRotations = new List<Quaternion>();
        public readonly List<Vector3> defaultScales = new List<Vector3>();
        public readonly List<byte> boundTransforms = new List<byte>();
        public readonly List<PropertyBinding> properties = new List<PropertyBinding>();
        public readonly List<float> defaultValues = new List<float>();
        public readonly List<bool> boundProperties = new List<bool>();
        private readonly Dictionary<Transform, int> m_Index = new Dictionary<Transform, int>();
        private readonly Dictionary<(Transform, Type, string), int> m_PropertyIndex = new Dictionary<(Transform, Type, string), int>();
        private readonly Dictionary<string, int> m_PathIndex = new Dictionary<string, int>();
        private readonly Dictionary<AvatarMask, (int version, bool[] transforms, bool[] properties)> m_MaskCache = new Dictionary<AvatarMask, (int, bool[], bool[])>();
        private Dictionary<int, int> m_HumanIndex;
        private Avatar m_HumanAvatar;
        public int version;

        public AnimatorBinding(Transform root, Animator animator)
        {
            this.root = root;
            this.animator = animator;
            Add(root, -1);
        }

        public bool isHuman => animator != null && animator.isHuman;

        private int Add(Transform t, int parent)
        {
            int index = transforms.Count;
            transforms.Add(t);
            parents.Add(parent);
            defaultPositions.Add(t.localPosition);
            defaultRotations.Add(t.localRotation);
            defaultScales.Add(t.localScale);
            boundTransforms.Add(0);
            m_Index[t] = index;
            version++;
            return index;
        }

        // The index of a transform under the root, adding it and its parents; -1 when it lies outside.
        public int IndexOf(Transform t)
        {
            if (t == null) return -1;
            if (m_Index.TryGetValue(t, out int found)) return found;
            var chain = new List<Transform>();
            var current = t;
            while (current != null && !m_Index.ContainsKey(current))
            {
                chain.Add(current);
                current = current.parent;
            }
            if (current == null) return -1;
            int parent = m_Index[current];
            for (int i = chain.Count - 1; i >= 0; i--) parent = Add(chain[i], parent);
            return parent;
        }

        public static Transform FindPath(Transform root, string path)
        {
            if (string.IsNullOrEmpty(path)) return root;
            var current = root;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                for (int i = 0; i < current.childCount; i++)
                {
                    var child = current.GetChild(i);
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public int PathToIndex(string path)
        {
            path = path ?? "";
            if (m_PathIndex.TryGetValue(path, out int cached) && transforms[cached] != null) return cached;
            int index = IndexOf(FindPath(root, path));
            if (index >= 0) m_PathIndex[path] = index;
            return index;
        }

        public int HumanBoneIndex(HumanBodyBones bone)
        {
            if (animator == null || !animator.isHuman) return -1;
            if (m_HumanIndex == null || !ReferenceEquals(m_HumanAvatar, animator.avatar))
            {
                m_HumanIndex = new Dictionary<int, int>();
                m_HumanAvatar = animator.avatar;
            }
            if (m_HumanIndex.TryGetValue((int)bone, out int index)) return index;
            index = IndexOf(animator.GetBoneTransform(bone));
            m_HumanIndex[(int)bone] = index;
            return index;
        }

        // Unity's names for transform channels, e.g. "localPosition.x", "m_LocalRotation.w", "localEulerAnglesRaw.y".
        public static bool ParseTransformProperty(string name, out int channel, out int component)
        {
            channel = -1;
            component = -1;
            if (string.IsNullOrEmpty(name)) return false;
            int dot = name.LastIndexOf('.');
            if (dot < 0 || dot != name.Length - 2) return false;
            switch (name[name.Length - 1])
            {
                case 'x': component = 0; break;
                case 'y': component = 1; break;
                case 'z': component = 2; break;
                case 'w': component = 3; break;
                default: return false;
            }
            string head = name.Substring(0, dot);
            if (head.StartsWith("m_")) head = head.Substring(2);
            head = head.ToLowerInvariant();
            if (head == "localposition") channel = 0;
            else if (head == "localrotation") channel = 1;
            else if (head == "localscale") channel = 2;
            else if (head.StartsWith("localeulerangles")) channel = 3;
            else return false;
            return component < 3 || channel == 1;
        }

        public int PropertyIndex(Transform t, Type type, string name)
        {
            if (t == null || type == null || name == null) return -1;
            var key = (t, type, name);
            if (m_PropertyIndex.TryGetValue(key, out int found)) return found;
            var binding = new PropertyBinding { transform = t, type = type, name = name };
            IndexOf(t);
            float defaultValue = 0f;
            if (typeof(SkinnedMeshRenderer).IsAssignableFrom(type) && name.StartsWith("blendShape."))
            {
                var renderer = t.GetComponent<SkinnedMeshRenderer>();
                var mesh = renderer != null ? renderer.sharedMesh : null;
                int shape = mesh != null ? mesh.GetBlendShapeIndex(name.Substring("blendShape.".Length)) : -1;
                if (shape >= 0)
                {
                    binding.kind = PropertyBinding.BlendShape;
                    binding.renderer = renderer;
                    binding.blendShapeIndex = shape;
                    defaultValue = renderer.GetBlendShapeWeight(shape);
                }
            }
            else if (typeof(Transform).IsAssignableFrom(type) && ParseTransformProperty(name, out int channel, out int component))
            {
                int index = IndexOf(t);
                if (index >= 0)
                {
                    binding.kind = PropertyBinding.TransformChannel;
                    binding.transformIndex = index;
                    binding.channel = channel;
                    binding.component = component;
                }
            }
            int propertyIndex = properties.Count;
            properties.Add(binding);
            defaultValues.Add(defaultValue);
            boundProperties.Add(false);
            m_PropertyIndex[key] = propertyIndex;
            version++;
            return propertyIndex;
        }

        public string PathOf(int index)
        {
            var names = new List<string>();
            while (index > 0)
            {
                names.Add(transforms[index].name);
                index = parents[index];
            }
            names.Reverse();
            return string.Join("/", names);
        }

        // Which entries an AvatarMask lets a layer write: its transform paths when it lists any, else its humanoid
        // body parts for human bones; entries that are neither pass.
        public void MaskFilter(AvatarMask mask, out bool[] transformFilter, out bool[] propertyFilter)
        {
            if (m_MaskCache.TryGetValue(mask, out var cached) && cached.version == version)
            {
                transformFilter = cached.transforms;
                propertyFilter = cached.properties;
                return;
            }
            var active = new HashSet<string>();
            for (int i = 0; i < mask.transformCount; i++)
                if (mask.GetTransformActive(i)) active.Add(mask.GetTransformPath(i) ?? "");
            bool byPath = mask.transformCount > 0;
            var humanPart = new Dictionary<int, AvatarMaskBodyPart>();
            if (isHuman)
            {
                foreach (HumanBodyBones bone in Enum.GetValues(typeof(HumanBodyBones)))
                {
                    if (bone.ToString() == "LastBone") continue;
                    var t = animator.GetBoneTransform(bone);
                    if (t != null && m_Index.TryGetValue(t, out int bi)) humanPart[bi] = AvatarMask.BodyPartOf(bone);
                }
            }
            transformFilter = new bool[transforms.Count];
            for (int i = 0; i < transforms.Count; i++)
            {
                if (byPath) transformFilter[i] = active.Contains(PathOf(i));
                else if (humanPart.TryGetValue(i, out var part)) transformFilter[i] = mask.GetHumanoidBodyPartActive(part);
                else transformFilter[i] = true;
            }
            propertyFilter = new bool[properties.Count];
            for (int p = 0; p < properties.Count; p++)
            {
                int ti = m_Index.TryGetValue(properties[p].transform, out int x) ? x : -1;
                propertyFilter[p] = !byPath || (ti >= 0 && active.Contains(PathOf(ti)));
            }
            m_MaskCache[mask] = (version, transformFilter, propertyFilter);
        }

        // Writes the pose onto the scene: every bound transform channel and blendshape weight.
        public void Apply(UnityEngine.Animations.AnimPose pose)
        {
            pose.Sync();
            for (int i = 0; i < transforms.Count; i++)
            {
                byte bound = (byte)(boundTransforms[i] | pose.transformFlags[i]);
                boundTransforms[i] = bound;
                if (bound == 0) continue;
                var t = transforms[i];
                if (t == null) continue;
                if ((bound & Position) != 0) t.localPosition = pose.positions[i];
                if ((bound & Rotation) != 0) t.localRotation = pose.rotations[i];
                if ((bound & Scale) != 0) t.localScale = pose.scales[i];
            }
            for (int p = 0; p < properties.Count; p++)
            {
                bool bound = boundProperties[p] || pose.propertyFlags[p];
                boundProperties[p] = bound;
                var binding = properties[p];
                if (!bound || binding.kind != PropertyBinding.BlendShape || binding.renderer == null) continue;
                binding.renderer.SetBlendShapeWeight(binding.blendShapeIndex, pose.values[p]);
            }
        }
    }
}
