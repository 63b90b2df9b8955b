/*
 * Holds one float weight per facial blend shape as an editable asset and exports them through
 * Index as a name-to-value map. Every weight defaults to 0.01, and the field names and keys match
 * SmoothingProfile exactly, so one key can read the same blend shape from both profiles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "ThinningProfile", menuName = "Data/Thinning")]
public class ThinningProfile : ScriptableObject
{
    /// <summary>
    /// Free-text label stored in the asset; nothing in this class reads it, and it is separate from
    /// the asset's file name.
    /// </summary>
    public string Name;

    /// <summary>
    /// The Header only groups the following fields in the inspector; all 52 weights share a default
    /// of 0.01, and no range is enforced, so any float, including zero or a negative value, passes
    /// through Index unchanged.
    /// </summary>
    [Header("BlendShapes")]
    public float BrowDownLeft = 0.01f;
    public float BrowDownRight = 0.01f;
    public float BrowInnerUp = 0.01f;
    public float BrowOuterUpLeft = 0.01f;
    public float BrowOuterUpRight = 0.01f;
    public float CheekPuff = 0.01f;
    public float CheekSquintLeft = 0.01f;
    public float CheekSquintRight = 0.01f;
    public float EyeBlinkLeft = 0.01f;
    public float EyeBlinkRight = 0.01f;
    public float EyeLookDownLeft = 0.01f;
    public float EyeLookDownRight = 0.01f;
    public float EyeLookInLeft = 0.01f;
    public float EyeLookInRight = 0.01f;
    public float EyeLookOutLeft = 0.01f;
    public float EyeLookOutRight = 0.01f;
    public float EyeLookUpLeft = 0.01f;
    public float EyeLookUpRight = 0.01f;
    public float EyeSquintLeft = 0.01f;
    public float EyeSquintRight = 0.01f;
    public float EyeWideLeft = 0.01f;
    public float EyeWideRight = 0.01f;
    public float JawForward = 0.01f;
    public float JawLeft = 0.01f;
    public float JawOpen = 0.01f;
    public float JawRight = 0.01f;
    public float MouthClose = 0.01f;
    public float MouthDimpleLeft = 0.01f;
    public float MouthDimpleRight = 0.01f;
    public float MouthFrownLeft = 0.01f;
    public float MouthFrownRight = 0.01f;
    public float MouthFunnel = 0.01f;
    public float MouthLeft = 0.01f;
    public float MouthLowerDownLeft = 0.01f;
    public float MouthLowerDownRight = 0.01f;
    public float MouthPressLeft = 0.01f;
    public float MouthPressRight = 0.01f;
    public float MouthPucker = 0.01f;
    public float MouthRight = 0.01f;
    public float MouthRollLower = 0.01f;
    public float MouthRollUpper = 0.01f;
    public float MouthShrugLower = 0.01f;
    public float MouthShrugUpper = 0.01f;
    public float MouthSmileLeft = 0.01f;
    public float MouthSmileRight = 0.01f;
    public float MouthStretchLeft = 0.01f;
    public float MouthStretchRight = 0.01f;
    public float MouthUpperUpLeft = 0.01f;
    public float MouthUpperUpRight = 0.01f;
    public float NoseSneerLeft = 0.01f;
    public float NoseSneerRight = 0.01f;
    /// <summary>
    /// Last of the 52 weights; a field added after it needs its own entry in Index, or Index leaves
    /// it out without any error, and keeping the key sets matched means adding it to
    /// SmoothingProfile as well.
    /// </summary>
    public float TongueOut = 0.01f;

    /// <summary>
    /// Builds a new dictionary on every call and copies each weight by value, so a returned
    /// dictionary does not follow later edits to the fields. Keys are the field names with a
    /// lowercase first letter, e.g. field MouthPucker becomes key "mouthPucker", and the default
    /// comparer is case-sensitive, so a lookup of "MouthPucker" finds nothing.
    /// </summary>
    public Dictionary<string, float> Index()
    {
        // Each entry goes through Add, so a duplicated key would throw ArgumentException on every
        // call; the key order follows the field order but has no effect on lookups.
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
