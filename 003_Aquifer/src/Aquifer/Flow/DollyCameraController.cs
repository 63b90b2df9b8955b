/*
 * Moves a virtual camera along a CinemachinePath built from the data's waypoints. UpdateCamera
 * maps the current time to a normalized path position, and Cleanup destroys the path object.
 */
using UnityEngine;
using Cinemachine;

namespace Aquifer.Flow
{
    public class DollyCameraController : VirtualCameraController
    {
        private DollyTrackCameraData cameraData;
        private GameObject pathObject;
        private CinemachineTrackedDolly trackedDolly;
        private CinemachinePath path;


        public override void Initialize(CameraData data, float trackObjectLen)
        {
            if (!(data is DollyTrackCameraData))
                return;

            base.Initialize(data, trackObjectLen);
            cameraData = (DollyTrackCameraData)data;

            virtualCamera.Follow = null;
            virtualCamera.LookAt = null;

            virtualCamera.transform.position = Vector3.zero;
            virtualCamera.transform.rotation = Quaternion.Euler(cameraData.initialRotation);

            trackedDolly = virtualCamera.AddCinemachineComponent<CinemachineTrackedDolly>();

            // The path object's name joins the entity name, the camera name and "Track", and it is
            // parented next to the controller.
            pathObject = new GameObject(cameraData.entity.GetName() + cameraData.cameraName + "Track");
            pathObject.transform.SetParent(transform.parent);
            path = pathObject.AddComponent<CinemachinePath>();
            path.m_Waypoints = cameraData.waypoints.ToArray();
            trackedDolly.m_Path = path;
        }

        public override void UpdateCamera(float targetTime)
        {
            base.UpdateCamera(targetTime);

            // With a fixed duration of 4 and time 1, progress is 0.25. Otherwise time is divided
            // by trackObjectLen. In normalized units, 0 is the path start and 1 is its end.
            var progress = 0.0f;
            if(cameraData.hasFixedDuration)
            {
                progress = targetTime / cameraData.duration;
            }
            else
            {
                progress = targetTime / trackObjectLen;
            }

            Debug.Log(progress);

            trackedDolly.m_PositionUnits = CinemachinePathBase.PositionUnits.Normalized;
            trackedDolly.m_PathPosition = progress;
        }

        public override void Cleanup()
        {
            base.Cleanup();
            Destroy(pathObject);
        }
    }
}
