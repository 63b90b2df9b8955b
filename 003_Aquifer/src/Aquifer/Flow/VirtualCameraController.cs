/*
 * Base class for the flow's camera controllers. Initialize adds a CinemachineVirtualCamera at
 * priority -100, stores the track length, sets the FOV and optional Perlin noise, and must run
 * before the other methods. UpdateCamera raises the priority to 100 while the time is inside the
 * track and lowers it otherwise, which decides which camera Cinemachine shows.
 */
using UnityEngine;
using Cinemachine;

namespace Aquifer.Flow
{
    public abstract class VirtualCameraController : MonoBehaviour
    {
        protected CinemachineVirtualCamera virtualCamera;

        protected float trackObjectLen;

        protected CinemachineBasicMultiChannelPerlin noiseComp;
        protected float noiseStrength;

        /// <summary>
        /// Once set, this overrides every later SetPriority call; nothing here clears it.
        /// </summary>
        protected int? forcePriority;

        public virtual void Initialize(CameraData data, float trackObjectLen)
        {
            virtualCamera = gameObject.AddComponent<CinemachineVirtualCamera>();
            SetPriority(-100);
            this.trackObjectLen = trackObjectLen;

            // A field of view of zero or less falls back to 21.
            SetFOV(data.fieldOfView > 0.0f ? data.fieldOfView : 21.0f);

            if(data.noiseProfile != null)
            {
                noiseComp = virtualCamera.AddCinemachineComponent<CinemachineBasicMultiChannelPerlin>();
                noiseComp.m_NoiseProfile = data.noiseProfile;
                noiseStrength = 1.0f;
                UpdateShake();
            }
        }

        public virtual void Cleanup(){}

        public virtual void SetPriority(int priority)
        {
            if(forcePriority != null)
            {
                virtualCamera.Priority = forcePriority.Value;
                return;
            }

            virtualCamera.Priority = priority;
        }

        public virtual void SetForcedPriority(int priority)
        {
            forcePriority = priority;
            virtualCamera.Priority = forcePriority.Value;
        }

        public virtual void SetFOV(float targetFOV)
        {
            virtualCamera.m_Lens.FieldOfView = targetFOV;
        }

        private void UpdateShake()
        {
            if(noiseComp == null)
                return;

            // The shake gain follows the CameraMgr toggle and is re-applied on every update.
            if(Singleton<CameraMgr>.Instance.ShouldShowCameraShakes)
            {
                noiseComp.m_AmplitudeGain = noiseStrength;
                noiseComp.m_FrequencyGain = noiseStrength;
            }
            else
            {
                noiseComp.m_AmplitudeGain = 0.0f;
                noiseComp.m_FrequencyGain = 0.0f;
            }
        }

        public virtual void UpdateCamera(float targetTime)
        {
            // The end is exclusive: with a track length of 5, time 5 drops the priority to -100.
            if(targetTime >= 0.0f && targetTime < trackObjectLen)
                SetPriority(100);
            else
                SetPriority(-100);

            UpdateShake();
        }
    }
}
