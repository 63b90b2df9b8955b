/*
 * Places a virtual camera at a fixed position and Euler rotation from StaticCameraData, with no
 * follow or look-at target. Data of another type skips all setup.
 */
using UnityEngine;
using Cinemachine;

namespace Aquifer.Flow
{
    public class StaticCameraController : VirtualCameraController
    {
        private StaticCameraData cameraData;

        public override void Initialize(CameraData data, float trackObjectLen)
        {
            if (!(data is StaticCameraData))
                return;

            base.Initialize(data, trackObjectLen);
            cameraData = (StaticCameraData)data;

            virtualCamera.Follow = null;
            virtualCamera.LookAt = null;

            virtualCamera.transform.position = cameraData.position;
            virtualCamera.transform.rotation = Quaternion.Euler(cameraData.rotation);
        }
    }
}
