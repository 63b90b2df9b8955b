/*
 * Drives a virtual camera that tracks a character. Initialize creates a helper follow object and
 * adds a transposer and composer using offsets from CharacterCameraData. Each UpdateCamera moves
 * the helper to the character renderer's bounds center plus headOffset. Cleanup destroys the
 * helper.
 */
using UnityEngine;
using Cinemachine;

namespace Aquifer.Flow
{
    public class CharacterCameraController : VirtualCameraController
    {
        private CharacterCameraData cameraData;
        private Transform virtualCameraFollow;
        private Renderer targetCharacterRenderer;

        public override void Initialize(CameraData data, float trackObjectLen)
        {
            // Data of another type skips everything, including base initialization, so
            // virtualCamera stays unset.
            if (!(data is CharacterCameraData))
                return;

            base.Initialize(data, trackObjectLen);
            cameraData = (CharacterCameraData)data;

            GameObject virtualCameraFollowObj = new GameObject();
            virtualCameraFollowObj.name = "VirtualFollowObject";
            // The helper shares the controller's parent and is destroyed in Cleanup.
            virtualCameraFollowObj.transform.SetParent(transform.parent);
            virtualCameraFollow = virtualCameraFollowObj.transform;
            virtualCamera.Follow = virtualCameraFollow.transform;
            virtualCamera.LookAt = virtualCameraFollow.transform;

            CinemachineTransposer cinemachineTransposer = virtualCamera.AddCinemachineComponent<CinemachineTransposer>();
            cinemachineTransposer.m_XDamping = cinemachineTransposer.m_YDamping = 1;
            cinemachineTransposer.m_ZDamping = 1;
            cinemachineTransposer.m_YawDamping = 3;

            CinemachineComposer cinemachineComposer = virtualCamera.AddCinemachineComponent<CinemachineComposer>();
            cinemachineTransposer.m_FollowOffset = cameraData.followOffset;
            cinemachineComposer.m_TrackedObjectOffset = cameraData.aimOffset;

            // The entity must be a Character, or this cast throws.
            var character = (Character)cameraData.entity;
            targetCharacterRenderer = character.Renderer.GetComponent<Renderer>();
        }

        public override void UpdateCamera(float targetTime)
        {
            base.UpdateCamera(targetTime);
            // The helper ends at the bounds center plus headOffset and takes the renderer's
            // rotation, so the transposer and composer follow that point.
            var cachedBounds = targetCharacterRenderer.bounds;
            virtualCameraFollow.transform.position = cachedBounds.center;
            virtualCameraFollow.transform.rotation = targetCharacterRenderer.transform.rotation;
            virtualCameraFollow.position = cachedBounds.center + cameraData.headOffset;
        }

        public override void Cleanup()
        {
            base.Cleanup();
            Destroy(virtualCameraFollow.gameObject);
        }
    }
}
