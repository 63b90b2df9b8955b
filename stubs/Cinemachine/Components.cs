// Stand-in for Cinemachine 2.x's pipeline components (package not available here): Transposer (Body: follow target
// plus offset), TrackedDolly (Body: a point on a path), Composer (Aim: look at the target) and
// BasicMultiChannelPerlin (Noise). Damping is not simulated: the camera reaches its place in the same frame.
using System;
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineTransposer : CinemachineComponentBase
    {
        public enum BindingMode { LockToTargetOnAssign, LockToTargetWithWorldUp, LockToTargetNoRoll, LockToTarget, WorldSpace, SimpleFollowWithWorldUp }
        public enum AngularDampingMode { Euler, Quaternion }

        public BindingMode m_BindingMode = BindingMode.LockToTargetWithWorldUp;
        public Vector3 m_FollowOffset = new Vector3(0f, 0f, -10f);
        public float m_XDamping = 1f;
        public float m_YDamping = 1f;
        public float m_ZDamping = 1f;
        public AngularDampingMode m_AngularDampingMode;
        public float m_PitchDamping;
        public float m_YawDamping;
        public float m_RollDamping;
        public float m_AngularDamping;

        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Body;
        public override bool IsValid => base.IsValid && FollowTarget != null;

        public Vector3 EffectiveOffset => m_FollowOffset;

        public Quaternion GetReferenceOrientation(Vector3 worldUp)
        {
            Quaternion target = FollowTargetRotation;
            switch (m_BindingMode)
            {
                case BindingMode.LockToTarget:
                // This stub returns the follow target's current rotation on every frame for
                // LockToTargetOnAssign, just as for LockToTarget. Cinemachine instead keeps the
                // rotation the target had when it was assigned, so in Cinemachine the offset does
                // not turn with the target afterwards.
                case BindingMode.LockToTargetOnAssign:
                    return target;
                case BindingMode.LockToTargetNoRoll:
                    return Quaternion.LookRotation(target * Vector3.forward, worldUp);
                case BindingMode.LockToTargetWithWorldUp:
                {
                    Vector3 fwd = Vector3.ProjectOnPlane(target * Vector3.forward, worldUp);
                    if (fwd.sqrMagnitude < 1e-8f) fwd = Vector3.ProjectOnPlane(target * Vector3.up, worldUp);
                    return fwd.sqrMagnitude < 1e-8f ? Quaternion.identity : Quaternion.LookRotation(fwd, worldUp);
                }
                case BindingMode.SimpleFollowWithWorldUp:
                {
                    Vector3 fwd = Vector3.ProjectOnPlane(FollowTargetPosition - VirtualCamera.transform.position, worldUp);
                    return fwd.sqrMagnitude < 1e-8f ? Quaternion.identity : Quaternion.LookRotation(fwd, worldUp);
                }
                default:
                    return Quaternion.identity;
            }
        }

        public override void MutateCameraState(ref CameraState curState, float deltaTime)
        {
            curState.RawPosition = FollowTargetPosition + GetReferenceOrientation(curState.ReferenceUp) * EffectiveOffset;
        }
    }

    public class CinemachineComposer : CinemachineComponentBase
    {
        public Vector3 m_TrackedObjectOffset = Vector3.zero;
        public float m_LookaheadTime;
        public float m_LookaheadSmoothing;
        public bool m_LookaheadIgnoreY;
        public float m_HorizontalDamping = 0.5f;
        public float m_VerticalDamping = 0.5f;
        public float m_ScreenX = 0.5f;
        public float m_ScreenY = 0.5f;
        public float m_DeadZoneWidth;
        public float m_DeadZoneHeight;
        public float m_SoftZoneWidth = 0.8f;
        public float m_SoftZoneHeight = 0.8f;
        public float m_BiasX;
        public float m_BiasY;
        public bool m_CenterOnActivate = true;

        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Aim;
        public override bool IsValid => base.IsValid && LookAtTarget != null;

        public Vector3 TrackedPoint { get; private set; }

        /// <summary>
        /// Only m_TrackedObjectOffset, m_ScreenX and m_ScreenY are read here. The lookahead,
        /// damping, dead zone, soft zone, bias and m_CenterOnActivate fields are ignored, unlike
        /// Cinemachine's Composer, which uses them to decide whether and how far to turn. In this
        /// stub the target is always put exactly at the screen point, every frame.
        /// </summary>
        public override void MutateCameraState(ref CameraState curState, float deltaTime)
        {
            TrackedPoint = LookAtTargetPosition + LookAtTargetRotation * m_TrackedObjectOffset;
            curState.ReferenceLookAt = TrackedPoint;
            Vector3 dir = TrackedPoint - curState.RawPosition;
            if (dir.sqrMagnitude < 1e-8f) return;
            Quaternion look = Quaternion.LookRotation(dir, curState.ReferenceUp);
            // A screen position off the centre (0,0 = top left) turns the camera so the target sits there (16:9 assumed).
            float vfov = curState.Lens.FieldOfView;
            float hfov = 2f * Mathf.Atan(Mathf.Tan(vfov * 0.5f * Mathf.Deg2Rad) * 16f / 9f) * Mathf.Rad2Deg;
            float yaw = (m_ScreenX - 0.5f) * hfov;
            float pitch = (m_ScreenY - 0.5f) * vfov;
            curState.RawOrientation = look * Quaternion.Euler(-pitch, -yaw, 0f);
        }
    }

    public class CinemachineTrackedDolly : CinemachineComponentBase
    {
        public enum CameraUpMode { Default, Path, PathNoRoll, FollowTarget, FollowTargetNoRoll }

        [Serializable]
        public struct AutoDolly
        {
            public bool m_Enabled;
            public float m_PositionOffset;
            public int m_SearchRadius;
            public int m_SearchResolution;
        }

        public CinemachinePathBase m_Path;
        public float m_PathPosition;
        public CinemachinePathBase.PositionUnits m_PositionUnits = CinemachinePathBase.PositionUnits.PathUnits;
        public Vector3 m_PathOffset = Vector3.zero;
        public float m_XDamping;
        public float m_YDamping;
        public float m_ZDamping = 1f;
        public CameraUpMode m_CameraUp = CameraUpMode.Default;
        public float m_PitchDamping;
        public float m_YawDamping;
        public float m_RollDamping;
        /// <summary>
        /// m_AutoDolly is never read in this stub. In Cinemachine, enabling it moves m_PathPosition
        /// each frame to the path point closest to the follow target. Here the camera stays at
        /// m_PathPosition whatever the target does.
        /// </summary>
        public AutoDolly m_AutoDolly;

        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Body;
        public override bool IsValid => base.IsValid && m_Path != null;

        public override void MutateCameraState(ref CameraState curState, float deltaTime)
        {
            float native = m_Path.ToNativePathUnits(m_PathPosition, m_PositionUnits);
            Quaternion pathRot = m_Path.EvaluateOrientation(native);
            curState.RawPosition = m_Path.EvaluatePosition(native) + pathRot * m_PathOffset;
            switch (m_CameraUp)
            {
                case CameraUpMode.Path: curState.RawOrientation = pathRot; break;
                case CameraUpMode.PathNoRoll: curState.RawOrientation = Quaternion.LookRotation(pathRot * Vector3.forward, curState.ReferenceUp); break;
                case CameraUpMode.FollowTarget: if (FollowTarget != null) curState.RawOrientation = FollowTargetRotation; break;
                case CameraUpMode.FollowTargetNoRoll: if (FollowTarget != null) curState.RawOrientation = Quaternion.LookRotation(FollowTargetRotation * Vector3.forward, curState.ReferenceUp); break;
            }
        }
    }

    public class CinemachineBasicMultiChannelPerlin : CinemachineComponentBase
    {
        public NoiseSettings m_NoiseProfile;
        public Vector3 m_PivotOffset = Vector3.zero;
        public float m_AmplitudeGain = 1f;
        public float m_FrequencyGain = 1f;

        static readonly System.Random seeds = new System.Random();
        float noiseTime;
        Vector3 seed = NewSeed();

        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Noise;
        public override bool IsValid => base.IsValid && m_NoiseProfile != null;

        public void ReSeed() => seed = NewSeed();

        static Vector3 NewSeed()
        {
            lock (seeds) return new Vector3((float)seeds.NextDouble() * 2000f - 1000f, (float)seeds.NextDouble() * 2000f - 1000f, (float)seeds.NextDouble() * 2000f - 1000f);
        }

        public override void MutateCameraState(ref CameraState curState, float deltaTime)
        {
            if (deltaTime >= 0f) noiseTime += deltaTime * m_FrequencyGain;
            m_NoiseProfile.GetSignal(noiseTime, seed, out Vector3 pos, out Quaternion rot);
            curState.PositionCorrection += curState.CorrectedOrientation * pos * m_AmplitudeGain;
            Quaternion scaled = Quaternion.SlerpUnclamped(Quaternion.identity, rot, m_AmplitudeGain);
            if (m_PivotOffset != Vector3.zero)
            {
                Vector3 pivot = curState.CorrectedOrientation * m_PivotOffset;
                curState.PositionCorrection += -(scaled * pivot) + pivot;
            }
            curState.OrientationCorrection = curState.OrientationCorrection * scaled;
        }
    }
}
