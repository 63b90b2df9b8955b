/*
 * A serializable named transform with tags, a default camera noise profile and minimum and maximum
 * durations; characters take its position and rotation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Cinemachine;


namespace Aquifer.Flow
{
    [Serializable]
    public class FlowLocator
    {
        public string Name = "";
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public List<int> tags;
        public NoiseSettings defaultNoiseProfile;
        public float minDuration;
        public float maxDuration;
    }
}
