/*
 * Camera asset variant for moves along a path: initial rotation, a waypoint list, optional aiming
 * at a character by index, and dead-zone size. FormerlySerializedAs keeps values saved as
 * isDurationEnabled loading into hasFixedDuration.
 */
using System.Collections.Generic;
using UnityEngine;
using Cinemachine;
using UnityEngine.Serialization;

namespace Aquifer.Flow
{
    [CreateAssetMenu(fileName = "CameraData", menuName = "Flow/CameraData/Dolly Track Camera")]
    public class DollyTrackCameraData : CameraData
    {

        public Vector3 initialRotation;
        public List<CinemachinePath.Waypoint> waypoints;
        [FormerlySerializedAs("isDurationEnabled")]
        public bool hasFixedDuration;
        public bool isAimEnabled;
        public int aimCharacterIndex;
        public float deadZoneWidth = 0.5f;
        public float deadZoneHeight = 0.5f;

        [HideInInspector]
        public CinemachinePath path;
    }
}
