/*
 * Pairs a joint name with its rotation as a Quaternion.
 */
using UnityEngine;

public struct JointRotation
{
    public string Name;
    public Quaternion Rotation;
}
