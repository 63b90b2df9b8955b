/*
 * Keeps one mesh in step with a tracked AR face and displays a wireframe version of it. OnUpdated,
 * called with each face update, first decides visibility, which rebuilds the mesh when the
 * renderer turns on. Otherwise it rebuilds the mesh and copies the face pose while the face is
 * shown. Each rebuild copies vertices, indices, normals and UVs into static lists, fills the
 * working mesh, and replaces the MeshFilter's shared mesh with one made by WireframeGenerator.
 * Disabling or destroying the component frees both meshes; enabling recreates the working mesh.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.Rendering;
using Aquifer.Flow;
using VacuumShaders.TheAmazingWireframeShader;

/// <summary>
/// Helper component that controls the prefab used to display an AR Face.
/// </summary>
public class PTEFaceModelMgr : MonoBehaviour
{
    [SerializeField] private ARFaceManager faceManager;

    private MeshRenderer meshRenderer;
    
    /// <summary>
    /// Set by a rebuild and cleared at the end of OnUpdated, so a rebuild made through SetVisible
    /// is not repeated within the same call.
    /// </summary>
    private bool topologyUpdatedThisFrame;
    /// <summary>
    /// Static buffers reused by every rebuild instead of allocating per update; allocated by the
    /// singleton's Awake.
    /// </summary>
    private static List<Vector3> vertices;
    private static List<Vector2> UVs;
    private static List<int> indices;

    private bool showFace = false;
    public static PTEFaceModelMgr Instance { get; private set; }
    public MeshFilter mf { get; private set; } 
    public Mesh mesh { get; private set; }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            mf = this.GetComponent<MeshFilter>();
            mesh = new Mesh();
            meshRenderer = GetComponent<MeshRenderer>();
            indices = new List<int>();
            vertices = new List<Vector3>();
            UVs = new List<Vector2>();
            ShowFace(true);
        }
        else
        {
            // Extra instances remove their whole GameObject.
            Destroy(this.gameObject);
        }
    }

    public void ShowFace(bool value)
    {
        showFace = value;
    }

    void SetVisible(bool visible, ARFace face)
    {
        meshRenderer = GetComponent<MeshRenderer>();
        if (meshRenderer == null)
            return;
        
        // Topology is rebuilt here only when the renderer switches from hidden to shown.
        if (visible && !meshRenderer.enabled)
        {
            SetMeshTopology(face);
        }
        meshRenderer.enabled = visible;
    }

    /// <summary>
    /// Clears the list first, so a failed copy leaves it empty; returns false for an unallocated or
    /// empty array.
    /// </summary>
    private static bool TryCopyToList<T>(NativeArray<T> array, List<T> list) where T : struct
    {
        list.Clear();
        if (!array.IsCreated || array.Length == 0)
            return false;

        foreach (var item in array)
            list.Add(item);

        return true;
    }
    
    private int lastFrameCount = -1;

    private void SetMeshTopology(ARFace face)
    {
        if (mesh == null) 
            return;
        
        //Prevents this method from being called too often, which can cause lag
        if(lastFrameCount + 3 > Time.frameCount) 
            return;
        lastFrameCount = Time.frameCount;
        
        mesh.Clear();
        
        // Geometry is written only when both vertices and indices are present; otherwise the mesh
        // stays cleared.
        if (TryCopyToList(face.vertices, vertices) && TryCopyToList(face.indices, indices))
        {
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();

            // The vertex list is reused as the normal buffer once SetVertices has been called.
            // Without face normals, normals are computed from the triangles.
            if (TryCopyToList(face.normals, vertices))
            {
                mesh.SetNormals(vertices);   
            }
            else
            {
                mesh.RecalculateNormals();
            }
        }

        if (TryCopyToList(face.uvs, UVs))
        {
            mesh.SetUVs(0, UVs);
        }
        drawNewWireFrame();
        
        topologyUpdatedThisFrame = true;
    }

    public void UpdateVisibility(ARFace face)
    {
        if (!this.enabled)
            return;
        
        // Visible only while shown, while the face is tracked, and while the AR session state is
        // past Ready in the ARSessionState order.
        var visible =
             showFace &&
             this.enabled &&
             face.trackingState != UnityEngine.XR.ARSubsystems.TrackingState.None &&
             ARSession.state > ARSessionState.Ready;
        
        SetVisible(visible, face);
    }

    public void OnUpdated(ARFace face)
    {
        if (!this.enabled)
            return;
        
        UpdateVisibility(face);

        // The pose follows the face on calls where SetVisible did not just rebuild, though the
        // rebuild inside may still be skipped by the three-frame limit.
        if (!topologyUpdatedThisFrame && showFace)
        {
            SetMeshTopology(face);
            transform.position = face.transform.position;
            transform.rotation = face.transform.rotation;
        }

        topologyUpdatedThisFrame = false;
    }
    
    private void OnDestroy()
    {
        if (mf.sharedMesh != null)
        {
            Destroy(mf.sharedMesh);
        }
        if (mesh != null)
        {
            Destroy(mesh);
        }

        mf.mesh = null;
        mesh = null;
        
    }

    private void OnEnable()
    {
        // Only the singleton recreates its mesh; rebuilds return early while mesh is null.
        if (Instance == this && mesh == null)
        {
            mesh = new Mesh();
        }
    }

    private void OnDisable()
    {
        // Both the displayed wireframe mesh and the working mesh are destroyed, so OnEnable must
        // create a new working mesh before the next rebuild.
        if (mf.sharedMesh != null)
        {
            Destroy(mf.sharedMesh);
        }
        if (mesh != null)
        {
            Destroy(mesh);
        }

        mf.mesh = null;
        mesh = null;
    }

    private void drawNewWireFrame()
    {
        // The previous wireframe is destroyed immediately before the new one is assigned, so only
        // one generated mesh is held at a time.
        if (mf.sharedMesh != null) {
            DestroyImmediate (mf.sharedMesh);
        }

        Mesh tmpMesh = null;
        tmpMesh = WireframeGenerator.Generate(mesh);
        mf.sharedMesh = tmpMesh;
    }
    
}
