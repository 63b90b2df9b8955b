// Stand-in for UnityEngine's Renderer, MeshRenderer, MeshFilter and SkinnedMeshRenderer (engine not available
// here): they keep their materials, meshes, bones and blend shape weights; bounds are computed from the mesh.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Materials are held in one array, with a matching flag per slot that marks slots already
    /// replaced by this renderer's own copy. Assigning shared materials clears those flags. World
    /// bounds start from the mesh-space box given by MeshBounds: its eight corners are carried
    /// through BoundsSpace and enclosed in an axis-aligned box. A renderer without a mesh gives a
    /// zero-size box at its position.
    /// </summary>
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool[] instanced = new bool[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set
            {
                if (mats.Length == 0) SetMaterials(new[] { value });
                else { mats[0] = value; instanced[0] = false; }
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { SetMaterials(value); }
        }

        // Like Unity: reading `material` gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (mats.Length == 0 || mats[0] == null) return null;
                Instance(0);
                return mats[0];
            }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++) if (mats[i] != null) Instance(i);
                return (Material[])mats.Clone();
            }
            set { SetMaterials(value); }
        }

        void Instance(int i)
        {
            if (instanced[i]) return;
            var copy = new Material(mats[i]);
            copy.name = mats[i].name + " (Instance)";
            mats[i] = copy;
            instanced[i] = true;
        }

        void SetMaterials(Material[] value)
        {
            mats = value != null ? (Material[])value.Clone() : new Material[0];
            instanced = new bool[mats.Length];
        }

        public bool HasSharedMaterial() { return sharedMaterial != null; }

        // No global illumination here.
        public void UpdateGIMaterials() { }

        // The mesh-space box this renderer draws; the world bounds are it carried through BoundsSpace.
        internal virtual Bounds? MeshBounds() { return null; }
        internal virtual Transform BoundsSpace() { return transform; }

        public virtual Bounds localBounds
        {
            get { return MeshBounds() ?? new Bounds(); }
            set { }
        }

        public Bounds bounds
        {
            get
            {
                Bounds? local = MeshBounds();
                Transform space = BoundsSpace();
                if (local == null) return new Bounds(transform.position, Vector3.zero);
                return ToWorld(local.Value, space);
            }
        }

        internal static Bounds ToWorld(Bounds local, Transform space)
        {
            Vector3 c = local.center, e = local.extents;
            Bounds result = new Bounds(space.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y), c.z + ((i & 4) != 0 ? e.z : -e.z));
                result.Encapsulate(space.TransformPoint(corner));
            }
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? MeshBounds()
        {
            var filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null) return null;
            return mesh.bounds;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;
        bool ownCopy;

        public Mesh sharedMesh
        {
            get { return shared; }
            set { shared = value; ownCopy = false; }
        }

        // Like Unity: reading `mesh` gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (shared == null) { shared = new Mesh(); ownCopy = true; }
                else if (!ownCopy) { shared = shared.Copy(); shared.name = shared.name + " Instance"; ownCopy = true; }
                return shared;
            }
            set { sharedMesh = value; }
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh mesh;
        float[] weights = new float[0];
        Bounds? customBounds;

        public Mesh sharedMesh
        {
            get { return mesh; }
            set { mesh = value; customBounds = null; }
        }

        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public SkinQuality quality { get; set; }

        internal override Bounds? MeshBounds()
        {
            if (customBounds != null) return customBounds;
            return mesh != null ? mesh.bounds : (Bounds?)null;
        }

        internal override Transform BoundsSpace() { return rootBone != null ? rootBone : transform; }

        public override Bounds localBounds
        {
            get { return MeshBounds() ?? new Bounds(); }
            set { customBounds = value; }
        }

        float[] Weights()
        {
            int count = mesh != null ? mesh.blendShapeCount : 0;
            if (weights.Length != count) Array.Resize(ref weights, count);
            return weights;
        }

        // Weights are kept per blend shape of sharedMesh (0..100); indices outside it are ignored.
        public float GetBlendShapeWeight(int index)
        {
            var w = Weights();
            return index >= 0 && index < w.Length ? w[index] : 0f;
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            var w = Weights();
            if (index >= 0 && index < w.Length) w[index] = value;
        }
    }
}
