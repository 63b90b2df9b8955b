// Stand-in for UnityEngine.XR.ARFoundation (no AR device here): the session and managers keep their settings and
// start/stop their subsystems with enable/disable; the session is unsupported, no face, plane or body is ever tracked
// and a raycast never hits.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.SubsystemsImplementation;
using UnityEngine.XR.ARSubsystems;

namespace UnityEngine.XR.ARFoundation
{
    public enum ARSessionState
    {
        None = 0,
        Unsupported = 1,
        CheckingAvailability = 2,
        NeedsInstall = 3,
        Installing = 4,
        Ready = 5,
        SessionInitializing = 6,
        SessionTracking = 7
    }

    public enum TrackingMode
    {
        DontCare = 0,
        RotationOnly = 1,
        PositionAndRotation = 2
    }

    public enum CameraFacingDirection
    {
        None = 0,
        World = 1,
        User = 2
    }

    public abstract class SubsystemLifecycleManager<TSubsystem> : MonoBehaviour where TSubsystem : SubsystemWithProvider, new()
    {
        private TSubsystem m_Subsystem;

        /// <summary>
        /// Always builds a subsystem with new on first use; AR Foundation takes it from the active
        /// XR loader and leaves it null when none provides one.
        /// </summary>
        public TSubsystem subsystem => m_Subsystem ?? (m_Subsystem = new TSubsystem());

        protected virtual void OnEnable()
        {
            subsystem.Start();
        }

        protected virtual void OnDisable()
        {
            subsystem.Stop();
        }
    }

    public sealed class ARSession : SubsystemLifecycleManager<XRSessionSubsystem>
    {
        static ARSession()
        {
            StandInEngine.Resetting += () => state = ARSessionState.None;
        }

        // The availability check finds no AR device on this machine.
        public static ARSessionState state { get; private set; }

        /// <summary>
        /// Fixed at DontCare; AR Foundation reports the tracking mode that the session subsystem
        /// actually uses.
        /// </summary>
        public TrackingMode currentTrackingMode => TrackingMode.DontCare;

        protected override void OnEnable()
        {
            base.OnEnable();
            // The state is set at once, without passing through CheckingAvailability as AR
            // Foundation's asynchronous availability check does.
            state = ARSessionState.Unsupported;
        }

        // Nothing is tracked, so a reset only restarts the running subsystem.
        public void Reset()
        {
            if (!subsystem.running) return;
            subsystem.Stop();
            subsystem.Start();
        }
    }

    public class ARSessionOrigin : MonoBehaviour
    {
        private Camera m_Camera;

        // Set as the scene sets it; when unset, the camera under the origin.
        public Camera camera
        {
            get => m_Camera != null ? m_Camera : (m_Camera = GetComponentInChildren<Camera>());
            set => m_Camera = value;
        }
    }

    public sealed class ARCameraManager : SubsystemLifecycleManager<XRCameraSubsystem>
    {
        public XRCameraConfiguration? currentConfiguration { get; set; }

        public CameraFacingDirection requestedFacingDirection
        {
            get
            {
                if ((subsystem.requestedCamera & Feature.UserFacingCamera) != 0) return CameraFacingDirection.User;
                if ((subsystem.requestedCamera & Feature.WorldFacingCamera) != 0) return CameraFacingDirection.World;
                return CameraFacingDirection.None;
            }
            set
            {
                Feature camera = subsystem.requestedCamera & ~(Feature.UserFacingCamera | Feature.WorldFacingCamera);
                if (value == CameraFacingDirection.User) camera |= Feature.UserFacingCamera;
                if (value == CameraFacingDirection.World) camera |= Feature.WorldFacingCamera;
                subsystem.requestedCamera = camera;
            }
        }

        // No camera device: no configuration to offer.
        public NativeArray<XRCameraConfiguration> GetConfigurations(Allocator allocator)
        {
            return new NativeArray<XRCameraConfiguration>(0, allocator);
        }
    }

    public sealed class ARFaceManager : SubsystemLifecycleManager<XRFaceSubsystem>
    {
    }

    public sealed class ARPlaneManager : SubsystemLifecycleManager<XRPlaneSubsystem>
    {
    }

    public struct ARRaycastHit
    {
        public Pose pose { get; }
    }

    public sealed class ARRaycastManager : MonoBehaviour
    {
        // No plane or feature is ever tracked here, so nothing is hit.
        public bool Raycast(Vector2 screenPoint, List<ARRaycastHit> hitResults, TrackableType trackableTypes = TrackableType.All)
        {
            if (hitResults == null) throw new ArgumentNullException(nameof(hitResults));
            hitResults.Clear();
            return false;
        }
    }

    public sealed class ARPoseDriver : MonoBehaviour
    {
    }

    public sealed class ARCameraBackground : MonoBehaviour
    {
    }

    public sealed class ARHumanBody : MonoBehaviour
    {
        public NativeArray<XRHumanBodyJoint> joints => default;
    }

    public struct ARFaceUpdatedEventArgs
    {
        public ARFaceUpdatedEventArgs(ARFace face)
        {
            this.face = face;
        }

        public ARFace face { get; }
    }

    public sealed class ARFace : MonoBehaviour
    {
        public event Action<ARFaceUpdatedEventArgs> updated;

        public TrackingState trackingState => TrackingState.None;

        public NativeArray<Vector3> vertices => default;
        public NativeArray<Vector3> normals => default;
        public NativeArray<int> indices => default;
        public NativeArray<Vector2> uvs => default;
    }
}
