// Stand-in for UnityEngine's Mesh, MeshTopology and BoneWeight (engine not available here): keeps vertices,
// attributes, sub-mesh indices, skinning data and blend shapes; bounds and normals are really computed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        class SubMesh
        {
            public int[] indices = new int[0];
            public MeshTopology topology = MeshTopology.Triangles;
        }

        class BlendShapeFrame
        {
            public float weight;
            public Vector3[] deltaVertices;
            public Vector3[] deltaNormals;
            public Vector3[] deltaTangents;
        }

        class BlendShape
        {
            public string name;
            public List<BlendShapeFrame> frames = new List<BlendShapeFrame>();
        }

        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Color[] cols = new Color[0];
        readonly Vector2[][] uvChannels = new Vector2[8][];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] poses = new Matrix4x4[0];
        List<SubMesh> subMeshes = new List<SubMesh> { new SubMesh() };
        List<BlendShape> shapes = new List<BlendShape>();

        public Mesh() { }

        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always true here; Unity makes a mesh unreadable after UploadMeshData(true).
        /// </summary>
        public bool isReadable { get { return true; } }
        /// <summary>
        /// The index format sets no limit here: the stub keeps any vertex count, while Unity caps a
        /// UInt16-indexed mesh at 65535 vertices.
        /// </summary>
        public Rendering.IndexFormat indexFormat { get; set; }
        public int vertexCount { get { return verts.Length; } }
        public int blendShapeCount { get { return shapes.Count; } }

        /// <summary>
        /// The setter takes an array of any length, even one too short for the current indices;
        /// Unity refuses such an array with an error.
        /// </summary>
        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        public Vector4[] tangents { get { return (Vector4[])tans.Clone(); } set { tans = value != null ? (Vector4[])value.Clone() : new Vector4[0]; } }
        public Color[] colors { get { return (Color[])cols.Clone(); } set { cols = value != null ? (Color[])value.Clone() : new Color[0]; } }

        public Color32[] colors32
        {
            get { return cols.Select(c => Texture2D.ToColor32(c)).ToArray(); }
            set { cols = value != null ? value.Select(c => Texture2D.ToColor(c)).ToArray() : new Color[0]; }
        }

        public Vector2[] uv { get { return GetUVArray(0); } set { SetUVArray(0, value); } }
        public Vector2[] uv2 { get { return GetUVArray(1); } set { SetUVArray(1, value); } }
        public Vector2[] uv3 { get { return GetUVArray(2); } set { SetUVArray(2, value); } }
        public Vector2[] uv4 { get { return GetUVArray(3); } set { SetUVArray(3, value); } }

        public BoneWeight[] boneWeights { get { return (BoneWeight[])weights.Clone(); } set { weights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])poses.Clone(); } set { poses = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; } }

        // All triangle sub-meshes, one after another.
        public int[] triangles
        {
            get { return subMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray(); }
            set
            {
                // The indices are not checked against vertexCount here, unlike SetIndices and
                // unlike Unity, which rejects out-of-bounds triangle indices.
                subMeshes = new List<SubMesh> { new SubMesh { indices = value != null ? (int[])value.Clone() : new int[0] } };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount must not be negative");
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new SubMesh());
            }
        }

        Vector2[] GetUVArray(int channel)
        {
            var a = uvChannels[channel];
            return a != null ? (Vector2[])a.Clone() : new Vector2[0];
        }

        void SetUVArray(int channel, Vector2[] value)
        {
            uvChannels[channel] = value != null && value.Length > 0 ? (Vector2[])value.Clone() : null;
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices?.ToArray(); }
        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }
        public void GetVertices(List<Vector3> result) { result.Clear(); result.AddRange(verts); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals?.ToArray(); }
        public void SetNormals(Vector3[] inNormals) { normals = inNormals; }
        public void GetNormals(List<Vector3> result) { result.Clear(); result.AddRange(norms); }
        public void SetTangents(List<Vector4> inTangents) { tangents = inTangents?.ToArray(); }
        public void SetColors(List<Color> inColors) { colors = inColors?.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUVArray(CheckChannel(channel), uvs?.ToArray()); }
        public void SetUVs(int channel, Vector2[] uvs) { SetUVArray(CheckChannel(channel), uvs); }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            uvs.AddRange(GetUVArray(CheckChannel(channel)));
        }

        static int CheckChannel(int channel)
        {
            if (channel < 0 || channel > 7) throw new ArgumentException("UV channel must be 0..7");
            return channel;
        }

        SubMesh Sub(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
                throw new IndexOutOfRangeException("Mesh: sub-mesh index " + submesh + " is out of range (subMeshCount " + subMeshes.Count + ")");
            return subMeshes[submesh];
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { SetIndices(indices, topology, submesh, true); }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            var s = Sub(submesh);
            CheckIndices(indices);
            s.indices = indices != null ? (int[])indices.Clone() : new int[0];
            s.topology = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) { SetIndices(indices?.ToArray(), topology, submesh, true); }

        public int[] GetIndices(int submesh) { return (int[])Sub(submesh).indices.Clone(); }
        public MeshTopology GetTopology(int submesh) { return Sub(submesh).topology; }

        public void SetTriangles(int[] triangles, int submesh) { SetIndices(triangles, MeshTopology.Triangles, submesh, true); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds); }
        public void SetTriangles(List<int> triangles, int submesh) { SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, true); }

        public int[] GetTriangles(int submesh)
        {
            var s = Sub(submesh);
            return s.topology == MeshTopology.Triangles ? (int[])s.indices.Clone() : new int[0];
        }

        void CheckIndices(int[] indices)
        {
            if (indices == null) return;
            foreach (int i in indices)
                if (i < 0 || i >= verts.Length)
                    throw new ArgumentException("Mesh: index " + i + " is out of bounds (vertexCount " + verts.Length + ")");
        }

        public void Clear() { Clear(true); }

        /// <summary>
        /// keepVertexLayout is ignored because the stub has no vertex attribute layout to keep.
        /// Bind poses and blend shapes survive the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            tans = new Vector4[0];
            cols = new Color[0];
            for (int i = 0; i < uvChannels.Length; i++) uvChannels[i] = null;
            weights = new BoneWeight[0];
            subMeshes = new List<SubMesh> { new SubMesh() };
            bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals of the triangle sub-meshes, summed per vertex.
        public void RecalculateNormals()
        {
            var result = new Vector3[verts.Length];
            foreach (var s in subMeshes)
            {
                if (s.topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < s.indices.Length; i += 3)
                {
                    int a = s.indices[i], b = s.indices[i + 1], c = s.indices[i + 2];
                    Vector3 n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    result[a] += n;
                    result[b] += n;
                    result[c] += n;
                }
            }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            norms = result;
        }

        // Tangents from the first UV channel (a vector perpendicular to the normal where UVs are missing).
        public void RecalculateTangents()
        {
            var uvs = uvChannels[0];
            var sum = new Vector3[verts.Length];
            if (uvs != null && uvs.Length == verts.Length)
            {
                foreach (var s in subMeshes)
                {
                    if (s.topology != MeshTopology.Triangles) continue;
                    for (int i = 0; i + 2 < s.indices.Length; i += 3)
                    {
                        int a = s.indices[i], b = s.indices[i + 1], c = s.indices[i + 2];
                        Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                        Vector2 d1 = uvs[b] - uvs[a], d2 = uvs[c] - uvs[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Math.Abs(det) < 1e-12f) continue;
                        Vector3 t = (e1 * d2.y - e2 * d1.y) / det;
                        sum[a] += t;
                        sum[b] += t;
                        sum[c] += t;
                    }
                }
            }
            var result = new Vector4[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 n = i < norms.Length ? norms[i] : Vector3.up;
                Vector3 t = sum[i] - n * Vector3.Dot(n, sum[i]);
                if (t.sqrMagnitude < 1e-12f)
                {
                    t = Vector3.Cross(n, Vector3.up);
                    if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(n, Vector3.right);
                }
                t = t.normalized;
                // w is always 1 here, so triangles with mirrored UVs never get the -1 handedness
                // that Unity's tangents can carry.
                result[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
            tans = result;
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != verts.Length)
                throw new ArgumentException("AddBlendShapeFrame: deltaVertices must have vertexCount (" + verts.Length + ") entries");
            var shape = shapes.FirstOrDefault(s => s.name == shapeName);
            if (shape == null)
            {
                shape = new BlendShape { name = shapeName };
                shapes.Add(shape);
            }
            else if (shape.frames.Count > 0 && frameWeight <= shape.frames[shape.frames.Count - 1].weight)
            {
                throw new ArgumentException("AddBlendShapeFrame: frame weights of '" + shapeName + "' must increase");
            }
            shape.frames.Add(new BlendShapeFrame
            {
                weight = frameWeight,
                deltaVertices = (Vector3[])deltaVertices.Clone(),
                deltaNormals = deltaNormals != null ? (Vector3[])deltaNormals.Clone() : null,
                deltaTangents = deltaTangents != null ? (Vector3[])deltaTangents.Clone() : null
            });
        }

        BlendShape Shape(int shapeIndex)
        {
            if (shapeIndex < 0 || shapeIndex >= shapes.Count)
                throw new ArgumentException("Mesh: blend shape index " + shapeIndex + " is out of range (blendShapeCount " + shapes.Count + ")");
            return shapes[shapeIndex];
        }

        public string GetBlendShapeName(int shapeIndex) { return Shape(shapeIndex).name; }

        public int GetBlendShapeIndex(string blendShapeName)
        {
            for (int i = 0; i < shapes.Count; i++)
                if (shapes[i].name == blendShapeName) return i;
            return -1;
        }

        public int GetBlendShapeFrameCount(int shapeIndex) { return Shape(shapeIndex).frames.Count; }
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) { return Shape(shapeIndex).frames[frameIndex].weight; }

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var frame = Shape(shapeIndex).frames[frameIndex];
            if (deltaVertices != null) Array.Copy(frame.deltaVertices, deltaVertices, Math.Min(deltaVertices.Length, frame.deltaVertices.Length));
            CopyOrZero(frame.deltaNormals, deltaNormals);
            CopyOrZero(frame.deltaTangents, deltaTangents);
        }

        static void CopyOrZero(Vector3[] from, Vector3[] to)
        {
            if (to == null) return;
            if (from == null) { Array.Clear(to, 0, to.Length); return; }
            Array.Copy(from, to, Math.Min(from.Length, to.Length));
        }

        public void ClearBlendShapes() { shapes.Clear(); }

        internal Mesh Copy()
        {
            var m = new Mesh();
            m.verts = (Vector3[])verts.Clone();
            m.norms = (Vector3[])norms.Clone();
            m.tans = (Vector4[])tans.Clone();
            m.cols = (Color[])cols.Clone();
            for (int i = 0; i < uvChannels.Length; i++) m.uvChannels[i] = uvChannels[i] != null ? (Vector2[])uvChannels[i].Clone() : null;
            m.weights = (BoneWeight[])weights.Clone();
            m.poses = (Matrix4x4[])poses.Clone();
            m.subMeshes = subMeshes.Select(s => new SubMesh { indices = (int[])s.indices.Clone(), topology = s.topology }).ToList();
            m.shapes = shapes.Select(s => new BlendShape { name = s.name, frames = s.frames.ToList() }).ToList();
            m.bounds = bounds;
            m.name = name;
            return m;
        }
    }
}
