/*
 * Runs the on-screen controls for recording and replaying the motion of targetTransform through a
 * TransformCapture, plus joysticks that rotate and scale the AR session origin. Buttons start or
 * stop recording, take snapshots while recording, and play back the recording named by inputPath.
 * The ARPoseDriver is switched off during playback and back on in OnPlayComplete. When recording
 * stops, each snapshot is shown as a pointer taken from a pool under unusedPointers and moved
 * under worldPointers.
 */
using DALVEBEX.TransformCapture;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

public partial class RecordController : MonoBehaviour
{
    /// <summary>
    /// Passed to the TransformCapture constructor in Awake, so changing it later does not affect
    /// that instance.
    /// </summary>
    [SerializeField]
    float fps = 15;
    [SerializeField]
    string outputPath= "SampleRecording1";
    [SerializeField]
    string inputPath = "SampleRecording1";
    /// <summary>
    /// Degrees per second at full joystick deflection: with Horizontal 1 and a frame of about
    /// 0.0167 s, the origin yaws 0.25 degrees.
    /// </summary>
    [SerializeField]
    float worldRotSpeed=15;
    /// <summary>
    /// Scale change per frame at full deflection. It is not multiplied by deltaTime, so the rate
    /// depends on frame rate.
    /// </summary>
    [SerializeField]
    float worldScaleSpeed = 0.00001f;

    TransformCapture transformCapture;
    ARPoseDriver poseDriver;

    [SerializeField]
    Transform targetTransform;

    [SerializeField]
    UnityEngine.UI.Button record;
    [SerializeField]
    UnityEngine.UI.Button snapshot;
    [SerializeField]
    UnityEngine.UI.Button export;
    [SerializeField]
    UnityEngine.UI.Button playLast;
    [SerializeField]
    UnityEngine.UI.Button playScreenshots;
    [SerializeField]
    UnityEngine.UI.Button resetWorld;

    [SerializeField]
    Joystick worldControl;
    [SerializeField]
    Joystick scaleControl;

    [SerializeField]
    UnityEngine.UI.Text worldScale;
    [SerializeField]
    UnityEngine.UI.Text worldRotation;


    ARSessionOrigin worldOrigin;

    public GameObject cameraPointerPrefab;
    public Transform worldPointers;
    public Transform unusedPointers;

    /// <summary>
    /// Requires targetTransform to carry an ARPoseDriver and its parent to carry an
    /// ARSessionOrigin; both are looked up once here.
    /// </summary>
    void Awake()
    {
        poseDriver = targetTransform.GetComponent<ARPoseDriver>();
        worldOrigin = targetTransform.parent.GetComponent<ARSessionOrigin>();
        // Pre-fills the pointer pool with 51 inactive copies (0 through 50 inclusive).
        for (int i = 0; i <= 50; i++)
        {
            Instantiate(cameraPointerPrefab, unusedPointers).SetActive(false);
        }

        if (transformCapture == null)
        {
            transformCapture = new TransformCapture(fps, targetTransform);
        }

        // Snapshots are only offered while recording; OnRecord shows and hides this button.
        snapshot.gameObject.SetActive(false);
    }

    /// <summary>
    /// Paired with OnDisable so that disabling and re-enabling never registers a handler twice.
    /// </summary>
    private void OnEnable()
    {
        AddButtonListeners();
    }
    private void OnDisable()
    {
        RemoveListeners();
    }

    void RemoveListeners()
    {
        record.onClick.RemoveListener(OnRecord);
        snapshot.onClick.RemoveListener(OnSnapshot);
        export.onClick.RemoveListener(OnExport);
        playLast.onClick.RemoveListener(OnPlayLast);
        playScreenshots.onClick.RemoveListener(OnPlaySnap);
    }

    void AddButtonListeners()
    {
        record.onClick.AddListener(OnRecord);
        snapshot.onClick.AddListener(OnSnapshot);
        export.onClick.AddListener(OnExport);
        playLast.onClick.AddListener(OnPlayLast);
        playScreenshots.onClick.AddListener(OnPlaySnap);
    }

    private void OnPlaySnap()
    {
        transformCapture.Load(inputPath);
        // The pose driver is switched off first so device tracking does not overwrite the replayed
        // poses.
        poseDriver.enabled = false;

        // On failure, the driver is turned back on unless the capture still reports playback; on
        // success, OnPlayComplete turns it back on later.
        if (!transformCapture.StartSnapshotPlayback(OnPlayComplete, null))
        {
            poseDriver.enabled = !transformCapture.IsPlaying;
            Debug.LogError("could not setup playback");
        }
    }
    private void OnPlayLast()
    {
        transformCapture.Load(inputPath);
        poseDriver.enabled = false;

        // Same flow as OnPlaySnap, but through StartPlayback.
        if (!transformCapture.StartPlayback(OnPlayComplete, null))
        {
            poseDriver.enabled = !transformCapture.IsPlaying;
            Debug.LogError("could not setup playback");
        }
    }

    private void OnSnapshot()
    {
        Debug.Log("Take snapshot");
        transformCapture.TakeSnapshot(targetTransform);
    }

    /// <summary>
    /// Toggles on IsRecording. Starting turns the button red and shows the snapshot button;
    /// stopping restores the look, hides the snapshot button and previews the captured snapshots.
    /// </summary>
    private void OnRecord()
    {
        if (!transformCapture.IsRecording)
        {
            record.GetComponentInChildren<Text>().text = "Recording";
            record.GetComponentInChildren<Text>().color = Color.white;
            record.GetComponent<Image>().color = Color.red;
            snapshot.gameObject.SetActive(true);
            transformCapture.StartRecording(0);
        }
        else
        {
            record.GetComponentInChildren<Text>().text = "Record";
            record.GetComponentInChildren<Text>().color = Color.black;
            record.GetComponent<Image>().color = Color.white;
            snapshot.gameObject.SetActive(false);
            transformCapture.StopRecording();

            // The preview is rebuilt from the container just finished, replacing the pointers from
            // any earlier recording.
            LoadPreview(transformCapture.GetCurrentContainer());
        }
    }

    /// <summary>
    /// Reuses an inactive PreviewPointer under unusedPointers when there is one, otherwise
    /// instantiates a new prefab copy. Pooled copies are only found again if the prefab carries
    /// PreviewPointer.
    /// </summary>
    public GameObject SetPointer(Vector3 worldPos, Quaternion rotation)
    {
        // Passing true includes inactive objects, and pooled pointers are kept inactive.
        PreviewPointer pooledPointer = unusedPointers.GetComponentInChildren<PreviewPointer>(true);
        GameObject pointerToReturn = pooledPointer != null ? pooledPointer.gameObject : null;

        if (pointerToReturn == null)
            pointerToReturn = Instantiate(cameraPointerPrefab, unusedPointers);

        pointerToReturn.transform.SetParent(worldPointers);
        pointerToReturn.transform.SetPositionAndRotation(worldPos, rotation);
        pointerToReturn.SetActive(true);

        return pointerToReturn;
    }
    /// <summary>
    /// Moves a pointer back under unusedPointers, hides it and zeroes its rotation and position so
    /// SetPointer can hand it out again.
    /// </summary>
    public void ReturnPointerToPool(PreviewPointer pointerToStore)
    {
        pointerToStore.transform.SetParent(unusedPointers);
        pointerToStore.gameObject.SetActive(false);

        pointerToStore.transform.eulerAngles=Vector3.zero;
        pointerToStore.transform.position = Vector3.zero;
    }

    private void ClearPointers()
    {
        // Without includeInactive, only active pointers are collected, which are the ones
        // currently placed.
        foreach (var p in worldPointers.GetComponentsInChildren<PreviewPointer>())
        {
            ReturnPointerToPool(p);
        }
    }

    private void LoadPreview(CaptureContainer container)
    {
        ClearPointers();
        foreach (var snapshot in container.snapshots)
        {
            // Snapshots store Euler angles in degrees, which Quaternion.Euler turns into a
            // rotation.
            SetPointer(snapshot.pos,Quaternion.Euler(snapshot.rotEuler.x, snapshot.rotEuler.y, snapshot.rotEuler.z));
        }
    }

    /// <summary>
    /// Rotates and scales the session origin from the joysticks, then writes the resulting scale
    /// and rotation into the two labels every frame.
    /// </summary>
    private void MoveWorld()
    {
        if (worldControl != null && worldControl.gameObject.activeInHierarchy)
        {
            // Vertical pitches with its sign inverted and Horizontal yaws, both scaled by
            // deltaTime.
            worldOrigin.transform.Rotate(-worldControl.Vertical * worldRotSpeed * Time.deltaTime, worldControl.Horizontal * worldRotSpeed* Time.deltaTime, 0);
            // Roll is forced back to 0 after each rotation so combined pitch and yaw cannot tilt
            // the world sideways.
            worldOrigin.transform.eulerAngles = new Vector3(worldOrigin.transform.eulerAngles.x, worldOrigin.transform.eulerAngles.y, 0);
        }

        if (scaleControl != null && scaleControl.gameObject.activeInHierarchy)
        {
            float dif = scaleControl.Horizontal * worldScaleSpeed;
            // Shrinking is allowed only while the squared length of the scale exceeds 0.1. For a
            // uniform scale s that means 3s² > 0.1, so shrinking stops near s ≈ 0.18, while
            // growing is always allowed.
            if(worldOrigin.transform.localScale.sqrMagnitude > 0.1f || dif > 0 )
                worldOrigin.transform.localScale = worldOrigin.transform.localScale + Vector3.one* dif;
        }

        worldScale.text = "World Scale:"+ worldOrigin.transform.localScale.ToString();
        worldRotation.text= "World Rotation:" + worldOrigin.transform.rotation.eulerAngles.ToString();
    }
    // Update is called once per frame
    void Update()
    {
        MoveWorld();
        // The capture is only advanced from here, so disabling this component also stops its
        // OnUpdate calls.
        transformCapture.OnUpdate();
    }

    void Start()
    {
        
    }

    /// <summary>
    /// Callback shared by both playback modes; it restores live tracking of the target.
    /// </summary>
    void OnPlayComplete()
    {
        poseDriver.enabled = true;
        Debug.Log("On play complete");
    }
}
