/*
 * Turns AR capture data into camera assets owned by this component and keeps them in its camera
 * lists. LoadARRecordData builds a static camera for a one-frame record and a recorded
 * frame-by-frame camera otherwise. Both builders create a ScriptableObject instance, point its
 * entity back at this component, append it to CustomCameraData and log its index in
 * RecentCameraData. Each builder also stores the camera's data as an ARRecordData JSON string, the
 * same shape LoadARRecordData reads. CustomCameraData and RecentCameraData start null and are
 * created on first add.
 */
using System.Collections.Generic;
using UnityEngine;
using Aquifer.Flow;
using DALVEBEX.TransformCapture;
public class FlowAsset : MonoBehaviour
{
    public List<ProcCameraData> ProcCamData { get; set; }
    public List<CameraData> CamData     { get; set; }
    public List<CameraData> CustomCameraData    { get; set; }
    public List<RecentCameraDetails> RecentCameraData   { get; set; }

    /// <summary>
    /// cameraSnapCount goes up once per static camera; recordARCount goes up once per recorded
    /// camera and is appended to names containing "AR Move".
    /// </summary>
    private int cameraSnapCount=0;
    private int recordARCount=0;

    public CameraData LoadARRecordData(ARRecordData recordData)
    {
        CameraData data =null;
        // A record with zero frames takes the recorded branch and yields a camera with no frames.
        if (recordData.captureFrames.Count == 1)
        {
            data = AddStaticARCamera(recordData.captureFrames[0].pos, recordData.captureFrames[0].rotEuler,recordData.duration, recordData.camName);
        }
        else
        {

            DALVEBEX.TransformCapture.CaptureContainer newCaptureData = new DALVEBEX.TransformCapture.CaptureContainer();
            newCaptureData.timeline = new DALVEBEX.TransformCapture.TransformTimeline();
            // The frame list is passed on by reference, so the new camera shares the same List
            // instance with recordData.
            newCaptureData.timeline.frames = recordData.captureFrames;
            newCaptureData.timeline.duration = recordData.duration;
            data = AddRecordedARCamera(newCaptureData,false, recordData.camName);

        }
        return data;
    }

    internal StaticCameraData AddStaticARCamera(Vector3 position, Vector3 rotation, float duration, string recordingName)
    {
        StaticCameraData tempCameraData = ScriptableObject.CreateInstance<StaticCameraData>();
        tempCameraData.position = position;
        tempCameraData.rotation = rotation;
        tempCameraData.duration = duration;
        tempCameraData.entity = this;
        cameraSnapCount++;
        tempCameraData.cameraName = recordingName;
        if (CustomCameraData == null)
        {
            CustomCameraData = new List<CameraData>();
        }
        CustomCameraData.Add(tempCameraData);
        if (RecentCameraData == null)
        {
            RecentCameraData = new List<RecentCameraDetails>();
        }
        // Index of the entry just appended, so each RecentCameraData entry points into
        // CustomCameraData.
        RecentCameraDetails recent = new RecentCameraDetails(true, CustomCameraData.Count - 1);
        RecentCameraData.Add(recent);



        ARRecordData recordData = new ARRecordData();
        TransformFrame newSnap = new TransformFrame();
        newSnap.pos = position; ;
        newSnap.rotEuler =rotation; ;
        recordData.captureFrames = new List<TransformFrame> { newSnap };
        recordData.duration = tempCameraData.duration;
        recordData.camName = tempCameraData.cameraName;

        // JsonUtility string of an ARRecordData holding the single frame, in the form
        // LoadARRecordData takes in.
        tempCameraData.recordDataJSON = JsonUtility.ToJson(recordData);

        return tempCameraData;
    }
    internal FPSCameraData AddRecordedARCamera(CaptureContainer captureData,bool exportSnapshot, string recordingName)
    {
        FPSCameraData tempCameraData = ScriptableObject.CreateInstance<FPSCameraData>();
        if (!exportSnapshot)
        {
            tempCameraData.frames = captureData.timeline.frames;
            tempCameraData.duration = captureData.timeline.duration;
        }
        else
        {
            // Snapshot mode: frame i is stamped with the timeTaken of snapshot i-1 and the first
            // frame with 0, and the duration becomes the timeTaken of the second-last snapshot.
            // Example: timeTaken 2, 5, 9 gives frames at 0, 2, 5 and a duration of 5; no snapshots
            // give no frames and a duration of 0.
            List<TransformFrame> frameList = new List<TransformFrame>();
            float timeStamp = 0;
            for (int i = 0; i < captureData.snapshots.Count; i++)
            {
                TransformFrame temp = new TransformFrame();
                temp.pos = captureData.snapshots[i].pos;
                temp.rotEuler = captureData.snapshots[i].rotEuler;
                temp.timeSinceStart = timeStamp;
                frameList.Add(temp);
                if (i < captureData.snapshots.Count - 1)
                {
                    timeStamp = captureData.snapshots[i].timeTaken;
                }
            }
            tempCameraData.frames = frameList;
            tempCameraData.duration = timeStamp;
        }
       

        tempCameraData.entity = this;
        // With recordARCount at 2, "AR Move" becomes "AR Move 2"; the count rises after every
        // recorded camera, whatever its name.
        tempCameraData.cameraName = recordingName.Contains("AR Move") ? recordingName + " "+ recordARCount : recordingName;


        ARRecordData recordData = new ARRecordData();
        recordData.captureFrames = tempCameraData.frames;
        recordData.duration = tempCameraData.duration;
        recordData.camName = tempCameraData.cameraName;

        tempCameraData.recordDataJSON = JsonUtility.ToJson(recordData);

        recordARCount++;

        if (CustomCameraData == null)
        {
            CustomCameraData = new List<CameraData>();
        }
        CustomCameraData.Add(tempCameraData);
        if (RecentCameraData == null)
        {
            RecentCameraData = new List<RecentCameraDetails>();
        }
        RecentCameraDetails recent = new RecentCameraDetails(true, CustomCameraData.Count - 1);
        RecentCameraData.Add(recent);
        return tempCameraData;
    }

    /// <summary>
    /// Subclasses may override this; the base returns the GameObject's name.
    /// </summary>
    public virtual string GetName()
    {
        return gameObject.name;
    }
}
