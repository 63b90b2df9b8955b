/*
 * Applies camera and background presets for the currently loaded character, and uses the
 * inspector's standard lists when the character has none. It also drives Cinemachine framing from
 * per-character procedural camera data. SetPreset and SetBackground each pick a list from
 * loader.curCharacter, clamp an out-of-range index to 0, and remember the requested index so
 * OnEnable can reapply it. SetPreset then hands matching ProcCamData to the static
 * SetVirtualPreset, which moves a shared follow object and rewrites the first virtual camera's
 * offsets. Virtual camera priorities and the post-process profile are switched separately by
 * index.
 */
using System.Collections.Generic;
using Aquifer.Flow;
using Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class CameraPresetMgr : MonoBehaviour
{
    /// <summary>
    /// Singleton set by the first Awake; later instances remove only this component, not their
    /// GameObject.
    /// </summary>
    public static CameraPresetMgr Instance;

    [SerializeField] private UnityEngine.Camera cam;
    [SerializeField] private List<CinemachineVirtualCamera> virtualCams;
    [SerializeField] private List<VolumeProfile> profiles;
    [SerializeField] private Volume vol;

    [SerializeField] public List<CameraPreset> standardCamPresets;
    /// <summary>
    /// List chosen by the latest SetPreset call: either the character's presets or
    /// standardCamPresets.
    /// </summary>
    private List<CameraPreset> curPresets;
    [SerializeField] public List<BackgroundData> standardbgPresets;
    private List<BackgroundData> curBgPresets;

    [SerializeField] private Image camBg;
    [SerializeField] private AspectRatioFitter aspectFitter;
    [SerializeField] private ModelLoader loader;

    public static int DefaultCameraPresetIndex = 0;

    /// <summary>
    /// A single helper object shared across calls, created lazily and used as both the Follow and
    /// LookAt target.
    /// </summary>
    private static GameObject VirtualFollowObject { get; set; }
    public int lastValueCam { get; private set; }
    public int lastValueBg { get; private set; }

    public enum ShotOptions
    {
        Center,
        Left,
        Right
    }

    public enum ShotTypes
    {
        CloseUp,
        Medium,
        Wide
    }

    public ShotTypes ShotType { get; set; }

    public ShotOptions ShotOption { get; set; }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;

            lastValueCam = 0;
            lastValueBg = 0;
        }
        else
        {
            Destroy(this);
        }
    }

    private void OnEnable()
    {
        // Reapplies the last requested presets each time the component is enabled, then resets the
        // shot settings to close-up and center.
        SetPreset(lastValueCam);
        SetBackground(lastValueBg);
        ShotType = ShotTypes.CloseUp;
        ShotOption = ShotOptions.Center;
    }

    public void SetPreset(int value)
    {
        // Stored before any fallback, so the requested index is kept even when the list is too
        // short for it.
        lastValueCam = value;

        var newList = standardCamPresets;
        if (loader.curCharacter != null)
        {
            newList = loader.curCharacter.CameraPresets;
        }

        if (newList != null && newList.Count > 0)
        {
            curPresets = newList;
        }
        else
        {
            curPresets = standardCamPresets;
        }

        CameraPreset cPreset;

        // An index past the end falls back to the first preset: with three presets, value 5
        // applies preset 0.
        if (curPresets.Count > value)
        {
            cPreset = curPresets[value];
        }
        else
        {
            cPreset = curPresets[0];
        }

        cam.transform.localPosition = cPreset.position;
        cam.transform.localRotation = Quaternion.Euler(cPreset.rotation);

        // ProcCamData is indexed by the raw value, not the fallback index, so a short or missing
        // list leaves the virtual camera untouched.
        if (loader.curCharacter == null || loader.curCharacter.ProcCamData == null ||
            loader.curCharacter.ProcCamData.Count <= value)
            return;
        SetVirtualPreset(
            loader.curCharacter.ProcCamData[value],
            virtualCams[0],
            loader.curCharacter
        );
    }

    public static void SetVirtualPreset(ProcCameraData camPreset, CinemachineVirtualCamera vCam, Character character)
    {
        // The virtual camera and the movie camera's brain stay disabled while offsets are
        // rewritten, and both are re-enabled together at the end.
        vCam.enabled = false;
        CameraMgr.Instance.movieCamera.GetComponent<CinemachineBrain>().enabled = false;
        // 20 is above every priority SetVirtualCamera assigns while the list holds fewer than 10
        // cameras.
        vCam.Priority = 20;

        if (VirtualFollowObject == null)
        {
            VirtualFollowObject = new GameObject();
            VirtualFollowObject.name = "VirtualFollowObject";
        }

        //Set Virtual Follow
        var bounds = character.Renderer.GetComponent<Renderer>().bounds;
        var height = bounds.size.y;
        var width = bounds.size.x;
        var characterHeadTopEndHeight = character.HeadTopEndHeight;


        VirtualFollowObject.transform.position = bounds.center;
        VirtualFollowObject.transform.rotation = character.transform.rotation;

        vCam.Follow = VirtualFollowObject.transform;
        vCam.LookAt = VirtualFollowObject.transform;
        var transposer = vCam.GetCinemachineComponent<CinemachineTransposer>();
        // Zero damping makes the camera jump straight to the new framing instead of easing into
        // it.
        transposer.m_XDamping = transposer.m_YDamping = transposer.m_ZDamping = 0;

        var step = 1f;
        var followOffset = Vector3.zero;
        // Close-up distance scales with the renderer bounds height. Medium and wide scale with
        // HeadTopEndHeight and set the target's y to 0.75 of it. step later scales the sideways
        // aim shift.
        switch (camPreset.shotType)
        {
            case ShotTypes.CloseUp:

                //Setup Offsets
                followOffset = new Vector3(0f, 0f, 3.5f) * height;
                VirtualFollowObject.transform.position = new Vector3(bounds.center.x, bounds.center.y, bounds.center.z);

                step = 0.03f / width;
                break;
            case ShotTypes.Medium:

                //Setup Offsets
                followOffset = new Vector3(0f, 0f, 1.5f) * characterHeadTopEndHeight;
                VirtualFollowObject.transform.position =
                    new Vector3(bounds.center.x, characterHeadTopEndHeight * 0.75f, bounds.center.z);

                step = 0.4f;
                break;
            case ShotTypes.Wide:

                followOffset = new Vector3(0f, 0f, 4f) * characterHeadTopEndHeight;
                VirtualFollowObject.transform.position =
                    new Vector3(bounds.center.x, characterHeadTopEndHeight * 0.75f, bounds.center.z);

                step = 1f;
                break;
        }

        var composer = vCam.GetCinemachineComponent<CinemachineComposer>();
        var aimOffSet = Vector3.zero;
        // Left and right shift the aim 0.75 × step × head height to one side and the camera 0.3
        // the other way. Example: a head height of 1.6 in a medium shot gives follow offset (0, 0,
        // 2.4) and target y 1.2. Choosing Left then gives an aim offset x of -0.75 × 0.4 × 1.6 =
        // -0.48 and a follow offset of (0.3, 0, 2.4).
        switch (camPreset.shotOption)
        {
            case ShotOptions.Left:
                aimOffSet = new Vector3(-0.75f, 0f, 0f) * step * characterHeadTopEndHeight;
                followOffset += new Vector3(0.3f, 0f, 0f);
                break;
            case ShotOptions.Center:
                aimOffSet = new Vector3(0f, 0f, 0f) * step * characterHeadTopEndHeight;
                break;
            case ShotOptions.Right:
                aimOffSet = new Vector3(0.75f, 0f, 0f) * step * characterHeadTopEndHeight;
                followOffset += new Vector3(-0.3f, 0f, 0f);
                break;
        }

        transposer.m_FollowOffset = followOffset;
        composer.m_TrackedObjectOffset = aimOffSet;

        vCam.enabled = true;
        CameraMgr.Instance.movieCamera.GetComponent<CinemachineBrain>().enabled = true;
    }

    /// <summary>
    /// The index wraps with modulo: with four profiles, index 5 selects profile 1.
    /// </summary>
    public void SetPostProcessVolume(int index)
    {
        vol.profile = profiles[index % profiles.Count];
    }

    /// <summary>
    /// The chosen camera gets 10 + Count and the others get 10, 11, ... in list order, so it always
    /// ranks highest. With three cameras and value 1: camera 1 = 13, camera 0 = 10, camera 2 = 11.
    /// </summary>
    public void SetVirtualCamera(int value)
    {
        virtualCams[value].Priority = 10 + virtualCams.Count;
        var count = 10;
        for (var i = 0; i < virtualCams.Count; i++)
        {
            if (i != value)
            {
                virtualCams[i].Priority = count++;
            }
        }
    }

    public void SetBackground(int value)
    {
        lastValueBg = value;

        // Same list selection and index fallback as SetPreset, applied to background presets.
        var newList = standardbgPresets;
        if (loader.curCharacter != null)
        {
            newList = loader.curCharacter.BackgroundPresets;
        }

        if (newList != null && newList.Count > 0)
        {
            curBgPresets = newList;
        }
        else
        {
            curBgPresets = standardbgPresets;
        }

        BackgroundData bPreset;
        if (curBgPresets.Count > value)
        {
            bPreset = curBgPresets[value];
        }
        else
        {
            bPreset = curBgPresets[0];
        }

        // Without a sprite, the image is cleared and the aspect ratio is reset to 1; the preset's
        // color is applied in both cases.
        if (bPreset.background.sprite != null)
        {
            camBg.sprite = bPreset.background.sprite;
            aspectFitter.aspectRatio = bPreset.aspectFit;
            camBg.type = bPreset.background.type;
        }
        else
        {
            camBg.sprite = null;
            aspectFitter.aspectRatio = 1;
        }

        camBg.color = bPreset.background.color;
    }
}
