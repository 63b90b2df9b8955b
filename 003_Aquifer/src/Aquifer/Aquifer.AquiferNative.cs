/*
 * Reports microphone and camera permission state and requests those permissions through static
 * members. Both status getters return NotDetermined, and both request methods return without
 * calling the supplied callback.
 */
using UnityEngine;

namespace Aquifer
{
    public class AquiferNative : MonoBehaviour
    {
        public enum PermissionStatus
        {
            NotDetermined = 0,
            Restricted = 1,
            Denied = 2,
            Authorized = 3,
        }

        /// <summary>
        /// Receives true when the permission was granted.
        /// </summary>
        public delegate void PermissionCallback(bool permissionGranted);

        public static PermissionStatus GetMicPermissionStatus()
        {
            return PermissionStatus.NotDetermined;
        }

        public static PermissionStatus GetCameraPermissionStatus()
        {
            return PermissionStatus.NotDetermined;
        }

        public static void RequestMicPermission(PermissionCallback callback)
        {
        }

        public static void RequestCameraPermission(PermissionCallback callback)
        {
        }
    }
}
