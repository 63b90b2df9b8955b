/*
 * Loads and tears down a flow: a stage prefab plus one additive Addressables scene, the flow's
 * characters and its camera assets. LoadKitAndFlowAsync loads a kit, finds a preset flow by asset
 * name and hands it to LoadFlowAsync. LoadFlowAsync sets LoadedFlowData first, because
 * LoadStageAsync reads it, then loads stage, characters, mood curves and cameras, and finally
 * raises OnSceneLoaded. UnloadAssetsAsync undoes the same pieces. The Loaded* fields are the
 * shared state that every step reads and resets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Cinemachine;
using Aquifer.BelvoLio.Poser;
using Aquifer.DataSerialization;
using Aquifer.BelvoLio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using System.IO;
using UnityEngine.Rendering;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.Rendering.Universal;

namespace Aquifer.Flow
{
    public class AssetLoader : Singleton<AssetLoader>
    {
        /// <summary>
        /// Raised at the end of LoadFlowAsync with the save path it was given; LoadFlow passes "".
        /// </summary>
        public static UnityAction<string> OnSceneLoaded;

        #region Public Members
        /// <summary>
        /// An empty value means no stage scene is loaded. LoadStageSceneAsync skips loading when
        /// the requested name equals this.
        /// </summary>
        public string LoadedSceneName = "";
        public string LoadedFlowSaveName = "";
        public string LoadedKitname = "";
        /// <summary>
        /// Kept parallel with CharacterObjs: LoadCharacter adds to both and CleanupCharacters
        /// clears both.
        /// </summary>
        public List<Character> LoadedCharacters { get; set; }
        public List<GameObject> CharacterObjs;
        [SerializeField] private Transform stageParent;
        [SerializeField] private Transform charactersParent;

        public FlowData LoadedFlowData;
        public StageData LoadedStageData;
        public StudioKitData.RuntimeData LoadedKitRuntimeData;
        public GameObject LoadedStageObj;

        public Stage LoadedStage; // The in scene loaded Stage Obj.
        public Vector2 LoadedExportResolution;
        public string LoadedExportFormat;
        public bool LoadedExportAlpha;
        [SerializeField] private UIStateData dashBoardState;
        #endregion

        #region Private Members
        /// <summary>
        /// The handle of the single additive stage scene, which UnloadScene releases.
        /// </summary>
        AsyncOperationHandle<SceneInstance> LoadedSceneInstance;

        private List<Mood> allMoods = new List<Mood>();
        private List<CharacterData> characterDatas = new List<CharacterData>();

        #endregion

        /// <summary>
        /// The lists are created here so the Clear and Add calls in the load and cleanup paths
        /// never meet null.
        /// </summary>
        public override void Awake()
        {
            LoadedCharacters = new List<Character>();
            CharacterObjs = new List<GameObject>();
        }

        /// <summary>
        /// Uses the first selected camera location when the list has any entries, otherwise the
        /// flow's DefaultCameraLocation.
        /// </summary>
        private void PlaceCameras(bool render = false)
        {
            var locator = LoadedFlowData.selectedCameraLocations != null && LoadedFlowData.selectedCameraLocations.Count > 0 ? LoadedFlowData.selectedCameraLocations[0] : LoadedFlowData.DefaultCameraLocation;

            Singleton<CameraMgr>.Instance.PlaceStageCamera(locator);

            if(!render && LoadedCharacters.Count > 0)
            {
                var firstChar = LoadedCharacters[0];
            }
        }

        /// <summary>
        /// Only acts when a scene name is recorded. The handle is released only if it is valid, but
        /// the name is cleared either way so the next load goes ahead.
        /// </summary>
        private IEnumerator UnloadScene()
        {
            if (LoadedSceneName != "")
            {
                if (LoadedSceneInstance.IsValid())
                {
                    Debug.Log("Unloading Addressable Scene");
                    var handle = Addressables.UnloadSceneAsync(LoadedSceneInstance, true);

                    yield return handle;
                }

                LoadedSceneName = "";
            }
        }

        /// <summary>
        /// Loads additively with activation on load and priority 100, then looks the scene up by
        /// name. If that lookup fails, LoadedSceneName is left empty and a warning is logged.
        /// </summary>
        private IEnumerator LoadScene(string sceneName)
        {
            LoadedSceneInstance = Addressables.LoadSceneAsync(sceneName, LoadSceneMode.Additive, true, 100);
            yield return LoadedSceneInstance;
            var loadedScene = SceneManager.GetSceneByName(sceneName);
            if (loadedScene.name == "")
            {
                Debug.LogWarning("Scene could not be loaded");
            }
            LoadedSceneName = loadedScene.name;
        }


        /// <summary>
        /// Unloading before loading keeps at most one stage scene resident. Light probes are
        /// re-tetrahedralized afterwards so the new scene's probes are used.
        /// </summary>
        private IEnumerator LoadStageSceneAsync(string sceneName)
        {
            if (sceneName == "" || sceneName == null || sceneName == LoadedSceneName)
                yield break;

            yield return UnloadScene();

            yield return LoadScene(sceneName);

            LightProbes.TetrahedralizeAsync();
        }

        /// <summary>
        /// Shows its own wait message, then loads without a save path or id.
        /// </summary>
        public void LoadFlow(FlowData flow, bool render = false)
        {
            Singleton<MessageBox>.Instance.CreateWaitMessage("Loading Flow:", "", flow.DisplayName);

            StartCoroutine(LoadFlowAsync(flow, render, "", ""));
        }

        /// <summary>
        /// Failures go to FailCallback, which shows the message and returns the UI to the dashboard
        /// state.
        /// </summary>
        public void LoadKitAndFlow(string flow, string kit, string savePath, string saveId, bool render = false) 
        {
            StartCoroutine(LoadKitAndFlowAsync(flow, kit, render, savePath, saveId, FailCallback));
        }

        public void FailCallback(string message, string name)
        {
            Singleton<MessageBox>.Instance.CreateTextMessage(message, "", name);
            Singleton<FlowUIManager>.Instance.SetUIState(dashBoardState);
        }


        /// <summary>
        /// Stops early, calling ExitPressedFlowNotFound and OnFail, when the kit did not load or no
        /// preset flow has the given asset name. Otherwise it sets the quick-create toggle and
        /// continues into LoadFlowAsync.
        /// </summary>
        public IEnumerator LoadKitAndFlowAsync(string flow, string kit, bool render = false, string savePath = "", string saveId = "", UnityAction<string, string> OnFail = null)
        {
            yield return Singleton<AppMgr>.Instance.LoadKitAsync(kit);

            if (AddressablesLoader.currentStudioKit == null)
            {
                Singleton<MessageBox>.Instance.ExitPressedFlowNotFound();
                Debug.LogError("STUDIOKIT NOT FOUND: " + kit);
                OnFail?.Invoke("StudioKit not found", kit);
                yield break;
            }

            FlowData flowData = AddressablesLoader.currentStudioKit.presetFlowData.FirstOrDefault(x => x.name == flow);
            if (flowData == null)
            {
                Singleton<MessageBox>.Instance.ExitPressedFlowNotFound();
                Debug.LogError("FLOWDATA NOT FOUND: " + flow);
                OnFail?.Invoke("Flow Not Found", flow);
                yield break;
            }

            // Only Player mode shows the wait message here; LoadFlow shows its own before
            // starting.
            if(AppMgr.CurrentAppMode == AppMgr.AppMode.Player)
            {
                Singleton<MessageBox>.Instance.CreateWaitMessage("Loading Flow:", "", flowData.DisplayName);
            }

            // Enable quick create if a kit contains sprinkle in the name
            bool quicCreateEnabled = flowData.quickCreateEnabled || kit.ToLower().Contains("sprinkle");

            // The toggle is only set when both the manager and its toggle exist; otherwise the
            // load continues with just a log line.
            if (Singleton<FlowUIManager>.Instance != null && Singleton<FlowUIManager>.Instance.QuickCreateToggle != null)
            {
                Singleton<FlowUIManager>.Instance.QuickCreateToggle.SetActive(quicCreateEnabled);
            }
            else
            {
                Debug.Log("FlowUIManager Is Null!");
            }

            yield return LoadFlowAsync(flowData, render, savePath, saveId);
        }

        public IEnumerator LoadFlowAsync(FlowData flow, bool render = false, string savePath = "", string saveId = "")
        {
            Debug.Log("Loading Flow " + flow.name);

            //Track opening of Scene
            try
            {
                // An analytics exception is caught so it cannot stop the load. The last argument
                // is true when a save id was given.
                AquiferFirebaseAnalytics.Instance.SendSceneOpenedEvent(flow.name, LoadedKitname, !string.IsNullOrEmpty(saveId));            
            }
            catch(Exception ex)
            {
                Debug.Log("Analytics Call Failed! " + ex.ToString());
            }
            // Must be set before LoadStageAsync, which reads flowStagePrefab from it.
            LoadedFlowData = flow;

            // Syncs the flow's save folder only for non-render loads with a save id. Backslashes
            // are turned into forward slashes in the folder path.
            if (!render && !string.IsNullOrEmpty(saveId))
            {
                var flowFolderPath = Path.Combine(Paths.GetFlowFolderName(),saveId).Replace("\\", "/");
                //Sync Flow folder
                yield return FbxFileUtils.UserStorage.SyncUserFiles(flowFolderPath, false);
            }

            yield return LoadStageAsync(flow.selectedStage);


            // Previous characters are destroyed before the new ones are created, and
            // characterDatas is rebuilt for each flow.
            CleanupCharacters();
            characterDatas.Clear();
            foreach (CharacterLocation chaLoc in LoadedFlowData.selectedCharacterLocations)
            {
                LoadCharacter(chaLoc);
                if (chaLoc.character == null)
                    continue;

                // A character with no default mood falls back to its first mood, if it has any.
                if (chaLoc.character.defaultMood == null && chaLoc.character.Moods.Count > 0)
                {
                    chaLoc.character.defaultMood = chaLoc.character.Moods[0];
                }

                characterDatas.Add(chaLoc.character);
            }

            AnimationFileUtility.MakeMoodAnimationCurvesFromTxt(characterDatas);
            // Runs after the characters load, because SetupCameras registers characters from
            // LoadedCharacters.
            SetupCameras(render);
            // Post-processing on the movie camera is the inverse of the flow's
            // disablePostProcessing flag.
            CameraExtensions.GetUniversalAdditionalCameraData(Singleton<CameraMgr>.Instance.movieCamera).renderPostProcessing = !LoadedFlowData.disablePostProcessing;

            OnSceneLoaded?.Invoke(savePath);
            Singleton<MessageBox>.Instance.DisableMessage();
        }

        public void UnloadAssets()
        {
            StartCoroutine(UnloadAssetsAsync());
        }

        /// <summary>
        /// Runs in this order: clear camera assets, destroy characters, destroy the stage object,
        /// unload the scene, then drop LoadedFlowData.
        /// </summary>
        public IEnumerator UnloadAssetsAsync()
        {
            if (LoadedFlowData != null)
            {
                Singleton<MessageBox>.Instance.CreateWaitMessage("Exiting Flow:", "", LoadedFlowData.DisplayName);
            }

            Singleton<CameraMgr>.Instance.CameraAssets.Clear();

            CleanupCharacters();

            UnloadStage();

            yield return UnloadScene();

            LoadedFlowData = null;
            Singleton<MessageBox>.Instance.DisableMessage();
        }

        private void SetupCameras(bool render = false)
        {
            Singleton<CameraMgr>.Instance.CameraAssets.Clear();
            // The stage is added whenever the flow has one, while characters are added only when
            // they carry camera data.
            if (LoadedStage != null)
            {
                // The stage builds its cameras for the current flow before it is registered as a
                // camera asset.
                LoadedStage.CreateCameras(LoadedFlowData);
                Singleton<CameraMgr>.Instance.CameraAssets.Add(LoadedStage);
            }
            foreach(var character in LoadedCharacters)
            {
                // only create for characters that have cameras setup
                if(character.CamData != null && character.CamData.Count > 0)
                {
                    Singleton<CameraMgr>.Instance.CameraAssets.Add(character);
                }
            }
            // Placement runs last, once all camera assets are registered.
            PlaceCameras(render);
        }

        private void CleanupCharacters()
        {
            LoadedCharacters.Clear();
            // Iterates a copy because entries are removed from CharacterObjs inside the loop. The
            // stop-motion face cache is also reset for the next flow.
            foreach(var obj in CharacterObjs.ToList())
            {
                CharacterObjs.Remove(obj);
                Destroy(obj);
            }

            AnimationFileUtility.loadedStopMotionFaces = new Dictionary<string, BlendshapeAssociation>();
        }

        /// <summary>
        /// Clears the skybox and destroys the stage object together with its Stage reference.
        /// LoadedStageData is cleared even when no object exists.
        /// </summary>
        private void UnloadStage()
        {
            RenderSettings.skybox = null;

            if (LoadedStageObj != null)
            {
                Destroy(LoadedStageObj);
                LoadedStageObj = null;
                LoadedStage = null;
            }
            LoadedStageData = null;
        }

        public void LoadStage(StageData stage)
        {
            StartCoroutine(LoadStageAsync(stage));
        }

        /// <summary>
        /// Needs LoadedFlowData and stage to be non-null. The Stage component comes from the flow's
        /// prefab, while the scene name and skybox come from stage. The pipeline asset is reset
        /// before the scene loads, and the scene is made active only if it really loaded.
        /// </summary>
        public IEnumerator LoadStageAsync(StageData stage)
        {
            UnloadStage();

            LoadedStageData = stage;

            if (LoadedFlowData.flowStagePrefab != null)
            {
                LoadedStageObj = Instantiate(LoadedFlowData.flowStagePrefab);
                LoadedStage = LoadedStageObj.GetComponentInChildren<Stage>();
                if (!LoadedStage)
                {
                    Debug.LogWarning("Stage component missing!");
                }
            }

            string SceneName = LoadedStageData.sceneName;

            GraphicsSettings.renderPipelineAsset = Singleton<AquiferTimelineController>.Instance.defaultPipelineAsset;

            Debug.Log("[AssetLoader]: Scene name = " + SceneName);
            yield return LoadStageSceneAsync(SceneName);

            var stageScene = SceneManager.GetSceneByName(SceneName);
            if (stageScene.IsValid() && stageScene.isLoaded)
                SceneManager.SetActiveScene(stageScene);
            RenderSettings.skybox = LoadedStageData.skybox;
        }

        /// <summary>
        /// Returns early on missing data or prefab, a missing Character component or a missing
        /// Animator. Only after all these checks is the character added to LoadedCharacters and
        /// CharacterObjs and moved to its location.
        /// </summary>
        public void LoadCharacter(CharacterLocation charLoc)
        {
            if (charLoc.character == null || charLoc.character.characterPrefab == null)
            {
                Debug.LogWarning("CharacterData or prefab is missing!");
                return;
            }

            var go = Instantiate(charLoc.character.characterPrefab, charactersParent);
            go.name = charLoc.character.characterPrefab.name;
            var character = go.GetComponent<Character>();
            if (character == null)
            {
                Debug.LogWarning("Character component missing!");
                return;
            }

            character.CharacterName = charLoc.character.characterName;

            var anim = go.GetComponentInChildren<Animator>();

            if (anim != null)
            {
                anim.gameObject.AddComponent<AnimationEventReceiver>();
            }
            else
            {
                Debug.LogWarning("No Animator found in children of " + go.name + ". AnimationEventReceiver was not added.");
                return;
            }

            // Each call overwrites the toggle, so it ends up reflecting the last character loaded.
            Singleton<FlowUIManager>.Instance.LookTrackToolboxToggle.SetActive(character.useLookTrack);

            LoadedCharacters.Add(character);
            CharacterObjs.Add(go);

            SetCharLocation(go, charLoc.location);
        }

        /// <summary>
        /// Only position and rotation are applied; the locator's scale is not used.
        /// </summary>
        public void SetCharLocation(GameObject charObj, FlowLocator loc)
        {
            charObj.transform.position = loc.position;
            charObj.transform.rotation = loc.rotation;
        }
    }
}
