using System;
using System.Collections.Generic;
using Aquifer.BelvoLio;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Animations;

namespace Aquifer.Flow
{
    /// Serializable track data that points to the ts files. This will also be converted into the flowsavedata
    [Serializable]
    public class FlowTrackData
    {
        /// <summary>
        /// Times are in seconds on the timeline.
        /// </summary>
        public float startTime;
        public float stopTime;
        public UnityEngine.Object obj;

        /// <summary>
        /// Runtime only; never saved.
        /// </summary>
        [NonSerialized]
        public bool isPartial;
    }

    //class that holds the data for a single timeline preset's camera, and the associated chunk of motion data
    //Note that this is not the whole camera resizing, only this chunk of camera data that must be applied.

    [Serializable]
    public class ARRecordData
    {
        /// <summary>
        /// Recorded transform frames for one camera chunk, lasting duration seconds.
        /// </summary>
        public List<DALVEBEX.TransformCapture.TransformFrame> captureFrames;
        public float duration;
        public string camName;
    }
}
