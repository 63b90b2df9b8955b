/*
 * Declares flow data types: background presets, per-character eye-lock targets, expression,
 * face-layer, blend-shape and look track data, plus camera record types and face transform kinds.
 * Most structs are marked Serializable. RuntimeFaceData is not; it holds an AnimationCurve
 * together with the relative path, property name and Type it applies to.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.Flow.UI;
using Newtonsoft.Json;

using Studio = Aquifer.BelvoLio.Studio;
using Aquifer.BelvoLio;
using Image = UnityEngine.UI.Image;
using Vector3 = UnityEngine.Vector3;
using Object = UnityEngine.Object;
using BoingKit;
using Poser = Aquifer.BelvoLio.Poser;
using CSUE.UniFBX;
using LookTrackData = Aquifer.Flow.SerializableLookTrackData;

namespace Aquifer.Flow
{
    [Serializable]
    public struct BackgroundPreset
    {
        public Sprite sprite;
        public Color color;
        public Image.Type type;
    }

    /// <summary>
    /// Identifies the character by name rather than by index, with an EyeLockLocation as the
    /// target.
    /// </summary>
    [Serializable]
    public struct CharacterEyeLockData
    {
        public string characterName;
        public EyeLockLocation target;
    }

    /// <summary>
    /// None is zero, so a default CharacterEyeLockData has no target. The other members cover
    /// camera and stage spots, the head and hands of four characters, and 32 points of interest.
    /// </summary>
    public enum EyeLockLocation
    {
        None,
        TowardsCamera,
        NarrowLeftCamera,
        NarrowRightCamera,
        FarLeftCamera,
        FarRightCamera,
        StageCenter,
        NarrowStageLeft,
        NarrowStageRight,
        FarStageLeft,
        FarStageRight,
        Character1Head,
        Character1LeftHand,
        Character1RightHand,
        Character2Head,
        Character2LeftHand,
        Character2RightHand,
        Character3Head,
        Character3LeftHand,
        Character3RightHand,
        Character4Head,
        Character4LeftHand,
        Character4RightHand,
        PointOfInterest1,
        PointOfInterest2,
        PointOfInterest3,
        PointOfInterest4,
        PointOfInterest5,
        PointOfInterest6,
        PointOfInterest7,
        PointOfInterest8,
        PointOfInterest9,
        PointOfInterest10,
        PointOfInterest11,
        PointOfInterest12,
        PointOfInterest13,
        PointOfInterest14,
        PointOfInterest15,
        PointOfInterest16,
        PointOfInterest17,
        PointOfInterest18,
        PointOfInterest19,
        PointOfInterest20,
        PointOfInterest21,
        PointOfInterest22,
        PointOfInterest23,
        PointOfInterest24,
        PointOfInterest25,
        PointOfInterest26,
        PointOfInterest27,
        PointOfInterest28,
        PointOfInterest29,
        PointOfInterest30,
        PointOfInterest31,
        PointOfInterest32,
    }

    /// <summary>
    /// startTime, length and endTime are independent fields, and nothing here derives one from
    /// another. layerSnippets is null in a default instance.
    /// </summary>
    [Serializable]
    public struct SerializableExpressionTrackData
    {
        public string expressionName;
        public AssetHash emoteHash;
        public AssetHash moodHash;
        public int characterIndex;
        public string moodName;
        public float startTime;
        public float length;
        public float endTime;
        public int layeringSeed;
        public List<FaceLayerSnippet> layerSnippets;
    }

    [Serializable]
    public struct FaceLayerSnippet
    {
        public string moodName;
        public string faceName;
        public float intensity;
        public float startTime;
        public float length;
        /// <summary>
        /// Nullable, so an unset blend speed (null) stays distinct from zero.
        /// </summary>
        public float? blendSpeed;
    }

    [Serializable]
    public struct BlendShapeExpression
    {
        public string blendShapeName;
        public float blendShapeValue;
    }

    /// <summary>
    /// Uses startTime and stopTime, with no separate length.
    /// </summary>
    [Serializable]
    public struct SerializableLookTrackData
    {
        public string displayName;
        public float startTime;
        public float stopTime;
        public AssetHash lookAnimHash;
        public int characterIndex;
    }

    public enum CameraRecordType
    {
        None,
        SnapShot,
        ARRecord
    }

    public enum FaceTransformType
    {
        Face,
        Head,
        Neck,
        Twist,
    }

    /// <summary>
    /// Not marked Serializable, unlike the structs above; type is a System.Type value.
    /// </summary>
    public struct RuntimeFaceData
    {
        public AnimationCurve animationCurve;
        public string relativePath;
        public string propertyName;
        public Type type;
        public FaceTransformType transformType;
    }
}
