/*
 * Camera asset variant that replays captured transform frames instead of following a path. It adds
 * an initial rotation, a fixed-duration flag and dead-zone size. hasFixedDuration still loads
 * values saved as isDurationEnabled.
 */
using System.Collections.Generic;
using UnityEngine;
using Cinemachine;
using UnityEngine.Serialization;
using DALVEBEX;

namespace Aquifer.Flow
{
    [CreateAssetMenu(fileName = "CameraData", menuName = "Flow/CameraData/FPS Track Camera")]
    public class FPSCameraData : CameraData
    {
        public Vector3 initialRotation;
        public List<DALVEBEX.TransformCapture.TransformFrame> frames;
        [FormerlySerializedAs("isDurationEnabled")]
        public bool hasFixedDuration;
        public float deadZoneWidth = 0.5f;
        public float deadZoneHeight = 0.5f;
    }
}
