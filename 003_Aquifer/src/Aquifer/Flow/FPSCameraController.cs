/*
 * Replays recorded camera frames, each holding a position, an Euler rotation and a time since
 * start. UpdateCamera finds the pair of frames around the current time and interpolates position
 * and rotation between them. The result is forced onto the virtual camera each update.
 */
using UnityEngine;
using Cinemachine;

namespace Aquifer.Flow
{
    public class FPSCameraController : VirtualCameraController
    {
        private FPSCameraData cameraData;

        public override void Initialize(CameraData data, float trackObjectLen)
        {
            if (!(data is FPSCameraData))
                return;

            base.Initialize(data, trackObjectLen);
            cameraData = (FPSCameraData)data;

            virtualCamera.Follow = null;
            virtualCamera.LookAt = null;

            virtualCamera.transform.position = Vector3.zero;
            virtualCamera.transform.rotation = Quaternion.Euler(cameraData.initialRotation);
        }

        public override void UpdateCamera(float targetTime)
        {
            base.UpdateCamera(targetTime);

            var progress = 0.0f;
            if(cameraData.hasFixedDuration)
            {
                progress = targetTime / cameraData.duration;
            }
            else
            {
                progress = targetTime / trackObjectLen;
            }

            // With a fixed duration this equals targetTime. Otherwise, for track length 10,
            // duration 5 and time 4, progress is 0.4 and the frame time is 2.
            var convertedFrameTime = progress * cameraData.duration;
            // The first guess is proportional to the frame count and clamped to between 1 and
            // Count-1: with 10 frames and progress 0.4 it starts at 4. At least two frames are
            // needed.
            var lastFrame = Mathf.Clamp(Mathf.RoundToInt(cameraData.frames.Count * progress), 1, cameraData.frames.Count - 1);
            var foundFrame = false;

            // Steps back while the time is before frame lastFrame-1 and forward while it is past
            // frame lastFrame. It stops once the time falls between the two frames or an end is
            // reached.
            while(!foundFrame)
            {
                if(lastFrame < 1)
                {
                    foundFrame = true;
                    break;
                }

                if(convertedFrameTime - cameraData.frames[lastFrame - 1].timeSinceStart < 0)
                {
                    lastFrame--;

                    if(lastFrame <= 1)
                    {
                        lastFrame = Mathf.Max(0, lastFrame);
                        foundFrame = true;
                    }
                }
                else if(convertedFrameTime - cameraData.frames[lastFrame - 1].timeSinceStart > (cameraData.frames[lastFrame].timeSinceStart - cameraData.frames[lastFrame - 1].timeSinceStart))
                {
                    lastFrame++;

                    if(lastFrame >= cameraData.frames.Count - 1)
                    {
                        lastFrame = cameraData.frames.Count - 1;
                        foundFrame = true;
                    }
                }
                else
                {
                    foundFrame = true;
                    break;
                }
            }
            
            var targetCameraPos = cameraData.frames[lastFrame].pos;
            var targetCameraRot = Quaternion.Euler(cameraData.frames[lastFrame].rotEuler);

            // Unity's Lerp and Slerp clamp their factor to 0..1, so a time outside the frame pair
            // holds the nearer frame.
            if(lastFrame > 0)
            {
                var lerpProgress = (convertedFrameTime - cameraData.frames[lastFrame - 1].timeSinceStart) / (cameraData.frames[lastFrame].timeSinceStart - cameraData.frames[lastFrame - 1].timeSinceStart);

                targetCameraPos = Vector3.Lerp(cameraData.frames[lastFrame - 1].pos, cameraData.frames[lastFrame].pos, lerpProgress);
                targetCameraRot = Quaternion.Slerp(Quaternion.Euler(cameraData.frames[lastFrame - 1].rotEuler), Quaternion.Euler(cameraData.frames[lastFrame].rotEuler), lerpProgress);
            }

            virtualCamera.ForceCameraPosition(targetCameraPos, targetCameraRot);
       }
    }
}
