// Stand-in for Cinemachine 2.x's virtual cameras (package not available here): a virtual camera computes its
// pose from its pipeline (Body: Transposer or TrackedDolly, Aim: Composer, Noise: Perlin) and its lens.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Cinemachine
{
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        public int m_Priority = 10;
        internal int activationSequence;
        protected CameraState state = CameraState.Default;

        public string Name => name;
        public virtual int Priority { get => m_Priority; set => m_Priority = value; }
        public abstract Transform LookAt { get; set; }
        public abstract Transform Follow { get; set; }
        public virtual CameraState State => state;
        public GameObject VirtualCameraGameObject => this == null ? null : gameObject;
        public bool IsValid => this != null;
        public bool PreviousStateIsValid { get; set; }

        protected virtual void OnEnable() => CinemachineCore.AddCamera(this);
        protected virtual void OnDisable() => CinemachineCore.RemoveCamera(this);

        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot)
        {
            transform.SetPositionAndRotation(pos, rot);
            state.RawPosition = pos;
            state.RawOrientation = rot;
            PreviousStateIsValid = true;
        }

        public void MoveToTopOfPrioritySubqueue() => CinemachineCore.AddCamera(this);

        public abstract void InternalUpdateCameraState(Vector3 worldUp, float deltaTime);
    }

    // Base of the pipeline stages; they sit on the virtual camera's hidden child "cm", as in Cinemachine 2.
    public abstract class CinemachineComponentBase : MonoBehaviour
    {
        internal bool removed;

        public abstract CinemachineCore.Stage Stage { get; }
        public virtual bool IsValid => enabled && VirtualCamera != null;

        public CinemachineVirtualCamera VirtualCamera
        {
            get
            {
                Transform t = transform;
                CinemachineVirtualCamera vcam = t.GetComponent<CinemachineVirtualCamera>();
                if (vcam == null && t.parent != null) vcam = t.parent.GetComponent<CinemachineVirtualCamera>();
                return vcam;
            }
        }

        public Transform FollowTarget => VirtualCamera == null ? null : VirtualCamera.Follow;
        public Transform LookAtTarget => VirtualCamera == null ? null : VirtualCamera.LookAt;
        public Vector3 FollowTargetPosition => FollowTarget != null ? FollowTarget.position : Vector3.zero;
        public Quaternion FollowTargetRotation => FollowTarget != null ? FollowTarget.rotation : Quaternion.identity;
        public Vector3 LookAtTargetPosition => LookAtTarget != null ? LookAtTarget.position : Vector3.zero;
        public Quaternion LookAtTargetRotation => LookAtTarget != null ? LookAtTarget.rotation : Quaternion.identity;

        public abstract void MutateCameraState(ref CameraState curState, float deltaTime);
    }

    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        public Transform m_LookAt;
        public Transform m_Follow;
        public LensSettings m_Lens = LensSettings.Default;

        public override Transform LookAt { get => m_LookAt; set => m_LookAt = value; }
        public override Transform Follow { get => m_Follow; set => m_Follow = value; }

        Transform Owner
        {
            get
            {
                Transform cm = transform.Find("cm");
                if (cm == null)
                {
                    var go = new GameObject("cm");
                    go.hideFlags = HideFlags.HideInHierarchy;
                    cm = go.transform;
                    cm.SetParent(transform, false);
                }
                return cm;
            }
        }

        CinemachineComponentBase[] Pipeline
        {
            get
            {
                Transform cm = transform.Find("cm");
                if (cm == null) return new CinemachineComponentBase[0];
                return cm.GetComponents<CinemachineComponentBase>().Where(c => c != null && !c.removed).OrderBy(c => (int)c.Stage).ToArray();
            }
        }

        public CinemachineComponentBase[] GetComponentPipeline() => Pipeline;

        public CinemachineComponentBase GetCinemachineComponent(CinemachineCore.Stage stage) => Pipeline.FirstOrDefault(c => c.Stage == stage);

        public T GetCinemachineComponent<T>() where T : CinemachineComponentBase => Pipeline.OfType<T>().FirstOrDefault();

        // A new component replaces the one of the same stage, as in Cinemachine.
        public T AddCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            Transform owner = Owner;
            T component = owner.gameObject.AddComponent<T>();
            foreach (CinemachineComponentBase c in Pipeline)
                if (c != component && c.Stage == component.Stage) Remove(c);
            return component;
        }

        public void DestroyCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            foreach (T c in Pipeline.OfType<T>().ToArray()) Remove(c);
        }

        static void Remove(CinemachineComponentBase c)
        {
            c.removed = true;
            Destroy(c);
        }

        /// <summary>
        /// Unlike Cinemachine 2, this stub invokes no CinemachineExtension callbacks during the
        /// pipeline, so extensions on the camera have no effect on its state; the pose starts from
        /// the transform each call, and deltaTime reaches only the pipeline stages.
        /// </summary>
        public override void InternalUpdateCameraState(Vector3 worldUp, float deltaTime)
        {
            var s = CameraState.Default;
            s.Lens = m_Lens;
            s.ReferenceUp = worldUp;
            s.RawPosition = transform.position;
            s.RawOrientation = transform.rotation;
            if (LookAt != null)
            {
                s.HasLookAt = true;
                s.ReferenceLookAt = LookAt.position;
            }
            bool moved = false, aimed = false;
            foreach (CinemachineComponentBase c in Pipeline)
            {
                if (!c.IsValid) continue;
                if (c.Stage == CinemachineCore.Stage.Noise) continue;
                Vector3 before = s.RawPosition;
                Quaternion rotBefore = s.RawOrientation;
                c.MutateCameraState(ref s, deltaTime);
                moved |= before != s.RawPosition;
                aimed |= rotBefore != s.RawOrientation;
            }
            // The transform takes the new position only if a Body or Aim stage moved it, and the
            // new rotation only if one turned it. Cinemachine 2 instead writes the position back
            // whenever Follow is set and the rotation whenever LookAt is set.
            if (moved) transform.position = s.RawPosition;
            if (aimed) transform.rotation = s.RawOrientation;
            foreach (CinemachineComponentBase c in Pipeline)
                if (c.IsValid && c.Stage == CinemachineCore.Stage.Noise) c.MutateCameraState(ref s, deltaTime);
            state = s;
            PreviousStateIsValid = true;
        }
    }
}
