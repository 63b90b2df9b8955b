using System;
using System.Collections.Generic;
using Aquifer.BelvoLio;
using Cinemachine;
using UnityEngine;

namespace Aquifer.Flow {
    /// <summary>
    /// ScriptableObject that contains the basic data for a Camera, including character it will be focusing on and basic data such as field of view
    /// </summary>
    [CreateAssetMenu(fileName = "CameraData", menuName = "Flow/CameraData/Camera")]
    public class CameraData : ScriptableObject
    {
        /// <summary>
        /// Set by Init; subclasses may override Init to set more fields.
        /// </summary>
        public string cameraName;
        public float fieldOfView;
        public NoiseSettings noiseProfile;

        [HideInInspector]
        public CinemachineVirtualCamera virtualCam;
        [HideInInspector]
        public FlowAsset entity;
        [HideInInspector]
        public int Index;
        [HideInInspector]
        public bool DepthOfField;
        [HideInInspector]
        public List<CharacterEyeLockData> CharacterEyeLock;

        public string cameraDataPath;
        public string recordDataJSON;
        public float duration;
        /// <summary>
        /// An alias of duration: writing minDuration changes duration, so the two can never differ.
        /// </summary>
        public float minDuration
        {
            get { return duration; }
            set { duration = value; }
        }
        /// <summary>
        /// Independent of duration, so nothing here keeps it at or above minDuration.
        /// </summary>
        public float maxDuration;
        /// <summary>
        /// -1 marks no character chosen; it is never a valid list index.
        /// </summary>
        [HideInInspector]
        public int characterFocusIndex = -1;
        /// <summary>
        /// Tags are stored as ints and shown as names from the CameraTags category, so reordering
        /// that category changes what saved tags mean.
        /// </summary>
        [EnumeratedString(Category="CameraTags")]
        public List<int> Tags;

        public virtual void Init(string name) {
            cameraName = name;
        }
    }
}
