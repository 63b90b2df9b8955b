// Stand-in for Cinemachine 2.x's CinemachineBrain (package not available here): after LateUpdate it picks the
// live virtual camera (highest priority among the enabled, active ones; ties go to the last enabled) and puts its
// own Camera on that camera's pose and lens, blending by m_DefaultBlend when the live camera changes.
using System;
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineBrain : MonoBehaviour
    {
        public enum UpdateMethod { FixedUpdate, LateUpdate, SmartUpdate, ManualUpdate }
        public enum BrainUpdateMethod { FixedUpdate, LateUpdate }

        /// <summary>
        /// Here these two flags only hold values; the Cinemachine brain draws an on-screen status
        /// line and a frustum gizmo from them.
        /// </summary>
        public bool m_ShowDebugText;
        public bool m_ShowCameraFrustum = true;
        public bool m_IgnoreTimeScale;
        public Transform m_WorldUpOverride;
        public UpdateMethod m_UpdateMethod = UpdateMethod.SmartUpdate;
        /// <summary>
        /// This stub never reads m_BlendUpdateMethod, which Cinemachine uses to pick whether blends
        /// advance in FixedUpdate or LateUpdate.
        /// </summary>
        public BrainUpdateMethod m_BlendUpdateMethod = BrainUpdateMethod.LateUpdate;
        public CinemachineBlendDefinition m_DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Style.EaseInOut, 2f);

        ICinemachineCamera active;
        CameraState? blendFrom;
        float blendDuration, blendElapsed;
        CinemachineBlendDefinition blendDef;
        CameraState current = CameraState.Default;

        public Camera OutputCamera => GetComponent<Camera>();
        public ICinemachineCamera ActiveVirtualCamera => active != null && active.IsValid ? active : null;
        public bool IsBlending => blendFrom.HasValue;
        public CameraState CurrentCameraState => current;
        public Vector3 DefaultWorldUp => m_WorldUpOverride != null ? m_WorldUpOverride.transform.up : Vector3.up;

        public bool IsLive(ICinemachineCamera vcam) => vcam != null && ReferenceEquals(ActiveVirtualCamera, vcam);

        void OnEnable()
        {
            active = null;
            blendFrom = null;
            CinemachineCore.AddBrain(this);
        }

        void OnDisable() => CinemachineCore.RemoveBrain(this);

        public void ManualUpdate()
        {
            float dt = m_IgnoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
            var live = CinemachineCore.Live();
            CinemachineVirtualCameraBase next = live.Count > 0 ? live[0] : null;
            if (next == null)
            {
                active = null;
                blendFrom = null;
                return;
            }
            if (!ReferenceEquals(next, active))
            {
                ICinemachineCamera previous = ActiveVirtualCamera;
                active = next;
                if (previous != null && m_DefaultBlend.BlendTime > 0f)
                {
                    // The blend starts from a frozen copy of the last output, while Cinemachine
                    // keeps updating the outgoing camera for the whole blend.
                    blendFrom = current;
                    blendDef = m_DefaultBlend;
                    blendDuration = m_DefaultBlend.BlendTime;
                    blendElapsed = 0f;
                }
                else blendFrom = null;
            }
            else if (blendFrom.HasValue)
            {
                blendElapsed += dt;
                if (blendElapsed >= blendDuration) blendFrom = null;
            }

            next.InternalUpdateCameraState(DefaultWorldUp, dt);
            CameraState target = next.State;
            if (blendFrom.HasValue)
            {
                float t = blendDef.Evaluate(blendElapsed / blendDuration);
                CameraState from = blendFrom.Value;
                var mixed = target;
                mixed.RawPosition = Vector3.Lerp(from.FinalPosition, target.FinalPosition, t);
                mixed.RawOrientation = Quaternion.Slerp(from.FinalOrientation, target.FinalOrientation, t);
                mixed.PositionCorrection = Vector3.zero;
                mixed.OrientationCorrection = Quaternion.identity;
                mixed.Lens = LensSettings.Lerp(from.Lens, target.Lens, t);
                mixed.Lens.Dutch = 0f;
                target = mixed;
            }
            current = target;
            PushStateToUnityCamera(target);
        }

        void PushStateToUnityCamera(CameraState s)
        {
            transform.SetPositionAndRotation(s.FinalPosition, s.FinalOrientation);
            Camera cam = OutputCamera;
            if (cam == null) return;
            cam.fieldOfView = s.Lens.FieldOfView;
            cam.orthographicSize = s.Lens.OrthographicSize;
            cam.nearClipPlane = s.Lens.NearClipPlane;
            cam.farClipPlane = s.Lens.FarClipPlane;
        }
    }
}
