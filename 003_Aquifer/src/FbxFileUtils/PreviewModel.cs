/*
 * Converts a parsed FBX document into a Unity GameObject tree with meshes, materials, blend shapes
 * and skinning. ProcessFbx must run first: it caches the Objects node and the first BlendShape
 * deformer, and builds ConnectionDict, which maps each parent id to the ids connected under it.
 * CreateUnityObj then builds one branch per model connected to id 0. In each branch
 * CreateHierarchy sets the transform and recurses, and CreateChildren attaches meshes built by
 * CreateMesh. Skinned renderers gathered along the way get bone weights and bind poses from
 * SetBindPoses once the whole tree exists. All state is static, so processing another document
 * replaces the cached nodes and connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FbxFileUtils
{
    public static class PreviewModel
    {
        /// <summary>
        /// Cleared at the start of each CreateUnityObj call and filled by CreateChildren. It is
        /// read only after the whole tree is built, so bone lookups can see every transform.
        /// </summary>
        static List<SkinnedMeshRenderer> skinnedRenderers = new List<SkinnedMeshRenderer>();
        
        public static Material mat;

        /// <summary>
        /// GetBounds treats an X extent below this as no usable renderer bounds and falls back to
        /// the children.
        /// </summary>
        public const float EPSILON = 1e-15f;
        
        /// <summary>
        /// Set by ProcessFbx. Every lookup scans this flat node list and narrows it by ids taken
        /// from ConnectionDict.
        /// </summary>
        private static FbxNode ObjectsNode;
        
        public static Dictionary<int, Vector3[][]> BlendShapeValues;
        /// <summary>
        /// Keyed by the parent id (Properties[2] of a connection record), holding the distinct
        /// child ids (Properties[1]). Code that reads it with the indexer needs the id to have at
        /// least one connection, because a missing key throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<long, List<long>> ConnectionDict;
        
        /// <summary>
        /// The first Deformer node whose subtype is "BlendShape", or null when there is none.
        /// CreateMesh adds shapes only to geometry connected to this one deformer.
        /// </summary>
        private static FbxNode BlendShapeDeformer;

        /// <summary>
        /// Reads each connection record as (kind, child, parent) and groups child ids under their
        /// parent. Example: records (C,10,0), (C,11,0) and (C,10,0) give {0: [10, 11]}. Null
        /// entries are skipped.
        /// </summary>
        public static void CreateConnectionDict(FbxNode node)
        {
            List<long> _globals = new List<long>();
            Dictionary<long, List<long>> dict = new Dictionary<long, List<long>>();
            foreach (var subNode in node.Nodes)
            {
                if (subNode != null)
                {
                    _globals.Add(Convert.ToInt64(subNode.Properties[1]));
                    _globals.Add(Convert.ToInt64(subNode.Properties[2]));
                    // Convert.ToInt64 accepts any boxed integer type, so ids stored as int or long
                    // both become long keys.
                    long key = Convert.ToInt64(subNode.Properties[2]);
                    long val = Convert.ToInt64(subNode.Properties[1]);
                    if (dict.ContainsKey(key))
                    {
                        List<long> valueList = dict[key];
                        // Repeated records are ignored, so each child id appears at most once
                        // under a parent.
                        if (!valueList.Contains(val))
                        {
                            valueList.Add(val);
                            dict[key] = valueList;
                        }
                    }
                    else
                    {
                        List<long> valueList = new List<long> { val };
                        dict.Add(key, valueList);
                    }
                }
            }
            // The new dictionary replaces the old one rather than merging with it, so only the
            // latest document's connections remain.
            ConnectionDict = dict;
        }

        /// <summary>
        /// Has to run before CreateUnityObj, CreateMesh or any lookup helper, since they all read
        /// ObjectsNode, ConnectionDict and BlendShapeDeformer.
        /// </summary>
        public static void ProcessFbx(FbxDocument fbx)
        {
            Dictionary<string, List<string>> chains = new Dictionary<string, List<string>>();
            Dictionary<string, FbxNode> models = new Dictionary<string, FbxNode>();
            var objectsNode = fbx["Objects"];
            var connections = fbx["Connections"];
            // For Deformer nodes the third property holds the subtype text. Only the first match
            // is kept, so any further BlendShape deformers are never applied.
            var blendShapeDeformer = objectsNode.Nodes.FirstOrDefault(n => n != null
                                                                           && n.Name == "Deformer"
                                                                           && n.Properties[2].ToString() ==
                                                                           "BlendShape");
            CreateConnectionDict(connections);
            ObjectsNode = objectsNode;
            BlendShapeDeformer = blendShapeDeformer;
        }

        /// <summary>
        /// Unboxes an FBX property value to float by its runtime type: byte and double are
        /// converted, and anything else is unboxed as int. A boxed float or long therefore throws
        /// InvalidCastException. Example: a double 1.5 gives 1.5f and a byte 7 gives 7f.
        /// </summary>
        public static float ConvertToFloat(object obj)
        {
            float value;
            if (obj.GetType().ToString() == "System.Byte")
            {
                value = (byte)obj;
            }
            else if (obj.GetType().ToString() == "System.Double")
            {
                value = Convert.ToSingle((double)obj);
            }
            else
            {
                value = (int)obj;
            }
            return value;
        }

        /// <summary>
        /// Creates a root object that has an Animator and is named after the file, then builds a
        /// child subtree for each Model connected directly to id 0. Bind poses are applied last,
        /// with the root passed in so bones can be searched across every branch.
        /// </summary>
        public static GameObject CreateUnityObj(string fileName)
        {
            GameObject returnObject = new GameObject();
            returnObject.AddComponent<Animator>();
            returnObject.name = fileName;
            // The list is static. Without this clear, renderers from an earlier call would get
            // bind poses again against the wrong root.
            skinnedRenderers.Clear();
            // Id 0 stands for the scene root. If no connection points to 0, the indexer throws.
            List<long> rootNodeConnections = ConnectionDict[0];
            // The cast in the filter runs before the Name test, so every non-null node under
            // Objects must carry a boxed long as its Value.
            var node = ObjectsNode.Nodes.Where(x => x != null && rootNodeConnections.Contains((long)x.Value) && x.Name == "Model").ToList();
            foreach (FbxNode n in node)
            {
                GameObject child = new GameObject();
                child.transform.parent = returnObject.transform;
                string props = string.Join(", ", n.Properties);
                Debug.Log("create Obj " + n.Name + " " + props);
                // CreateHierarchy names and positions this blank child itself, replacing its
                // default name and transform.
                CreateHierarchy(n, child);
            }

            foreach (var skinnedRenderer in skinnedRenderers)
            {
                // This runs only after every top-level branch exists, because a skinned mesh's
                // bones may sit in a different branch.
                SetBindPoses(skinnedRenderer, returnObject);
            }
            return returnObject;
        }

        /// <summary>
        /// Sets this model's local transform, attaches its meshes, then recurses into each
        /// connected object whose name property contains "Model". The test is on the name text, not
        /// the node type. Names are trimmed after the last ':', and SetBindPoses later matches
        /// against that trimmed text.
        /// </summary>
        public static void CreateHierarchy(FbxNode node, GameObject go)
        {
            // The list is always [translation, rotation in degrees, scale], with defaults filled
            // in by GetTransformPositions.
            List<Vector3> position = GetTransformPositions(node);
            Transform t = go.GetComponent<Transform>();
            var name = (string)node.Properties[1];
            // With no ':' in the name, LastIndexOf returns -1, so the whole name is kept. Example:
            // "Model::Hips" becomes "Hips".
            t.name = name.Substring(name.LastIndexOf(':') + 1);
            // X is negated to match the mirrored vertices. Example: an FBX translation of (2, 1,
            // 0) becomes (-2, 1, 0).
            t.localPosition = new Vector3(-position[0].x, position[0].y, position[0].z);
            // Rotation is applied in degrees in FBX XYZ order, mirrored in X like the vertices,
            // with PreRotation simply added to the local rotation.
            Quaternion r = Quaternion.AngleAxis(-position[1].z, Vector3.forward) * Quaternion.AngleAxis(-position[1].y, Vector3.up) * Quaternion.AngleAxis(position[1].x, Vector3.right);
            t.localRotation = r;
            // Scale is copied unchanged, since the X mirror is carried by positions and rotations.
            t.localScale = position[2];
            
            // Meshes go onto this model's own object before the recursion creates its children.
            CreateChildren(node, go);

            var connIds = ConnectionDict[(long)node.Value];
            var Nodes = ObjectsNode.Nodes.Where(x => x != null && connIds.Contains((long)x.Value) && ((string)x.Properties[1]).Contains("Model"));
            foreach (FbxNode n in Nodes)
            {
                GameObject child = new GameObject();
                Transform transform = child.GetComponent<Transform>();
                var n1 = (string)n.Properties[1];
                transform.name = n1.Substring(n1.LastIndexOf(':') + 1);
                // The child is parented before the recursive call sets its local position,
                // rotation and scale, so those values end up relative to this transform.
                transform.SetParent(t);
                CreateHierarchy(n, child);
            }
        }

        /// <summary>
        /// For each Mesh geometry connected to the model, this builds a Unity mesh and picks the
        /// renderer type. A SkinnedMeshRenderer is used when the geometry connects to a Skin or
        /// BlendShape deformer, otherwise a MeshFilter and MeshRenderer. The model id must have
        /// connections, or the indexer throws.
        /// </summary>
        private static void CreateChildren(FbxNode node, GameObject go)
        {
            var conn = ConnectionDict[(long)node.Value];
            var nodes = ObjectsNode.Nodes
                .Where(x => x != null && conn.Contains((long)x.Value) && x.Name == "Geometry" && x.Properties.Contains("Mesh")).ToList();
            var materials = ObjectsNode.Nodes
                .Where(x => x != null && conn.Contains((long)x.Value) && x.Name == "Material").ToList();

            

            foreach (var child in nodes)
            {
                if (child.Name == "Geometry" && (string)child.Properties[2] == "Mesh")
                {
                    var mesh = CreateMesh(child);
                    
                    // Materials are looked up on the model node and come back in Objects order.
                    // Unity pairs renderer materials with submeshes by index, so material i draws
                    // submesh i.
                    Material[] mats = GetMaterials(node);

                    // Initial guess from CreateMesh's blend shapes. It is used only when the
                    // geometry has no connections of its own.
                    bool hasSkin = (mesh.blendShapeCount > 0);
                    // conn is reused here and now holds the geometry's connections, not the
                    // model's.
                    if (ConnectionDict.TryGetValue((long)child.Value, out conn))
                    {
                        // Both lookups scan all Deformer nodes of that subtype, then keep those
                        // whose id is connected under this geometry.
                        hasSkin =
                            GetObjectChildNodes("Deformer", "Skin")
                                .FirstOrDefault(x => x != null && conn.Contains((long)x.Value)) != null ||
                            GetObjectChildNodes("Deformer", "BlendShape")
                                .FirstOrDefault(x => x != null && conn.Contains((long)x.Value)) != null;
                    }

                    if (hasSkin)
                    {
                        SkinnedMeshRenderer skinnedMeshRenderer = go.AddComponent<SkinnedMeshRenderer>();
                        skinnedMeshRenderer.sharedMesh = mesh;
                        skinnedMeshRenderer.materials = mats;
                        // Recorded so CreateUnityObj can fill its bones and bind poses once the
                        // whole hierarchy exists.
                        skinnedRenderers.Add(skinnedMeshRenderer);
                    }
                    else
                    {
                        go.AddComponent<MeshFilter>();
                        go.AddComponent<MeshRenderer>();
                        go.GetComponent<MeshFilter>().sharedMesh = mesh;
                        go.GetComponent<MeshRenderer>().materials = mats;
                    }
                }
            }
        }

        /// <summary>
        /// Material nodes connected to the model whose subtype column is the empty string, each
        /// turned into a new material. A model with no such nodes gets an empty array.
        /// </summary>
        private static Material[] GetMaterials(FbxNode node)
        {
            var mats = GetObjectChildNodes("Material","", node);
            List<Material> materials = new List<Material>();
            for (int i = 0; i < mats.Count; i++)
            {
                materials.Add(GetMaterial(mats[i]));
            }

            return materials.ToArray();
        }

        /// <summary>
        /// Creates a URP Lit material, then scans Properties70 for the first Color or Vector3D
        /// entry whose last three values include one strictly between 0 and 1, and uses them as
        /// base colour with alpha 1. Example: "DiffuseColor" (0.8, 0.2, 0.2) gives (0.8, 0.2, 0.2,
        /// 1). Values of all 0s and 1s, such as pure white, are skipped, leaving the shader
        /// default. A node without Properties70 throws on properties.Nodes.
        /// </summary>
        public static Material GetMaterial(FbxNode node)
        {
            FbxNode properties = node.Nodes.FirstOrDefault(x => x != null && x.Name == "Properties70");
            // Needs the Universal Render Pipeline Lit shader to be findable by name at run time.
            Material elemMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            Color colour = new Color();
            foreach (var prop in properties.Nodes)
            {
                // Properties[1] of a Properties70 entry is its type column, tested here as text.
                if (prop != null && ((string)prop.Properties[1] == "Color" || (string)prop.Properties[1] == "Vector3D"))
                {
                    // The last three values are the colour or vector components, whatever columns
                    // come before them.
                    var vals = prop.Properties.Skip(prop.Properties.Count()-3).ToArray();
                    if (vals.Any(x => Convert.ToSingle(x) < 1 && Convert.ToSingle(x) > 0))
                    {
                        Array.ConvertAll(vals, new Converter<object, float>(Convert.ToSingle));
                        colour.b = Convert.ToSingle(vals[2]);
                        colour.g = Convert.ToSingle(vals[1]);
                        colour.r = Convert.ToSingle(vals[0]);
                        var newCol = new Color(colour.r, colour.g, colour.b, 1);
                        elemMaterial.SetColor("_BaseColor", newCol);

                        // The first qualifying entry wins, so an earlier entry such as an ambient
                        // colour takes precedence over a later diffuse one.
                        break;
                    }
                }
            }

            return elemMaterial;
        }

        /// <summary>
        /// Reads a model's Properties70 for Lcl Translation, Lcl Rotation, PreRotation and Lcl
        /// Scaling, taking the last three values of each. It returns [translation, rotation +
        /// pre-rotation, scale], using (0,0,0), the pre-rotation alone, and (1,1,1) when an entry
        /// is absent.
        /// </summary>
        public static List<Vector3> GetTransformPositions(FbxNode model)
        {
            List<Vector3> transforms = new List<Vector3>();
            FbxNode n = model.Nodes.FirstOrDefault(x => x.Name == "Properties70");
            string k = string.Join(", ", n.Properties);
            // These fresh nodes act as "not found" markers. The Name != null tests below tell them
            // apart from entries actually found.
            FbxNode lclScaling = new FbxNode();
            FbxNode lclTranslation = new FbxNode();
            FbxNode lclRotation = new FbxNode();
            FbxNode preRotation = new FbxNode();
            Vector3 preRotationAngles = new Vector3(0, 0, 0);
            FbxNode rotationPivot = new FbxNode();
            FbxNode scalingPivot = new FbxNode();
            if (n != null)
            {
                foreach (FbxNode child in n.Nodes)
                {
                    if (child != null)
                    {
                        string props = string.Join(", ", child.Properties);
                        if (child != null && child.Properties.Count > 0)
                            foreach (object id in child.Properties.ToArray())
                            {
                                // Every property's text is compared, so a match in any column
                                // selects the entry. If the same name appears twice, the later
                                // entry wins.
                                switch (id.ToString())
                                {
                                    // Pivot entries are matched but never applied, so models are
                                    // placed as if both pivots were zero.
                                    case "RotationPivot":
                                        break;
                                    case "ScalingPivot":
                                        break;
                                    case "Lcl Scaling":
                                        lclScaling = child;
                                        break;
                                    case "Lcl Translation":
                                        lclTranslation = child;
                                        break;
                                    case "Lcl Rotation":
                                        lclRotation = child;
                                        break;
                                    case "PreRotation":
                                        preRotation = child;
                                        break;
                                }
                            }
                    }
                }

                // PreRotation is read first because the rotation step below adds it.
                if (preRotation.Name != null)
                {
                    int ppLen = preRotation.Properties.Count;
                    // The last three properties are X, Y and Z, after the name, type, label and
                    // flag columns.
                    object x = preRotation.Properties[ppLen - 3];
                    object y = preRotation.Properties[ppLen - 2];
                    object z = preRotation.Properties[ppLen - 1];
                    preRotationAngles.x = ConvertToFloat(x);
                    preRotationAngles.y = ConvertToFloat(y);
                    preRotationAngles.z = ConvertToFloat(z);
                }

                if (lclTranslation.Name != null)
                {
                    int ltLen = lclTranslation.Properties.Count;
                    object x = lclTranslation.Properties[ltLen - 3];
                    object y = lclTranslation.Properties[ltLen - 2];
                    object z = lclTranslation.Properties[ltLen - 1];
                    float a = ConvertToFloat(x);
                    float b = ConvertToFloat(y);
                    float c = ConvertToFloat(z);
                    Vector3 args = new Vector3(a, b, c);
                    transforms.Add(args);
                }
                else
                {
                    Vector3 args = new Vector3(0, 0, 0);
                    transforms.Add(args);
                }

                if (lclRotation.Name != null)
                {
                    int lrLen = lclRotation.Properties.Count;
                    object x = lclRotation.Properties[lrLen - 3];
                    object y = lclRotation.Properties[lrLen - 2];
                    object z = lclRotation.Properties[lrLen - 1];
                    // Angles are added per axis. Example: Lcl Rotation (10, 0, 0) with PreRotation
                    // (-90, 0, 0) gives (-80, 0, 0).
                    float a = ConvertToFloat(x) + preRotationAngles.x;
                    float b = ConvertToFloat(y) + preRotationAngles.y;
                    float c = ConvertToFloat(z) + preRotationAngles.z;
                    Vector3 args = new Vector3(a, b, c);
                    transforms.Add(args);
                }
                else
                {
                    // Without Lcl Rotation the pre-rotation alone is used, and it stays zero if
                    // that is absent too.
                    transforms.Add(preRotationAngles);
                }

                if (lclScaling.Name != null)
                {
                    int lsLen = lclScaling.Properties.Count;
                    object x = lclScaling.Properties[lsLen - 3];
                    object y = lclScaling.Properties[lsLen - 2];
                    object z = lclScaling.Properties[lsLen - 1];
                    float a = ConvertToFloat(x);
                    float b = ConvertToFloat(y);
                    float c = ConvertToFloat(z);
                    Vector3 args = new Vector3(a, b, c);
                    transforms.Add(args);
                }
                else
                {
                    Vector3 args = new Vector3(1, 1, 1);
                    transforms.Add(args);
                }
            }

            return transforms;
        }

        /// <summary>
        /// Builds a Unity mesh from a Geometry node: mirrored vertices, triangulated indices, one
        /// submesh per material index, UVs, recomputed normals, tangents and bounds, and blend
        /// shapes when this geometry connects to the cached BlendShape deformer.
        /// </summary>
        public static Mesh CreateMesh(FbxNode node)
        {
            Debug.Log("Node value: " + (long)node.Value);
            Mesh mesh = new Mesh();
            // 32-bit indices let meshes with more than 65,535 vertices index correctly.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(GetVertices(node));
            int[] indices = GetVertexIndex(node);
            int[] mat_ind = GetMaterialIndices(node);
            // The submesh count is the highest material index plus one. Example: per-polygon
            // indices [0, 2, 2, 1] give 3 submeshes, and the {0} returned for a mesh without a
            // material layer gives 1.
            int mesh_count = mat_ind.Max() + 1;
            mesh.subMeshCount = mesh_count;
            if (mesh_count > 1)
            {
                // Keys are polygon numbers in file order, the same positions that mat_ind is
                // indexed by.
                Dictionary<int, List<Vector3Int>> indexDict = GetVertexIndexByPolygon(node);
                for (int i = 0; i < mesh_count; i++)
                {
                    List<int> groupedIndices = new List<int>();
                    // Collects the polygon numbers assigned to material i. Example: mat_ind [0, 1,
                    // 0] gives submesh 0 the polygons 0 and 2.
                    for (int j = 0; j < mat_ind.Length; j++)
                    {
                        if (mat_ind[j] == i)
                        {
                            groupedIndices.Add(j);
                        }
                    }

                    List<int> polygonIndices = new List<int>();
                    foreach (int currentPolygon in groupedIndices)
                    {
                        List<Vector3Int> readIndices = indexDict[currentPolygon];
                        foreach (Vector3Int readIndex in readIndices)
                        {
                            polygonIndices.Add(readIndex.x);
                            polygonIndices.Add(readIndex.y);
                            polygonIndices.Add(readIndex.z);
                            // Negative indices are logged but still added to the submesh.
                            if (readIndex.x < 0 || readIndex.y < 0 || readIndex.z < 0)
                            {
                                Debug.Log("BAD INDEX: " + readIndex);
                            }
                        }
                    }

                    // An exception from one submesh is logged and the loop carries on, leaving
                    // that submesh without indices.
                    try
                    {
                        mesh.SetIndices(polygonIndices.ToArray(), MeshTopology.Triangles, i);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(ex.Message);
                    }
                }

            }
            else
            {
                // With a single submesh the flat triangulation from GetVertexIndex is used
                // directly, and subMeshCount-1 is 0.
                mesh.SetIndices(indices, MeshTopology.Triangles, mesh.subMeshCount-1);
            }

            // UVs are written through the raw PolygonVertexIndex, so each polygon-vertex entry
            // finds the vertex it belongs to.
            SetUVs(ref mesh, node, mesh.vertexCount, GetRawVertexIndex(node));
            // Normals are recomputed from the triangles rather than read from the file. They must
            // exist before RecalculateTangents, which builds on the normals and UVs.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Blend shapes are added only when this geometry's id has the deformer's id among its
            // connections.
            if (BlendShapeDeformer != null && ConnectionDict.ContainsKey((long)node.Value) && ConnectionDict[(long)node.Value].Contains((long)BlendShapeDeformer.Value))
            {
                CreateBlendshapes(mesh);
            }

            return mesh;
        }

        /// <summary>
        /// Reads the flat x,y,z double array with X negated, matching the mirror used for
        /// transforms, blend shapes and bind poses. Example: [1,2,3, 4,5,6] gives (-1,2,3) and
        /// (-4,5,6). There is one Unity vertex per FBX control point.
        /// </summary>
        private static List<Vector3> GetVertices(FbxNode node)
        {
            FbxNode subNode = GetSubNode(node, "Vertices");
            List<Vector3> vertices = new List<Vector3>();
            double[] vertexArray = (double[])subNode.Value;
            for (int i = 0; i < vertexArray.Length; i += 3)
            {
                Vector3 vertex = new Vector3
                {
                    x = -(float)vertexArray[i],
                    y = (float)vertexArray[i + 1],
                    z = (float)vertexArray[i + 2]
                };
                vertices.Add(vertex);
            }
            return vertices;
        }

        /// <summary>
        /// Returns PolygonVertexIndex unchanged. Here the last vertex of each polygon is stored
        /// negative and decoded as Math.Abs(v) - 1, so -4 means vertex 3.
        /// </summary>
        private static int[] GetRawVertexIndex(FbxNode node)
        {
            FbxNode subNode = GetSubNode(node, "PolygonVertexIndex");
            return (int[])subNode.Value;
        }

        /// <summary>
        /// Triangulates polygons of three to six vertices into one flat triangle list, each
        /// triangle emitted last-to-first to reverse the winding after the X mirror. Example:
        /// [0,1,-3] gives 2,1,0, and the quad [0,1,2,-4] gives 3,1,0 then 3,2,1. The final branch
        /// treats the polygon as ending at its sixth entry.
        /// </summary>
        private static int[] GetVertexIndex(FbxNode node)
        {
            List<int> vertexIndices = new List<int>();
            int[] polygonVertexArray = GetRawVertexIndex(node);
            // The index advances by the size of the polygon just read, inside each branch.
            for (int i = 0; i < polygonVertexArray.Length;)
            {
                int currIndex = polygonVertexArray[i];
                int currIndex1 = polygonVertexArray[i+1];
                int currIndex2 = polygonVertexArray[i+2];
                if (currIndex2 < 0) //3 Vertex Polygon
                {
                    vertexIndices.Add(Math.Abs(currIndex2) - 1); // 2
                    vertexIndices.Add(currIndex1);
                    vertexIndices.Add(currIndex);
                    i += 3;
                } 
                else // 4+ Vertex Polygon
                {
                    int currIndex3 = polygonVertexArray[i+3];
                    if (currIndex3 < 0) // 4 Vertex Polygon
                    {
                        vertexIndices.Add(Math.Abs(currIndex3) - 1); // 3
                        vertexIndices.Add(currIndex1);
                        vertexIndices.Add(currIndex);
                        
                        vertexIndices.Add(Math.Abs(currIndex3) - 1); // 3
                        vertexIndices.Add(currIndex2);
                        vertexIndices.Add(currIndex1);
                        i += 4;
                    } 
                    else // 5+ Vertex Polygon
                    {
                        int currIndex4 = polygonVertexArray[i+4];
                        if (currIndex4 < 0) // 5 Vertex Polygon
                        {
                            vertexIndices.Add(Math.Abs(currIndex4) - 1); // 4
                            vertexIndices.Add(currIndex1);
                            vertexIndices.Add(currIndex);

                            vertexIndices.Add(currIndex3); // 3
                            vertexIndices.Add(currIndex2);
                            vertexIndices.Add(currIndex1);

                            vertexIndices.Add(Math.Abs(currIndex4) - 1); // 4
                            vertexIndices.Add(currIndex3);
                            vertexIndices.Add(currIndex1);
                            i += 5;
                        } 
                        else // 6 Vertex Polygon
                        {
                            int currIndex5 = polygonVertexArray[i+5];
                            vertexIndices.Add(currIndex4);
                            vertexIndices.Add(currIndex1);
                            vertexIndices.Add(currIndex);

                            vertexIndices.Add(currIndex3); // 3
                            vertexIndices.Add(currIndex2);
                            vertexIndices.Add(currIndex1);

                            vertexIndices.Add(currIndex4); // 4
                            vertexIndices.Add(currIndex3);
                            vertexIndices.Add(currIndex1);

                            vertexIndices.Add(Math.Abs(currIndex5) - 1); // 5
                            vertexIndices.Add(currIndex4);
                            vertexIndices.Add(currIndex);
                            i += 6;
                        }
                    }
                }
            }
            return vertexIndices.ToArray();
        }

        /// <summary>
        /// Produces the same triangles in the same order as GetVertexIndex, but grouped under the
        /// polygon number so CreateMesh can split them by material. Each Vector3Int holds a
        /// triangle as (x, y, z) in emit order. Example: the quad [0,1,2,-4] as polygon 0 gives {0:
        /// [(3,1,0), (3,2,1)]}.
        /// </summary>
        private static Dictionary<int,List<Vector3Int>> GetVertexIndexByPolygon(FbxNode node)
        {
            Dictionary<int,List<Vector3Int>> vertexIndices = new Dictionary<int,List<Vector3Int>>();
            int[] polygonVertexArray = GetRawVertexIndex(node);
            int pVALength = polygonVertexArray.Length;
            // Counts polygons in file order, matching the per-polygon positions in the material
            // index array.
            int polygon = 0;
            for (int i = 0; i < pVALength;)
            {
                vertexIndices.Add(polygon, new List<Vector3Int>());
                int currIndex = polygonVertexArray[i];
                int currIndex1 = polygonVertexArray[i+1];
                int currIndex2 = polygonVertexArray[i+2];
                if (currIndex2 < 0) //3 Vertex Polygon
                {
                    Vector3Int tri = new Vector3Int
                    {
                        z = currIndex,
                        y = currIndex1,
                        x = Math.Abs(currIndex2) - 1
                    };
                    i += 3;
                    vertexIndices[polygon].Add(tri);
                } 
                else // 4+ Vertex Polygon
                {
                    int currIndex3 = polygonVertexArray[i+3];
                    if (currIndex3 < 0) // 4 Vertex Polygon
                    {
                        Vector3Int quad0 = new Vector3Int
                        {
                            z = currIndex,
                            y = currIndex1,
                            x = Math.Abs(currIndex3) - 1
                        };
                        Vector3Int quad1 = new Vector3Int
                        {
                            z = currIndex1,
                            y = currIndex2,
                            x = Math.Abs(currIndex3) - 1
                        };
                        i += 4;
                        vertexIndices[polygon].Add(quad0);
                        vertexIndices[polygon].Add(quad1);
                    } 
                    else // 5+ Vertex Polygon
                    {
                        int currIndex4 = polygonVertexArray[i+4];
                        if (currIndex4 < 0) // 5 Vertex Polygon
                        {
                            Vector3Int poly0 = new Vector3Int
                            {
                                z = currIndex,
                                y = currIndex1,
                                x = Math.Abs(currIndex4) - 1
                            };
                            Vector3Int poly1 = new Vector3Int
                            {
                                z = currIndex1,
                                y = currIndex2,
                                x = currIndex3
                            };
                            Vector3Int poly2 = new Vector3Int
                            {
                                z = currIndex1,
                                y = currIndex3,
                                x = Math.Abs(currIndex4) - 1
                            };
                            i += 5;
                            vertexIndices[polygon].Add(poly0);
                            vertexIndices[polygon].Add(poly1);
                            vertexIndices[polygon].Add(poly2);
                            
                        } 
                        else // 6 Vertex Polygon
                        {
                            int currIndex5 = polygonVertexArray[i+5];
                            Vector3Int pentagon0 = new Vector3Int
                            {
                                z = currIndex,
                                y = currIndex1,
                                x = currIndex4
                            };
                            Vector3Int pentagon1 = new Vector3Int
                            {
                                z = currIndex1,
                                y = currIndex2,
                                x = currIndex3
                            };
                            Vector3Int pentagon2 = new Vector3Int
                            {
                                z = currIndex1,
                                y = currIndex3,
                                x = currIndex4
                            };
                            Vector3Int pentagon3 = new Vector3Int
                            {
                                z = currIndex,
                                y = currIndex4,
                                x = Mathf.Abs(currIndex5) - 1
                            };
                            
                            vertexIndices[polygon].Add(pentagon0);
                            vertexIndices[polygon].Add(pentagon1);
                            vertexIndices[polygon].Add(pentagon2);
                            vertexIndices[polygon].Add(pentagon3);
                            i += 6;
                        }
                    }
                }
                polygon++;
            }
            // The count equals the number of entries in the returned dictionary.
            Debug.Log("Polygon Count: " + polygon);
            return vertexIndices;
        }

        /// <summary>
        /// For each LayerElementUV, the layer's own Value becomes the Unity UV channel. The code
        /// reads the UV pairs and, for each polygon-vertex slot i, stores uvs[UVIndex[i]] on the
        /// vertex named by PolygonVertexIndex[i]. Example: slot 2 holding -3 writes vertex 2. A
        /// vertex shared by polygons with different UVs keeps the last one written.
        /// </summary>
        private static void SetUVs(ref Mesh mesh, FbxNode node, int vertexCount, int[] index)
        {
            List<FbxNode> subNodes = GetSubNodes(node, "LayerElementUV");
            foreach (FbxNode subNode in subNodes)
            {
                // The Value has to be a boxed int for this unbox to succeed.
                int channel = (int)subNode.Value;
                FbxNode uvNode = GetSubNode(subNode, "UV");
                FbxNode indexNode = GetSubNode(subNode, "UVIndex");
                List<Vector2> uvs = new List<Vector2>();
                double[] uvArray = (double[])uvNode.Value;
                int[] indexArray = (int[])indexNode.Value;
                for (int i = 0; i < uvArray.Length; i += 2)
                {
                    Vector2 uv = new Vector2
                    {
                        x = (float)uvArray[i],
                        y = (float)uvArray[i + 1]
                    };
                    uvs.Add(uv);
                }

                // Sized to the vertex count, so vertices that no slot reaches keep (0, 0).
                Vector2[] uvUnity = new Vector2[vertexCount];
                for (int i = 0; i < indexArray.Length; i++)
                {
                    // Negative UV indices are skipped, leaving that vertex's earlier or default UV
                    // in place.
                    if (indexArray[i] >= 0)
                    {
                        int vertexIndex = index[i];
                        if (vertexIndex < 0)
                        {
                            vertexIndex = Mathf.Abs(vertexIndex) - 1;
                        }
                        uvUnity[vertexIndex] = uvs[indexArray[i]];
                    }
                }
                mesh.SetUVs(channel, uvUnity.ToList<Vector2>());
            }
        }

        /// <summary>
        /// Returns a fresh copy of the per-polygon material indices from the first
        /// LayerElementMaterial. Without such a layer it returns {0}, which makes CreateMesh build
        /// a single submesh.
        /// </summary>
        private static int[] GetMaterialIndices(FbxNode node)
        {
            FbxNode layerNode = GetSubNode(node, "LayerElementMaterial");
            if (layerNode == null) { return new int[] { 0 }; }
            FbxNode matNode = GetSubNode(layerNode, "Materials");
            int[] matIndices = (int[])matNode.Value;
            int[] matArray = new int[matIndices.Length];
            for(int i = 0; i < matIndices.Length; i++)
            {
                matArray[i] = matIndices[i];
            }
            return matArray;
        }

        /// <summary>
        /// Each connection under the deformer id points to a node whose first connected Geometry is
        /// taken as a shape. Each distinct shape adds one frame at weight 100, named after the
        /// geometry with its prefix trimmed. Indexes address control points, which map one to one
        /// onto mesh vertices because GetVertices makes one vertex per control point.
        /// </summary>
        private static void CreateBlendshapes(Mesh mesh)
        {
            // Get all nodes that are part of this deformer's group.
            List<long> sharedConnections = ConnectionDict[(long)BlendShapeDeformer.Value];
            List<FbxNode> deformerNodes = new List<FbxNode>();
            foreach (long sub in sharedConnections)
            {
                // Every id connected under the deformer needs connections of its own, or this
                // indexer throws.
                var n = ObjectsNode.Nodes.FirstOrDefault(x => x != null &&
                    ConnectionDict[sub].Contains((long)x.Value) &&
                    x.Name == "Geometry");
                // A geometry reached through two connections is added only once.
                if (n != null && !deformerNodes.Contains(n))
                {
                    deformerNodes.Add(n);
                }
            }
            
            // Loop through the nodes to create the shapes.
            for (int i = 0; i < deformerNodes.Count; i++)
            {
                var n = deformerNodes[i];
                var name = (string)n.Properties[1];
                string shapeName = name.Substring(name.LastIndexOf(':') + 1);
                //Create blendshape components
                FbxNode indices = n.Nodes.Find(x => x != null && x.Name == "Indexes");
                FbxNode vertices = n.Nodes.Find(x => x != null && x.Name == "Vertices");
                FbxNode normals = n.Nodes.Find(x => x != null && x.Name == "Normals");
                FbxNode tangents = n.Nodes.Find(x => x != null && x.Name == "Tangents");

                Vector3[] verts = new Vector3[mesh.vertexCount];
                // When the shape has no normals or tangents the arrays stay null, and the blend
                // shape frame is added without those deltas.
                Vector3[] norms = normals != null ? new Vector3[mesh.vertexCount] : null;
                Vector3[] tans = tangents != null ? new Vector3[mesh.vertexCount] : null;

                int[] ind = (int[])indices.Value;
                double[] verticesArray = (double[])vertices.Value;
                double[] normalsArray = normals != null ? (double[])normals.Value : null;
                double[] tangentsArray = tangents != null ? (double[])tangents.Value : null;
                int j = 0;
                // The k-th index takes the k-th triplet, so j steps by 3. Example: Indexes [5, 9]
                // with Vertices [0.1,0,0, 0,0.2,0] set verts[5] to (-0.1,0,0) and verts[9] to
                // (0,0.2,0). Every other vertex keeps a zero offset.
                foreach (var index in ind)
                {
                    Vector3 vert = new Vector3
                    {
                        x = -(float)verticesArray[j],
                        y = (float)verticesArray[j + 1],
                        z = (float)verticesArray[j + 2]
                    };
                    verts[index] = vert;
                    if (normals != null)
                    {
                        Vector3 norm = new Vector3
                        {
                            x = (float)normalsArray[j],
                            y = (float)normalsArray[j + 1],
                            z = (float)normalsArray[j + 2]
                        };
                        norms[index] = norm;
                    }
                    if (tangents != null)
                    {
                        Vector3 tan = new Vector3
                        {
                            x = (float)tangentsArray[j],
                            y = (float)tangentsArray[j + 1],
                            z = (float)tangentsArray[j + 2]
                        };
                        tans[index] = tan;
                    }

                    j += 3;
                }
                // A single frame at weight 100 makes the shape apply fully at the top of its
                // slider range.
                mesh.AddBlendShapeFrame(shapeName, 100f, verts, norms, tans);
            }
        }


        /// <summary>
        /// Returns the object's own renderer bounds. If their X extent is effectively zero, it
        /// rebuilds the bounds starting from a zero-size box at the object's position, so that
        /// point is always included, then adds each direct child's renderer bounds or, for a child
        /// without a renderer, its own GetBounds. Example: a root at the origin with one child box
        /// centred (5,0,0) with extents 1 gives centre (3,0,0) and extents (3,1,1).
        /// </summary>
        public static Bounds GetBounds(GameObject obj)
        {
            Bounds bounds = GetRenderBounds(obj);
            // Only the X extent is tested, so a renderer that is flat in X also triggers the
            // fallback.
            if (Math.Abs(bounds.extents.x) < EPSILON)
            {
                bounds = new Bounds(obj.transform.position, Vector3.zero);
                foreach (Transform subObject in obj.transform)
                {
                    var childRender = subObject.GetComponent<Renderer>();
                    if (childRender)
                    {
                        bounds.Encapsulate(childRender.bounds);
                    }
                    else
                    {
                        bounds.Encapsulate(GetBounds(subObject.gameObject));
                    }
                }
            }
            return bounds;
        }

        /// <summary>
        /// Returns a zero-size box at the origin when there is no Renderer, which makes GetBounds
        /// take its fallback.
        /// </summary>
        private static Bounds GetRenderBounds(GameObject obj)
        {
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            Renderer childRender = obj.GetComponent<Renderer>();
            if (childRender != null)
            {
                return childRender.bounds;
            }
            return bounds;
        }
        
        /// <summary>
        /// Filters Objects by node name and by the subtype in the third property, optionally
        /// keeping only ids connected under the parent. Results keep Objects order, and an empty
        /// nodeType matches nodes whose third property is the empty string.
        /// </summary>
        private static List<FbxNode> GetObjectChildNodes(string name, string nodeType, FbxNode parent = null)
        {
            if (parent != null)
            {
                List<long> connections = ConnectionDict[(long)parent.Value];
                return ObjectsNode.Nodes
                    .Where(n => n != null
                                && n.Name == name
                                && n.Properties[2].ToString() == nodeType
                                && connections.Contains((long)n.Value))
                    .ToList();
            }
            return ObjectsNode.Nodes
                .Where(n => n != null
                            && n.Name == name
                            && n.Properties[2].ToString() == nodeType)
                .ToList();
        }

        /// <summary>
        /// Same filter as GetObjectChildNodes but returns the first match, or null if there is
        /// none.
        /// </summary>
        private static FbxNode GetObjectChildNode(string name, string nodeType, FbxNode parent = null)
        {
            if (parent != null)
            {
                List<long> connections = ConnectionDict[(long)parent.Value];
                return ObjectsNode.Nodes.FirstOrDefault(n => n != null
                                                             && n.Name == name
                                                             && n.Properties[2].ToString() == nodeType && connections.Contains((long)n.Value));
            }
            return ObjectsNode.Nodes.FirstOrDefault(n => n != null 
                                                         && n.Name == name 
                                                         && n.Properties[2].ToString() == nodeType);
        }

        /// <summary>
        /// Only direct children are searched. The result is null when none has the given name.
        /// </summary>
        private static FbxNode GetSubNode(FbxNode parent, string name)
        {
            return parent.Nodes.FirstOrDefault(x => x != null && x.Name == name);
        }

        private static List<FbxNode> GetSubNodes(FbxNode parent, string name)
        {
            return parent.Nodes.Where(x => x != null && x.Name == name).ToList();
        }

        /// <summary>
        /// Finds the source model by the renderer's object name, matched after any namespace as
        /// CreateHierarchy names it, so renamed objects find no model. Does nothing when there is
        /// no such model or its geometry has no Skin deformer.
        /// </summary>
        public static void SetBindPoses(SkinnedMeshRenderer smr, GameObject parent)
        {
            Mesh mesh = smr.sharedMesh;
            // Entries start zeroed, so a vertex that no cluster lists keeps bone index 0 with
            // weight 0.
            BoneWeight[] bWeights = new BoneWeight[mesh.vertexCount];
            List<Matrix4x4> bPoses = new List<Matrix4x4>();
            FbxNode meshModel = GetObjectChildNodes("Model", "Mesh")
                .FirstOrDefault(x => x.Properties[1].ToString().Split(':').Last() == smr.transform.name);
            if (meshModel == null) { return; }
            FbxNode meshGeom = GetObjectChildNode("Geometry", "Mesh", meshModel);
            FbxNode skin = GetObjectChildNode("Deformer", "Skin", meshGeom);
            if (skin == null) { return; }
            var clusterNodes = GetObjectChildNodes("Deformer", "Cluster", skin);
            List<FbxNode> bones = new List<FbxNode>();
            List<Transform> currBones = new List<Transform>();
            // The loop runs over a copy because the original list is edited inside it.
            foreach (var clusterNode in clusterNodes.ToList())
            {
                var boneNode = GetObjectChildNode("Model", "LimbNode", clusterNode);
                if (boneNode != null)
                {
                    var name = (string)boneNode.Properties[1];
                    name = name.Substring(name.LastIndexOf(':') + 1);
                    // The bone is searched by trimmed name across the whole tree, root included.
                    // If names repeat, the first transform in GetComponentsInChildren order is
                    // used.
                    Transform boneObj = parent.GetComponentsInChildren<Transform>()
                        .ToList<Transform>().FirstOrDefault(x => x.name == name);
                    if (boneObj != null)
                    {
                        bones.Add(boneNode);
                        currBones.Add(boneObj);
                        continue;
                    }
                }
                // Clusters without a bone in the hierarchy are dropped so that bones, clusters
                // and bind poses stay in step.
                clusterNodes.Remove(clusterNode);
            }

            // The root bone is the first bone whose parent is not itself a bone. Example: with
            // bones [Spine, Hips], where Spine's parent is Hips, the root is Hips.
            smr.rootBone = currBones.FirstOrDefault(x => !currBones.Contains(x.parent));

            // Counts influences per vertex up to the four that BoneWeight holds. A fifth or later
            // influence is ignored whatever its size.
            int[] counts = new int[mesh.vertexCount];
            for (var i = 0; i < clusterNodes.Count; i++)
            {
                var indexNode = clusterNodes[i].Nodes.Find(n => n != null && n.Name == "Indexes");
                var weightNode = clusterNodes[i].Nodes.Find(n => n != null && n.Name == "Weights");
                var transformNode = clusterNodes[i].Nodes.Find(n => n != null && n.Name == "Transform");
                var transformLinkNode = clusterNodes[i].Nodes.Find(n => n != null && n.Name == "TransformLink");

                // A cluster without Indexes adds no weights but still adds a bind pose, keeping
                // bind pose i paired with bone i.
                if (indexNode != null)
                {
                    FbxNode bone = bones[i];
                    var name = (string)bone.Properties[1];
                    name = name.Substring(name.LastIndexOf(':') + 1);
                    // Bones are kept in the same order as the clusters, so cluster i uses bone i.
                    int boneIen = i;
                    var indexArray = (int[])indexNode.Value;
                    double[] weightArray = (double[])weightNode.Value;
                    for (int j = 0; j < indexArray.Length; j++)
                    {
                        // Each insertion keeps weight0 >= weight1 >= weight2 >= weight3, shifting
                        // lower entries down. Example: weights 0.2, then 0.5, then 0.3 end as
                        // (0.5, 0.3, 0.2) with matching bone indices.
                        switch (counts[indexArray[j]])
                        {
                            case 0:
                                bWeights[indexArray[j]].boneIndex0 = boneIen;
                                bWeights[indexArray[j]].weight0 = (float)weightArray[j];
                                counts[indexArray[j]]++;
                                break;
                            case 1:
                                if (bWeights[indexArray[j]].weight0 > (float)weightArray[j])
                                {
                                    bWeights[indexArray[j]].boneIndex1 = boneIen;
                                    bWeights[indexArray[j]].weight1 = (float)weightArray[j];
                                }
                                else // current weight is at least weight0
                                {
                                    bWeights[indexArray[j]].boneIndex1 = bWeights[indexArray[j]].boneIndex0;
                                    bWeights[indexArray[j]].weight1 = bWeights[indexArray[j]].weight0;
                                    bWeights[indexArray[j]].boneIndex0 = boneIen;
                                    bWeights[indexArray[j]].weight0 = (float)weightArray[j];
                                }

                                counts[indexArray[j]]++;
                                break;
                            case 2:
                                if (bWeights[indexArray[j]].weight1 > (float)weightArray[j])
                                {
                                    bWeights[indexArray[j]].boneIndex2 = boneIen;
                                    bWeights[indexArray[j]].weight2 = (float)weightArray[j];
                                }
                                else if (bWeights[indexArray[j]].weight0 > (float)weightArray[j])
                                {
                                    bWeights[indexArray[j]].boneIndex2 = bWeights[indexArray[j]].boneIndex1;
                                    bWeights[indexArray[j]].weight2 = bWeights[indexArray[j]].weight1;
                                    bWeights[indexArray[j]].boneIndex1 = boneIen;
                                    bWeights[indexArray[j]].weight1 = (float)weightArray[j];
                                }
                                else
                                {
                                    bWeights[indexArray[j]].boneIndex2 = bWeights[indexArray[j]].boneIndex1;
                                    bWeights[indexArray[j]].weight2 = bWeights[indexArray[j]].weight1;
                                    bWeights[indexArray[j]].boneIndex1 = bWeights[indexArray[j]].boneIndex0;
                                    bWeights[indexArray[j]].weight1 = bWeights[indexArray[j]].weight0;
                                    bWeights[indexArray[j]].boneIndex0 = boneIen;
                                    bWeights[indexArray[j]].weight0 = (float)weightArray[j];
                                }

                                counts[indexArray[j]]++;
                                break;
                            case 3:
                                if (bWeights[indexArray[j]].weight2 > (float)weightArray[j])
                                {
                                    bWeights[indexArray[j]].boneIndex3 = boneIen;
                                    bWeights[indexArray[j]].weight3 = (float)weightArray[j];
                                }
                                else if (bWeights[indexArray[j]].weight1 > (float)weightArray[j])
                                {
                                    bWeights[indexArray[j]].boneIndex3 = bWeights[indexArray[j]].boneIndex2;
                                    bWeights[indexArray[j]].weight3 = bWeights[indexArray[j]].weight2;
                                    bWeights[indexArray[j]].boneIndex2 = boneIen;
                                    bWeights[indexArray[j]].weight2 = (float)weightArray[j];
                                }
                                else if (bWeights[indexArray[j]].weight0 > (float)weightArray[j])
                                {
                                    bWeights[indexArray[j]].boneIndex3 = bWeights[indexArray[j]].boneIndex2;
                                    bWeights[indexArray[j]].weight3 = bWeights[indexArray[j]].weight2;
                                    bWeights[indexArray[j]].boneIndex2 = bWeights[indexArray[j]].boneIndex1;
                                    bWeights[indexArray[j]].weight2 = bWeights[indexArray[j]].weight1;
                                    bWeights[indexArray[j]].boneIndex1 = boneIen;
                                    bWeights[indexArray[j]].weight1 = (float)weightArray[j];
                                }
                                else
                                {
                                    bWeights[indexArray[j]].boneIndex3 = bWeights[indexArray[j]].boneIndex2;
                                    bWeights[indexArray[j]].weight3 = bWeights[indexArray[j]].weight2;
                                    bWeights[indexArray[j]].boneIndex2 = bWeights[indexArray[j]].boneIndex1;
                                    bWeights[indexArray[j]].weight2 = bWeights[indexArray[j]].weight1;
                                    bWeights[indexArray[j]].boneIndex1 = bWeights[indexArray[j]].boneIndex0;
                                    bWeights[indexArray[j]].weight1 = bWeights[indexArray[j]].weight0;
                                    bWeights[indexArray[j]].boneIndex0 = boneIen;
                                    bWeights[indexArray[j]].weight0 = (float)weightArray[j];
                                }

                                counts[indexArray[j]]++;
                                break;
                            default:
                                break;
                        }
                    }
                }
            
                // Unity's Matrix4x4 constructor takes columns, so the 16 values are read four at a
                // time as columns.
                var transArray = (double[])transformNode.Value;
                Matrix4x4 bindPose = new Matrix4x4(
                    new Vector4((float)transArray[0], (float)transArray[1], (float)transArray[2], (float)transArray[3]),
                    new Vector4((float)transArray[4], (float)transArray[5], (float)transArray[6], (float)transArray[7]),
                    new Vector4((float)transArray[8], (float)transArray[9], (float)transArray[10], (float)transArray[11]),
                    new Vector4((float)transArray[12], (float)transArray[13], (float)transArray[14], (float)transArray[15])
                );
                var linkArray = (double[])transformLinkNode.Value;
                Matrix4x4 linkPose = new Matrix4x4(
                    new Vector4((float)linkArray[0], (float)linkArray[1], (float)linkArray[2], (float)linkArray[3]),
                    new Vector4((float)linkArray[4], (float)linkArray[5], (float)linkArray[6], (float)linkArray[7]),
                    new Vector4((float)linkArray[8], (float)linkArray[9], (float)linkArray[10], (float)linkArray[11]),
                    new Vector4((float)linkArray[12], (float)linkArray[13], (float)linkArray[14], (float)linkArray[15])
                );
                // The inverse bone link times the mesh transform, mirrored in X like the vertices.
                Matrix4x4 mirror = Matrix4x4.Scale(new Vector3(-1, 1, 1));
                bPoses.Add(mirror * linkPose.inverse * bindPose * mirror);
            }
            // Bone weights, bind poses and the bones array all share index order, so boneIndex i,
            // bind pose i and bone i refer to the same cluster.
            mesh.boneWeights = bWeights;
            mesh.bindposes = bPoses.ToArray();
            smr.bones = currBones.ToArray();
            // The mesh is assigned back after its weights and bind poses are set.
            smr.sharedMesh = mesh;
        }
    }
}
