using System;
using UnityEngine;

namespace Aquifer.BelvoLio
{
    /// <summary>
    /// Unity serializes this by field name, so renaming a field drops values already saved in
    /// scenes or assets.
    /// </summary>
    [Serializable]
    public struct EyeLockBounds
    {
        public float EyeInLimit;
        public float EyeOutLimit;
        public float EyeUpLimit;
        public float EyeDownLimit;
        public float NeckLeftLimit;
        public float NeckRightLimit;
        public float NeckUpLimit;
        public float NeckDownLimit;
        public float NeckTiltLimit;
        /// <summary>
        /// The move times and the rate below are tuning values; their units are set by the code
        /// that reads them.
        /// </summary>
        public float EyeMoveTime;
        public float NeckMoveTime;
        public float NeckMoveMinRate;
        public float EyeRotationXComp; //how much of x rotation is compensated with neck.
        public float EyeRotationZComp; //how much of z rotation is compensated with neck.
        /// <summary>
        /// When true, both eyes are driven as one.
        /// </summary>
        public bool LockEyesTogether;
    }
}
