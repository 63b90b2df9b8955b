/*
 * Replaces the displayed character model and records the parts of it that other code drives.
 * FBXLoading removes the current model, then asks Addressables for locations under the file name.
 * A match is instantiated from Addressables under ModelParent. Otherwise the name is treated as a
 * user FBX in persistent data, parsed on a worker thread and built into a GameObject on the main
 * thread. Both paths end in SetNewModelInfo, which fills in the face renderer, blend-shape prefix
 * and bone transforms, preferring a Character component over name searches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

public class ModelLoader :  MonoBehaviour
{
    [SerializeField]
    private GameObject _modelParent;
    public GameObject ModelParent { get { return _modelParent; } protected set { _modelParent = value; } }

    [SerializeField]
    private GameObject _curModel;
    public GameObject CurModel { 
        get { return _curModel;} 
        protected set { _curModel = value;} 
    }
    /// <summary>
    /// Set at the start of FBXLoading, before any loading succeeds, so it holds the requested name
    /// even when loading fails. The worker thread and GetCurrentModelPath read it.
    /// </summary>
    public string CurModelFileName { get; protected set; }

    [SerializeField]
    protected GameObject m_Lights;
    public GameObject Lights { get { return m_Lights; } private set { m_Lights = value; } }
    
    public SkinnedMeshRenderer faceSkinnedMeshRenderer { get; protected set; }

    public string blendShapePrefix { get; protected set; }

    public Transform head { get; protected set; }
    public Transform neck { get; protected set; }
    public Transform twist { get; protected set; }
    public Transform hips { get; protected set; }

    public Character curCharacter { get; protected set; }

    [SerializeField]
    private Material defaultMat;

    /// <summary>
    /// Raised before the FBX worker thread starts and cleared by that thread; the coroutine polls
    /// it each frame to learn when parsing has finished.
    /// </summary>
    protected bool loadingNewModel = false;

    public IEnumerator FBXLoading(string fileName)
    {
        Debug.Log("FBXLoading: " + fileName);
        CurModelFileName = fileName;

        if (CurModel)
        {
            Debug.Log("CurModel: " + CurModel.name);
            // Addressables.ReleaseInstance returns false for objects it did not instantiate, such
            // as models built from a user FBX, so those are destroyed directly.
            if(!Addressables.ReleaseInstance(CurModel))
            {
                Debug.Log("Destroy(CurModel)");
                Destroy(CurModel);
            }
        }

        Debug.Log("locationHandler");
        var locationHandler = Addressables.LoadResourceLocationsAsync(fileName);

        Debug.Log("locationHandler.Status: " + locationHandler.Status.ToString());

        yield return locationHandler;

        Debug.Log("yield locationHandler.Status: " + locationHandler.Status.ToString());

        if (locationHandler.Status == AsyncOperationStatus.Succeeded)
        {
            // A lookup can succeed with zero locations. An empty result means the name is not an
            // Addressables key, and it is treated as a user file.
            if (locationHandler.Result.Count > 0)
            {
                //means its addressable
                Debug.Log("Model Address found, loading from Addressables");
                yield return LoadFBXFromAddressables(fileName);

            } else
            {
                Debug.Log("Model Address NOT found, loading from dataPath");
                //means were loading a user .fbx
                yield return LoadFBXFromFileSystem();
            }
        } else
        {
            // After a failed lookup nothing is loaded, and the previous model has already been
            // released above.
            Debug.Log("else locationHandler.Status: " + locationHandler.Status.ToString());
        }
    }


    /// <summary>
    /// Instantiates under ModelParent in local space. autoReleaseHandle frees the operation handle
    /// once it completes, while the instance lives until it is released. On failure CurModel is not
    /// reassigned.
    /// </summary>
    private IEnumerator LoadFBXFromAddressables(string fileName)
    {
        AsyncOperationHandle<GameObject> modelHandler = Addressables.InstantiateAsync(fileName,ModelParent.transform, false, autoReleaseHandle: true);
        yield return modelHandler;

        if (modelHandler.Status == AsyncOperationStatus.Succeeded)
        {
            CurModel = modelHandler.Result;
            SetNewModelInfo();
        } else
        {
            Debug.Log("Error Loading Model from Addressables Database");
        }

        yield return null;
    }

    /// <summary>
    /// Reading and processing the FBX happen on a worker thread while this coroutine waits. Only
    /// CreateUnityObj, which builds the GameObjects, runs afterwards on the main thread.
    /// </summary>
    private IEnumerator LoadFBXFromFileSystem()
    {
        loadingNewModel = true;
        // Convert the model and get model information
        new Thread(() =>
        {
            // The file name comes from CurModelFileName, which FBXLoading sets to its fileName.
            FbxFileUtils.PreviewModel.ProcessFbx(FbxFileUtils.FbxIO.ReadFbx(GetCurrentModelPath(CurModelFileName)));
            loadingNewModel = false;
        }).Start();

        yield return new WaitUntil(() => loadingNewModel == false);

        // Create the instance of the model and clear instances of the old ones
        CurModel = FbxFileUtils.PreviewModel.CreateUnityObj(CurModelFileName);

        Debug.Log("CurModelName: " + CurModel.name);


        var anim = CurModel.GetComponent<Animator>();

        // Update instance name, parent it, and show it
        CurModel.transform.parent = ModelParent.transform;

        // The base SetNewModelInfo does not read userModel; an override may.
        SetNewModelInfo(true);

        // Runs after the model info is set, and only for file-system models. It replaces the
        // material on every mesh and skinned mesh renderer with defaultMat.
        SetDefaultMaterials();

        yield return null;
    }

    /// <summary>
    /// The order of calls matters. curCharacter must be set before the renderer and bone lookups
    /// that prefer it, and the prefix and bone searches read faceSkinnedMeshRenderer.
    /// </summary>
    protected virtual void SetNewModelInfo(bool userModel = false)
    {
        CurModel.transform.localPosition = new Vector3(0f, 0f, 0f);
        CurModel.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);

        //store the character to pass off character management (hook points)
        curCharacter = CurModel.GetComponent<Character>();

        SetFaceSkinnedMeshRenderer();
        SetBlendShapePrefix();
        SetBoneTransforms();
    }


    /// <summary>
    /// A Character component with a renderer takes priority; otherwise ModelUtils picks the
    /// renderer by its blend shapes.
    /// </summary>
    private void SetFaceSkinnedMeshRenderer()
    {
        if(curCharacter && curCharacter.Renderer != null)
        {
            faceSkinnedMeshRenderer = curCharacter.Renderer;
        } else
        {
            faceSkinnedMeshRenderer = ModelUtils.GetBlendShapeRenderer(CurModel);
        }

        if (faceSkinnedMeshRenderer != null)
        {
            Debug.Log("Face SkinnedMeshRenderer Found");
        } else
        {
            Debug.Log("Failed to Locate Face SkinnedMeshRenderer");
            return;
        }
    }
    private void SetBlendShapePrefix()
    {
        //determine the blendshape prefix (aka "blendShapes.")

        blendShapePrefix = ModelUtils.GetBlendShapePrefix(faceSkinnedMeshRenderer);

        Debug.Log("BlendShapePrefix: " + blendShapePrefix);
    }

    /// <summary>
    /// With a Character component, head, neck and twist come from it, and hips keeps whatever it
    /// held before.
    /// </summary>
    private void SetBoneTransforms()
    {
        if(curCharacter)
        {
            head = curCharacter.Head;
            neck = curCharacter.Neck;
            twist = curCharacter.Twist;
        } else
        {
            //set the transforms
            head = ModelUtils.GetJointTransform(faceSkinnedMeshRenderer, "head");
            neck = ModelUtils.GetJointTransform(faceSkinnedMeshRenderer, "neck", true);
            twist = ModelUtils.GetJointTransform(neck, "twist", true);
            hips = ModelUtils.GetJointTransform(CurModel.transform, "hips", true);
            // A rig with no joint containing "hips" is searched again for "pelvis".
            if(hips == null)
            {
                hips = ModelUtils.GetJointTransform(CurModel.transform, "pelvis", true);
            }
        }
          
    }

    private void SetDefaultMaterials()
    {
        SkinnedMeshRenderer[] skinnedMeshRenderers = CurModel.GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (SkinnedMeshRenderer skinnedMeshRenderer in skinnedMeshRenderers)
        {
            skinnedMeshRenderer.material = defaultMat;
        }

        MeshRenderer[] renderers = CurModel.GetComponentsInChildren<MeshRenderer>();
        foreach (MeshRenderer renderer in renderers)
        {
            renderer.material = defaultMat;
        }
    }

    /// <summary>
    /// Resolves CurModelFileName under persistentDataPath/input/models. Returns an empty string
    /// when no model is loaded or the file does not exist.
    /// </summary>
    public string GetCurrentModelPath()
    {
            if (CurModel)
            {
            string modelDir = Application.persistentDataPath + "/input/models";

            string modelPath = FbxFileUtils.FileUtils.GetModelFilePath(CurModelFileName, modelDir);

            Debug.Log("Current Model Path Exits: " + File.Exists(modelPath));

            if (!File.Exists(modelPath))
            {
                return String.Empty;
            }

            return modelPath;
        }

        return String.Empty;
    }

    /// <summary>
    /// Does the same lookup for any name and does not require a loaded model; the FBX worker thread
    /// calls this form.
    /// </summary>
    public string GetCurrentModelPath(string modelName)
    {

        string modelDir = Application.persistentDataPath + "/input/models";

        string modelPath = FbxFileUtils.FileUtils.GetModelFilePath(modelName, modelDir);

        Debug.Log("Current Model Path Exits: " + File.Exists(modelPath));

        if (!File.Exists(modelPath))
        {
            return String.Empty;
        }

        return modelPath;
    }

    /// <summary>
    /// Builds the path from the first Animation component in the model to the face renderer. It
    /// needs a loaded model that has both an Animation component and a face renderer.
    /// </summary>
    public string GetFacePath()
    {
        return AquiferExtensionMethods.GetAnimationPath(CurModel.GetComponentInChildren<Animation>().transform, faceSkinnedMeshRenderer.transform);
    }

    public string GetJointPath(Transform joint)
    {
        return AquiferExtensionMethods.GetAnimationPath(CurModel.GetComponentInChildren<Animation>().transform, joint);
    }
}
