using System;
using System.Collections.Generic;
using Aquifer.DataSerialization;
using FbxFileUtils;
using UnityEngine;
using Aquifer.BelvoLio;

namespace Aquifer.Flow
{
    /// <summary>
    /// This File contains all the necessary data to load an entire flow. It is broken into sub classes for face, body, camera, audio, and future tracks
    /// such as expressions and looks.
    /// From this point we can easily load the whole flow in the AssetLoader
    /// </summary>
    [CreateAssetMenu(fileName = "Flow", menuName = "Flow/FlowSaveData")]
    public class FlowSaveData : ScriptableObject
    {
        /// <summary>
        /// Static, so it is not saved; v holds the version the file was written with.
        /// </summary>
        public static float version = 1f;
        public float v;

        public List<SerializableBodyTrackData> allBodyTrackData = new List<SerializableBodyTrackData>();
        public List<SerializableFaceTrackData> allFaceTrackData = new List<SerializableFaceTrackData>();
        public List<SerializableCameraTrackData> allCameraTrackData = new List<SerializableCameraTrackData>();
        public List<SerializableAudioTrackData> allAudioTrackData = new List<SerializableAudioTrackData>();
        public List<SerializableExpressionTrackData> allExpressionTrackData = new List<SerializableExpressionTrackData>();

        /// <summary>
        /// Contains the initial set of expression tracks and layer and their values for all show presets
        /// </summary>
        public List<SerializableExpressionTrackData> defaultExpressionData = new List<SerializableExpressionTrackData>();
        public List<SerializableLookTrackData> allLookTrackData = new List<SerializableLookTrackData>();

        public bool isAR;
        public float duration;
        public string clientId;
        public string kitName;
        public string flowName;
        public string teamName;
        /// <summary>
        /// Header fields used to name and validate the save.
        /// </summary>
        public string saveName;
        public string creationDate;
        public string lastModifiedDate;
        public string cameraAspect;

        //balloon
        public string textBalloon = "Celebrate!";
        public float balloonScale = 1;
        public float balloonPowerH = 3.5f;
        public float balloonPowerV = 0.0075f;
        public float balloonSpeedH = 5;
        public float balloonSpeedV = 0.9f;
        public bool pop = true;
        public float popDuration = 3;
        public int randomSeed;

        /// <summary>
        /// An empty string until Init stamps a timestamp id.
        /// </summary>
        public string id = "";

        /// <summary>
        /// The default export is 1920x1080 mp4.
        /// </summary>
        public Vector2 exportResolution = new Vector2(1920, 1080);
        public string exportFormat = "mp4";
        public bool exportAlpha;

        /// <summary>
        /// Check the saved header data and make sure it is valid, if not, cancel the load
        /// </summary>
        /// <returns>If the save data is valid to load as a flow</returns>
        public bool IsValid()
        {
            // An exact float match: any saved version other than the current one is refused, with
            // no migration.
            if (v != FlowSaveData.version)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Initialize metadata like creation date and kit name 
        /// </summary>
        public void Init()
        {
            // Second precision, as in "20240102030405", so two saves in the same second share an
            // id.
            id = DateTime.Now.ToString("yyyyMMddHHmmss");
            creationDate = DateTime.Now.ToShortDateString();

            // Kit name order is the loaded studio kit, then a name built from clientId, then only
            // a logged error that leaves it empty.
            if (string.IsNullOrEmpty(kitName))
            {
                if (AddressablesLoader.currentStudioKit != null)
                {
                    kitName = AddressablesLoader.currentStudioKit.name;
                }
                else if (!string.IsNullOrEmpty(clientId))
                {
                    kitName = "StudioKit_" + clientId;
                }
                else
                {
                    Debug.LogError("Cant Find Kit name");
                }
            }

            // isAR is copied from the loaded flow only when flowName is empty, so this check must
            // come before flowName is filled below.
            if (string.IsNullOrEmpty(flowName))
            {
                isAR = Singleton<AssetLoader>.Instance.LoadedFlowData.isAR;
            }

            if (string.IsNullOrEmpty(flowName))
            {
                flowName = Singleton<AssetLoader>.Instance.LoadedFlowData.name;
            }

            if (string.IsNullOrEmpty(saveName))
            {
                saveName = Paths.GetFlowFolderName();
            }

            // Zero or negative durations become 30 seconds.
            if (duration <= 0f)
            {
                duration = 30f;
            }

            // Needs a signed-in Firebase user; with none, CurrentUser is null and this throws.
            if (string.IsNullOrEmpty(teamName))
            {
                teamName = UserStorage.auth.CurrentUser.UserId;
            }

            // The version is stamped last so the save passes IsValid.
            v = version;
        }
    }
}
