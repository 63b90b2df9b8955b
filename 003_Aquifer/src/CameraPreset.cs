/*
 * Stores a camera position, a rotation as a Vector3, and a text string.
 */
using System;
using UnityEngine;

[Serializable]
public struct CameraPreset
{
    public Vector3 position;
    public Vector3 rotation;
    public string text;
}
