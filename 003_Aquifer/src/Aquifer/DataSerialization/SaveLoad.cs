/*
 * Captures the live editor scene into a FlowSaveData asset, writes it to disk as JSON, and
 * rebuilds the scene's settings from such a file. SaveFlowData gathers character, camera, audio
 * and balloon state from scene singletons into LoadedData, and WriteSaveFile serializes it to the
 * save path or to a temp folder. Every save and load path replaces the static LoadedData, and the
 * static oldSaveName lets WriteSaveFile tell a rename from an ordinary save. LoadUserData reads a
 * file or falls back to the flow's default data, validates it, and pushes balloon values into the
 * UI panels and a spawned balloon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using Aquifer.BelvoLio;
using Aquifer.BelvoLio.Poser;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using System.Text.RegularExpressions;

namespace Aquifer.DataSerialization
{
    public static class SaveLoad
    {
        /// <summary>
        /// The save currently being edited; every save, duplicate, rename and load path replaces
        /// it, and SaveFlowData fills this same instance in place rather than building a new one.
        /// </summary>
        public static FlowSaveData LoadedData;
        /// <summary>
        /// Set after every write, temp writes included, to the exact file path that was written.
        /// </summary>
        public static string lastSavePath; // Used in testing
        /// <summary>
        /// Set from the loaded save's name in LoadUserData, and to the written name after each
        /// non-temp WriteSaveFile. WriteSaveFile compares it with the
        /// outgoing saveName to detect a rename. If it is still null when the save folder already
        /// exists, that comparison throws.
        /// </summary>
        public static string oldSaveName;
        /// <summary>
        /// The id the data had right after LoadUserData; nothing in this class changes it when
        /// later saves run.
        /// </summary>
        public static string getOriginalID;

        #region saving

        /// <summary>
        /// Raised only in the rename branch of WriteSaveFile and read by the nested write that
        /// branch triggers, so the folder listing in files is copied at most once per rename.
        /// </summary>
        private static bool copyDependencies;
        private static DirectoryInfo dir;
        /// <summary>
        /// Folder listing taken from the current save's folder in the rename branch; it is only
        /// used when copyDependencies is set.
        /// </summary>
        private static FileInfo[] files;

        /// <summary>
        /// Description:
        /// Saves the current state of the entire scene and all members and data included within that scene based
        /// on the parameters in the flow object.
        /// 
        /// Inputs:
        /// saveName - Optional parameter specifying the save name. If not provided, the database identifier will be used.
        /// </summary>
        public static void SaveUserData(string saveName = null) 
        {
            // The timeline is stopped before any of its state is read, so SaveFlowData records
            // track data while playback is not changing it.
            Singleton<AquiferTimelineController>.Instance.Stop();
            Debug.Log("Saving user data");
            FlowSaveData data = SaveFlowData(saveName);
            // The name is read back from data because SaveFlowData may have stripped characters
            // from saveName or replaced a missing name.
            Singleton<AssetLoader>.Instance.LoadedFlowSaveName = data.saveName;

            WriteSaveFile(data);

            // The screenshot is stored under the save folder using the data id, so it sits beside
            // the save file written just above.
            string path = Path.Combine(Paths.GetSaveFolderPath(), data.id);
            ScreenShotCapture.Capture(Camera.main, path);
		}

        /// <summary>
        /// Description:
        /// Saves the given flow data
        /// </summary>
        /// <param name="saveData"></param>
        public static void SaveUserData(FlowSaveData saveData)
        {
            Singleton<AquiferTimelineController>.Instance.Stop();
            // LoadedData is set here as well as inside WriteSaveFile, so callers see the new data
            // even before the write runs.
            LoadedData = saveData;
            WriteSaveFile(saveData);
        }

        public static void RenameiOS(FlowSaveData data, string newName)
        {
            // The work is done on a copy, so the data object passed in keeps its old name; Init
            // runs on the copy before the rename is applied.
            LoadedData = UnityEngine.Object.Instantiate(data);
            LoadedData.Init();
            LoadedData.saveName = newName;
            WriteSaveFile(LoadedData);
        }

        public static void DuplicateSave(FlowSaveData data)
        {
            LoadedData = UnityEngine.Object.Instantiate(data);
            LoadedData.Init();
            // The suffix keeps the original name and adds an em dash marker, e.g. "Scene1" becomes
            // "Scene1—DUPLICATE"; since this differs from oldSaveName, WriteSaveFile takes its
            // rename branch whenever the save folder already exists.
            LoadedData.saveName += "—DUPLICATE";
            WriteSaveFile(LoadedData);
        }

        public static void SaveDefaultUserData()
        {
            // Called without a name, so the captured data keeps its current saveName or falls back
            // to the flow folder name.
            FlowSaveData flowSaveData = SaveFlowData();
            // Written under StreamingAssets/DefaultFlows as <flow folder name><RenderSaveExt>,
            // bypassing WriteSaveFile, so oldSaveName and lastSavePath are not updated here.
            string path = Path.Combine(Application.streamingAssetsPath, "DefaultFlows", Paths.GetFlowFolderName() + Paths.RenderSaveExt);
            string json = JsonUtility.ToJson(flowSaveData, true);
            File.WriteAllText(path, json);
        }

        public static void CreateNewSave(FlowSaveData data = null)
        {
            // A missing argument gets a fresh empty asset; either way Init is called on it before
            // the first write.
            LoadedData = data != null? data : FlowSaveData.CreateInstance<FlowSaveData>();
            LoadedData.Init();

            WriteSaveFile(LoadedData);
        }

        /// <summary>
        /// Returns the path written. A non-temp write goes to Paths.GetSavePath() and records the
        /// name in oldSaveName; a temp write goes to persistentDataPath/Temp and leaves oldSaveName
        /// alone.
        /// </summary>
        public static string WriteSaveFile(FlowSaveData data, bool temp = false)
        {
            // LoadedData is replaced first, so the Paths calls below and any nested CreateNewSave
            // work on this data.
            LoadedData = data;
            string savePath = "";
            if (!temp)
            {
                // First write into a new save folder: the folder is created, and the files
                // captured by an earlier rename branch are copied into it for this data id.
                if (!Directory.Exists(Paths.GetSaveFolderPath()))
                {
                    Directory.CreateDirectory(Paths.GetSaveFolderPath());
                    if (copyDependencies)
                    {
                        // Both files and data.id are read here, so this relies on the rename
                        // branch having filled files before the nested call.
                        Paths.CopyDependencies(files, data.id);
                        copyDependencies = false;
                    }
                }
                else if (!oldSaveName.Equals(data.saveName))
                {
                    // This is the rename case. The file list of the current save's folder is
                    // captured before CreateNewSave re-inits the data and writes again. That inner
                    // write reaches the branch above and copies these files when Init gives a new
                    // id. Within the same second the id and its folder stay, so nothing is copied;
                    // the flag is cleared after the call so that a later, unrelated save does not
                    // copy these files into its own folder.
                    dir = Directory.GetParent(Paths.GetSavePath());
                    // The listing is taken before the nested CreateNewSave, while it still
                    // describes the folder of the save under its old name.
                    files = dir.GetFiles();
                    copyDependencies = true;

                    CreateNewSave(data);
                    copyDependencies = false;

                }
                // The path is read after the branches above, so it reflects whatever id and name
                // the data ended with.
                savePath = Paths.GetSavePath();
                // Recording the name here makes the next save with the same name skip the rename
                // branch.
                oldSaveName = data.saveName;
            }
            else
            {
                // Temp writes never touch the save folder or the dependency copy, so they can run
                // without oldSaveName being set.
                savePath = Path.Combine(Application.persistentDataPath, "Temp");
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                // The file name comes from Paths.GetSaveName(), so the same temp file is
                // overwritten for the same save.
                savePath = Path.Combine(savePath, Paths.GetSaveName());
            }

            // Serialized with Unity's JsonUtility in pretty-printed form; only fields Unity can
            // serialize end up in the file.
            string json = JsonUtility.ToJson(data, true);
            File.WriteAllText(savePath, json);
            lastSavePath = savePath;
            return savePath;
        }

        /// <summary>
        /// Description:
        /// Method for populating the serializable FlowSaveData object with all of the animation,
        /// face, audio, and camera data that would be required to reconstruct the current scene.
        /// </summary>
        /// <param name="saveName"></param>
        /// <returns></returns>
        public static FlowSaveData SaveFlowData(string saveName = null) 
        {
            List<Character> characters = Singleton<AssetLoader>.Instance.LoadedCharacters;
            List<FlowAsset> cameraAssets = Singleton<CameraMgr>.Instance.CameraAssets;
         
            if (!LoadedData)
            {
                LoadedData = FlowSaveData.CreateInstance<FlowSaveData>();
                LoadedData.Init();
            }

            // The kit name comes from the Addressables kit on mobile and from AssetLoader
            // elsewhere, so the two platforms save it from different sources.
            if(PlatformUISelector.IsAquiferMobilePlatform)
            {
                LoadedData.kitName = AddressablesLoader.currentStudioKit.name;
            }
            else
            {
                LoadedData.kitName = Singleton<AssetLoader>.Instance.LoadedKitname;
            }

            if (saveName != null)
            {
                // Each run of characters other than ASCII letters, digits, underscore or hyphen is
                // removed, e.g. "My Flow #2" becomes "MyFlow2"; an input made only of such
                // characters leaves an empty name, and an empty saveName is stored as empty
                // without using the fallback below.
                LoadedData.saveName = Regex.Replace(saveName, @"[^a-zA-Z0-9_-]+", "", RegexOptions.Compiled);
            }
            else if (string.IsNullOrEmpty(LoadedData.saveName))
            {
                // With no name given, an existing name is kept, and only an empty one falls back
                // to the flow folder name.
                LoadedData.saveName = Paths.GetFlowFolderName();
            }
            LoadedData.flowName = Singleton<AssetLoader>.Instance.LoadedFlowData.name;
            // The team name stores the signed-in user's id, so a user must be signed in before
            // saving.
            LoadedData.teamName = FbxFileUtils.UserStorage.auth.CurrentUser.UserId;
            // Each of these helpers replaces its lists on the save data, so track lists are
            // rebuilt from the scene on every save and never merged with older ones.
            SaveCharacterData(LoadedData, characters);
            SaveCameraData(LoadedData, Singleton<AquiferTimelineController>.Instance.CamData);
            SaveAudioData(LoadedData, Singleton<AquiferTimelineController>.Instance.AudioData);
            LoadedData.randomSeed = Singleton<AquiferTimelineController>.Instance.RandomHandle.Seed;

            LoadedData.textBalloon = Singleton<ToolboxSelectionPanel>.Instance.balloonText;
            LoadedData.balloonScale = Singleton<SelectedTrackObjPropertiesPanel>.Instance.balloonScale;
            LoadedData.balloonPowerH = Singleton<SelectedTrackObjPropertiesPanel>.Instance.powerSliderH.value;
            LoadedData.balloonPowerV = Singleton<SelectedTrackObjPropertiesPanel>.Instance.powerSliderV.value;
            LoadedData.balloonSpeedH = Singleton<SelectedTrackObjPropertiesPanel>.Instance.speedSliderH.value;
            LoadedData.balloonSpeedV = Singleton<SelectedTrackObjPropertiesPanel>.Instance.speedSliderV.value;
            LoadedData.pop = Singleton<SelectedTrackObjPropertiesPanel>.Instance.popToggle.isOn;
            LoadedData.popDuration = Singleton<SelectedTrackObjPropertiesPanel>.Instance.popDurationSlider.value;
            LoadedData.exportAlpha = Singleton<AssetLoader>.Instance.LoadedExportAlpha;
            LoadedData.exportFormat = Singleton<AssetLoader>.Instance.LoadedExportFormat;
            LoadedData.exportResolution = Singleton<AssetLoader>.Instance.LoadedExportResolution;

            // Must run before TimelineLength is read, so the duration saved reflects the tracks
            // just captured.
            Singleton<AquiferTimelineController>.Instance.CalculateTimelength();
            LoadedData.duration = Singleton<AquiferTimelineController>.Instance.TimelineLength;
            LoadedData.v = FlowSaveData.version;
            // Stored as a local-time string formatted with the current culture.
            LoadedData.lastModifiedDate = DateTime.Now.ToString();
            return LoadedData;
        }

        /// <summary>
        /// Rebuilds allAudioTrackData from the timeline's audio track items, storing times, clip
        /// path and volume for each.
        /// </summary>
        private static void SaveAudioData(FlowSaveData saveData, List<FlowTrackData> audData) 
        {
            // The list is reset before the mute check, so a muted track saves an empty audio list
            // and drops all existing audio items from the file.
            saveData.allAudioTrackData = new List<SerializableAudioTrackData>();
            // Inactive objects are not searched, so only an active AudioTrack is checked for mute.
            if (UnityEngine.Object.FindObjectOfType<AudioTrack>(false).mute)
			{
                return;
            }
            foreach (var audioData in audData) 
            {
                var obj = audioData.obj as AudioData;
                var saveObj = new SerializableAudioTrackData 
                {
                    startTime = audioData.startTime,
                    stopTime = audioData.stopTime,
                    audioDataPath = obj.audioDataPath,
                    audioVolume = obj.audioVolume
                };
                JsonUtility.ToJson(saveObj);
                saveData.allAudioTrackData.Add(saveObj);
            }
        }

        /// <summary>
        /// Flattens every character's tracks into shared lists, tagging each entry with
        /// characterIndex i, the character's position in LoadedCharacters, so loading must restore
        /// characters in the same order for the indices to match.
        /// </summary>
        private static void SaveCharacterData(FlowSaveData saveData, List<Character> characters) 
        {
            saveData.allBodyTrackData = new List<SerializableBodyTrackData>();
            saveData.allFaceTrackData = new List<SerializableFaceTrackData>();
            saveData.allExpressionTrackData = new List<SerializableExpressionTrackData>();
            saveData.defaultExpressionData = new List<SerializableExpressionTrackData>();
            saveData.allLookTrackData = new List<SerializableLookTrackData>();
            for (int i = 0; i < characters.Count; i++) 
            {
                Character c = characters[i];
            
                // save body animation data
                foreach (var bt in c.bodyTrackData) 
                {
                    // Items whose obj is not AnimationData get -1 and AssetHash.Empty in the
                    // entry, but the check below then logs them and leaves them out of the save.
                    var animationObj = bt.obj as AnimationData;
                    var btSaveObj = new SerializableBodyTrackData{
                        characterIndex = i,
                        startTime = bt.startTime,
                        stopTime = bt.stopTime,
                        animIndex = animationObj != null ? animationObj.characterPresetIndex : -1,
                        assetHash = (animationObj != null ? animationObj.animHash : AssetHash.Empty),
                        smartPoseBlackboard = new List<SerializableBlackboardEntry>(),
                    };
                    if (animationObj == null)
					{
                        Debug.LogError($"Character {c.name} has a null animation data for track object from {bt.startTime} to {bt.stopTime} in its bodyTrackData");
                        continue;
                    }
                    if (animationObj.smartAnimation != null && animationObj.smartAnimation.HasBlackboardEntries())
                    {
                        // Only Subpose and Number entries are written, the first as the subpose
                        // hash and the second as a float; entries of any other kind are skipped
                        // without a log.
                        foreach (BlackboardKey entry in animationObj.smartAnimation.Blackboard)
                        {
                            try
                            {
                                Debug.Log($"Saving bloackboard key: {entry.Name}");

                                var kind = animationObj.smartAnimation.Blackboard.GetEntryKind(entry);
                                switch (kind)
                                {
                                    case PoserBlackboard.ValueKind.Subpose:
                                    {
                                        Subpose p = animationObj.smartAnimation.Blackboard.GetObject<Subpose>(entry);
                                        btSaveObj.smartPoseBlackboard.Add(new SerializableBlackboardEntry() {
                                            Key = (string)entry,
                                            Kind = PoserBlackboard.ValueKind.Subpose,
                                            ObjectRefHash = p.SubposeHash,
                                        });
                                        break;
                                    }
                                    case PoserBlackboard.ValueKind.Number:
                                    {
                                        float value = animationObj.smartAnimation.Blackboard.Get<float>(entry);
                                        btSaveObj.smartPoseBlackboard.Add(new SerializableBlackboardEntry() {
                                            Key = (string)entry,
                                            Kind = PoserBlackboard.ValueKind.Number,
                                            FloatValue = value,
                                        });
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one entry is logged and the loop moves on, so the
                                // remaining blackboard entries of that clip are still saved.
                                Debug.LogError(ex);
                            }
                        }
                    }

                    // When the clip's name is not found in the character's own AnimData list, the
                    // name is stored as sharedAnimName so the clip can be found by name rather
                    // than by preset index.
                    if (c.AnimData.FindIndex(x => x != null && x.animationName == (animationObj as AnimationData).animationName) == -1)
                        btSaveObj.sharedAnimName = (bt.obj as AnimationData).animationName;

                    // emphasisAnims is only created when emphasis points exist; points without an
                    // Emphasis are skipped, so the list may end up shorter than the source or
                    // empty.
                    if (animationObj.animationEmphasisPoints != null) 
                    {
                        btSaveObj.emphasisAnims = new List<SerializableEmphasisData>();
                        foreach (var emphasisPoint in animationObj.animationEmphasisPoints) 
                        {
                            SerializableEmphasisData sData = new SerializableEmphasisData();
                            if (emphasisPoint.Emphasis == null)
                            {
                                continue;
                            }
                            sData.hash = emphasisPoint.Emphasis.EmphasisHash;
                            sData.startTime = emphasisPoint.startTime;
                            btSaveObj.emphasisAnims.Add(sData);
                        }
                    }
                    saveData.allBodyTrackData.Add(btSaveObj);
                }

                // save face animation data
                foreach (var ft in c.faceTrackData) 
                {
                    var faceData = ft.obj as FaceData;
                    if (faceData == null)
                    {
                        Debug.LogError($"Character {c.name} has a null face data for track object from {ft.startTime} to {ft.stopTime} in its faceTrackData");
                        continue;
                    }       

                    var ftSaveObj = new SerializableFaceTrackData 
                    {
                        animationName = faceData.animationName,
                        isDefault = faceData.isDefault,
                        category = faceData.category,
                        characterIndex = i,
                        startTime = ft.startTime,
                        stopTime = ft.stopTime,
                        faceFilePath = faceData.faceDataPath,
                        sourceAudioFilePath = Path.GetFileName(faceData.sourceAudioDataPath),
                        audioFilePath = Path.GetFileName(faceData.audioDataPath),
                        expressionIndex = faceData.expressionIndex,
                        renderAudioOffset = faceData.renderAudioOffset,
                        autoGenerated = faceData.autoGenerated,
                        audioVolume = faceData.audioVolume,
                        resembleVoiceUuid = faceData.resembleVoiceUuid,
                        suppressHeadRotations = faceData.suppressHeadRotations,
                        faceTxt = File.Exists(faceData.faceDataPath) ? File.ReadAllText(faceData.faceDataPath) : string.Empty
                    }; 

                    saveData.allFaceTrackData.Add(ftSaveObj);
                }

                // save expression animation data
                foreach (var et in c.expressionTrackData) 
                {
                    var expressionObj = et.obj as ExpressionData;
                    if (expressionObj == null)
                    {
                        Debug.LogError($"Character {c.name} has a null expression data for track object from {et.startTime} to {et.stopTime} in its expressionTrackData");
                        continue;
                    }       

                    var etSaveObj = new SerializableExpressionTrackData 
                    {
                        characterIndex = i,
                        expressionName = expressionObj.expressionName,
                        moodHash = expressionObj.moodHash,
                        layeringSeed = expressionObj.layeringSeed,
                        moodName = expressionObj.moodName,
                        startTime = et.startTime,
                        endTime = et.stopTime,
                        length = expressionObj.length,
                        layerSnippets = expressionObj.layerSnippets,
                    };

                    saveData.allExpressionTrackData.Add(etSaveObj);
                }
                
                // Save Emotes
                foreach (var et in c.emoteTrackData) 
                {
                    var emoteData = et.obj as EmoteData;
                    if (emoteData == null)
                    {
                        Debug.LogError($"Character {c.name} has a null emote data for track object from {et.startTime} to {et.stopTime} in its emoteTrackData");
                        continue;
                    }

                    // Emotes share allExpressionTrackData with expressions but fill only
                    // emoteHash, characterIndex and times, so readers must tell the two apart by
                    // which fields are set.
                    var emoteSaveData = new SerializableExpressionTrackData()
                    {
                        characterIndex = i,
                        emoteHash = emoteData.EmoteHash,
                        startTime = et.startTime,
                        endTime = et.stopTime,

                    };

                    saveData.allExpressionTrackData.Add(emoteSaveData);

                }

                foreach (var lt in c.lookTrackData) 
                {
                    // Unlike the other track kinds, look items are not checked for a null or
                    // mismatched obj before their fields are read.
                    var lookObj = lt.obj as LookTrackData;
                    var btSaveObj = new SerializableLookTrackData
                    {
                        displayName = lookObj.displayName,
                        startTime = lt.startTime,
                        stopTime = lt.stopTime,
                        characterIndex = i,
                        lookAnimHash = lookObj.lookAnimHash,
                    };
                    saveData.allLookTrackData.Add(btSaveObj);
                }

                // defaultExpressionDatas is read by character position, so it needs at least as
                // many entries as there are characters; a null slot just saves no default for that
                // character.
                if (Singleton<AquiferTimelineController>.Instance.defaultExpressionDatas[i] != null)
                {
                    ExpressionData expressionObj = Singleton<AquiferTimelineController>.Instance.defaultExpressionDatas[i];
                    var etSaveObj = new SerializableExpressionTrackData
                    {
                        characterIndex = i,
                        expressionName = expressionObj.expressionName,
                        moodHash = expressionObj.moodHash,
                        layeringSeed = expressionObj.layeringSeed,
                        moodName = expressionObj.moodName,
                        startTime = expressionObj.startTime,
                        endTime = expressionObj.startTime + expressionObj.length,
                        length = expressionObj.length,
                        layerSnippets = expressionObj.layerSnippets,
                    };
                    saveData.defaultExpressionData.Add(etSaveObj);
                }

           }
        }

        /// <summary>
        /// Rebuilds allCameraTrackData, storing each camera item's times, focus and depth settings
        /// and its recorded JSON.
        /// </summary>
        private static void SaveCameraData(FlowSaveData saveData, List<FlowTrackData> camData) 
        {
            saveData.allCameraTrackData = new List<SerializableCameraTrackData>();
            foreach (var cameraData in camData) 
            {
                var cameraObj = cameraData.obj as CameraData;
                var saveObj = new SerializableCameraTrackData 
                {
					startTime = cameraData.startTime,
					stopTime = cameraData.stopTime,
                    characterPresetIndex = (cameraObj.entity.CamData.FindIndex(x => x.cameraName == cameraObj.cameraName)),
                    DepthOfField = cameraObj.DepthOfField,
                    CharacterEyeLock = cameraObj.CharacterEyeLock,
                    characterFocusIndex = cameraObj.characterFocusIndex,
                    recordedJSONData = cameraObj.recordDataJSON
                };
                JsonUtility.ToJson(saveObj);
                saveData.allCameraTrackData.Add(saveObj);
            }
        }
        #endregion

        #region loading
        /// <summary>
        /// Method for loading and instantiating all members of the active scene according to the data in the FlowSaveData object
        /// passed in as a parameter.
        /// </summary>
        /// <param name="loadPath"></param>

        public static FlowSaveData LoadUserData(string loadPath, MonoBehaviour caller = null) 
        {
            FlowSaveData data;

            if (File.Exists(loadPath))
            {
                data = FlowSaveData.CreateInstance<FlowSaveData>();

                // Overwriting a freshly created asset means fields absent from older JSON keep the
                // asset's defaults instead of failing the load.
                JsonUtility.FromJsonOverwrite(File.ReadAllText(loadPath), data);
            }
            else if (Singleton<AssetLoader>.Instance.LoadedFlowData != null)
            {
                if (Singleton<AssetLoader>.Instance.LoadedFlowData.defaultData != null)
                {
                    // The flow's default data is copied so edits never change the asset held by
                    // AssetLoader; Init runs only on this fallback path, not on data read from a
                    // file.
                    data = UnityEngine.Object.Instantiate(Singleton<AssetLoader>.Instance.LoadedFlowData.defaultData);
                }
                else
                {
                    data = FlowSaveData.CreateInstance<FlowSaveData>();
                }
                data.Init();
            }
            else 
            {
                //save file does not exist, and no local save data in asset loader, so cancel load
                Debug.LogError($"No File found at path: {loadPath}");
                // LoadedData is cleared so a later save does not reuse the previous save's data
                // after a failed load.
                LoadedData = null;
                return null;
            }
            // Runs before LoadedData is set; for data without an id it rewrites the save and
            // removes the old file on the way.
            ValidateLoadedData(data, loadPath, caller);
            
            LoadedData = data;
            // Setting oldSaveName here is what lets the next WriteSaveFile compare names and
            // detect a rename.
            oldSaveName = LoadedData.saveName;
            getOriginalID = LoadedData.id;

            // The UI values are pushed only when both panels exist, so loading without the editor
            // UI skips them.
            if (ToolboxSelectionPanel.Instance != null && SelectedTrackObjPropertiesPanel.Instance != null)
			{
                SelectedTrackObjPropertiesPanel.Instance.scaleSlider.value = LoadedData.balloonScale;
                SelectedTrackObjPropertiesPanel.Instance.balloonScale = LoadedData.balloonScale;
                SelectedTrackObjPropertiesPanel.Instance.powerSliderH.value = LoadedData.balloonPowerH;
				SelectedTrackObjPropertiesPanel.Instance.powerSliderV.value = LoadedData.balloonPowerV;
				SelectedTrackObjPropertiesPanel.Instance.speedSliderH.value = LoadedData.balloonSpeedH;
				SelectedTrackObjPropertiesPanel.Instance.speedSliderV.value = LoadedData.balloonSpeedV;
                SelectedTrackObjPropertiesPanel.Instance.popDurationSlider.value = LoadedData.popDuration;
                SelectedTrackObjPropertiesPanel.Instance.popToggle.isOn = LoadedData.pop;
                ToolboxSelectionPanel.Instance.balloonText = LoadedData.textBalloon;
                ToolboxSelectionPanel.Instance.balloonTextPlaceHolder.text = LoadedData.textBalloon;
            }

			//This is the local file, so spawn balloon at spawn location
			if (Singleton<AssetLoader>.Instance != null && Singleton<AssetLoader>.Instance.LoadedFlowData != null && Singleton<AssetLoader>.Instance.LoadedFlowData.shouldSpawnBalloonText)
			{
				Debug.Log($"Found balloonText: {data.textBalloon}");
                Vector3 pos = Singleton<AssetLoader>.Instance.LoadedFlowData.BalloonSpawnLocation;
                Quaternion rot = Singleton<AssetLoader>.Instance.LoadedFlowData.BalloonSpawnRotation;
                BalloonTextLoader.SpawnBalloonTextLoader(pos, rot, LoadedData.textBalloon);
                BalloonTextLoader.Instance.SetBalloonScale(LoadedData.balloonScale);
                BalloonTextLoader.Instance.bobPowerHorizontal = LoadedData.balloonPowerH;
				BalloonTextLoader.Instance.bobPowerVertical = LoadedData.balloonPowerV;
				BalloonTextLoader.Instance.bobSpeedHorizontal = LoadedData.balloonSpeedH;
				BalloonTextLoader.Instance.bobSpeedVertical = LoadedData.balloonSpeedV;
                BalloonTextLoader.Instance.pop = data.pop;
                BalloonTextLoader.Instance.popDuration = data.popDuration;

            }
            return data;
        }

        /// <summary>
        /// Returns true only for non-null data that passes IsValid and has an id; data without an
        /// id is upgraded on disk and still returns false.
        /// </summary>
        public static bool ValidateLoadedData(FlowSaveData data, string loadPath, MonoBehaviour caller = null)
        {
            if (data == null)
            {
                Debug.LogError($"Loaded data missing");
                return false;
            }

            if (!data.IsValid())
            {
                Debug.LogError($"Loaded data is invalid");
                return false;
            }

            //for updating old versions of flow
            if (string.IsNullOrEmpty(data.id))
            {
                Debug.LogError($"Loaded data is missing id, updating file");
                // The data is written under a new save through CreateNewSave before the old file
                // is removed, so the content is on disk again before the delete below runs.
                CreateNewSave(data);
                RemoveOldData(loadPath, caller);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Nothing happens without a caller, because the upload is a coroutine that must run on a
        /// MonoBehaviour.
        /// </summary>
        private static void RemoveOldData(string loadPath, MonoBehaviour caller = null)
        {
            if (caller != null)
            {
                // The old save file is deleted before the folder is listed, so the listing passed
                // on holds only the remaining dependency files.
                File.Delete(loadPath);
                DirectoryInfo dir = Directory.GetParent(loadPath);
                FileInfo[] files = dir.GetFiles();

                Paths.MoveDependencies(files);
                // The upload coroutine receives the old path and the same file list that was just
                // handed to MoveDependencies.
                caller.StartCoroutine(Upload.UpdateOldSaveFiles(loadPath, files));
            }
        }
        #endregion
    }
}
