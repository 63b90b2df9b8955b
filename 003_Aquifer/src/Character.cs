/*
 * Sets up a scene character and its runtime state. On Awake it can build a deck of nine character
 * cameras, links each animation preset back to itself, finds or adds a voice AudioSource, copies
 * the expression material per instance, and records the eye-look blendshape indices. It also maps
 * poser joints to marker components and builds FABRIK solvers for each IK group. Other code
 * registers per-chain target getters on the RuntimeIKGroup objects and calls QueueIKSolve. The
 * next LateUpdate then solves every registered chain, group by ascending solve group number,
 * keeping the end bone aligned to the target surface.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Aquifer.BelvoLio;
using System.Linq;
using Aquifer.Flow;
using Aquifer.Audio;
using Aquifer.BelvoLio.Poser;
using Cinemachine.Utility;
using RootMotion.FinalIK;
using System;
using System.Runtime.CompilerServices;

public class Character : FlowAsset
{
    [SerializeField]
    Transform m_Head;
    public Transform Head { get { return m_Head; } private set { m_Head = value; } }
    [SerializeField]
    Transform m_Neck;
    public Transform Neck { get { return m_Neck; } private set { m_Neck = value; } }
    [SerializeField]
    Transform m_Twist;
    public Transform Twist { get { return m_Twist; } private set { m_Twist = value; } }
    [SerializeField]
    SkinnedMeshRenderer m_Renderer;
    public SkinnedMeshRenderer Renderer { get { return m_Renderer; } private set { m_Renderer = value; } }
    [SerializeField]
    Transform m_CamTarget;
    public Transform CamTarget { get { return m_CamTarget; } private set { m_CamTarget = value; } }

    [Header("Animation")]
    [SerializeField]
    AnimationData m_DefaultAnim;
    public AnimationData DefaultAnim { get { return m_DefaultAnim;  } private set { m_DefaultAnim = value; } }
    [SerializeField]
    LookTrackData m_DefaultLookData;
    public LookTrackData DefaultLookData { get { return m_DefaultLookData; } private set { m_DefaultLookData = value; } }
    [SerializeField]
    AnimationClip m_DefaultExtraJointAnim;
    public AnimationClip DefaultExtraJointAnim { get { return m_DefaultExtraJointAnim; } private set { m_DefaultExtraJointAnim = value; } }
    public FaceTrack faceTrack;
    public ExpressionTrack expressionTrack;
    [SerializeField]
    [Tooltip("Multiply all blendshape values by this number.")]
    public float AllBlendshapeMultiplier = 1.0f;
    [SerializeField]
    [Tooltip("Used to force blendshapes to be a constant value.")]
    public List<ConstantBlendshapes> constantBlendshapes = new List<ConstantBlendshapes>();

    [Serializable]
    public class ConstantBlendshapes
    {
        public string blendshapeName;
        public float weight;
    }

    public List<FlowTrackData> faceTrackData = new List<FlowTrackData>();
    public List<FlowTrackData> bodyTrackData = new List<FlowTrackData>();
    public List<FlowTrackData> expressionTrackData = new List<FlowTrackData>();
    public List<FlowTrackData> emoteTrackData = new List<FlowTrackData>();
    public List<FlowTrackData> lookTrackData = new List<FlowTrackData>();

    public Aquifer.Flow.UI.BodyTrack bodyTrack;
    public bool useLookTrack;
    public Aquifer.Flow.UI.LookTrack lookTrack;

    [SerializeField]
    private List<AnimationData> m_AnimData;
    public List<AnimationData> AnimData { get { return m_AnimData; } private set { m_AnimData = value; } }

    [SerializeField]
    ExpressionData[] m_Expressions;
    public ExpressionData[] Expressions { get { return m_Expressions; } private set { m_Expressions = value; } }
    [SerializeField]
    List<EmphasisData> m_Emphasis;
    public List<EmphasisData> Emphasis { get { return m_Emphasis; } private set { m_Emphasis = value; }  }
    [SerializeField]
    int expressionMaterialIndex;
    /// <summary>
    /// Per-instance copy of the renderer material at expressionMaterialIndex, made in Awake; it
    /// stays null when that index is not below the material count, and OnDestroy destroys it.
    /// </summary>
    Material expressionMaterial;

    UnityEngine.Coroutine AnimatedExpressionCoroutine;

    [SerializeField]
    [System.Obsolete("Props system moved from the character level to the animation data level")]
    Prop[] m_Props;
    public Prop[] Props { get { return m_Props; } private set { m_Props = value; } }

    /// <summary>
    /// The one prop instance created by SetProp; RemoveProp destroys it before any new prop is
    /// attached, so at most one exists at a time.
    /// </summary>
    private GameObject m_currentProp;

    [Space]
    [SerializeField]
    bool m_HasLights;
    [SerializeField]
    private List<CameraPreset> m_CameraPresets;
    public bool isAutogenerateCamerasEnabled = false;
    public List<CameraData> m_CustomCamData;
    public bool HasLights { get { return m_HasLights; } private set { m_HasLights = value; } }
    public List<CameraPreset> CameraPresets { get { return m_CameraPresets; } private set { m_CameraPresets = value; } }
    public List<CameraData> CustomCamData { get { return m_CustomCamData; } private set { m_CustomCamData = value; } }
    [SerializeField]
    private List<BackgroundData> m_BackgroundPresets;
    public List<BackgroundData> BackgroundPresets { get { return m_BackgroundPresets; } private set { m_BackgroundPresets = value; } }

    [Space(10)]
    [Header("Lip Sync Configuration")]
    [SerializeField]
    List<ExaggerationProfile> m_ExaggerationProfiles;
    public List<ExaggerationProfile> ExaggerationProfiles { get { return m_ExaggerationProfiles; } private set { m_ExaggerationProfiles = value; } }

    [SerializeField]
    [Tooltip("Enable this to use phoneme blendshape face animation mode.")]
    public bool PhonemeBlenshapeAnimation = false;
    [SerializeField]
    public PhonemeProfile phonemeProfile;
    [SerializeField]
    [Tooltip("Enable this to use snappy face animation blending mode.")]
    public bool SnappyFaceAnimation = false;
    public SnappyProfile snappyProfile;
    [SerializeField]
    [Tooltip("Enable this to use stop animation blending mode on the face.")]
    public bool StopMotionFaceAnimation = false;
    public StopMotionProfile stopMotionProfile;

    public AudioSource voAudioSource;
    public string CharacterName;

    [Serializable]
    public class VoiceOption
    {
        public string VoiceDisplayName;
        [ResembleVoiceID]
        public string ResembleVoice;
    }

    /// <summary>
    /// A dropdown list of valid voices for a character.
    /// </summary>
    public List<VoiceOption> ValidCharacterVoices;

    [SerializeField]
    TextAsset m_SGConfig;
    public TextAsset SGConfig { get { return m_SGConfig; } private set { m_SGConfig = value; } }

    [Space(10)]
    [SerializeField]
    AvatarMask m_FaceMask;
    public AvatarMask FaceMask { get { return m_FaceMask; } private set { m_FaceMask = value; } }
    [SerializeField]
    AvatarMask m_BodyMask;
    public AvatarMask BodyMask { get { return m_BodyMask; } private set { m_BodyMask = value; } }

    public float HeadHeight { get; set; }
    public Transform HeadTopEnd { get; set; }
    public float HeadTopEndHeight { get; set; }

    /// <summary>
    /// Appends a procedural camera to ProcCamData; reading Count before Add makes
    /// characterPresetIndex equal the camera's zero-based position in that list, e.g. 2 when two
    /// cameras are already present.
    /// </summary>
    public void AddProcCam(CameraPresetMgr.ShotTypes shotType, CameraPresetMgr.ShotOptions shotOption)
    {
        ProcCameraData newCam = ScriptableObject.CreateInstance<ProcCameraData>();
        newCam.isProcedural = true;
        newCam.shotType = shotType;
        newCam.shotOption = shotOption;

        //Assigned after because shot type is an enum and it's easier to get back the actual value than to retype and make sure it matches on the enum
        newCam.name = newCam.text = ((shotType.ToString()[0].ToString() ?? "") + "," + (shotOption.ToString()[0].ToString() ?? ""));
        newCam.characterPresetIndex = ProcCamData.Count;
        newCam.character = this;
        newCam.entity = this;
        this.ProcCamData.Add(newCam);
    }


    /// <summary>
    /// Names the camera from the full enum names, so Medium and Left give "Medium, Left", and lets
    /// CameraMgr set its offsets from this character before it joins CamData. Awake replaces
    /// CamData with a new list, so cameras added before Awake runs are dropped.
    /// </summary>
    public void AddCamera(CharacterCameraData.ShotType shotType, CharacterCameraData.ShotOption shotOption)
    {
        CharacterCameraData newCam = ScriptableObject.CreateInstance<CharacterCameraData>();
        newCam.shotType = shotType;
        newCam.shotOption = shotOption;
        newCam.cameraName = shotType.ToString() + ", " + shotOption.ToString();
        newCam.entity = this;

        CameraMgr.SetCameraOffsets(newCam, this);

        CamData.Add(newCam);
    }

    /// <summary>
    /// Raised by QueueIKSolve and lowered at the start of LateUpdate, so any number of requests in
    /// one frame lead to a single solve.
    /// </summary>
    private bool shouldSolveIK = false;
    [HideInInspector]
    public List<string> ExcludedSharedAnimations;

    [Serializable]
    public class PoserLimbData
    {
        [EnumeratedString(Category = "SubposeParts")]
        public int Part;
        public float[] LegLengths;
        public float[] ArmLengths;
        public Transform[] LegTargets;
        public Transform[] ArmTargets;
    }

    [Space(10)]
    [Header("Quick Create Configuration")]

    [SerializeField]
    [Tooltip("Used by quick create, this is the track that will be created before the ai's chosen smart animation, in order for the character to move. This is usually relaxed/breathe/idle/neutral etc.")]
    public AnimationData defaultBodyAnimData;
    [SerializeField]
    [Tooltip("This is the default camera track that quick create will generate when the user clicks add to scene.")]
    public CameraData defaultCamData;

    /// <summary>
    /// Rebuilds PoserJointMap from the PoserJointMarker components on this object and its children,
    /// one entry per PoserJoint value that has a marker. Joints with no marker get no key, so
    /// callers must check for presence before indexing the map. When several markers share a joint,
    /// the first in the hash set's enumeration order wins and a warning is logged.
    /// </summary>
    public void ResolvePoserJoints()
    {
        PoserJointMap = new();
        var markers = GetComponentsInChildren<PoserJointMarker>().ToHashSet();
        foreach (PoserJoint joint in Enum.GetValues(typeof(PoserJoint)))
        {
            IEnumerable<PoserJointMarker> possibleMarkers = markers.Where(x => x.Joint == joint);
            int count = possibleMarkers.Count();
            if (count == 0)
            {
                continue;
            }
            if (count > 1)
            {
                Debug.LogWarning(string.Format("Multiple PoserJointMarkers found for {0} on {1}. Using the first one found.", joint, name));
            }
            var marker = possibleMarkers.First();
            PoserJointMap[joint] = marker;
            markers.Remove(marker);
        }
    }

    /// <summary>
    /// Creates both RuntimeIK and ikSolverGroups, which LateUpdate needs, building one
    /// RuntimeIKGroup per entry of IKGroups; the same IKGroup listed twice makes Dictionary.Add
    /// throw.
    /// </summary>
    public void CreateIKSovlers()
    {
        RuntimeIK = new();
        ikSolverGroups = new();
        foreach (var ik in IKGroups)
        {
            RuntimeIK.Add(ik, new RuntimeIKGroup(ik));
            // The SortedSet keeps each distinct SolveGroup number once, in ascending order; with
            // groups numbered 2, 0, 2 it holds 0 and 2, and LateUpdate solves all groups numbered
            // 0 before those numbered 2.
            ikSolverGroups.Add(ik.SolveGroup);
        }
    }

    public IKGroup[] IKGroups;
    SortedSet<int> ikSolverGroups;
    public Dictionary<IKGroup, RuntimeIKGroup> RuntimeIK { get; private set; }

    /// <summary>
    /// Runtime state for one IKGroup: a FABRIK solver per chain and, for the chains that should be
    /// solved, a function returning the target position and the surface up direction.
    /// </summary>
    public class RuntimeIKGroup
    {
        public IKGroup Group { get; private set; }
        public Dictionary<IKChain, IKSolver> IKSolvers;
        public Dictionary<IKChain, Func<(Vector3 position, Vector3 up)>> IKTargetPositionFunctions;
        /// <summary>
        /// Slerp factor LateUpdate uses to turn each chain's end bone toward the target
        /// orientation: 0 leaves the bone's rotation unchanged and 1 aligns it fully.
        /// </summary>
        public float RotationCompensation;
        public RuntimeIKGroup(IKGroup group)
        {
            Group = group;
            IKSolvers = new();
            foreach (var chain in Group.Chains)
            {
                List<IKSolver.Bone> bones = new();
                // Each transform of the chain becomes a bone in chain order; a RotationLimit on
                // that transform, if present, constrains the bone.
                foreach (var t in chain.Transforms)
                {
                    var bone = new IKSolver.Bone(t);
                    var limit = t.GetComponent<RotationLimit>();
                    if (limit != null)
                    {
                        bone.rotationLimit = limit;
                    }
                    bones.Add(bone);
                }
                IKSolverFABRIK solver = new IKSolverFABRIK()
                {
                    tolerance = 0,
                    bones = bones.ToArray(),
                    maxIterations = DevToolkitRuntime.GetIKDebugIterations(1)
                };
                // The chain's first transform is passed as the solver's root; the solver is only
                // stepped from LateUpdate.
                solver.Initiate(chain.Transforms[0]);
                IKSolvers.Add(chain, solver);
            }

            // Starts empty, so no chain of this group is solved until a target getter is
            // registered for it.
            IKTargetPositionFunctions = new();
        }
        public void SetGoalWeight(float weight)
        {
            foreach (var solver in IKSolvers)
            {
                solver.Value.SetIKPositionWeight(weight);
            }
        }

        /// <summary>
        /// Passing null removes the chain's getter, which makes LateUpdate skip that chain; any
        /// other getter replaces a previous one for the same chain.
        /// </summary>
        public void SetIKTargetPositionGetter(IKChain chain, Func<(Vector3 position, Vector3 up)> targetGetter)
        {
            if(targetGetter is null)
            {
                IKTargetPositionFunctions.Remove(chain);
                return;
            }
            IKTargetPositionFunctions[chain] = targetGetter;
        }
    }

    private void Awake()
    {
        // CamData starts as a new list on every Awake, so earlier contents are discarded before
        // the cameras below are added.
        this.CamData = new List<CameraData>();

        // When enabled, adds nine cameras: Medium, CloseUp and Wide, each framed Center, Left and
        // Right.
        if (isAutogenerateCamerasEnabled)
        {
            //Allow for the generation of a deck of cameras on a per-character basis, instead of shot data for the whole scene.
            AddCamera(CharacterCameraData.ShotType.Medium, CharacterCameraData.ShotOption.Center);
            AddCamera(CharacterCameraData.ShotType.Medium, CharacterCameraData.ShotOption.Left);
            AddCamera(CharacterCameraData.ShotType.Medium, CharacterCameraData.ShotOption.Right);
            
            AddCamera(CharacterCameraData.ShotType.CloseUp, CharacterCameraData.ShotOption.Center);
            AddCamera(CharacterCameraData.ShotType.CloseUp, CharacterCameraData.ShotOption.Left);
            AddCamera(CharacterCameraData.ShotType.CloseUp, CharacterCameraData.ShotOption.Right);

            AddCamera(CharacterCameraData.ShotType.Wide, CharacterCameraData.ShotOption.Center);
            AddCamera(CharacterCameraData.ShotType.Wide, CharacterCameraData.ShotOption.Left);
            AddCamera(CharacterCameraData.ShotType.Wide, CharacterCameraData.ShotOption.Right);
        }

        // Gives each animation preset a back-reference to this character and its index in
        // AnimData; a null slot is logged and skipped but still uses up its index, so later
        // entries keep indices equal to their list positions.
        for (int i = 0; i < AnimData.Count; i++)
        {
            if (AnimData[i] == null)
            {
                Debug.LogError(string.Format("Missing AnimData at index {0} on character {1}", i, name));
                continue;
            }
            AnimData[i].character = this;
            AnimData[i].characterPresetIndex = i;
        }

        // Uses an AudioSource already on this object for voice playback, adding one only when none
        // is found.
        voAudioSource = GetComponent<AudioSource>();
        if (voAudioSource == null)
        {
            voAudioSource = gameObject.AddComponent<AudioSource>();
        }

        CurBlendShapeOverrides = new List<string>();

        // Instantiate expression material if it exists so it does not modify the shared asset.
        if (Renderer.materials.Length > expressionMaterialIndex)
        {
            // A new Material is made from the entry at expressionMaterialIndex and the whole array
            // is assigned back, because changing the array returned by Renderer.materials does not
            // by itself change the renderer.
            Material[] mats = Renderer.materials;
            expressionMaterial = new Material(mats[expressionMaterialIndex]);
            mats[expressionMaterialIndex] = expressionMaterial;

            Renderer.materials = mats;
        }

        Mesh mesh = this.Renderer.sharedMesh;

        // Get shape indices for eyeLook* shapes.
        EyeBlendIndices = new List<int>();
        // Collects indices, in the shared mesh's blendshape order, of shapes whose lower-cased
        // names contain one of the eight eyeLook names; the test is a substring match, so a shape
        // named "Face_EyeLookUpLeft" is included too.
        if (mesh != null)
        {
            for (int i = 0; i < mesh.blendShapeCount; ++i)
            {
                var name = mesh.GetBlendShapeName(i).ToLower();
                if (name.Contains("eyeLookDownLeft".ToLower()) ||
                    name.Contains("eyeLookDownRight".ToLower()) ||
                    name.Contains("eyeLookInLeft".ToLower()) ||
                    name.Contains("eyeLookInRight".ToLower()) ||
                    name.Contains("eyeLookOutLeft".ToLower()) ||
                    name.Contains("eyeLookOutRight".ToLower()) ||
                    name.Contains("eyeLookUpLeft".ToLower()) ||
                    name.Contains("eyeLookUpRight".ToLower()))
                {
                    EyeBlendIndices.Add(i);
                }
            }
        }

        ResolvePoserJoints();
        CreateIKSovlers();

        if(constantBlendshapes != null && constantBlendshapes.Count > 0)
        {
            ConstantBlendshapeSetter setter = gameObject.AddComponent<ConstantBlendshapeSetter>();
            setter.targetRenderer = Renderer;
            setter.constantBlendshapes = constantBlendshapes;
        }
    }

    private void OnDestroy()
    {
        if (expressionMaterial)
        {
            Destroy(expressionMaterial);
        }
    }

    private void LateUpdate()
    {
        // Does nothing unless QueueIKSolve was called since the last solve; the flag is cleared
        // first, so each request yields at most one solve.
        if (!shouldSolveIK) return;
        shouldSolveIK = false;
        // The outer loop walks solve group numbers in ascending order; for each, every runtime
        // group with that number is processed, and within it each chain that has a non-null target
        // getter.
        foreach (var i in ikSolverGroups)
        {
            foreach (var kvp in RuntimeIK)
            {
                if (kvp.Key.SolveGroup != i)
                {
                    continue;
                }

                foreach (var chain in kvp.Value.IKSolvers)
                {
                    if (kvp.Value.IKTargetPositionFunctions.TryGetValue(chain.Key, out var targetGetter))
                    {
                        if (targetGetter is null)
                        {
                            continue;
                        }
                        // Pushes transform changes into the physics scene before the getter runs,
                        // so any physics query it makes sees this frame's poses.
                        Physics.SyncTransforms();
                        var (targetPosition, targetUp) = targetGetter();
                        int legLength = chain.Key.Transforms.Length;
                        // Direction from the second-to-last to the last transform, flattened onto
                        // the plane perpendicular to targetUp and normalized: with those bones at
                        // (0, 0.5, 0) and (0, 0.1, 0.2) and up (0, 1, 0), the difference (0, -0.4,
                        // 0.2) flattens to (0, 0, 0.2) and normalizes to (0, 0, 1). The chain
                        // needs at least two transforms.
                        var endReferenceDirection = chain.Key.Transforms[legLength - 1].position - chain.Key.Transforms[legLength - 2].position;
                        endReferenceDirection = endReferenceDirection.ProjectOntoPlane(targetUp);
                        endReferenceDirection.Normalize();
                        // Local rotation of the optional end reference override; its inverse is
                        // multiplied into the end bone's goal rotation, and with no override it
                        // has no effect.
                        var offsetQuaternion = chain.Key.EndReferencePositionOverride != null ? chain.Key.EndReferencePositionOverride.localRotation : Quaternion.identity;

                        // Where the end reference sits before the end bone is turned; compared
                        // after the turn below.
                        Vector3 endPositionBeforeIk = chain.Key.GetEndReference().position;
                        if (!DevToolkitRuntime.IsIkEndRotationDisabled())
                        {
                            // Turns the end bone part way, by RotationCompensation, toward a
                            // rotation facing endReferenceDirection with targetUp as up.
                            chain.Key.Transforms[legLength - 1].transform.rotation = Quaternion.Slerp(
                            chain.Key.Transforms[legLength - 1].transform.rotation,
                            Quaternion.Inverse(offsetQuaternion) * Quaternion.LookRotation(endReferenceDirection, targetUp),
                            kvp.Value.RotationCompensation);

                            // The turn moves the end reference point, so the target is shifted
                            // back by that amount to make the point land on the target after
                            // solving; if the turn lifts it by (0, 0.02, 0), the solver aims 0.02
                            // lower.
                            Vector3 endPositionDifference = chain.Key.GetEndReference().position - endPositionBeforeIk;
                            targetPosition -= endPositionDifference;
                        }

                        chain.Value.SetIKPosition(targetPosition);
                        
                        chain.Value.Update();
                        
                        if (!DevToolkitRuntime.IsIkEndRotationDisabled())
                        {
                            // The solve rewrites bone rotations, so the same partial turn is
                            // applied again to leave the end bone aligned with the target surface.
                            chain.Key.Transforms[legLength - 1].transform.rotation = Quaternion.Slerp(
                            chain.Key.Transforms[legLength - 1].transform.rotation,
                            Quaternion.Inverse(offsetQuaternion) * Quaternion.LookRotation(endReferenceDirection, targetUp),
                            kvp.Value.RotationCompensation);
                            
                            if (DevToolkitRuntime.ShowIKDebug())
                            {
                                int debugIndex = DevToolkitRuntime.GetIKDebugIndex();
                                Transform firstChild = chain.Key.Transforms[0].parent;
                                // A negative debug index draws for every chain; otherwise it draws
                                // only for the chain whose first transform is the child at that
                                // index of its own parent, e.g. index 1 selects the chain rooted
                                // at the parent's second child.
                                if (debugIndex < 0 || (debugIndex < firstChild.childCount && firstChild.GetChild(debugIndex) == chain.Key.Transforms[0]))
                                { 
                                    // Draws 0.05-unit lines at the adjusted target: yellow along
                                    // the flattened end direction, black along the up direction.
                                    Debug.DrawLine(targetPosition, targetPosition + endReferenceDirection * 0.05f, Color.yellow);
                                    Debug.DrawLine(targetPosition, targetPosition + targetUp * 0.05f, Color.black);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Once per frame, signals IK to solve 
    /// </summary>
    public void QueueIKSolve()
    {
        // Repeated calls before the next LateUpdate collapse into one solve.
        shouldSolveIK = true;
    }

    public override string GetName()
    {
        return CharacterName;
    }

    /// <summary>
    /// If there's something attached to this character we need to delete the prop.
    /// </summary>
    public void RemoveProp()
    {
        // Destroys only the instance that SetProp created, and clears the reference so a second
        // call does nothing.
        if (m_currentProp != null)
        {
            Destroy(m_currentProp);
            m_currentProp = null;
        }
    }

    /// <summary>
    /// If we have a good index find and attach the prop.
    /// </summary>
    /// <param name="propData"> The prop to attach. </param>
    public void SetProp(PropData propData, int attachmentIndex)
    {
        // cleanup any prior attachments.
        RemoveProp();
        
        // The previous prop is removed first, so passing null simply clears the character's prop.
        if (propData == null)
        {
            return;
        }

        // attachmentIndex must be a valid index into PropAttachments.
        var attachment = propData.PropAttachments[attachmentIndex];

        //find the attachment transform.
        Transform[] transforms = GetComponentsInChildren<Transform>();
        Transform attachmentTransform = null;

        // Picks the first transform whose name contains AttachTo as a substring, in the order
        // GetComponentsInChildren returns them, starting with this object; AttachTo "Hand" would
        // match "LeftHand" or "RightHand", whichever comes first.
        foreach (Transform trans in transforms)
        {
            if (trans.gameObject.name.Contains(attachment.AttachTo))
            {
                attachmentTransform = trans;
                break;
            }
        }

        // With no matching transform no prop is attached, and the earlier prop has already been
        // removed.
        if (attachmentTransform == null)
        {
            return;
        }

        // Add as new child.
        m_currentProp = Instantiate(propData.PropPrefab, attachmentTransform, false);
        // Instantiated without keeping world position, then placed by the attachment's local
        // offset relative to the found transform.
        m_currentProp.transform.localPosition = attachment.AttachOffset.position;
        m_currentProp.transform.localRotation = attachment.AttachOffset.rotation;
    }

    public void SetExpression(int value)
    {
        // With no expressions configured the call is ignored; otherwise value must be a valid
        // index into Expressions.
        if (Expressions == null || Expressions.Length == 0)
            return;

        var data = Expressions[value];

        SetExpression(data);
    }

    public void SetExpression(ExpressionData data)
    {
    }

    private bool animatedExpressionRunning = false;
    /// <summary>
    /// Coroutine that loops textures onto expressionMaterial at 24 frames per second until
    /// animatedExpressionRunning is set false; it needs expressionMaterial and at least one
    /// texture.
    /// </summary>
    private IEnumerator AnimateExpression(List<Texture2D> textures, bool setEmissionTexture)
    {
        float fps = 24.0f;
        int index = 0;
        animatedExpressionRunning = true;

        while (animatedExpressionRunning)
        {
            // The index advances before the first texture is set, so with three textures the
            // frames show 1, 2, 0, 1 and so on; with one texture it stays at 0.
            index++;
            if (index >= textures.Count)
            {
                index = 0;
            }
            expressionMaterial.SetTexture("_BaseMap", textures[index]);

            if (setEmissionTexture)
            {
                expressionMaterial.SetTexture("_EmissionMap", textures[index]);
            }

            // Waits 1/24 of a second, about 0.042 s, between frames.
            yield return new WaitForSeconds(1.0f / fps);
        }
        yield return null;
    }

    public List<int> EyeBlendIndices { get; set; }
    public bool CanSuppressEyeBlendshapes { get; set; }

    #region Blink collation

    [Space(10)]
    [Header("Blink Configuration")]
    [SerializeField]
    [Tooltip("Enable or disabled baked blinking.")]
    public bool BakedBlinkingEnabled = true;
    [SerializeField]
    [Tooltip("Zero out the eye squint and wide blendshapes when the current blink value is greater than this threshold. Defaults to 95, set to 0 to zero out squint and wide blendshapes for the entire duration of blinks. ")]
    public float blinkSquintWideThreshold = 95;
    [SerializeField]
    [Tooltip("Blink every X seconds")]
    public float BlinkRate = 2.5f;
    [SerializeField]
    [Tooltip("How long it takes for the character to do 1 full blink")]
    public float BlinkLength = 0.333f;
    [SerializeField]
    [Tooltip("Used for randomness in blinking, essentially sets the range of when to blink before or after the set blinkrate ")]
    public float BlinkRandomOffset = 0.5f;
    #endregion Blink Collation

    /// <summary>
    /// Linear search returning the first override whose object set equals objectSet, or null when
    /// none does.
    /// </summary>
    public BlackboardObjectSetOverride GetBlackBoardOverride(BlackboardOptions objectSet)
    {
        foreach (var overrideBoard in BlackBoardOverrides)
        {
            if (overrideBoard.blackboardObjectSet == objectSet)
            {
                return overrideBoard;
            }
        }
        return null;
    }
    public List<BlackboardObjectSetOverride> BlackBoardOverrides = new();

    //Poser config
    [NonSerialized]
    public PoserCharacterConfig PoserConfig;

    /// <summary>
    /// Filled by ResolvePoserJoints and holds keys only for joints that have a marker.
    /// </summary>
    public Dictionary<PoserJoint, PoserJointMarker> PoserJointMap;

    // Offset between eyes and neck to slowly fix the look direction over time
    public float EyeNeckLockBlendDuration = 0.25f;
    public Transform EyeLockReferencePoint;
    public Transform EyeLockNeckRotationOffset;
    public EyeLockBounds EyeLockBounds;

    /// <summary>
    /// Aquifer shared animations: This character and all aquifer animations.
    /// </summary>
    public bool UsesAquiferSharedAnimations;
    public List<SharedAnimationData> SharedAnimations;

    /// <summary>
    /// Maps a MusicFileType to its file extension with the leading dot; any value other than MP3
    /// and WAV gives an empty string.
    /// </summary>
    public static string GetMusicFileType(MusicFileType fileType)
    {
        switch (fileType)
        {
            case MusicFileType.MP3:
                return ".mp3";
            case MusicFileType.WAV:
                return ".wav";
            default:
                return "";
        }
    }

    public enum MusicFileType
    {
        MP3,
        WAV
    };

    [Serializable]
    public struct MusicData
    {
        public AudioClip clip;
        public MusicFileType fileType;
        public string text;
        public float volume;
    }

    /// <summary>
    /// Replaced with an empty list on each Awake.
    /// </summary>
    public List<string> CurBlendShapeOverrides { get; private set; }

    public List<PregeneratedSpeechData> PregeneratedSpeech;
}
