/*
 * Extends the shared camera asset with character-framing settings: shot size, horizontal
 * placement, a follow toggle, and offsets for head, follow and aim. It only holds data, and other
 * code reads these fields.
 */
using UnityEngine;
using Cinemachine;

namespace Aquifer.Flow
{
    [CreateAssetMenu(fileName = "CameraData", menuName = "Flow/CameraData/Character Camera")]
    public class CharacterCameraData : CameraData
    {
        public enum ShotType {
            CloseUp,
            Medium,
            Wide
        }

        public enum ShotOption {
            Center,
            Left,
            Right
        }

        public ShotType shotType;
        public ShotOption shotOption;
        public bool isFollowEnabled;
        public Vector3 headOffset;
        public Vector3 followOffset;
        public Vector3 aimOffset;
    }
}
