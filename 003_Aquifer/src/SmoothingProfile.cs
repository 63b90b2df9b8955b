/*
 * Holds one float weight per facial blend shape as an editable asset and exports them through
 * Index as a name-to-value map. Every weight defaults to 0.5 until it is changed in the inspector
 * or the asset. Index reads the fields when it is called, so each call returns the current values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "SmoothingProfile", menuName = "Data/Smoothing")]
public class SmoothingProfile : ScriptableObject
{
    /// <summary>
    /// Free-text label stored in the asset; nothing in this class reads it, and it is separate from
    /// the asset's file name.
    /// </summary>
    public string Name;

    /// <summary>
    /// The Header only groups the following fields in the inspector; all 52 weights share a default
    /// of 0.5, and no range is enforced, so negative or large values pass through Index unchanged.
    /// </summary>
    [Header("BlendShapes")]
    public float BrowDownLeft = 0.5f;
    public float BrowDownRight = 0.5f;
    public float BrowInnerUp = 0.5f;
    public float BrowOuterUpLeft = 0.5f;
    public float BrowOuterUpRight = 0.5f;
    public float CheekPuff = 0.5f;
    public float CheekSquintLeft = 0.5f;
    public float CheekSquintRight = 0.5f;
    public float EyeBlinkLeft = 0.5f;
    public float EyeBlinkRight = 0.5f;
    public float EyeLookDownLeft = 0.5f;
    public float EyeLookDownRight = 0.5f;
    public float EyeLookInLeft = 0.5f;
    public float EyeLookInRight = 0.5f;
    public float EyeLookOutLeft = 0.5f;
    public float EyeLookOutRight = 0.5f;
    public float EyeLookUpLeft = 0.5f;
    public float EyeLookUpRight = 0.5f;
    public float EyeSquintLeft = 0.5f;
    public float EyeSquintRight = 0.5f;
    public float EyeWideLeft = 0.5f;
    public float EyeWideRight = 0.5f;
    public float JawForward = 0.5f;
    public float JawLeft = 0.5f;
    public float JawOpen = 0.5f;
    public float JawRight = 0.5f;
    public float MouthClose = 0.5f;
    public float MouthDimpleLeft = 0.5f;
    public float MouthDimpleRight = 0.5f;
    public float MouthFrownLeft = 0.5f;
    public float MouthFrownRight = 0.5f;
    public float MouthFunnel = 0.5f;
    public float MouthLeft = 0.5f;
    public float MouthLowerDownLeft = 0.5f;
    public float MouthLowerDownRight = 0.5f;
    public float MouthPressLeft = 0.5f;
    public float MouthPressRight = 0.5f;
    public float MouthPucker = 0.5f;
    public float MouthRight = 0.5f;
    public float MouthRollLower = 0.5f;
    public float MouthRollUpper = 0.5f;
    public float MouthShrugLower = 0.5f;
    public float MouthShrugUpper = 0.5f;
    public float MouthSmileLeft = 0.5f;
    public float MouthSmileRight = 0.5f;
    public float MouthStretchLeft = 0.5f;
    public float MouthStretchRight = 0.5f;
    public float MouthUpperUpLeft = 0.5f;
    public float MouthUpperUpRight = 0.5f;
    public float NoseSneerLeft = 0.5f;
    public float NoseSneerRight = 0.5f;
    /// <summary>
    /// Last of the 52 weights; a field added after it needs its own entry in Index, or Index leaves
    /// it out without any error.
    /// </summary>
    public float TongueOut = 0.5f;

    /// <summary>
    /// Builds a new dictionary on every call and copies each weight by value, so later edits to the
    /// fields do not change a dictionary already returned. Keys are the field names with a
    /// lowercase first letter, e.g. field JawOpen becomes key "jawOpen", and the default comparer
    /// is case-sensitive, so a lookup of "JawOpen" finds nothing.
    /// </summary>
    public Dictionary<string, float> Index()
    {
        // A collection initializer calls Add for each entry, so a repeated key here would throw
        // ArgumentException every time Index runs; each key must stay unique.
        return new Dictionary<string, float>()
        {
            { "browDownLeft", BrowDownLeft },
            { "browDownRight", BrowDownRight },
            { "browInnerUp", BrowInnerUp },
            { "browOuterUpLeft", BrowOuterUpLeft },
            { "browOuterUpRight", BrowOuterUpRight },
            { "cheekPuff", CheekPuff },
            { "cheekSquintLeft", CheekSquintLeft },
            { "cheekSquintRight", CheekSquintRight },
            { "eyeBlinkLeft", EyeBlinkLeft },
            { "eyeBlinkRight", EyeBlinkRight },
            { "eyeLookDownLeft", EyeLookDownLeft },
            { "eyeLookDownRight", EyeLookDownRight },
            { "eyeLookInLeft", EyeLookInLeft },
            { "eyeLookInRight", EyeLookInRight },
            { "eyeLookOutLeft", EyeLookOutLeft },
            { "eyeLookOutRight", EyeLookOutRight },
            { "eyeLookUpLeft", EyeLookUpLeft },
            { "eyeLookUpRight", EyeLookUpRight },
            { "eyeSquintLeft", EyeSquintLeft },
            { "eyeSquintRight", EyeSquintRight },
            { "eyeWideLeft", EyeWideLeft },
            { "eyeWideRight", EyeWideRight },
            { "jawForward", JawForward },
            { "jawLeft", JawLeft },
            { "jawOpen", JawOpen },
            { "jawRight", JawRight },
            { "mouthClose", MouthClose },
            { "mouthDimpleLeft", MouthDimpleLeft },
            { "mouthDimpleRight", MouthDimpleRight },
            { "mouthFrownLeft", MouthFrownLeft },
            { "mouthFrownRight", MouthFrownRight },
            { "mouthFunnel", MouthFunnel },
            { "mouthLeft", MouthLeft },
            { "mouthLowerDownLeft", MouthLowerDownLeft },
            { "mouthLowerDownRight", MouthLowerDownRight },
            { "mouthPressLeft", MouthPressLeft },
            { "mouthPressRight", MouthPressRight },
            { "mouthPucker", MouthPucker },
            { "mouthRight", MouthRight },
            { "mouthRollLower", MouthRollLower },
            { "mouthRollUpper", MouthRollUpper },
            { "mouthShrugLower", MouthShrugLower },
            { "mouthShrugUpper", MouthShrugUpper },
            { "mouthSmileLeft", MouthSmileLeft },
            { "mouthSmileRight", MouthSmileRight },
            { "mouthStretchLeft", MouthStretchLeft },
            { "mouthStretchRight", MouthStretchRight },
            { "mouthUpperUpLeft", MouthUpperUpLeft },
            { "mouthUpperUpRight", MouthUpperUpRight },
            { "noseSneerLeft", NoseSneerLeft },
            { "noseSneerRight", NoseSneerRight },
            { "tongueOut", TongueOut },
            };
    }
}
