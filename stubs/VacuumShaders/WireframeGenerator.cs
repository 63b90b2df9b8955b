// Stand-in for The Amazing Wireframe Shader's WireframeGenerator (asset not available here): gives a copy of the
// mesh with unshared triangle vertices and each corner's barycentric coordinate in uv4 (x, y; z = 1 - x - y),
// which is what a wireframe shader reads.
using System.Collections.Generic;
using UnityEngine;

namespace VacuumShaders.TheAmazingWireframeShader
{
    public static class WireframeGenerator
    {
        static readonly Vector2[] corners = { new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f) };

        public static Mesh Generate(Mesh source)
        {
            if (source == null) return null;
            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            Vector4[] tangents = source.tangents;
            Color[] colors = source.colors;
            Vector2[] uv = source.uv;
            Vector2[] uv2 = source.uv2;
            BoneWeight[] weights = source.boneWeights;

            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var t = new List<Vector4>();
            var c = new List<Color>();
            var u = new List<Vector2>();
            var u2 = new List<Vector2>();
            var w = new List<BoneWeight>();
            var bary = new List<Vector2>();
            var subMeshes = new List<int[]>();

            for (int s = 0; s < source.subMeshCount; s++)
            {
                if (source.GetTopology(s) != MeshTopology.Triangles) { subMeshes.Add(new int[0]); continue; }
                int[] tris = source.GetTriangles(s);
                var outTris = new int[tris.Length - tris.Length % 3];
                for (int i = 0; i < outTris.Length; i++)
                {
                    int src = tris[i];
                    outTris[i] = v.Count;
                    v.Add(vertices[src]);
                    if (normals.Length == vertices.Length) n.Add(normals[src]);
                    if (tangents.Length == vertices.Length) t.Add(tangents[src]);
                    if (colors.Length == vertices.Length) c.Add(colors[src]);
                    if (uv.Length == vertices.Length) u.Add(uv[src]);
                    if (uv2.Length == vertices.Length) u2.Add(uv2[src]);
                    if (weights.Length == vertices.Length) w.Add(weights[src]);
                    bary.Add(corners[i % 3]);
                }
                subMeshes.Add(outTris);
            }

            var mesh = new Mesh { name = source.name + "_Wireframe" };
            mesh.vertices = v.ToArray();
            if (n.Count > 0) mesh.normals = n.ToArray();
            if (t.Count > 0) mesh.tangents = t.ToArray();
            if (c.Count > 0) mesh.colors = c.ToArray();
            if (u.Count > 0) mesh.uv = u.ToArray();
            if (u2.Count > 0) mesh.uv2 = u2.ToArray();
            if (w.Count > 0) mesh.boneWeights = w.ToArray();
            mesh.bindposes = source.bindposes;
            mesh.uv4 = bary.ToArray();
            mesh.subMeshCount = subMeshes.Count;
            for (int s = 0; s < subMeshes.Count; s++) mesh.SetTriangles(subMeshes[s], s);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
