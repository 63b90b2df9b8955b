/*
 * Builds the home screen's rows of UI buttons: studio kits, templates, a random featured pick of
 * up to four kits, and a paged list of the user's saved projects. SetUp clears old buttons and
 * listeners, rebuilds every row, wires the paging buttons and then shows the current page. Project
 * buttons are created from the desktop manager's save dictionary, kept in projectsToSort in
 * newest-first order, and looked up by save path in projectsLUT so a save never gets two buttons.
 * When the requested page is not loaded yet, a coroutine fetches it from user storage and then
 * adds only the new saves.
 */
using System.Collections;
using System.Collections.Generic;
using Aquifer.Flow;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using System;
using System.Linq;

public class HomePage : Pages
{

    public VideoPlayer onBoardingVideoPlayer;
    public Transform recentContainer;
    public Transform templatesContainer;
    public Transform kitsContainer;
    public Transform featuredContainer;
    public PreviewPage previewPage;
    public StudioSceneSelection sceneSelectionPage;
    public TextMeshProUGUI pageTracker;
    public TextMeshProUGUI pageTrackerHeader;
    public Button nextPage;
    public Button previousPage;
    public Button nextPageHeader;
    public Button previousPageHeader;

    public GameObject LoadingIndicatorPrefab;
    private GameObject _loadingIndicator;
    public List<TemplateData> studioKitData = new List<TemplateData> { };
    public List<GameObject> projectsToSort = new List<GameObject> { };
    /// <summary>
    /// Keyed by save path, the same key as the save dictionary, so reloading a page skips saves
    /// that already have a button.
    /// </summary>
    Dictionary<string, GameObject> projectsLUT = new Dictionary<string, GameObject> { };
    public List<GameObject> currentFeatured = new List<GameObject> { };

    /// <summary>
    /// One-based page index.
    /// </summary>
    int pageNum = 1;
    /// <summary>
    /// Stored as a float so the project count divided by it is not truncated before Mathf.Ceil,
    /// e.g. 20 / 16f = 1.25, which rounds up to 2 pages.
    /// </summary>
    float pageLimit = 16;

    /// <summary>
    /// ClearPage has to run before the rows are rebuilt, because every SetUp adds new buttons and
    /// AddListener calls, which would otherwise stack.
    /// </summary>
    public override void SetUp()
    {

        if (LoadingIndicatorPrefab != null)
        {
            // The indicator is placed inside the recent-projects row and stays hidden until a page
            // load starts.
            _loadingIndicator = Instantiate(LoadingIndicatorPrefab, recentContainer);
            _loadingIndicator.SetActive(false);
        }
        else
        {
            Debug.LogError("LoadingIndicatorPrefab is not set.");
        }


        ClearPage();

        foreach (TemplateData kit in studioKitData)
        {
            if (selectionButtonPrefab != null)
            {
                GameObject newKit = Instantiate(selectionButtonPrefab, kitsContainer);
                newKit.GetComponent<SelectionButtonData>().SetUp(kit.DisplayName, kit.PreviewImage,"");
                // Each kit button opens the scene selection page and passes the kit's display
                // name.
                newKit.GetComponent<Button>().onClick.AddListener(() => Singleton<DesktopManager>.Instance.PageManager(sceneSelectionPage, kit.DisplayName));
                newKit.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "New Scene";
            }
            else
            {
                Debug.LogError("selectionButtonPrefab is not set.");
            }

        }

        foreach (AquiferTemplate template in Singleton<DesktopManager>.Instance.AquiferTemplates)
        {
            GameObject newTemplate = Instantiate(selectionButtonPrefab, templatesContainer);
            // The first story block supplies the card's preview image and kit name, so each
            // template needs at least one block.
            newTemplate.GetComponent<SelectionButtonData>().storyBlock = template.storyBlocks[0];
            newTemplate.GetComponent<SelectionButtonData>().SetUp(template.templateName, template.storyBlocks[0].previewImage,template.storyBlocks[0].flowSaveData.kitName,true);
            // Listeners run in the order they were added, so the preview page is filled in before
            // PageManager switches to it.
            newTemplate.GetComponent<Button>().onClick.AddListener(() => previewPage.SetUp(template));
            newTemplate.GetComponent<Button>().onClick.AddListener(() => Singleton<DesktopManager>.Instance.PageManager(previewPage,""));
            newTemplate.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "View";
        }

        UpdateFeaturedContainer();

        UpdateRecentContainer();

        // A ScrollSkipManager is optional on each row and is set up only where one is attached.
        if (recentContainer.GetComponent<ScrollSkipManager>() != null)
        {
            recentContainer.GetComponent<ScrollSkipManager>().SetUp();
        }
        if (kitsContainer.GetComponent<ScrollSkipManager>() != null)
        {
            kitsContainer.GetComponent<ScrollSkipManager>().SetUp();
        }
        if (templatesContainer.GetComponent<ScrollSkipManager>() != null)
        {
            templatesContainer.GetComponent<ScrollSkipManager>().SetUp();
        }

        // GoToPage does not clamp the page number; ProjectPageController hides these buttons on
        // the first and last pages.
        nextPage.onClick.AddListener(() =>
        {
            GoToPage(pageNum + 1); 
        });
        previousPage.onClick.AddListener(() => 
        {
            GoToPage(pageNum - 1); 
        });
        nextPageHeader.onClick.AddListener(() =>
        {
            GoToPage(pageNum + 1);
        });
        previousPageHeader.onClick.AddListener(() =>
        {
            GoToPage(pageNum - 1);
        });

        ProjectPageController();

        StartCoroutine(DelayUpdateLayouts());

    }

    /// <summary>
    /// Destroys every project button and rebuilds the list from the currently loaded saves, then
    /// sorts it and shows a valid page.
    /// </summary>
    public void UpdateRecentContainer()
    {
        foreach(GameObject x in projectsToSort)
        {
            Destroy(x);
        }
        projectsToSort.Clear();
        projectsLUT.Clear();

        foreach(KeyValuePair<string,FlowSaveData> save in Singleton<DesktopManager>.Instance.myProjectsPage.flowData)
        {
            // A duplicate key would make projectsLUT.Add throw.
            if (!projectsLUT.ContainsKey(save.Key))
            {
                GameObject newButton = Instantiate(selectionButtonPrefab, recentContainer);
                newButton.GetComponent<SelectionButtonData>().SetUp(save.Value);
                newButton.GetComponent<SelectionButtonData>().hasOptionsButton = true;
                newButton.GetComponent<SelectionButtonData>().savePath = save.Key;
                newButton.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "Edit";
                newButton.GetComponent<Button>().onClick.AddListener(() =>
                {
                    OpenSave(save.Value, save.Key);
                    Singleton<DesktopManager>.Instance.GotoTimelineInterface();
                });
                projectsToSort.Add(newButton);
                projectsLUT.Add(save.Key, newButton);
            }
        }

        SortByLastModified();

        // If saves were removed and the current page no longer exists, this jumps to the last
        // page, and never below page 1. With 20 projects the page count is 2, so page 3 falls back
        // to page 2. With no projects, Ceil gives 0, and page 1 becomes page 1 again.
        if (pageNum > Mathf.Ceil(projectsToSort.Count/pageLimit))
        {
            GoToPage(Mathf.Max(1, (int)Mathf.Ceil(projectsToSort.Count / pageLimit)));
        }
        else
        {
            ProjectPageController();
        }
    }

    /// <summary>
    /// With more than four kits, it picks four distinct kits at random. Otherwise it shows every
    /// kit.
    /// </summary>
    public void UpdateFeaturedContainer()
    {
        foreach (GameObject f in currentFeatured)
        {
            Destroy(f);
        }
        currentFeatured.Clear();

        int featuredLimit = 4;
        if(studioKitData.Count > featuredLimit)
        {
            var randomIndexes = new List<int>();
            int rndIndex = 0;

            for(int i = 0; i < featuredLimit; i++)
            {
                do
                {
                    // Random.Range with int arguments excludes the maximum, so the index is always
                    // valid. Because there are more than four kits, the retry loop always finds an
                    // unused index.
                    rndIndex = UnityEngine.Random.Range(0, (int)studioKitData.Count); 
                } while (randomIndexes.Contains(rndIndex) == true);

                randomIndexes.Add(rndIndex);

                GameObject newKit = Instantiate(selectionButtonPrefab, featuredContainer);
                // Copied into a local so that each click listener keeps its own kit name. rndIndex
                // is shared across iterations, and capturing it would give every button the last
                // value.
                string displayName = studioKitData[rndIndex].DisplayName;
                newKit.GetComponent<SelectionButtonData>().SetUp(displayName, studioKitData[rndIndex].PreviewImage, "");
                newKit.GetComponent<Button>().onClick.AddListener(() => Singleton<DesktopManager>.Instance.PageManager(sceneSelectionPage, displayName));
                newKit.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "New Scene";
                currentFeatured.Add(newKit);
            }
        }
        else
        {
            foreach (TemplateData kit in studioKitData)
            {
                GameObject newKit = Instantiate(selectionButtonPrefab, featuredContainer);
                newKit.GetComponent<SelectionButtonData>().SetUp(kit.DisplayName, kit.PreviewImage, "");
                newKit.GetComponent<Button>().onClick.AddListener(() => Singleton<DesktopManager>.Instance.PageManager(sceneSelectionPage, kit.DisplayName));
                newKit.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "New Scene";
                currentFeatured.Add(newKit);
            }
        }

    }

    private void OpenSave(FlowSaveData saveData, string savePath){
        Singleton<DesktopManager>.Instance.SetUIStateOnLoad();
        // Saves with no kit name fall back to a kit name built from the save's client id.
        string kitData = string.IsNullOrEmpty(saveData.kitName) ? string.Format("StudioKit_{0}", saveData.clientId) : saveData.kitName;
        // Load kit and flow
        Singleton<AssetLoader>.Instance.LoadKitAndFlow(saveData.flowName, kitData, savePath, saveId:saveData.id);
        Singleton<AssetLoader>.Instance.LoadedFlowSaveName = saveData.saveName;
        Singleton<AssetLoader>.Instance.LoadedKitname = kitData;
    }

    /// <summary>
    /// Sorts newest first, then sets sibling order to match so the layout shows the same order that
    /// ProjectPageController slices into pages.
    /// </summary>
    public void SortByLastModified()
    {
        // Put them in order
        projectsToSort = projectsToSort.OrderByDescending(x => GetLastDateTicks(x.GetComponent<SelectionButtonData>().saveData)).ToList();

        for (int sortIndex = 0; sortIndex < projectsToSort.Count; sortIndex++)
        {
            projectsToSort[sortIndex].transform.SetSiblingIndex(sortIndex);
        }
    }

    long GetLastDateTicks(FlowSaveData saveObj)
    {
        // If the date is missing or unparsable, TryParse leaves the default DateTime, whose Ticks
        // is 0, so such saves sort last.
        DateTime.TryParse(saveObj.lastModifiedDate, out DateTime lastMoodUpdateDateTime);
        return lastMoodUpdateDateTime.Ticks;
    }

    public void OnEnable(){
        Singleton<DesktopManager>.Instance.homeCategories.highlight.SetActive(true);
        // The relayout waits until the end of the frame so content that was rebuilt while the page
        // was hidden is measured.
        StartCoroutine(DelayUpdateLayouts());
    }

    public override void RemoveHighlights()
    {
        Singleton<DesktopManager>.Instance.homeCategories.highlight.SetActive(false);
    }

    public void GoToPage(int page) { 
        pageNum = page;
        ProjectPageController();
    }

    /// <summary>
    /// Shows only the projects in the slice from pageLimit*(pageNum-1) up to, but not including,
    /// pageLimit*pageNum. On page 2 that is indices 16 to 31. The page count comes from the storage
    /// total, not from how many saves are loaded.
    /// </summary>
    public void ProjectPageController()
    {
        //activate projects to display on 1 page.

        int startIter = (int)(pageLimit * (pageNum - 1));
        int endIter = (int)(pageLimit * pageNum);
        int totalProjects = FbxFileUtils.UserStorage.GetTotalNumProjects();

        // True when even the first project of this page has not been loaded. For example, with 16
        // loaded, going to page 2 gives startIter 16, so a load is needed.
        bool needNewPage = projectsToSort.Count <= startIter;
        

        pageTracker.text = pageNum.ToString() + "/" + Mathf.Ceil(totalProjects / pageLimit).ToString();
        pageTrackerHeader.text = pageNum.ToString() + "/" + Mathf.Ceil(totalProjects / pageLimit).ToString();

        // The storage total can be larger than the number of loaded buttons, so each index is
        // checked against the list before use.
        for (int i = 0; i < totalProjects; i++)
        {
            if (projectsToSort.Count > i)
            {
                projectsToSort[i].SetActive(i >= startIter && i < endIter);
            }
        }

        // The next-page button is hidden on the last page and whenever there is only one page.
        nextPage.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum != Mathf.Ceil(totalProjects / pageLimit));
        previousPage.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum > 1);

        nextPageHeader.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum != Mathf.Ceil(totalProjects / pageLimit));
        previousPageHeader.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum > 1);

        pageTracker.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1);
        pageTrackerHeader.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1);

        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(DelayUpdateLayouts());
        }

        //if new save needed, loads will come into the page. A hidden page can't start a
        // coroutine, so its load runs on the desktop manager.
        if (needNewPage)
        {
            (gameObject.activeInHierarchy ? (MonoBehaviour)this : Singleton<DesktopManager>.Instance).StartCoroutine(WaitForNextPageToLoad());
        }
    }

    /// <summary>
    /// Fetches the page only if the desktop manager does not already hold it locally, refreshes the
    /// save data, and waits for the end of the frame. It then adds buttons for new saves, sorts,
    /// and repeats ProjectPageController's slice and button visibility without starting another
    /// load. The indicator stays visible until the layout has been rebuilt.
    /// </summary>
    public IEnumerator WaitForNextPageToLoad()
    {
        _loadingIndicator.SetActive(true);
        if (!Singleton<DesktopManager>.Instance.HasPageOfSavesLocal(pageNum, (int)pageLimit))
        {
           yield return FbxFileUtils.UserStorage.GetRenderSavePage(pageNum, (int)pageLimit);
           Singleton<DesktopManager>.Instance.RefreshLocalData();
           yield return new WaitForEndOfFrame();
        }

        foreach (KeyValuePair<string, FlowSaveData> save in Singleton<DesktopManager>.Instance.myProjectsPage.flowData)
        {
            // Saves that already have a button from earlier pages are skipped, so the existing
            // buttons are kept.
            if (!projectsLUT.ContainsKey(save.Key))
            {
                GameObject newButton = Instantiate(selectionButtonPrefab, recentContainer);
                newButton.GetComponent<SelectionButtonData>().SetUp(save.Value);
                newButton.GetComponent<SelectionButtonData>().hasOptionsButton = true;
                newButton.GetComponent<SelectionButtonData>().savePath = save.Key;
                newButton.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "Edit";
                newButton.GetComponent<Button>().onClick.AddListener(() =>
                {
                    OpenSave(save.Value, save.Key);
                    Singleton<DesktopManager>.Instance.GotoTimelineInterface();
                });
                projectsToSort.Add(newButton);
                projectsLUT.Add(save.Key, newButton);
            }
        }

        SortByLastModified();

        int startIter = (int)(pageLimit * (pageNum - 1));
        int endIter = (int)(pageLimit * pageNum);
        int totalProjects = FbxFileUtils.UserStorage.GetTotalNumProjects();

        for (int i = 0; i < totalProjects; i++)
        {
            if (projectsToSort.Count > i)
            {
                projectsToSort[i].SetActive(i >= startIter && i < endIter);
            }
        }

        nextPage.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum != Mathf.Ceil(totalProjects / pageLimit));
        previousPage.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum > 1);

        nextPageHeader.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum != Mathf.Ceil(totalProjects / pageLimit));
        previousPageHeader.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum > 1);

        pageTracker.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1);
        pageTrackerHeader.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1);

        yield return DelayUpdateLayouts();
        _loadingIndicator.SetActive(false);
    }

    /// <summary>
    /// Destroy only removes objects at the end of the frame, so the child loops below can safely
    /// destroy while iterating over the transforms.
    /// </summary>
    public override void ClearPage()
    {

        foreach (GameObject x in projectsToSort)
        {
            Destroy(x);
        }
        projectsToSort.Clear();
        projectsLUT.Clear();

        foreach (GameObject y in currentFeatured)
        {
            Destroy(y);
        }
        currentFeatured.Clear();

        // The kit and template rows are rebuilt by every SetUp.
        foreach (Transform kit in kitsContainer)
        {
            Destroy(kit.gameObject);
        }
        foreach (Transform template in templatesContainer)
        {
            Destroy(template.gameObject);
        }

        // Clears the paging listeners so the next SetUp adds exactly one of each.
        nextPage.onClick.RemoveAllListeners();
        previousPage.onClick.RemoveAllListeners();
        nextPageHeader.onClick.RemoveAllListeners();
        previousPageHeader.onClick.RemoveAllListeners();
    }
    /// <summary>
    /// Rebuilds each direct child first and then the page itself, so the page's layout uses the
    /// children's updated sizes.
    /// </summary>
    public void UpdateLayouts()
    {
        foreach (Transform container in transform)
        {
            RectTransform RT = container.GetComponent<RectTransform>();
            LayoutRebuilder.ForceRebuildLayoutImmediate(RT);
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
    }

    /// <summary>
    /// Does the same as UpdateLayouts, but after the end of the current frame, once newly created
    /// or activated buttons are in place.
    /// </summary>
    IEnumerator DelayUpdateLayouts()
    {
        yield return new WaitForEndOfFrame();
        foreach (Transform container in transform)
        {

            RectTransform RT = container.GetComponent<RectTransform>();
            LayoutRebuilder.ForceRebuildLayoutImmediate(RT);


        }
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
    }


}
