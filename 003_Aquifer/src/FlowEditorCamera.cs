/*
 * Holds per-camera editor data: a locator, camera data, a duration and a maximum duration, and aim
 * settings. RecentCameraDetails pairs a custom flag with a list index. The Unity lifecycle methods
 * are empty.
 */
using Aquifer.Flow;
using UnityEngine;

public class RecentCameraDetails
{
    public bool isCustom;
    public int listIndex;

    public RecentCameraDetails(bool isCustom, int listIndex)
    {
        this.isCustom = isCustom;
        this.listIndex = listIndex;
    }
}

public class FlowEditorCamera : MonoBehaviour
{
    public FlowLocator originalLoc;
    public CameraData origCamData;

    public float duration;
    public float maxDuration = 0f;

    /// <summary>
    /// minDuration reads and writes the same field as duration, so the two always hold one value.
    /// </summary>
    public float minDuration
    {
        get
        {
            return duration;
        }
        set
        {
            duration = value;
        }
    }
    
    //Aim
    public bool isAimEnabled;
    public int aimIndex;

    void Awake()
    {
    }

    void Start()
    {
    }

    void Update()
    {
    }
}
