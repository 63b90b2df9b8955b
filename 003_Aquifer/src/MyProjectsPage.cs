/*
 * Shows the user's saved projects as a paged, category-filtered grid of buttons, and handles
 * opening, deleting and multi-selecting them. Save data in _flowData, keyed by save path, drives
 * button creation in SetUp, AddButton and WaitForNextPageToLoad. Each button is tracked in
 * flowDataObjectsLut and projectsToSort, and the order of projectsToSort after SortByLastModified
 * sets both the sibling order and the 16-per-page slices. ViewCategory stores the chosen category
 * in DesktopManager.returnCategory, which UpdateVisibleProjects and UpdateMyProjectsCategories
 * read back. ProjectPageController sizes the pager from the storage total and fetches the current
 * page through WaitForNextPageToLoad when it has no loaded buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aquifer.Flow;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

/// <summary>
/// Inherits selectionButtonPrefab, multiSeleteMode and useDropdownAsAll from Pages, whose OpenPage
/// activates this object and then calls the ViewCategory override below.
/// </summary>
public class MyProjectsPage : Pages
{
	public Transform myProjectsContainer;
	public Transform myProjectsCategories;
	public PreviewPage previewPage;
	public TextMeshProUGUI title;
	public TextMeshProUGUI pageTracker;
	public TextMeshProUGUI pageTrackerHeader;
	public Button nextPage;
	public Button previousPage;
	public Button nextPageHeader;
	public Button previousPageHeader;
	public Button clearSelections;
	public Button deleteSelections;
	public GameObject warningDisplay;
	public GameObject categoryPrefab;
	public GameObject LoadingIndicatorPrefab;
	/// <summary>
	/// Spawned once by SetUp inside myProjectsContainer and kept across ClearPage, which destroys
	/// only project buttons and category filters; it is shown while WaitForNextPageToLoad runs.
	/// </summary>
	private GameObject _loadingIndicator;
	/// <summary>
	/// Set by SetSelectedDelay a frame after multi-select starts and reset by SelectSingleMode;
	/// Update checks for an empty selection only while it is true, so the first toggle has time to
	/// switch on.
	/// </summary>
	private bool delayComplete;
	/// <summary>
	/// The All filter button is kept outside categoryObjects, so ClearPage leaves it alone and the
	/// null check in SetUp stops a second copy.
	/// </summary>
	private GameObject selectAll;

	/// <summary>
	/// Loaded saves keyed by save path; ClearPage leaves this intact so SetUp can rebuild every
	/// button from it.
	/// </summary>
	private Dictionary<string, FlowSaveData> _flowData = new Dictionary<string, FlowSaveData>();
	/// <summary>
	/// Maps each save path to its button; WaitForNextPageToLoad uses it to find saves that still
	/// need a button.
	/// </summary>
	private Dictionary<string, GameObject> flowDataObjectsLut = new Dictionary<string, GameObject>();
	/// <summary>
	/// Kit names that already have a filter button, checked before another is made.
	/// </summary>
	private List<string> categories = new List<string>();
	/// <summary>
	/// Every project button in display order; paging slices it by index after SortByLastModified.
	/// </summary>
	private List<GameObject> projectsToSort = new List<GameObject>();
	private List<GameObject> categoryObjects = new List<GameObject>();
	/// <summary>
	/// One-based; page n covers list indices 16*(n-1) up to 16*n - 1.
	/// </summary>
	private int pageNum = 1;
	/// <summary>
	/// Held as a float so counts divide without truncation: 17 / 16f is 1.0625, which Mathf.Ceil
	/// turns into 2 pages.
	/// </summary>
	private float pageLimit = 16f;

	/// <summary>
	/// Returns the same dictionary instance, so callers can change its contents but not replace it.
	/// </summary>
	public Dictionary<string, FlowSaveData> flowData
	{
		get => _flowData;
	}

	/// <summary>
	/// Each frame in multi-select mode, drops back to single mode once no toggle is on, so
	/// unticking the last item or ClearMultiSelect ends multi-select.
	/// </summary>
	private void Update()
	{
		if (multiSeleteMode && delayComplete)
		{
			bool emptySelection = false;
			// True when at least one toggle is on; the loop stops at the first one found.
			foreach (GameObject item in projectsToSort)
			{
				if (item.GetComponent<SelectionButtonData>().toggle.isOn)
				{
					emptySelection = true;
					break;
				}
			}

			if (!emptySelection)
			{
				SelectSingleMode();
			}
		}
	}

	/// <summary>
	/// Rebuilds the page from _flowData. ClearPage first removes old buttons, filters and pager
	/// listeners, so calling SetUp again does not stack duplicate handlers.
	/// </summary>
	public override void SetUp()
	{
		ClearPage();

		// Initialize and set up LoadingIndicator
		if (LoadingIndicatorPrefab != null && _loadingIndicator == null)
		{
			// Parented to the projects container and hidden until WaitForNextPageToLoad shows it.
			_loadingIndicator = Instantiate(LoadingIndicatorPrefab, myProjectsContainer);
			_loadingIndicator.SetActive(false);
		}
		else if(LoadingIndicatorPrefab == null)
		{
			Debug.LogError("LoadingIndicatorPrefab is not set.");
		}

		Debug.Log("Set up my projects: " + _flowData.Count);
		// "All" category object
		if (!useDropdownAsAll && selectAll == null)
		{
			// Made only when the dropdown does not serve as All; a click opens this page through
			// PageManager and then shows every category.
			selectAll = Instantiate(categoryPrefab, myProjectsCategories);
			selectAll.GetComponentInChildren<TextMeshProUGUI>().text = "All";
			selectAll.GetComponent<Button>().onClick.AddListener(() => Singleton<DesktopManager>.Instance.PageManager(this));
			selectAll.GetComponent<Button>().onClick
				.AddListener(() => ViewCategory());
		}

		// Each iteration's lambdas capture their own save, so every button opens its own save
		// path.
		foreach (KeyValuePair<string, FlowSaveData> save in _flowData)
		{
			GameObject currentObj = Instantiate(selectionButtonPrefab, myProjectsContainer);
			currentObj.GetComponent<SelectionButtonData>().SetUp(save.Value);
			currentObj.GetComponent<SelectionButtonData>().hasOptionsButton = true;
			currentObj.GetComponent<SelectionButtonData>().savePath = save.Key;
			currentObj.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "Edit";
			currentObj.GetComponent<SelectionButtonData>().hasMultiSelect = true;
			// Entering multi-select unticks every toggle, so SetSelectedDelay ticks this item's
			// toggle a frame later, and its options button is hidden.
			currentObj.GetComponent<SelectionButtonData>().switchToToggleMode.onClick.AddListener(() => { SelectMultipleMode(); StartCoroutine(SetSelectedDelay(currentObj.GetComponent<SelectionButtonData>().toggle)); currentObj.GetComponent<SelectionButtonData>().optionsButton.SetActive(false); });
			currentObj.GetComponent<Button>().onClick.AddListener(() => OpenSave(save.Value, save.Key));
			currentObj.GetComponent<Button>().onClick
				.AddListener(() => Singleton<DesktopManager>.Instance.GotoTimelineInterface());

			AddCategory(save.Value.kitName);

			// Add throws on a repeated key; that cannot happen here because _flowData keys are
			// unique and ClearPage emptied the lookup.
			flowDataObjectsLut.Add(save.Key, currentObj);
			projectsToSort.Add(currentObj);
		}
		// Orders the new buttons newest first; paging is applied later, when ViewCategory or
		// GoToPage calls ProjectPageController.
		SortByLastModified();

		// Page buttons do not clamp; ProjectPageController hides next on the last page and
		// previous on page 1.
		nextPage.onClick.AddListener(() => GoToPage(pageNum + 1));
		previousPage.onClick.AddListener(() => GoToPage(pageNum - 1));
		nextPageHeader.onClick.AddListener(() => GoToPage(pageNum + 1));
		previousPageHeader.onClick.AddListener(() => GoToPage(pageNum - 1));
		clearSelections.onClick.AddListener(() => ClearMultiSelect());
		deleteSelections.onClick.AddListener(() => SwitchToSingleCheck());
	}

	/// <summary>
	/// Adds or replaces one project's button at runtime, then re-sorts, refreshes the home page's
	/// recent list and repages.
	/// </summary>
	public void AddButton(FlowSaveData data, string path)
	{
		// Prevent duplicates
		if (_flowData.ContainsKey(path)) return;

		// Remove duplicates
		GameObject duplicate = null;
		// Keeps the last button whose save id matches data.id; with no match, duplicate stays null
		// and RemoveButton only refreshes the recent list and pager.
		foreach (GameObject button in projectsToSort)
		{
			if (button.GetComponent<SelectionButtonData>().saveData.id.Equals(data.id))
			{
				duplicate = button;
			}
		}
		RemoveButton(duplicate);

		GameObject currentObj = Instantiate(selectionButtonPrefab, myProjectsContainer);
		currentObj.GetComponent<SelectionButtonData>().SetUp(data);
		currentObj.GetComponent<SelectionButtonData>().hasOptionsButton = true;
		currentObj.GetComponent<SelectionButtonData>().savePath = path;
		currentObj.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "Edit";
		currentObj.GetComponent<SelectionButtonData>().hasMultiSelect = true;
		currentObj.GetComponent<SelectionButtonData>().switchToToggleMode.onClick.AddListener(() => { SelectMultipleMode(); StartCoroutine(SetSelectedDelay(currentObj.GetComponent<SelectionButtonData>().toggle)); currentObj.GetComponent<SelectionButtonData>().optionsButton.SetActive(false); });
		currentObj.GetComponent<Button>().onClick.AddListener(() => OpenSave(data, path));
		currentObj.GetComponent<Button>().onClick
			.AddListener(() => Singleton<DesktopManager>.Instance.GotoTimelineInterface());

		// Builds a filter for a kit name not seen yet; clicking it opens this page and filters to
		// that kit.
		if (!categories.Contains(data.kitName))
		{
			// Category object
			GameObject sortingFilter = Instantiate(categoryPrefab, myProjectsCategories);
			sortingFilter.GetComponentInChildren<TextMeshProUGUI>().text = data.kitName;
			sortingFilter.GetComponent<Button>().onClick.AddListener(() => Singleton<DesktopManager>.Instance.PageManager(this));
			sortingFilter.GetComponent<Button>().onClick.AddListener(() => ViewCategory(data.kitName));

			categories.Add(data.kitName);
		}

		_flowData.Add(path, data);
		flowDataObjectsLut.Add(path, currentObj);
		projectsToSort.Add(currentObj);

		SortByLastModified();

		Singleton<DesktopManager>.Instance.homePage.UpdateRecentContainer();

		ProjectPageController();
	}
	/// <summary>
	/// Removes one button together with its save entry and lookup key, drops its category filter if
	/// it was the last of that category, then keeps the current page in range.
	/// </summary>
	public void RemoveButton(GameObject button)
	{
		if (button != null)
		{
			string category = button.GetComponent<SelectionButtonData>().category;
			string path = button.GetComponent<SelectionButtonData>().savePath;

			_flowData.Remove(path);
			flowDataObjectsLut.Remove(path);
			projectsToSort.Remove(button);
			Destroy(button);

			UpdateMyProjectsCategories(category);
		}

		Singleton<DesktopManager>.Instance.homePage.UpdateRecentContainer();
		// Clamps to the last page of loaded buttons: with 17 buttons and page 2 open, removing one
		// leaves ceil(16 / 16) = 1, so it moves to page 1; with none left, Max keeps page 1.
		if (pageNum > Mathf.Ceil(projectsToSort.Count / pageLimit))
		{
			GoToPage(Mathf.Max(1, (int)Mathf.Ceil(projectsToSort.Count / pageLimit)));
		}
		else
		{
			ProjectPageController();
		}
	}
	/// <summary>
	/// Deletes every loaded project whose save id equals deleteID. Buttons are gathered first
	/// because DeleteProject removes them from projectsToSort, and changing a list while
	/// enumerating it throws InvalidOperationException.
	/// </summary>
	public void RemoveButton(string deleteID)
	{
		List<GameObject> buttonsToDelete = new List<GameObject>();
		foreach (GameObject button in projectsToSort)
		{
			if (button.GetComponent<SelectionButtonData>().saveData.id.Equals(deleteID))
			{
				buttonsToDelete.Add(button);
			}
		}

		foreach (GameObject button in buttonsToDelete)
		{
			DeleteProject(button.GetComponent<SelectionButtonData>());
		}
	}
	/// <summary>
	/// Deletes every ticked project; the selection is copied out first for the same enumeration
	/// reason as RemoveButton(string).
	/// </summary>
	public void RemoveMultiple()
	{
		List<GameObject> currentSelection = new List<GameObject>();
		foreach (GameObject item in projectsToSort)
		{
			if (item.GetComponent<SelectionButtonData>().toggle.isOn)
			{
				currentSelection.Add(item);
			}
		}

		foreach (GameObject item in currentSelection)
		{
			DeleteProject(item.GetComponent<SelectionButtonData>());
		}
	}
	/// <summary>
	/// DesktopManager deletes the project, then the page instance it holds removes the button.
	/// </summary>
	public void DeleteProject(SelectionButtonData item)
	{
		Singleton<DesktopManager>.Instance.DeleteProject(item);
		Singleton<DesktopManager>.Instance.myProjectsPage.RemoveButton(item.gameObject);
	}
	/// <summary>
	/// Projects sort newest first, those with no lastModifiedDate last, and sibling order follows.
	/// </summary>
	public void SortByLastModified()
	{
		projectsToSort = projectsToSort.OrderByDescending(x => GetLastDateTicks(x.GetComponent<SelectionButtonData>().saveData)).ToList();

		for (int i = 0; i < projectsToSort.Count; i++)
		{
			// Setting the sibling index makes the layout show the sorted list order.
			projectsToSort[i].transform.SetSiblingIndex(i);
		}
	}

	/// <summary>
	/// A null or unparsable date fails TryParse and leaves DateTime.MinValue, whose Ticks are 0, so
	/// such saves sort after every dated one.
	/// </summary>
	private long GetLastDateTicks(FlowSaveData saveObj)
	{
		DateTime.TryParse(saveObj.lastModifiedDate, out DateTime outDate);
		return outDate.Ticks;
	}

	/// <summary>
	/// Shows one category, or all categories for null or empty input. It stores the choice as
	/// returnCategory, highlights the matching filter button, repages and leaves multi-select.
	/// </summary>
	public override void ViewCategory(string category = "")
	{
		if (category == null)
			category = "";
		Singleton<DesktopManager>.Instance.returnCategory = category;

		// Display all
		foreach (SelectionButtonData item in myProjectsContainer.GetComponentsInChildren<SelectionButtonData>(true))
		{
			// These active states are provisional: ProjectPageController below reapplies both
			// paging and the category test.
			item.gameObject.SetActive(true);
		}
		// Filter out category
		if (category != "")
		{
			foreach (SelectionButtonData item in myProjectsContainer.GetComponentsInChildren<SelectionButtonData>(true))
			{
				item.gameObject.SetActive(item.category.Equals(category));
			}
		}

		RemoveHighlights();

		// Matches the All button's label, so its highlight is found.
		if (category.Equals(""))
			category = "All";

		foreach (Transform item in myProjectsCategories)
		{
			try
			{
				// Only the first filter whose label matches is highlighted; a filter without a
				// Highlight child throws, is logged, and the search goes on.
				if (item.GetComponentInChildren<TextMeshProUGUI>(true).text.Equals(category))
				{
					item.Find("Highlight").gameObject.SetActive(true);
					break;
				}
			}
			catch (Exception e)
			{
				Debug.Log("Category item highlight not found.");
				Debug.LogException(e, this);
			}
		}
		if (useDropdownAsAll && category.Equals("All"))
			Singleton<DesktopManager>.Instance.myProjectsCategories.highlight.SetActive(true);

		ProjectPageController();
		SelectSingleMode();
	}
	/// <summary>
	/// Turns off the Highlight child of each filter, logging any filter that lacks one, and turns
	/// off the dropdown highlight when it stands for All.
	/// </summary>
	public override void RemoveHighlights()
	{
		foreach (Transform item in myProjectsCategories)
		{
			try
			{
				item.Find("Highlight").gameObject.SetActive(false);
			}
			catch (Exception e)
			{
				Debug.Log("Category item highlight not found.");
				Debug.LogException(e, this);
			}
		}

		if (useDropdownAsAll)
			Singleton<DesktopManager>.Instance.myProjectsCategories.highlight.SetActive(false);
	}
	private void OpenSave(FlowSaveData saveData, string savePath)
	{
		Singleton<DesktopManager>.Instance.SetUIStateOnLoad();

		// A save with no kit name falls back to StudioKit_ plus its client id, for example
		// StudioKit_7 for client id 7.
		string kitName = string.IsNullOrEmpty(saveData.kitName)
			? "StudioKit_" + saveData.clientId
			: saveData.kitName;
		AssetLoader.Instance.LoadKitAndFlow(
			saveData.flowName,      // id for the flow
			kitName,                // id /version of the kit
			savePath,               // where to find the save file
			saveData.id,
			false
		);

		// Recorded after the load call, with the same resolved kit name passed to it.
		AssetLoader.Instance.LoadedFlowSaveName = saveData.saveName;
		AssetLoader.Instance.LoadedKitname = kitName;
	}

	/// <summary>
	/// Adds a filter for an unseen kit name and records it in categoryObjects so ClearPage destroys
	/// it; the lambda captures kitName, so each filter selects its own kit.
	/// </summary>
	private void AddCategory(string kitName)
	{
		if (!categories.Contains(kitName))
		{
			// Category object
			GameObject sortingFilter = Instantiate(categoryPrefab, myProjectsCategories);
			sortingFilter.GetComponentInChildren<TextMeshProUGUI>().text = kitName;
			sortingFilter.GetComponent<Button>().onClick
			.AddListener(() => Singleton<DesktopManager>.Instance.PageManager(this));
			sortingFilter.GetComponent<Button>().onClick
			.AddListener(() => ViewCategory(kitName));
			categoryObjects.Add(sortingFilter);
			categories.Add(kitName);
		}
	}

	/// <summary>
	/// Runs after a button is removed. If no remaining button has this category, the name leaves
	/// categories, the first filter labelled with it is destroyed, and a page showing that category
	/// is reopened through PageManager.
	/// </summary>
	public void UpdateMyProjectsCategories(string category)
	{
		bool FoundCategory = false;
		foreach (GameObject item in projectsToSort)
		{
			if (item.GetComponent<SelectionButtonData>().category.Equals(category))
			{
				FoundCategory = true;
			}
		}

		if (!FoundCategory)
		{
			categories.Remove(category);
			foreach (Transform item in myProjectsCategories)
			{
				if ((item.GetComponentInChildren<TextMeshProUGUI>().text).Equals(category))
				{
					Destroy(item.gameObject);
					break;
				}
			}

			if (category.Equals(Singleton<DesktopManager>.Instance.returnCategory))
			{
				Singleton<DesktopManager>.Instance.PageManager(Singleton<DesktopManager>.Instance.myProjectsPage);
			}
		}
	}

	/// <summary>
	/// Sets the page without bounds checks; pager buttons are hidden at the ends, so normal clicks
	/// stay in range.
	/// </summary>
	public void GoToPage(int page)
	{
		pageNum = page;
		ProjectPageController();
	}

	/// <summary>
	/// The page count comes from the storage total, not from loaded buttons: 40 projects give
	/// ceil(40 / 16) = 3 pages, so the tracker reads 1/3 and next shows on pages 1 and 2.
	/// </summary>
	public void ProjectPageController()
	{
		int lowerThreshold = (int)pageLimit * (pageNum - 1);
		int totalProjects = FbxFileUtils.UserStorage.GetTotalNumProjects();

		// True when the loaded buttons end before this page starts: page 3 starts at index 32, so
		// 20 loaded buttons trigger a fetch of page 3.
		bool allProjectsLoaded = projectsToSort.Count <= lowerThreshold;

		pageTracker.text = pageNum + "/" + Mathf.Ceil(totalProjects / pageLimit);
		pageTrackerHeader.text = pageNum + "/" + Mathf.Ceil(totalProjects / pageLimit);

		UpdateVisibleProjects();

		// Arrows and trackers show only when there is more than one page; next hides on the last
		// page and previous on page 1.
		nextPage.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum != Mathf.Ceil(totalProjects / pageLimit));
		previousPage.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum > 1);

		nextPageHeader.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum != Mathf.Ceil(totalProjects / pageLimit));
		previousPageHeader.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1 && pageNum > 1);

		pageTracker.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1);
		pageTrackerHeader.gameObject.SetActive(Mathf.Ceil(totalProjects / pageLimit) > 1);

		// StartCoroutine fails on an inactive GameObject; a hidden page loads its page when it opens.
		if(gameObject.activeInHierarchy)
			StartCoroutine(DelayUpdateLayouts());

		if (allProjectsLoaded && gameObject.activeInHierarchy)
		{
			StartCoroutine(WaitForNextPageToLoad());
		}
	}

	/// <summary>
	/// Shows only indices [16*(page-1), 16*page) of the chosen category and hides the others.
	/// </summary>
	private void UpdateVisibleProjects()
	{
		int lowerThreshold = (int)pageLimit * (pageNum - 1);
		int upperThreshold = (int)pageLimit * pageNum;
		int totalProjects = FbxFileUtils.UserStorage.GetTotalNumProjects();
		string category = Singleton<DesktopManager>.Instance.returnCategory;

		// Loops up to the storage total; the Count check skips indices whose buttons are not
		// loaded yet.
		for (int i = 0; i < totalProjects; i++)
		{
			// The page slice is taken over the whole sorted list before the category test, so a
			// filtered page shows only the matching buttons from that slice.
			if (projectsToSort.Count > i)
				projectsToSort[i].SetActive((i >= lowerThreshold && i < upperThreshold) && (string.IsNullOrEmpty(category) || projectsToSort[i].GetComponent<SelectionButtonData>().category.Equals(category)));
		}
	}

	/// <summary>
	/// Fetches the current page from storage when DesktopManager lacks it locally. It then builds
	/// buttons, one per frame, for saves that have none, and re-sorts, relays out and repages.
	/// </summary>
	public IEnumerator WaitForNextPageToLoad()
	{
		_loadingIndicator.SetActive(true);
		if (!Singleton<DesktopManager>.Instance.HasPageOfSavesLocal(pageNum, (int)pageLimit))
		{
			yield return FbxFileUtils.UserStorage.GetRenderSavePage(pageNum, (int)pageLimit);
			Singleton<DesktopManager>.Instance.RefreshLocalData();
			yield return new WaitForEndOfFrame ();
		}

		_loadingIndicator.SetActive(false);

		// Any _flowData key missing from flowDataObjectsLut gets a button wired like those made in
		// SetUp.
		foreach (KeyValuePair<string, FlowSaveData> save in _flowData)
		{
			if (!flowDataObjectsLut.ContainsKey(save.Key))
			{
				GameObject currentObj = Instantiate(selectionButtonPrefab, myProjectsContainer);
				currentObj.GetComponent<SelectionButtonData>().SetUp(save.Value);
				currentObj.GetComponent<SelectionButtonData>().hasOptionsButton = true;
				currentObj.GetComponent<SelectionButtonData>().savePath = save.Key;
				currentObj.GetComponent<SelectionButtonData>().hoverOver.GetComponentInChildren<TextMeshProUGUI>().text = "Edit";
				currentObj.GetComponent<SelectionButtonData>().hasMultiSelect = true;
				currentObj.GetComponent<SelectionButtonData>().switchToToggleMode.onClick.AddListener(() => { SelectMultipleMode(); StartCoroutine(SetSelectedDelay(currentObj.GetComponent<SelectionButtonData>().toggle)); currentObj.GetComponent<SelectionButtonData>().optionsButton.SetActive(false); });
				currentObj.GetComponent<Button>().onClick.AddListener(() => OpenSave(save.Value, save.Key));
				currentObj.GetComponent<Button>().onClick
					.AddListener(() => Singleton<DesktopManager>.Instance.GotoTimelineInterface());

				AddCategory(save.Value.kitName);

				flowDataObjectsLut.Add(save.Key, currentObj);
				projectsToSort.Add(currentObj);
				// Yields a frame per new button, so a large page builds over several frames.
				yield return new WaitForEndOfFrame();
			}
		}

		// New buttons were appended at the end, so they must be sorted before the index-based
		// paging.
		SortByLastModified();

		yield return DelayUpdateLayouts();

		UpdateVisibleProjects();

		_loadingIndicator.SetActive(false);
	}

	/// <summary>
	/// Handler of deleteSelections: with any item ticked it shows warningDisplay; with none it
	/// returns to single mode.
	/// </summary>
	public void SwitchToSingleCheck()
	{
		bool emptySelection = false;
		foreach (GameObject item in projectsToSort)
		{
			if (item.GetComponent<SelectionButtonData>().toggle.isOn)
			{
				emptySelection = true;
				break;
			}
		}
		if (emptySelection)
		{
			warningDisplay.SetActive(true);
		}
		else
		{
			SelectSingleMode();
		}
	}

	/// <summary>
	/// Unticks and hides every toggle, hides both selection buttons and clears delayComplete so
	/// Update stops its empty-selection check.
	/// </summary>
	public void SelectSingleMode()
	{
		delayComplete = false;
		foreach (GameObject item in projectsToSort)
		{
			item.GetComponent<SelectionButtonData>().toggle.isOn = false;
			item.GetComponent<SelectionButtonData>().toggle.gameObject.SetActive(false);
		}
		clearSelections.gameObject.SetActive(false);
		deleteSelections.gameObject.SetActive(false);
		multiSeleteMode = false;
	}
	/// <summary>
	/// Shows every toggle unticked, along with the clear and delete buttons; the item that started
	/// multi-select is ticked later by SetSelectedDelay.
	/// </summary>
	public void SelectMultipleMode()
	{
		foreach (GameObject item in projectsToSort)
		{
			item.GetComponent<SelectionButtonData>().toggle.isOn = false;
			item.GetComponent<SelectionButtonData>().toggle.gameObject.SetActive(true);
		}
		clearSelections.gameObject.SetActive(true);
		deleteSelections.gameObject.SetActive(true);
		multiSeleteMode = true;
	}

	/// <summary>
	/// Unticks all but keeps multi-select on; once delayComplete is true, Update finds no toggle on
	/// and calls SelectSingleMode.
	/// </summary>
	public void ClearMultiSelect()
	{
		foreach (GameObject item in projectsToSort)
		{
			item.GetComponent<SelectionButtonData>().toggle.isOn = false;
		}
	}

	/// <summary>
	/// Waits to the end of the frame so the tick lands after SelectMultipleMode has unticked
	/// everything.
	/// </summary>
	private IEnumerator SetSelectedDelay(Toggle toggle)
	{
		yield return new WaitForEndOfFrame();
		toggle.isOn = true;
		delayComplete = true;
	}

	/// <summary>
	/// Only adds data: no button appears until SetUp or WaitForNextPageToLoad builds one, and a
	/// repeated path throws.
	/// </summary>
	public void AddFlowData(string path, FlowSaveData saveData)
	{
		_flowData.Add(path, saveData);
	}

	public void ClearFlowData()
	{
		_flowData.Clear();
	}

	/// <summary>
	/// Destroys project buttons and categoryObjects and empties the lists and lookup, but keeps
	/// _flowData, the All button and the loading indicator. Pager and selection listeners are
	/// removed so SetUp can add them once.
	/// </summary>
	public override void ClearPage()
	{
		foreach (GameObject save in projectsToSort)
		{
			Destroy(save);
		}

		projectsToSort.Clear();

		foreach (GameObject category in categoryObjects)
		{
			Destroy(category);
		}

		categoryObjects.Clear();
		categories.Clear();
		flowDataObjectsLut.Clear();

		// Clear button listeners
		nextPage.onClick.RemoveAllListeners();
		previousPage.onClick.RemoveAllListeners();
		nextPageHeader.onClick.RemoveAllListeners();
		previousPageHeader.onClick.RemoveAllListeners();
		clearSelections.onClick.RemoveAllListeners();
		deleteSelections.onClick.RemoveAllListeners();
	}

	/// <summary>
	/// Waits to the end of the frame so activation changes apply, then forces a layout rebuild on
	/// each direct child and finally on the page itself.
	/// </summary>
	private IEnumerator DelayUpdateLayouts()
	{
		yield return new WaitForEndOfFrame();

		foreach (Transform child in transform)
		{
			LayoutRebuilder.ForceRebuildLayoutImmediate(child.GetComponent<RectTransform>());
		}

		LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
	}

	/// <summary>
	/// Counts loaded save entries, which can exceed the button count until WaitForNextPageToLoad
	/// builds the missing buttons.
	/// </summary>
	public int GetTotalLoadedProjectsCount()
	{
		return _flowData.Count;
	}
}
