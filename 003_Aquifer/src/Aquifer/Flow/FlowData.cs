/*
 * Defines one flow as an asset: the stage and its prefab, camera locators and camera assets, which
 * character stands at which locator, default save data and audio clips, prosody sequences played
 * before and after, tag state machines, and feature toggles. The small serializable classes below
 * are the entry types that FlowData's lists and fields store. Nothing here acts on the settings;
 * other code reads them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Serialization;
using Aquifer.BelvoLio;
using Object = UnityEngine.Object;
using Unity.Collections;

namespace Aquifer.Flow
{
    /// <summary>
    /// This class holds all the information about the currently loaded scene if you wanted to save it, 
    /// but doesnt need to contain any visual assets.
    /// </summary>
    [CreateAssetMenu(fileName = "Flow", menuName = "Flow/FlowData")]
    public class FlowData : DisplayData
    {
        public bool isAR;
        public StageData selectedStage;
        public GameObject flowStagePrefab;
        public List<FlowLocator> selectedCameraLocations;
        public FlowLocator DefaultCameraLocation;
        public List<CameraData> CamData;

        /// <summary>
        /// Each entry pairs one character asset with the locator where that character is placed.
        /// </summary>
        public List<CharacterLocation> selectedCharacterLocations;

        public FlowSaveData defaultData;
        public List<DefaultClip> defaultAudioClips;
        /// <summary>
        /// Both prosody sequence lists start empty rather than null, so they can be iterated on a
        /// new asset straight away.
        /// </summary>
        public List<ProsodyPreSequence> PreSequences = new List<ProsodyPreSequence>();
        public List<ProsodyPostSequence> PostSequences = new List<ProsodyPostSequence>();
        public AnimTagStateMachine AnimStateMachine;
        public CameraTagStateMachine CameraStateMachine;
        public Transform StageDirectionOverride;
        public string ProsodyFlowCharacterName;

        [Tooltip("Check this to show scene wizard pop up as soon as the flow is loaded.")]
        public bool OpenSceneWizOnLoad;
        
        [Tooltip("Check this to allow the use of AI Quick Create with this flow")]
        public bool quickCreateEnabled;

        [Tooltip("Check this to turn off post processing on the render camera")]
        public bool disablePostProcessing;

        [Header("3D Balloon Text")]
        [Tooltip("Whether or not you want the 3D balloon text to spawn when this flow is loaded")]
        public bool shouldSpawnBalloonText;
        [Tooltip("The offset from the character, where the balloon text will spawn")]
        public Vector3 BalloonSpawnLocation;
        /// <summary>
        /// Stored next to BalloonSpawnLocation so the balloon's position and rotation are set from
        /// the same asset.
        /// </summary>
        public Quaternion BalloonSpawnRotation;

        public bool supportsAlphaExport = false;
    }

    [Serializable]
    public class CharacterLocation
    {
        public CharacterData character;
        public FlowLocator location;
    }

    [Serializable]
    public class DefaultClip
    {
        public AudioClip clip;
        public string clipName;
        public string category;
        public CharacterData character;
    }

    /// <summary>
    /// A named animation and camera shot used as a pre-sequence. AnimationStartOffset and
    /// CameraStartOffset let the animation and the camera begin at different times, and
    /// CameraDuration and SoloDuration are stored separately from them.
    /// </summary>
    [Serializable]
    public class ProsodyPreSequence
    {
        public string Name;
        public AnimationData Animation;
        public FlowLocator CameraStaticLocator;
        public CameraData Camera;
        public float AnimationStartOffset;
        public float CameraStartOffset;
        public float CameraDuration;

        public float SoloDuration;
    }

    /// <summary>
    /// Has the same fields as ProsodyPreSequence but is a distinct type, so PreSequences and
    /// PostSequences cannot hold each other's entries.
    /// </summary>
    [Serializable]
    public class ProsodyPostSequence
    {
        public string Name;
        public AnimationData Animation;
        public FlowLocator CameraStaticLocator;
        public CameraData Camera;
        public float AnimationStartOffset;
        public float CameraStartOffset;
        public float CameraDuration;

        public float SoloDuration;
    }
}
