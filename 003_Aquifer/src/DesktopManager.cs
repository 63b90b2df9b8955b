/*
 * Runs the desktop home screen. It wires the category menus and page switching, loads the
 * signed-in user's saved projects from local storage, and fills the studio kit, home and scene
 * selection pages with kits and templates. Awake shows the loading overlay and starts
 * LoadAddressables, which calls LoadData. LoadData fills the projects page and, on a first load
 * outside Render mode, starts LoadStudioKitsAndTemplates, which fades the overlay and calls
 * SetUpAllPages. PageManager keeps currentPage and previousPage in step as pages open. The class
 * also deletes projects locally and in cloud storage, and signs the user out.
 */
using Aquifer.DataSerialization;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using Cinemachine;
using Firebase.Auth;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Aquifer.DataSerialization.Paths;
using static AppMgr;
using Toggle = UnityEngine.UI.Toggle;

public class DesktopManager : Singleton<DesktopManager>
{
    public HomePage homePage;
    public TemplatePage templatePage;
    public MyProjectsPage myProjectsPage;
    public StudioKitPage studioKitPage;
    public PreviewPage previewPage;
    public StudioSceneSelection sceneSelectionPage;
    public GameObject sideMenu;
    public GameObject loading;
    public Button webDashboard;
    public Button blankScene;
    /// <summary>
    /// A fixed address that the web dashboard button opens; it has no setter.
    /// </summary>
    public string webDashboardURL => "https://app.studio-dashboard.example/dashboard";
    /// <summary>
    /// When PageManager leaves the preview page, it opens this category instead of the one passed
    /// in.
    /// </summary>
    public string returnCategory { get; set; }
    public Pages previousPage { get; set; }
    public CollapsibleSections homeCategories;
    public CollapsibleSections studioKitCategories;
    public CollapsibleSections myProjectsCategories;
    public CollapsibleSections templatesCategories;
    [SerializeField] public List<AquiferTemplate> AquiferTemplates = new List<AquiferTemplate>();
    public GameObject TempProsodyScriptIdGO;
    public GameObject TempProsodyScriptButtonGO;
    TMP_InputField TempProsodyInput;
    Button TempProsodyButton;

    /// <summary>
    /// Shows or hides the script id field and its button. Only the enable path fetches their
    /// components and hooks the button, which asks ProsodyManager to load the typed id and ignores
    /// blank or whitespace input.
    /// </summary>
    public void SetProsodyScriptsUIEnabled(bool enabled)
    {
        TempProsodyScriptIdGO.SetActive(enabled);
        TempProsodyScriptButtonGO.SetActive(enabled);
        if (!enabled)
        {
            return;
        }

        TempProsodyInput = TempProsodyScriptIdGO.GetComponentInChildren<TMP_InputField>();
        TempProsodyButton = TempProsodyScriptButtonGO.GetComponentInChildren<Button>();

        TempProsodyButton.onClick.AddListener(() => { if (string.IsNullOrWhiteSpace(TempProsodyInput.text)) { return; } ProsodyManager.Instance.LoadRemoteScriptById(TempProsodyInput.text); });
    }

    public GameObject selectionButtonPrefab;

    public Pages currentPage = null;

    /// <summary>
    /// The loading overlay and page pointers are set before any listener can fire. The shared
    /// button prefab is handed to every page here, before SetUpAllPages builds them later.
    /// </summary>
    public override void Awake()
    {   

        loading.SetActive(true);
        previousPage = homePage;
        currentPage = homePage;

        homePage.selectionButtonPrefab = selectionButtonPrefab;
        templatePage.selectionButtonPrefab = selectionButtonPrefab;
        studioKitPage.selectionButtonPrefab = selectionButtonPrefab;
        myProjectsPage.selectionButtonPrefab = selectionButtonPrefab;
        previewPage.selectionButtonPrefab = selectionButtonPrefab;
        sceneSelectionPage.selectionButtonPrefab = selectionButtonPrefab;

        // With useDropdownAsAll set, clicking a category header opens that page with an empty
        // category.
        if (homePage.useDropdownAsAll)
        {
            homeCategories.openMenu.onClick.AddListener(() => { PageManager(homePage, ""); });
        }

        if (myProjectsPage.useDropdownAsAll)
        {
            myProjectsCategories.openMenu.onClick.AddListener(() => { PageManager(myProjectsPage, ""); });
        }

        templatesCategories.openMenu.onClick.AddListener(() => { studioKitPage.templatesClicked = true; });
        if (templatePage.useDropdownAsAll)
        {
            // The templates menu opens the studio kit page; the listener above has flagged that it
            // came from templates.
            templatesCategories.openMenu.onClick.AddListener(() => { PageManager(studioKitPage, ""); });
        }

        // With collapseEnabled set, the same header click also shows or hides the category list.
        // The arrows below are enabled only for pages that collapse.
        if (homePage.collapseEnabled)
        {
            homeCategories.openMenu.onClick.AddListener(() => { ToggleSideMenus(homeCategories.categories); });
        }

        if (myProjectsPage.collapseEnabled)
        {
            myProjectsCategories.openMenu.onClick.AddListener(() => { ToggleSideMenus(myProjectsCategories.categories); });
        }

        if (templatePage.collapseEnabled)
        {
            templatesCategories.openMenu.onClick.AddListener(() => { ToggleSideMenus(templatesCategories.categories); });
        }

        homeCategories.arrow.enabled = homePage.collapseEnabled;
        studioKitCategories.arrow.enabled = studioKitPage.collapseEnabled;
        myProjectsCategories.arrow.enabled = myProjectsPage.collapseEnabled;
        templatesCategories.arrow.enabled = templatePage.collapseEnabled;

        // If script access has not been granted yet, the script UI is enabled later by the
        // OnGivenScriptsAccess event.
        if (ProsodyManager.Instance.HasScriptsAccess)
        {
            SetProsodyScriptsUIEnabled(true);
        }
        else
        {
            ProsodyManager.Instance.OnGivenScriptsAccess += () => { SetProsodyScriptsUIEnabled(true); };
        }

        blankScene.onClick.AddListener(() => { Singleton<DesktopManager>.Instance.PageManager(Singleton<DesktopManager>.Instance.studioKitPage, ""); });
        webDashboard.onClick.AddListener(() => { Application.OpenURL(webDashboardURL); });
        // Clears the templatesClicked flag that the templates header sets.
        studioKitCategories.openMenu.onClick.AddListener(() => { studioKitPage.templatesClicked = false; });

        StartCoroutine(LoadAddressables());
    }

    /// <summary>
    /// Each enable schedules a side menu layout rebuild for the end of the frame.
    /// </summary>
    private void OnEnable()
    {
        StartCoroutine(DelayUpdateLayouts());
    }

    bool isEditor = false;
    bool refresh = false;

    public void RefreshApp()
    { 
        StartCoroutine(RefreshAppHelper());
    }

    /// <summary>
    /// Clears the loaded addressables and waits for the next FixedUpdate. It then reruns the full
    /// load with refresh set, so LoadAddressables reloads scenes, templates and shared animations
    /// before LoadData runs.
    /// </summary>
    IEnumerator RefreshAppHelper()
    {
        loading.SetActive(true);
        refresh = true;
        AddressablesLoader.ClearAddressables();
        yield return new WaitForFixedUpdate();
        StartCoroutine(LoadAddressables());
    }

    IEnumerator LoadAddressables()
    {
        // On the call from Awake, both flags still have their initial false values, so content
        // loading is skipped and LoadData reads what is already loaded. refresh is reset once a
        // reload finishes.
        if (isEditor || refresh)
        {
            yield return SceneLoader.LoadAddressables();
            yield return AddressablesLoader.LoadTemplates();
            yield return AddressablesLoader.LoadSharedAnimations();
            refresh = false;
        }
        LoadData();
        yield return 0;
    }

    /// <summary>
    /// With isRefresh true, only the local projects are rescanned. With false, the studio kit and
    /// template lists are also rebuilt unless the app runs in Render mode.
    /// </summary>
    void LoadData(bool isRefresh = false)
    {
        Debug.Log("DesktopManager::LoadData - loading user projects...");

        // The projects page is emptied first, so each call rebuilds it from disk.
        myProjectsPage.ClearFlowData();
        
        foreach (var dir in Directory.GetDirectories(Application.persistentDataPath))
        {
            var dirPath = dir.Split(Path.DirectorySeparatorChar);
            // Only the folder whose last path segment equals the signed-in user's id is scanned.
            // All of its subfolders are searched for files ending in RenderSaveExt.
            if (dirPath[dirPath.Length - 1].Equals(FbxFileUtils.UserStorage.auth.CurrentUser.UserId))
            {
                foreach (var path in Directory.GetFiles(dir, "*" + RenderSaveExt, SearchOption.AllDirectories))
                {
                    // Each file fills a fresh FlowSaveData. If the JSON fails to parse, the error
                    // is logged and the instance goes on to the checks below with whatever fields
                    // it holds.
                    FlowSaveData data = ScriptableObject.CreateInstance<FlowSaveData>();
                    try
                    {
                        JsonUtility.FromJsonOverwrite(File.ReadAllText(path), data);
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError(e.Message);
                    }

                    // AR saves are skipped, and a save whose id matches one already listed is
                    // dropped. If two files share an id, the one enumerated first is kept.
                    if (!data.isAR)
                    {
                        var alreadyExists = false;
                        foreach (var item in myProjectsPage.flowData)
                        {
                            if (data.id.Equals(item.Value.id))
                            {
                                alreadyExists = true;
                                break;
                            }
                        }

                        if (!alreadyExists)
                            myProjectsPage.AddFlowData(path, data);
                    }
                }
            }
        }

        Debug.Log("DesktopManager::LoadData ENDED");

        if (!isRefresh && AppMgr.CurrentAppMode != AppMgr.AppMode.Render)
        {
            StartCoroutine(LoadStudioKitsAndTemplates(isRefresh));
        }
    }

    /// <summary>
    /// Only LoadData starts this, and only when its isRefresh is false, so both refresh guards here
    /// take the first-load path.
    /// </summary>
    IEnumerator LoadStudioKitsAndTemplates(bool isRefresh = false)
    {
        Debug.Log("DesktopManager::LoadStudioKitsAndTemplates STARTED");
        if (!isRefresh)
        {
            loading.SetActive(true);
        }

        // All three lists are cleared before being refilled, so a reload does not duplicate
        // entries.
        studioKitPage.studioKitData.Clear();
        homePage.studioKitData.Clear();
        sceneSelectionPage.selectionItems.Clear();

        foreach (var template in AquiferTemplates)
        {
            template.Init(false);
        }

        // Kits load one at a time: LoadStudioKit is called for each template's kit, and the loop
        // waits until AddressablesLoader.currentStudioKit is set before reading its preset flows.
        foreach (TemplateData template in AddressablesLoader.templates)
        {
            studioKitPage.studioKitData.Add(template);
            homePage.studioKitData.Add(template);
            Singleton<AppMgr>.Instance.LoadStudioKit(template.StudioKit);

            yield return new WaitUntil(() => AddressablesLoader.currentStudioKit != null);

            foreach (FlowData loadedFlow in AddressablesLoader.currentStudioKit.presetFlowData)
            {
                // Each preset flow becomes one scene selection entry, carrying the template's
                // display name and the loaded kit's name and runtime data.
                StudioSceneSelection.StudioSelectionStruct studioSelection = new StudioSceneSelection.StudioSelectionStruct()
                {
                    _flowData = loadedFlow,
                    displayName = template.DisplayName,
                    studioKitName = AddressablesLoader.currentStudioKit.name,
                    runtimeStudioKitData = AddressablesLoader.currentStudioKit.runtimeData
                };

                if (loadedFlow != null)
                {
                    // Entries already in the list and AR flows are skipped. multipleCharacters
                    // records the kit's character count, so a kit with 2 characters gets true and
                    // a kit with 1 gets false.
                    if (!sceneSelectionPage.selectionItems.Contains(studioSelection) && !loadedFlow.isAR)
                    {
                        if (AddressablesLoader.currentStudioKit.Characters.Count > 1)
                        {
                            studioSelection.multipleCharacters = true;
                        }
                        else
                        {
                            studioSelection.multipleCharacters = false;
                        }

                        sceneSelectionPage.selectionItems.Add(studioSelection);
                    }
                } 
                else
                {
                    Debug.Log($"ERROR: There was a problem loading at least one of your studio kits.");
                }
            }
        }

        if (!isRefresh)
        {
            // The overlay fades out only after every kit has been processed, and the pages are
            // then built from the lists filled above.
            loading.GetComponent<Animator>().Play("LoadingFullFadeOut");
            SetUpAllPages();
        }

        StopCoroutine(LoadStudioKitsAndTemplates());
        Debug.Log("DesktopManager::LoadStudioKitsAndTemplates ENDED");
    }

    /// <summary>
    /// Builds the home, projects, studio kit and scene selection pages, shows the side menu, and
    /// then rebuilds its layout so the newly filled sections get their sizes.
    /// </summary>
    void SetUpAllPages()
    {
        homePage.SetUp();
        myProjectsPage.SetUp();
        studioKitPage.SetUp();
        sceneSelectionPage.SetUp();
        sideMenu.SetActive(true);
        UpdateLayouts();
    }

    /// <summary>
    /// Returns true when at least page * size projects are loaded, meaning the last zero-based
    /// index of that page exists. For example, page 2 with size 10 gives end 19, so 20 or more
    /// projects are needed.
    /// </summary>
    public bool HasPageOfSavesLocal(int page, int size)
    {
        int total = myProjectsPage.GetTotalLoadedProjectsCount();
        int end = page * size - 1;
        return end < total;
    }

    public void RefreshLocalData()
    {
        Debug.Log("DesktopManager::RefreshLocalData");
        LoadData(true);
    }

    /// <summary>
    /// currentPage must already be set, which Awake does. Leaving the preview page reopens
    /// returnCategory instead of the given category, and that preview check compares object names.
    /// </summary>
    public void PageManager(Pages pageToOpen, string category = "")
    {
        currentPage.ClosePage();

        if (currentPage.name.Equals(previewPage.name))
            pageToOpen.OpenPage(returnCategory);
        else
            pageToOpen.OpenPage(category);

        previousPage = currentPage;
        currentPage = pageToOpen;
    }

    public void GotoTimelineInterface()
    {
        gameObject.SetActive(false);
    }

    [SerializeField] private UIStateData mainFlowState;

    public void SetUIStateOnLoad()
    {
        FlowUIManager.Instance.SetUIState(mainFlowState);
    }

    /// <summary>
    /// Coroutines cannot start on an inactive object, so the delayed rebuild is requested only
    /// while the manager is active; OnEnable schedules one when the manager is shown again.
    /// </summary>
    public void UpdateMyProjectsCategories(string category)
    {
        myProjectsPage.UpdateMyProjectsCategories(category);
        if (gameObject.activeInHierarchy)
            StartCoroutine(DelayUpdateLayouts());
    }

    /// <summary>
    /// Acts only while the preview page is current: true pauses the preview video and false resumes
    /// it.
    /// </summary>
    public void PausePreviewPageVideo(bool state)
    {
        if (currentPage.Equals(previewPage))
        {
            if (state)
            {
                previewPage.previewVideo.Pause();
            }
            else
            {
                previewPage.previewVideo.Play();
            }
        }
    }

    public void DeleteProject(SelectionButtonData item)
    {
        StartCoroutine(DeleteAsync(item));
    }

    /// <summary>
    /// Deletes every file directly inside the save's folder, then removes the folder only if
    /// nothing else, such as a subfolder, remains.
    /// </summary>
    IEnumerator DeleteAsync(SelectionButtonData data)
    {
        // remove local storage
        SaveLoad.LoadedData = null;
        var dir = Directory.GetParent(data.savePath);
        var localFiles = dir.GetFiles();
        foreach (var file in localFiles)
        {
            File.Delete(file.FullName);
        }

        if (!Directory.EnumerateFileSystemEntries(dir.FullName).Any())
        {
            Directory.Delete(dir.FullName);
        }

        // SaveLoad.LoadedData points at this save while the cloud calls run, and the cloud path
        // reads its id. It is cleared again at the end.
        SaveLoad.LoadedData = data.saveData;

        // Saves without an id also get Upload.DeleteOld, called with the local files just removed.
        if (string.IsNullOrEmpty(data.saveData.id))
        {
            yield return Upload.DeleteOld(localFiles);
        }

        // Builds users/<user id>/render/<flow folder>/<save id>. The replace turns any backslash
        // separators from Path.Combine into forward slashes.
        var cloudUrl = System.IO.Path.Combine(
            "users",
            FbxFileUtils.UserStorage.auth.CurrentUser.UserId,
            "render",
            GetFlowFolderName(),
            SaveLoad.LoadedData.id).Replace("\\", "/");

        yield return Upload.Delete(cloudUrl);

        SaveLoad.LoadedData = null;
    }

    /// <summary>
    /// Stops this manager's coroutines first so that no load or delete keeps running, then signs
    /// out of Firebase and loads the UserLogin scene.
    /// </summary>
    public void EarlyLogOut()
    {
        StopAllCoroutines();
        FirebaseAuth.DefaultInstance.SignOut();
        SceneManager.LoadScene("UserLogin");
    }
    /// <summary>
    /// Flips a category list's visibility and rebuilds the side menu right away so that the
    /// neighbouring sections move.
    /// </summary>
    public void ToggleSideMenus(GameObject menu)
    {
        menu.SetActive(!menu.activeSelf);
        UpdateLayouts();
    }

    /// <summary>
    /// Rebuilds each direct child of the side menu, then child index 1 once more, so the side menu
    /// must have at least two children.
    /// </summary>
    public void UpdateLayouts()
    {
        foreach (Transform section in sideMenu.transform)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(section.GetComponent<RectTransform>());
        }
        LayoutRebuilder.ForceRebuildLayoutImmediate(sideMenu.transform.GetChild(1).GetComponent<RectTransform>());
    }

    /// <summary>
    /// Does the same rebuild, deferred to the end of the frame so that content changed during this
    /// frame is included.
    /// </summary>
    IEnumerator DelayUpdateLayouts()
    {
        yield return new WaitForEndOfFrame();
        foreach (Transform section in sideMenu.transform)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(section.GetComponent<RectTransform>());
        }
        LayoutRebuilder.ForceRebuildLayoutImmediate(sideMenu.transform.GetChild(1).GetComponent<RectTransform>());    
    }
}
