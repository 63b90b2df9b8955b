// Stand-in for UnityEngine.SubsystemsImplementation and the AR subsystems of UnityEngine.XR.ARSubsystems (no AR device here):
// a subsystem keeps its running state and the features asked of it; it never tracks anything.
using UnityEngine;

namespace UnityEngine.SubsystemsImplementation
{
    public abstract class SubsystemWithProvider
    {
        public bool running { get; private set; }

        public void Start()
        {
            running = true;
        }

        public void Stop()
        {
            running = false;
        }
    }
}

namespace UnityEngine.XR.ARSubsystems
{
    using UnityEngine.SubsystemsImplementation;

    public enum TrackingState
    {
        None = 0,
        Limited = 1,
        Tracking = 2
    }

    [System.Flags]
    public enum TrackableType
    {
        None = 0,
        PlaneWithinPolygon = 1,
        PlaneWithinBounds = 2,
        PlaneWithinInfinity = 4,
        PlaneEstimated = 8,
        Planes = PlaneWithinPolygon | PlaneWithinBounds | PlaneWithinInfinity | PlaneEstimated,
        FeaturePoint = 16,
        Image = 32,
        Face = 64,
        All = Planes | FeaturePoint | Image | Face
    }

    [System.Flags]
    public enum Feature : ulong
    {
        None = 0,
        WorldFacingCamera = 1 << 0,
        UserFacingCamera = 1 << 1,
        RotationOnly = 1 << 2,
        PositionAndRotation = 1 << 3,
        FaceTracking = 1 << 4,
        PlaneTracking = 1 << 5
    }

    public struct XRCameraConfiguration
    {
        private Vector2Int m_Resolution;

        public XRCameraConfiguration(Vector2Int resolution)
        {
            m_Resolution = resolution;
        }

        public Vector2Int resolution => m_Resolution;
        public int width => m_Resolution.x;
        public int height => m_Resolution.y;

        public override string ToString() => $"{width}x{height}";
    }

    public struct XRHumanBodyJoint
    {
        /// <summary>
        /// This stub has no constructor and no setter, so localPose is always default(Pose), with a
        /// zero position and an all-zero rotation rather than identity; in ARSubsystems the joint
        /// is built from the provider's data and also carries its index, parent index, scales,
        /// anchor pose and tracked flag.
        /// </summary>
        public Pose localPose { get; }
    }

    public class XRSessionSubsystem : SubsystemWithProvider
    {
        public Feature requestedTrackingMode { get; set; }
    }

    public class XRCameraSubsystem : SubsystemWithProvider
    {
        public Feature requestedCamera { get; set; }
    }

    public class XRFaceSubsystem : SubsystemWithProvider
    {
    }

    public class XRPlaneSubsystem : SubsystemWithProvider
    {
    }
}
