// Stand-in for Siccity.GLTFUtility's Importer (the package can't be had here): the file is read with SharpGLTF and
// built into GameObjects: the scene's node tree with local TRS, meshes (blendshapes from the morph targets, named by the
// mesh's extras "targetNames"), skins, and one AnimationClip per glTF animation. glTF's right-handed space is mirrored
// on X into Unity's, as the package does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using SharpGLTF.Schema2;
using UnityEngine;
using GltfMesh = SharpGLTF.Schema2.Mesh;
using Mesh = UnityEngine.Mesh;
using NVector3 = System.Numerics.Vector3;
using NQuaternion = System.Numerics.Quaternion;
using NMatrix = System.Numerics.Matrix4x4;

namespace Siccity.GLTFUtility
{
    public static class Importer
    {
        // The file is read now; the objects are built and onFinished is called at the start of the next frame.
        public static void ImportGLBAsync(string filepath, ImportSettings importSettings, Action<GameObject, AnimationClip[]> onFinished, Action<float> onProgress = null)
        {
            importSettings = importSettings ?? new ImportSettings();
            ModelRoot model;
            try
            {
                model = ModelRoot.Load(filepath);
            }
            catch (Exception e)
            {
                Debug.LogError("GLTFUtility: could not import " + filepath + ": " + e.Message);
                return;
            }
            StandInEngine.Post(() =>
            {
                GameObject root = Build(model, Path.GetFileNameWithoutExtension(filepath), importSettings, out AnimationClip[] clips);
                // onProgress gets a single call with 1 here, whereas the package also reports
                // partial progress while it imports.
                onProgress?.Invoke(1f);
                onFinished?.Invoke(root, clips);
            });
        }

        private static GameObject Build(ModelRoot model, string name, ImportSettings settings, out AnimationClip[] clips)
        {
            var root = new GameObject(name);
            var objects = new Dictionary<Node, GameObject>();
            Scene scene = model.DefaultScene ?? model.LogicalScenes.FirstOrDefault();
            IEnumerable<Node> tops = scene != null ? scene.VisualChildren : model.LogicalNodes.Where(n => n.VisualParent == null);
            foreach (Node node in tops) CreateNode(node, root.transform, objects);
            foreach (var pair in objects)
                if (pair.Key.Mesh != null) AddMesh(pair.Key, pair.Value, objects);
            clips = model.LogicalAnimations.Select(a => CreateClip(a, root.transform, objects, settings.animationSettings ?? new AnimationSettings())).ToArray();
            return root;
        }

        private static void CreateNode(Node node, Transform parent, Dictionary<Node, GameObject> objects)
        {
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node" + node.LogicalIndex : node.Name);
            go.transform.SetParent(parent, false);
            var local = node.LocalTransform.GetDecomposed();
            go.transform.localPosition = ToUnity(local.Translation);
            go.transform.localRotation = ToUnity(local.Rotation);
            go.transform.localScale = new Vector3(local.Scale.X, local.Scale.Y, local.Scale.Z);
            objects[node] = go;
            foreach (Node child in node.VisualChildren) CreateNode(child, go.transform, objects);
        }

        private static Vector3 ToUnity(NVector3 v) => new Vector3(-v.X, v.Y, v.Z);

        private static Quaternion ToUnity(NQuaternion q) => new Quaternion(q.X, -q.Y, -q.Z, q.W);

        // glTF matrices act on column vectors stored column-major, System.Numerics' on row vectors: the transpose, then mirrored on X.
        private static Matrix4x4 ToUnity(NMatrix m)
        {
            float[,] rows =
            {
                { m.M11, m.M21, m.M31, m.M41 },
                { m.M12, m.M22, m.M32, m.M42 },
                { m.M13, m.M23, m.M33, m.M43 },
                { m.M14, m.M24, m.M34, m.M44 }
            };
            var result = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    result[r, c] = (r == 0) != (c == 0) ? -rows[r, c] : rows[r, c];
            return result;
        }

        internal static string[] BlendShapeNames(GltfMesh mesh)
        {
            int count = mesh.Primitives.Count == 0 ? 0 : mesh.Primitives.Max(p => p.MorphTargetsCount);
            JsonArray given = TargetNames(mesh.Extras) ?? mesh.Primitives.Select(p => TargetNames(p.Extras)).FirstOrDefault(a => a != null);
            var names = new string[count];
            var used = new HashSet<string>();
            for (int i = 0; i < count; i++)
            {
                string n = given != null && i < given.Count && given[i] != null ? given[i].ToString() : "Morph" + i;
                string unique = n;
                for (int k = 1; !used.Add(unique); k++) unique = n + "_" + k;
                names[i] = unique;
            }
            return names;
        }

        private static JsonArray TargetNames(JsonNode extras)
        {
            return extras is JsonObject o && o.TryGetPropertyValue("targetNames", out JsonNode names) ? names as JsonArray : null;
        }

        private static void AddMesh(Node node, GameObject go, Dictionary<Node, GameObject> objects)
        {
            GltfMesh source = node.Mesh;
            string[] shapeNames = BlendShapeNames(source);
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var weights = new List<BoneWeight>();
            var submeshes = new List<List<int>>();
            var deltaVertices = shapeNames.Select(_ => new List<Vector3>()).ToArray();
            var deltaNormals = shapeNames.Select(_ => new List<Vector3>()).ToArray();
            bool hasNormals = true, hasUVs = false, hasWeights = false;

            foreach (MeshPrimitive primitive in source.Primitives)
            {
                var positions = primitive.GetVertexAccessor("POSITION")?.AsVector3Array();
                if (positions == null) continue;
                int first = vertices.Count;
                int count = positions.Count;
                vertices.AddRange(positions.Select(ToUnity));

                var n = primitive.GetVertexAccessor("NORMAL")?.AsVector3Array();
                hasNormals &= n != null;
                normals.AddRange(n != null ? n.Select(ToUnity) : Enumerable.Repeat(Vector3.zero, count));

                var uv = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
                hasUVs |= uv != null;
                uvs.AddRange(uv != null ? uv.Select(t => new Vector2(t.X, 1f - t.Y)) : Enumerable.Repeat(Vector2.zero, count));

                var joints = primitive.GetVertexAccessor("JOINTS_0")?.AsVector4Array();
                var jointWeights = primitive.GetVertexAccessor("WEIGHTS_0")?.AsVector4Array();
                hasWeights |= joints != null && jointWeights != null;
                for (int i = 0; i < count; i++)
                {
                    var w = new BoneWeight();
                    if (joints != null && jointWeights != null)
                    {
                        w.boneIndex0 = (int)joints[i].X; w.weight0 = jointWeights[i].X;
                        w.boneIndex1 = (int)joints[i].Y; w.weight1 = jointWeights[i].Y;
                        w.boneIndex2 = (int)joints[i].Z; w.weight2 = jointWeights[i].Z;
                        w.boneIndex3 = (int)joints[i].W; w.weight3 = jointWeights[i].W;
                    }
                    weights.Add(w);
                }

                var triangles = new List<int>();
                foreach (var (a, b, c) in primitive.GetTriangleIndices())
                {
                    triangles.Add(first + a);
                    triangles.Add(first + c);
                    triangles.Add(first + b);
                }
                submeshes.Add(triangles);

                for (int s = 0; s < shapeNames.Length; s++)
                {
                    var target = s < primitive.MorphTargetsCount ? primitive.GetMorphTargetAccessors(s) : null;
                    var dv = target != null && target.TryGetValue("POSITION", out Accessor dp) ? dp.AsVector3Array() : null;
                    var dn = target != null && target.TryGetValue("NORMAL", out Accessor dnAccessor) ? dnAccessor.AsVector3Array() : null;
                    deltaVertices[s].AddRange(dv != null ? dv.Select(ToUnity) : Enumerable.Repeat(Vector3.zero, count));
                    deltaNormals[s].AddRange(dn != null ? dn.Select(ToUnity) : Enumerable.Repeat(Vector3.zero, count));
                }
            }

            var mesh = new Mesh { name = string.IsNullOrEmpty(source.Name) ? go.name : source.Name };
            mesh.SetVertices(vertices);
            if (hasNormals) mesh.SetNormals(normals);
            if (hasUVs) mesh.SetUVs(0, uvs);
            mesh.subMeshCount = submeshes.Count;
            for (int i = 0; i < submeshes.Count; i++) mesh.SetTriangles(submeshes[i], i);
            if (!hasNormals) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            for (int s = 0; s < shapeNames.Length; s++)
                mesh.AddBlendShapeFrame(shapeNames[s], 100f, deltaVertices[s].ToArray(), deltaNormals[s].ToArray(), null);

            if (shapeNames.Length == 0 && node.Skin == null)
            {
                // No material is assigned here, nor on the skinned renderer below, whereas the
                // package builds materials from the file's own.
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>();
                return;
            }

            var renderer = go.AddComponent<SkinnedMeshRenderer>();
            if (node.Skin != null && hasWeights)
            {
                mesh.boneWeights = weights.ToArray();
                mesh.bindposes = node.Skin.InverseBindMatrices.Select(ToUnity).ToArray();
                renderer.bones = node.Skin.Joints.Select(j => objects.TryGetValue(j, out GameObject b) ? b.transform : null).ToArray();
                Node skeleton = node.Skin.Skeleton;
                renderer.rootBone = skeleton != null && objects.TryGetValue(skeleton, out GameObject r) ? r.transform : renderer.bones.FirstOrDefault();
            }
            renderer.sharedMesh = mesh;
            IReadOnlyList<float> initial = node.MorphWeights ?? source.MorphWeights;
            if (initial != null)
                for (int s = 0; s < shapeNames.Length && s < initial.Count; s++)
                    renderer.SetBlendShapeWeight(s, initial[s] * 100f);
        }

        private static string PathFrom(Transform root, Transform t)
        {
            var names = new List<string>();
            for (; t != null && t != root; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }

        private static AnimationClip CreateClip(SharpGLTF.Schema2.Animation animation, Transform root, Dictionary<Node, GameObject> objects, AnimationSettings settings)
        {
            var clip = new AnimationClip
            {
                name = string.IsNullOrEmpty(animation.Name) ? "Animation" + animation.LogicalIndex : animation.Name,
                legacy = settings.useLegacyClips
            };
            foreach (AnimationChannel channel in animation.Channels)
            {
                Node node = channel.TargetNode;
                if (node == null || !objects.TryGetValue(node, out GameObject go)) continue;
                string path = PathFrom(root, go.transform);
                switch (channel.TargetNodePath)
                {
                    case PropertyPath.translation:
                        AddCurves(clip, path, typeof(Transform), new[] { "localPosition.x", "localPosition.y", "localPosition.z" },
                            new[] { -1f, 1f, 1f }, Keys(channel.GetTranslationSampler(), v => new[] { v.X, v.Y, v.Z }));
                        break;
                    case PropertyPath.rotation:
                        AddCurves(clip, path, typeof(Transform), new[] { "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w" },
                            new[] { 1f, -1f, -1f, 1f }, Keys(channel.GetRotationSampler(), q => new[] { q.X, q.Y, q.Z, q.W }));
                        break;
                    case PropertyPath.scale:
                        AddCurves(clip, path, typeof(Transform), new[] { "localScale.x", "localScale.y", "localScale.z" },
                            new[] { 1f, 1f, 1f }, Keys(channel.GetScaleSampler(), v => new[] { v.X, v.Y, v.Z }));
                        break;
                    case PropertyPath.weights:
                        if (node.Mesh == null) break;
                        string[] names = BlendShapeNames(node.Mesh);
                        AddCurves(clip, path, typeof(SkinnedMeshRenderer), names.Select(n => "blendShape." + n).ToArray(),
                            names.Select(_ => 100f).ToArray(), Keys(channel.GetMorphSampler(), w => w));
                        break;
                }
            }
            return clip;
        }

        private sealed class Key
        {
            public float time;
            public float[] value;
            public float[] inTangent;
            public float[] outTangent;
        }

        private static List<Key> Keys<T>(IAnimationSampler<T> sampler, Func<T, float[]> values)
        {
            var keys = new List<Key>();
            if (sampler == null) return keys;
            if (sampler.InterpolationMode == AnimationInterpolationMode.CUBICSPLINE)
            {
                foreach (var (time, (tangentIn, value, tangentOut)) in sampler.GetCubicKeys())
                    keys.Add(new Key { time = time, value = values(value), inTangent = values(tangentIn), outTangent = values(tangentOut) });
                return keys;
            }
            foreach (var (time, value) in sampler.GetLinearKeys())
                keys.Add(new Key { time = time, value = values(value) });
            bool step = sampler.InterpolationMode == AnimationInterpolationMode.STEP;
            for (int k = 0; k < keys.Count; k++)
            {
                int n = keys[k].value.Length;
                keys[k].inTangent = new float[n];
                keys[k].outTangent = new float[n];
                for (int c = 0; c < n; c++)
                {
                    if (step)
                    {
                        keys[k].inTangent[c] = keys[k].outTangent[c] = float.PositiveInfinity;
                        continue;
                    }
                    float slopeIn = k > 0 ? Slope(keys[k - 1], keys[k], c) : float.NaN;
                    float slopeOut = k + 1 < keys.Count ? Slope(keys[k], keys[k + 1], c) : float.NaN;
                    keys[k].inTangent[c] = float.IsNaN(slopeIn) ? (float.IsNaN(slopeOut) ? 0f : slopeOut) : slopeIn;
                    keys[k].outTangent[c] = float.IsNaN(slopeOut) ? keys[k].inTangent[c] : slopeOut;
                }
            }
            return keys;
        }

        private static float Slope(Key a, Key b, int c)
        {
            float dt = b.time - a.time;
            return dt > 0f ? (b.value[c] - a.value[c]) / dt : 0f;
        }

        private static void AddCurves(AnimationClip clip, string path, Type type, string[] properties, float[] scale, List<Key> keys)
        {
            if (keys.Count == 0) return;
            for (int c = 0; c < properties.Length; c++)
            {
                var frames = new Keyframe[keys.Count];
                for (int k = 0; k < keys.Count; k++)
                {
                    Key key = keys[k];
                    float v = c < key.value.Length ? key.value[c] : 0f;
                    float tin = c < key.inTangent.Length ? key.inTangent[c] : 0f;
                    float tout = c < key.outTangent.Length ? key.outTangent[c] : 0f;
                    frames[k] = new Keyframe(key.time, v * scale[c], tin * scale[c], tout * scale[c]);
                }
                clip.SetCurve(path, type, properties[c], new AnimationCurve(frames));
            }
        }
    }
}
