/*
 * Drives the scene's cameras and the preview image that shows them. It switches the preview
 * between a stage render texture and a movie render texture, builds and updates virtual camera
 * controllers keyed by opaque handles, and computes framing offsets for character shots. On mobile
 * it also runs an AR session whose origin is placed at the stage camera or the first virtual
 * camera, lets input move and scale that origin, records the AR camera's transform through a
 * TransformCapture created in Awake, and points an arrow at the tracked character while no tracked
 * part of it is in view. Webcam and video previews take over the preview for a while, and during
 * that time aspect-ratio changes are recorded but not shown. CleanupVirtualCameras must run before
 * AddVirtualCamera, since it is the only place that creates the controller dictionary.
 */
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.DataSerialization;
using Aquifer.Flow.UI;
using DALVEBEX.TransformCapture;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace Aquifer.Flow
{
    public class CameraMgr : Singleton<CameraMgr>
    {
        [SerializeField]
        public float smoothSpeed = .125f;

        [SerializeField]
        private int fpsDefault = 30;

        [SerializeField]
        private Camera stageCamera;
        [SerializeField]
        private Cinemachine.CinemachineVirtualCamera defaultVirtualCamera;
        [SerializeField]
        private RenderTexture stageRenderTexture;
        [SerializeField]
        private Button stageButton;

        [SerializeField]
        public Camera movieCamera;
        [SerializeField]
        private RenderTexture movieRenderTexture;
        [SerializeField]
        private Button movieButton;

        /// <summary>
        /// The shared preview surface: SetStageView and SetMovieView swap its texture directly, and
        /// SetDisplayTexture writes it whenever aspect, webcam or video previews change.
        /// </summary>
        [SerializeField]
        private RawImage previewImage;


        [Header("AR Recording")]
        [SerializeField]
        private ARSession arSession;
        [SerializeField]
        private ARSessionOrigin worldAROrigin;
        [SerializeField]
        private Vector2 arrowOffsetFactor;
        [SerializeField]
        private float arrowScreenBuffer;
        [SerializeField]
        public CharacterTracksController characterTracksController;
        [SerializeField]
        private Transform arCameraCharacterArrow;
        /// <summary>
        /// Origin pose captured in SetupARView and restored by ResetAROriginToStage; it holds its
        /// default value until SetupARView has run.
        /// </summary>
        private Pose initialCameraPose;


        /// <summary>
        /// Replaced in Awake on mobile by the AR origin's camera; on other platforms the serialized
        /// value is kept.
        /// </summary>
        [SerializeField]
        private Camera targetARCam;
        /// <summary>
        /// moveFactor and rotFactor scale the per-step translation and yaw in ARFixedMoveInput, and
        /// scaleFactor multiplies the size it receives.
        /// </summary>
        [SerializeField]
        private float moveFactor = 5f;
        [SerializeField]
        private float rotFactor = 10f;
        public float scaleFactor = 5f;

        public List<FlowAsset> CameraAssets { get; set; }

        public CameraAspectConfig.CameraAspectData MovieAspect => currentAspect;
        public Camera MovieCamera => movieCamera;

        /// <summary>
        /// Created only on mobile in Awake. TakeSnapshot, IsRecording, GetCurrentRecording and the
        /// ARRecord methods use it without a null check, while Update checks it first.
        /// </summary>
        private TransformCapture transformCapture;

        /// <summary>
        /// Field of view that PlaceStageCamera uses when a locator's scale.x is 1 or less; larger
        /// values are used as the field of view itself.
        /// </summary>
        public const float DEFAULT_FOV = 21f;

        [SerializeField]
        private GameObject frameObj;

        /// <summary>
        /// Static, so one value is shared by every instance. SetupARView sets it and
        /// TransitionToFlow clears it, and it gates the arrow logic in Update and FixedUpdate.
        /// </summary>
        public static bool arModeActive;

        private ARRaycastManager worldAROriginRaycastManager;
        private ARCameraManager worldAROriginCamManager;

        /// <summary>
        /// Fetched from the origin's ARPlaneManager on the first ToggleXRPlaneDetection call. If
        /// that manager has no subsystem yet it stays null, and the lookup is repeated on the next
        /// call.
        /// </summary>
        private XRPlaneSubsystem xRPlaneSubsystem;
        public XRPlaneSubsystem XRPlaneSubsystem { get => xRPlaneSubsystem; }

        public TrackingMode CurrentArTrackingMode
        {
            get => arSession.currentTrackingMode;
        }

        /// <summary>
        /// Gains seven entries per character added, six extreme bones plus the Animator root;
        /// Update tests them against the AR camera's frustum.
        /// </summary>
        List<Transform> trackableList = new List<Transform>();

        /// <summary>
        /// The webcam texture that is waiting to be shown or is being shown. Setting it to null
        /// ends the wait in ShowWebCamTextureImpl and lets SetAspectRatio drive the display again.
        /// </summary>
        private WebCamTexture currentWebCamTexture;
        private Coroutine webCamShowRoutine;

        /// <summary>
        /// True while the timeline plays or while ForceShowCamera's preview is up;
        /// CleanupVirtualCameras clears the forced flag.
        /// </summary>
        public bool ShouldShowCameraShakes
        {
            get => Singleton<AquiferTimelineController>.Instance.IsPlaying || isForcedPreviewCamera;
        }

        public override void Awake()
        {
            base.Awake();
            CameraAssets = new List<FlowAsset>();
            // The AR origin and its camera are read only on mobile. A missing reference there is
            // caught and logged so the aspect picker below is still configured, but in that case
            // transformCapture stays null.
            try
            {
                if (Application.isMobilePlatform)
                {
                    targetARCam = worldAROrigin.camera;
                    worldAROriginCamManager = worldAROrigin.camera.GetComponent<ARCameraManager>();
                    transformCapture = new TransformCapture(fpsDefault, targetARCam.transform);
                }
            }
            catch (NullReferenceException)
            {
                Debug.Log("targetARCam is null");
            }
            // Runs on every platform, after the mobile block.
            aspectPicker.SetConfig(aspectConfig);
        }

        [SerializeField]
        private AspectPickerDisplay aspectPicker;
        [SerializeField]
        private RawImage desktopPreview;
        [SerializeField]
        private AspectRatioFitter desktopPreviewFitter;
        [SerializeField]
        private AspectRatioFitter mobilePreviewFitter;
        [SerializeField]
        private CameraAspectConfig aspectConfig;

        private CameraAspectConfig.CameraAspectData currentAspect;

        void Start()
        {
            // The arrow starts hidden; SetupARView shows it, and Update then toggles it every
            // frame.
            arCameraCharacterArrow.gameObject.SetActive(false);
            stageButton.onClick.AddListener(SetStageView);
            movieButton.onClick.AddListener(SetMovieView);

            aspectPicker?.onValueChanged.AddListener(SelectedAspectRatio);
            // Starts in movie view, which disables the stage camera.
            SetMovieView();
        }

        /// <summary>
        /// Runs each physics step: while AR mode is on and the arrow is shown, keeps the arrow at a
        /// fixed offset from the AR camera using arrowOffsetFactor.
        /// </summary>
        private void FixedUpdate()
        {
            if (arModeActive && arCameraCharacterArrow.gameObject.activeSelf)
            {
                arCameraCharacterArrow.transform.position = targetARCam.transform.position + (targetARCam.transform.forward * arrowOffsetFactor.x + targetARCam.transform.up * arrowOffsetFactor.y);
            }
        }

        private void Update()
        {
            // For each tracked transform that has an Animator, every child Renderer's bounds are
            // tested against the AR camera frustum. If any renderer is inside, the character is on
            // screen and the arrow is hidden; otherwise the arrow is shown and turned toward the
            // tracked character. The Animator root added by AddTrackableTransforms qualifies, and
            // its Renderers cover the whole character.
            if (arModeActive)
            {
                bool hideUI = false;
                foreach (var t in trackableList)
                {
                    bool animFlag = false;

                    // A NullReferenceException from one entry counts as having no Animator, so the
                    // loop goes on with the remaining entries.
                    try
                    {
                        animFlag = t.TryGetComponent<Animator>(out _);
                    }
                    catch (NullReferenceException)
                    {
                        animFlag = false;
                    }

                    if (animFlag)
                    {
                        var charRenderers = t.GetComponentsInChildren<Renderer>();
                        foreach (var cr in charRenderers)
                        {
                            if (GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(targetARCam), cr.bounds))
                            {
                                hideUI = true;
                                // Leaves only the renderer loop; the outer loop keeps scanning the
                                // other transforms, but hideUI can no longer return to false.
                                break;
                            }
                        }
                    }
                }

                arCameraCharacterArrow.gameObject.SetActive(!hideUI);
                if (!hideUI)
                {
                    arCameraCharacterArrow.LookAt(characterTracksController.TrackCharacter.transform);
                }

            }
            // Advances the capture every frame when it exists, which is on mobile after Awake has
            // completed without an error.
            if (transformCapture != null)
            {
                transformCapture.OnUpdate();
            }
        }

        /// <summary>
        /// Takes the character's first Animator found in its children and, among all transforms
        /// under it, picks the one furthest along each local axis in both directions, measured in
        /// the Animator's local space. Maxima start at 0 and minima at positive infinity: with x
        /// values of -2, 1 and 3, maxX ends at 3 and minX at -2, and if no x is above 0, index 0
        /// (the Animator root itself) stays the max pick. One bone can be the pick for several
        /// axes, so entries can repeat.
        /// </summary>
        public void AddTrackableTransforms(Character character)
        {
            var targ = character.transform.GetComponentInChildren<Animator>().transform;
            var tranList = targ.GetComponentsInChildren<Transform>();

            float maxX = 0;
            float maxY = 0;
            float maxZ = 0;
            float minX = float.PositiveInfinity;
            float minY = float.PositiveInfinity;
            float minZ = float.PositiveInfinity;
            int maxXIndx = 0;
            int maxYIndx = 0;
            int maxZIndx = 0;
            int minXIndx = 0;
            int minYIndx = 0;
            int minZIndx = 0;

            for (int i = 0; i < tranList.Length; i++)
            {
                Vector3 localPos = targ.InverseTransformPoint(tranList[i].position);
                if (localPos.x > maxX)
                {
                    maxX = localPos.x;
                    maxXIndx = i;
                }
                if (localPos.x < minX)
                {
                    minX = localPos.x;
                    minXIndx = i;
                }

                if (localPos.y > maxY)
                {
                    maxY = localPos.y;
                    maxYIndx = i;
                }
                if (localPos.y < minY)
                {
                    minY = localPos.y;
                    minYIndx = i;
                }

                if (localPos.z > maxZ)
                {
                    maxZ = localPos.z;
                    maxZIndx = i;
                }
                if (localPos.z < minZ)
                {
                    minZ = localPos.z;
                    minZIndx = i;
                }
            }

            // An empty list is replaced with a fresh one; otherwise the new entries are appended,
            // so several characters stay tracked until RemoveTrackableTransforms clears them all.
            if (trackableList.Count == 0)
            {
                trackableList = new List<Transform>
                {
                        tranList[maxXIndx],
                        tranList[minXIndx],
                        tranList[maxYIndx],
                        tranList[minYIndx],
                        tranList[maxZIndx],
                        tranList[minZIndx],
                        targ
                };
            }
            else
            {
                trackableList.Add(tranList[maxXIndx]);
                trackableList.Add(tranList[minXIndx]);
                trackableList.Add(tranList[maxYIndx]);
                trackableList.Add(tranList[minYIndx]);
                trackableList.Add(tranList[maxZIndx]);
                trackableList.Add(tranList[minZIndx]);
                trackableList.Add(targ);
            }
        }

        public void RemoveTrackableTransforms()
        {
            trackableList.Clear();
        }

        /// <summary>
        /// SetStageView and SetMovieView are wired to the two buttons in Start. Only the stage
        /// camera is toggled; the movie camera is left as it is.
        /// </summary>
        public void SetStageView()
        {
            previewImage.texture = stageRenderTexture;
            stageCamera.enabled = true;
        }

        public void SetMovieView()
        {
            previewImage.texture = movieRenderTexture;
            stageCamera.enabled = false;
        }

        /// <summary>
        /// Maps a picker index to its entry name and goes through SetAspectRatio, so an index
        /// outside the list throws before any state changes.
        /// </summary>
        public void SelectedAspectRatio(int index)
        {
            SetAspectRatio(aspectPicker.AspectConfig.AspectRatioData[index].Name);
        }

        /// <summary>
        /// Moves both the stage camera and the default virtual camera to the locator. scale.x also
        /// sets the field of view: a scale of 1 gives 21 degrees, and a scale of 40 gives 40. On
        /// mobile the AR origin follows with its roll set to zero, so the AR view stays level.
        /// </summary>
        public void PlaceStageCamera(FlowLocator locator)
        {
            stageCamera.transform.position = locator.position;
            stageCamera.transform.rotation = locator.rotation;
            defaultVirtualCamera.transform.position = locator.position;
            defaultVirtualCamera.transform.rotation = locator.rotation;
            defaultVirtualCamera.m_Lens.FieldOfView = locator.scale.x <= 1 ? DEFAULT_FOV : locator.scale.x;
            if (Application.isMobilePlatform)
            {
                worldAROrigin.transform.position = stageCamera.transform.position;
                worldAROrigin.transform.rotation = stageCamera.transform.rotation;
                worldAROrigin.transform.eulerAngles = new Vector3(worldAROrigin.transform.eulerAngles.x, worldAROrigin.transform.eulerAngles.y, 0);
            }
        }

        /// <summary>
        /// Each controller gets Cleanup before its GameObject is destroyed, and null entries are
        /// skipped. A new empty dictionary replaces the old one, so every existing handle stops
        /// resolving and UpdateVirtualCamera ignores it.
        /// </summary>
        public void CleanupVirtualCameras()
        {
            isForcedPreviewCamera = false;
            if (cameraControllers != null)
            {
                var controllers = cameraControllers.Values.ToList();
                for (int i = 0; i < controllers.Count; i++)
                {
                    if (controllers[i] == null) continue;
                    controllers[i].Cleanup();
                    Destroy(controllers[i].gameObject);
                }
            }

            cameraControllers = new Dictionary<VirtualCameraHandle, VirtualCameraController>();
        }

        /// <summary>
        /// Empty marker class: its reference identity is the dictionary key, so each
        /// AddVirtualCamera call returns a distinct handle.
        /// </summary>
        public class VirtualCameraHandle
        {

        }

        /// <summary>
        /// Creates a child GameObject named after the data, adds the controller type that matches
        /// the concrete CameraData subclass, initializes it, and can pin its priority. For any
        /// other data type the controller stays null, so Initialize throws after the GameObject has
        /// already been created.
        /// </summary>
        public VirtualCameraHandle AddVirtualCamera(CameraData cameraData, float trackObjLen, int? forcePriority = null)
        {
            GameObject vCam = new GameObject("vCam " + cameraData.name);
            vCam.transform.SetParent(this.transform);

            VirtualCameraController controller = null;
            if (cameraData is CharacterCameraData)
            {
                controller = vCam.AddComponent<CharacterCameraController>();
            }
            else if (cameraData is StaticCameraData)
            {
                controller = vCam.AddComponent<StaticCameraController>();
            }
            else if (cameraData is DollyTrackCameraData)
            {
                controller = vCam.AddComponent<DollyCameraController>();
            }
            else if (cameraData is FPSCameraData)
            {
                controller = vCam.AddComponent<FPSCameraController>();
            }
            controller.Initialize(cameraData, trackObjLen);

            if (forcePriority != null)
            {
                controller.SetForcedPriority(forcePriority.Value);
            }

            VirtualCameraHandle handle = new VirtualCameraHandle();
            cameraControllers.Add(handle, controller);

            return handle;
        }

        /// <summary>
        /// An unknown or stale handle is ignored without any message.
        /// </summary>
        public void UpdateVirtualCamera(VirtualCameraHandle handle, float clipTime)
        {
            if (cameraControllers.TryGetValue(handle, out VirtualCameraController controller))
            {
                controller.UpdateCamera(clipTime);
            }
        }

        private Dictionary<VirtualCameraHandle, VirtualCameraController> cameraControllers;

        private bool isForcedPreviewCamera;

        /// <summary>
        /// Clears all existing virtual cameras, then shows the given data at forced priority 200
        /// and evaluates it once at clipTime. The forced flag keeps ShouldShowCameraShakes true
        /// even while the timeline is stopped.
        /// </summary>
        public void ForceShowCamera(CameraData cameraData, float trackObjLen = 1f, float clipTime = 1f)
        {
            CleanupVirtualCameras();
            isForcedPreviewCamera = true;
            var handle = AddVirtualCamera(cameraData, trackObjLen, forcePriority: 200);
            UpdateVirtualCamera(handle, clipTime);
        }

        /// <summary>
        /// Writes framing offsets into the preset from the character's Renderer bounds.
        /// shoulderDist is the height from the character's pivot to the top of those bounds: bounds
        /// centered at y 1 with height 2 over a pivot at y 0 give 2. In that case Wide gives a
        /// follow offset of (0,0,8), and Medium gives (0,0,3) with headOffsetY = 0 + 1.5 - 1 = 0.5.
        /// </summary>
        public static void SetCameraOffsets(CharacterCameraData camPreset, Character character)
        {

            Bounds trackObjBounds = character.Renderer.GetComponent<Renderer>().bounds;

            var charScale = trackObjBounds.size.y;
            var charWidth = trackObjBounds.size.x;
            var shoulderDist = (trackObjBounds.center.y + trackObjBounds.size.y / 2) - character.transform.position.y;

            var xAmount = 1f; //1 width of object
            Vector3 followOffsetPos = Vector3.zero;
            float headOffsetY = 0f;
            bool followEnable = false;

            //PRESETS:
            switch (camPreset.shotType)  {
                case CharacterCameraData.ShotType.CloseUp:
                    followOffsetPos = new Vector3(0f, 0f, 3.5f) * charScale;
                    // A close-up scales by the full height and keeps the sideways aim small: a
                    // width of 0.6 gives xAmount 0.05.
                    xAmount = .03f / charWidth;
                    headOffsetY = 0;
                    followEnable = true;
                    break;
                case CharacterCameraData.ShotType.Medium:
                    followOffsetPos = new Vector3(0f, 0f, 1.5f) * shoulderDist;
                    xAmount = 0.4f;
                    headOffsetY = character.transform.position.y + shoulderDist * 0.75f - trackObjBounds.center.y;
                    followEnable = true;
                    break;
                // Wide leaves followEnable false, so only close-up and medium shots follow the
                // character; a shot type not listed keeps every default.
                case CharacterCameraData.ShotType.Wide:
                    followOffsetPos = new Vector3(0f, 0f, 4f) * shoulderDist;
                    xAmount = 1;
                    headOffsetY = 0;
                    break;
            }

            var aimOffsetPos = Vector3.zero;
            // Left and Right move the aim by 0.75 × xAmount × shoulderDist to one side and shift
            // the follow offset 0.3 to the other side; Center leaves the aim at zero.
            switch (camPreset.shotOption) {
                case CharacterCameraData.ShotOption.Left:
                    aimOffsetPos = new Vector3(-0.75f, 0, 0) * xAmount * shoulderDist;
                    followOffsetPos += new Vector3(0.3f, 0, 0);
                    break;
                case CharacterCameraData.ShotOption.Center:
                    aimOffsetPos = new Vector3(0f, 0f, 0f) * xAmount * shoulderDist;
                    break;
                case CharacterCameraData.ShotOption.Right:
                    aimOffsetPos = new Vector3(0.75f, 0, 0) * xAmount * shoulderDist;
                    followOffsetPos += new Vector3(-0.3f, 0, 0);
                    break;
            }

            camPreset.followOffset = followOffsetPos;
            camPreset.headOffset = new Vector3(0, headOffsetY, 0);
            camPreset.aimOffset = aimOffsetPos;
            camPreset.isFollowEnabled = followEnable;
        }

        /// <summary>
        /// Translates the origin in its own space, using worldPosition for the x and z axes and
        /// worldRotation.y for vertical motion, then yaws by worldRotation.x and zeroes the roll.
        /// Both steps are scaled by fixedDeltaTime. Size does not accumulate: each call sets the
        /// scale to size × scaleFactor, so 0.2 × 5 gives 1.
        /// </summary>
        public void ARFixedMoveInput(Vector2 worldPosition, Vector2 worldRotation, float size)
        {
            worldAROrigin.transform.Translate(new Vector3(worldPosition.x, worldRotation.y,
                worldPosition.y) * moveFactor * Time.fixedDeltaTime);
            worldAROrigin.transform.Rotate(0, worldRotation.x * rotFactor * Time.fixedDeltaTime, 0);
            worldAROrigin.transform.eulerAngles = new Vector3(worldAROrigin.transform.eulerAngles.x, 
                worldAROrigin.transform.eulerAngles.y, 0);

            size *= scaleFactor;
            worldAROrigin.transform.localScale = Vector3.one * size;
        }

        public float GetAROriginScale()
        {
            return worldAROrigin.transform.localScale.x;
        }

        public Vector3 GetARPosition()
        {
            return targetARCam.transform.position;
        }

        public Vector3 GetARRotation()
        {
            return targetARCam.transform.rotation.eulerAngles;
        }

        /// <summary>
        /// This and the recording calls below forward to the TransformCapture, which Awake creates
        /// only on mobile.
        /// </summary>
        public void TakeSnapshot()
        {
            transformCapture.TakeSnapshot(targetARCam.transform);
        }

        public bool IsRecording()
        {
            return transformCapture.IsRecording;
        }

        public CaptureContainer GetCurrentRecording()
        {
            return transformCapture.currentCaptureContainer;
        }

        public void ARRecordStart(float fps = 25)
        {
            transformCapture.StartRecording(fps, null);
        }

        public CaptureContainer ARRecordStop()
        {
            // The container reference is taken before stopping, so the caller gets the recording
            // that was just active.
            var cap = transformCapture.currentCaptureContainer;
            transformCapture.StopRecording();
            return cap;
        }

        /// <summary>
        /// Restores the origin pose saved by the most recent SetupARView.
        /// </summary>
        public void ResetAROriginToStage()
        {
            worldAROrigin.transform.position = initialCameraPose.position;
            worldAROrigin.transform.rotation = initialCameraPose.rotation;
        }
        /// <summary>
        /// Re-enables pose driving, zeroes the AR camera's local position under the origin and
        /// copies the movie camera's rotation, then resets the AR session and requests the
        /// world-facing camera.
        /// </summary>
        public void ResetARRecordCamera()
        {
            var arPoseDriver = worldAROrigin.camera.GetComponent<ARPoseDriver>();
            arPoseDriver.enabled = true;
            arPoseDriver.transform.localPosition = Vector3.zero;
            arPoseDriver.transform.rotation = movieCamera.transform.rotation;
            arSession.Reset();
            arPoseDriver.GetComponent<ARCameraManager>().requestedFacingDirection = CameraFacingDirection.World;
        }

        /// <summary>
        /// Turns on AR mode and places the origin at the first virtual camera's pose, or at the
        /// world origin when there is none; that pose is saved for ResetAROriginToStage. The AR
        /// camera then takes the movie camera's field of view and render texture, and the movie
        /// camera is switched off so the preview shows the AR feed.
        /// </summary>
        internal void SetupARView()
        {
            arCameraCharacterArrow.gameObject.SetActive(true);
            arModeActive = true;
            arSession.gameObject.SetActive(true);
            worldAROrigin.gameObject.SetActive(true);
            worldAROrigin.transform.position = cameraControllers.FirstOrDefault().Value?.transform.position ?? Vector3.zero;
            worldAROrigin.transform.rotation = cameraControllers.FirstOrDefault().Value?.transform.rotation ?? Quaternion.identity;

            targetARCam.transform.position = new Vector3(0, 0, 0);
            targetARCam.transform.rotation = new Quaternion(0, 0, 0, 0);

            initialCameraPose.position = worldAROrigin.transform.position;
            initialCameraPose.rotation = worldAROrigin.transform.rotation;


            ResetARRecordCamera();

            targetARCam.fieldOfView = movieCamera.fieldOfView;
            movieCamera.targetTexture = null;
            targetARCam.targetTexture = movieRenderTexture;
            movieCamera.gameObject.SetActive(false);


            frameObj.SetActive(true);
        }

        /// <summary>
        /// Reverses SetupARView: requests the user-facing camera, returns the render texture to the
        /// movie camera, turns off the AR objects, hides the frame and clears AR mode.
        /// </summary>
        public void TransitionToFlow()
        {
            worldAROriginCamManager.requestedFacingDirection = CameraFacingDirection.User;

            movieCamera.targetTexture = movieRenderTexture;
            targetARCam.targetTexture = null;

            worldAROrigin.gameObject.SetActive(false);
            arSession.gameObject.SetActive(false);
            movieCamera.gameObject.SetActive(true);
            frameObj.SetActive(false);

            arModeActive = false;
            arCameraCharacterArrow.gameObject.SetActive(false);
        }

        public void ShowWebCamTexture(WebCamTexture tex)
        {
            currentWebCamTexture = tex;
            // Any earlier wait is stopped, so only the most recent texture gets shown.
            if (webCamShowRoutine != null)
            {
                StopCoroutine(webCamShowRoutine);
            }
            webCamShowRoutine = StartCoroutine(ShowWebCamTextureImpl());
        }

        /// <summary>
        /// Waits for a frame in which the webcam reports an update, and stops if the texture is
        /// released in the meantime. WaitUntil then requires another updated frame before the
        /// texture is shown and the movie camera is hidden.
        /// </summary>
        private IEnumerator ShowWebCamTextureImpl()
        {
            while (currentWebCamTexture != null && !currentWebCamTexture.didUpdateThisFrame)
            {
                yield return null;
            }
            if (currentWebCamTexture == null)
            {
                yield break;
            }
            yield return new WaitUntil(() =>
            {
                return currentWebCamTexture.didUpdateThisFrame;
            });
            SetDisplayTexture(currentWebCamTexture);
            movieCamera.gameObject.SetActive(false);
        }

        /// <summary>
        /// Puts the current aspect's render texture back on the preview and the movie camera.
        /// </summary>
        public void ReleaseWebCamTexture()
        {
            currentWebCamTexture = null;
            SetDisplayTexture(currentAspect.RenderTexture);
            movieCamera.gameObject.SetActive(true);
        }

        private VideoPlayer currentVideoPreview;

        /// <summary>
        /// The video renders into movieRenderTexture while the movie camera is detached and
        /// inactive; the preview texture is not changed here.
        /// </summary>
        public void ShowVideoPlayer(VideoPlayer video)
        {
            currentVideoPreview = video;
            currentVideoPreview.targetTexture = movieRenderTexture;
            movieCamera.targetTexture = null;
            movieCamera.gameObject.SetActive(false);
        }

        public void ReleaseVideoPlayer()
        {
            currentVideoPreview = null;
            SetDisplayTexture(currentAspect.RenderTexture);
            movieCamera.gameObject.SetActive(true);
        }

        /// <summary>
        /// Looks for the entry whose name matches exactly; an unknown name falls back to the first
        /// configured entry and logs an error. The name as passed is stored in the loaded save
        /// data.
        /// </summary>
        public void SetAspectRatio(string name)
        {
            Debug.LogFormat("Setting Aspect Ratio {0}", name);
            CameraAspectConfig.CameraAspectData active = null;
            foreach (var data in aspectConfig.AspectRatioData)
            {
                if (string.Equals(data.Name, name))
                {
                    active = data;
                    break;
                }
            }

            if (active == null)
            {
                active = aspectConfig.AspectRatioData.FirstOrDefault();
                Debug.LogErrorFormat("Could not find aspect ratio with name {0}, defaulting to the first aspect ratio configured ({1})", 
                    name,
                    active.Name);
            }

            currentAspect = active;

            SaveLoad.LoadedData.cameraAspect = name;

            // While a webcam or video preview is active, the aspect is only recorded; the matching
            // Release call later applies its render texture.
            if (currentVideoPreview != null || currentWebCamTexture != null)
            {
                return;
            }

            SetDisplayTexture(currentAspect.RenderTexture);
            aspectPicker.SetColorOnLoad(active.Name);
        }

        /// <summary>
        /// A RenderTexture becomes the movie camera's target, and any other texture, such as a
        /// webcam feed, detaches the camera. Both fitters take width over height, so 1920×1080
        /// gives about 1.78. Null checks let any of these fields be left unassigned.
        /// </summary>
        private void SetDisplayTexture(Texture texture)
        {
            if (movieCamera != null)
            {
                var rttex = texture as RenderTexture;
                if (rttex != null)
                {
                    movieCamera.targetTexture = rttex;
                }
                else
                { 
                    movieCamera.targetTexture = null;
                }
            }
            if (desktopPreviewFitter != null)
            {
                desktopPreviewFitter.aspectRatio = (float)texture.width / texture.height;
            }
            if (desktopPreview != null)
            {
                desktopPreview.texture = texture;
            }
            if (mobilePreviewFitter != null)
            {
                mobilePreviewFitter.aspectRatio = (float)texture.width / texture.height;
            }
            if (previewImage != null)
            {
                previewImage.texture = texture;
            }
        }

        /// <summary>
        /// Activating stops face tracking, resets the AR camera, turns on plane detection and draws
        /// the AR camera straight to the screen at depth 2, so it renders after cameras of lower
        /// depth. Deactivating stops plane detection and drops the depth to 0. The AR camera is
        /// returned in both cases.
        /// </summary>
        public Camera ToggleARCamToDisplay(bool activate)
        {
            if (activate)
            {
                arSession.gameObject.SetActive(true);
                worldAROrigin.gameObject.SetActive(true);
                
                targetARCam.fieldOfView = movieCamera.fieldOfView;

                if (worldAROrigin.GetComponent<ARFaceManager>().subsystem != null)
                {
                    worldAROrigin.GetComponent<ARFaceManager>().subsystem.Stop();
                }

                worldAROrigin.GetComponent<ARFaceManager>().enabled = false;
                ResetARRecordCamera();
                ToggleXRPlaneDetection(true);
                targetARCam.targetTexture = null;
                targetARCam.depth = 2;
                
            }
            else
            {
                ToggleXRPlaneDetection(false);
                arSession.gameObject.SetActive(false);
                worldAROrigin.gameObject.SetActive(false);
                targetARCam.depth = 0;
            }
            return targetARCam;
        }

        public Character GetCurrentCharacter()
        {
            return characterTracksController.TrackCharacter;
        }

        /// <summary>
        /// Looks up the raycast manager on first use and reuses it afterwards.
        /// </summary>
        public ARRaycastManager GetARRaycastManager()
        {
            if (worldAROriginRaycastManager == null)
            {
                worldAROriginRaycastManager = worldAROrigin.GetComponent<ARRaycastManager>();
            }
            return worldAROriginRaycastManager;
        }

        /// <summary>
        /// Requests plane tracking from the session whenever the session has a subsystem, including
        /// when detection is being turned off. Enabling selects the world-facing camera and starts
        /// the plane subsystem; disabling stops the subsystem and its manager.
        /// </summary>
        public void ToggleXRPlaneDetection(bool state)
        {
            if (xRPlaneSubsystem == null)
            {
                xRPlaneSubsystem = worldAROrigin.GetComponent<ARPlaneManager>().subsystem;
            }

            if (arSession.subsystem != null)
            {
                arSession.subsystem.requestedTrackingMode = Feature.PlaneTracking;
            }

            if (xRPlaneSubsystem == null)
            {
                Debug.Log("XR PLane subsystem is null");
                return;
            }

            if (state)
            {
                worldAROriginCamManager.subsystem.requestedCamera = Feature.WorldFacingCamera;
                worldAROrigin.GetComponent<ARPlaneManager>().enabled = true;
                xRPlaneSubsystem.Start();
            } else
            {
                xRPlaneSubsystem.Stop();
                worldAROrigin.GetComponent<ARPlaneManager>().enabled = false;
            }
        }
    }
}
