/*
 * Builds a tabbed browser over the save folders directly under the persistent data path, with one
 * SaveSelectionPanel and one category button per folder. The folder named after the signed-in
 * user's id becomes the user's own tab; every other folder is treated as a team, with a share
 * toggle. Category buttons switch the visible panel and show the refresh button only on team tabs.
 * A SaveSelectionObject records itself through ActivateShareDialog before the share button copies
 * and uploads its save for each checked team.
 */
using Aquifer;
using UnityEngine;
using UnityEngine.UI;
using Aquifer.DataSerialization;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Aquifer.Flow;
using Aquifer.Firebase;

public class SaveSelectionManager : Singleton<SaveSelectionManager>
{
    public GameObject SelectionObjectTeams;
    public GameObject SelectionPanelPrefab, CategoryButtonPrefab, TogglePrefab;
    public Button ShareButton, RefreshButton, BackButton;
    public GameObject ShareDialog;
    public Transform CategoryTransform, ToggleParentTransform;
    /// <summary>
    /// SelectionPanels and CategoryButtons gain one entry each per accepted folder, so the same
    /// index names a tab's panel and its button.
    /// </summary>
    List<GameObject> SelectionPanels = new List<GameObject>();
    List<GameObject> CategoryButtons = new List<GameObject>();
    /// <summary>
    /// Toggles and userGroups are filled together only for team folders, so index i of one matches
    /// index i of the other.
    /// </summary>
    List<GameObject> Toggles = new List<GameObject>();
    /// <summary>
    /// Starts at 0, so the first MenuItemClicked call hides panel 0 before showing the requested
    /// one.
    /// </summary>
    private int currentMenuIndex = 0;
    private bool isGenerated = false;
    private SaveSelectionObject CurrentSaveSelectionObject;
    public List<string> userGroups = new List<string>();
    [SerializeField] UIStateData backState;

    private void Awake()
    {
        ShareButton.onClick.AddListener(ShareRendersave);
        RefreshButton.onClick.AddListener(SyncUserFiles);
        BackButton.onClick.AddListener(BackPressed);
        // Hidden until MenuItemClicked selects a team tab.
        RefreshButton.gameObject.SetActive(false);
    }

    private void OnEnable()
    {
        // Panels are built at most once because PopulateSaveSelection checks isGenerated; the
        // message box is cleared afterwards.
        PopulateSaveSelection();
        Singleton<MessageBox>.Instance.DisableMessage();
    }

    /// <summary>
    /// Relies on ActivateShareDialog having set CurrentSaveSelectionObject; each checked toggle
    /// starts one upload to the team at the same index in userGroups.
    /// </summary>
    private void ShareRendersave()
    {
        for (int i = 0; i < Toggles.Count; i++)
        {
            if (Toggles[i].GetComponent<Toggle>().isOn)
            {
                string savePath = CurrentSaveSelectionObject.savePath;

                // The coroutine runs synchronously up to its first yield, so the local copy
                // already exists before the repopulation below.
                StartCoroutine(SaveDataToUserGroup(savePath, userGroups[i]));
                SelectionPanels[i].GetComponent<SaveSelectionPanel>().PopulateSaveSelection();
                // Clears the toggle without raising its change event, so the dialog opens
                // unchecked next time.
                Toggles[i].GetComponent<Toggle>().SetIsOnWithoutNotify(false);
            }
        }
        ShareDialog.SetActive(false);
    }

    public void SyncUserFiles()
    {
        StartCoroutine(SyncUserGroupFiles());
    }

    /// <summary>
    /// The two storage steps run in order and must finish before panels are rebuilt; the wait
    /// message is then replaced by the completion message.
    /// </summary>
    private IEnumerator SyncUserGroupFiles()
    {
        Singleton<MessageBox>.Instance.CreateWaitMessage("Syncing Saves", "", "This may take a few seconds.");
        yield return AddressablesLoader.GetStudioKitURLS("iOS");
        yield return FbxFileUtils.UserStorage.SyncUserGroupFiles("", true);
        for (int i = 0; i < SelectionPanels.Count; i++)
        {
            SelectionPanels[i].GetComponent<SaveSelectionPanel>().PopulateSaveSelection();
        }
        Singleton<MessageBox>.Instance.CreateTextMessage("Sync Complete", "", "Your files are up to date.");
        Debug.Log("files synced");
    }
    
    private IEnumerator SaveDataToUserGroup(string savePath, string teamName)
    {
        //Copy the save data object then initialize it.
        FlowSaveData copySaveData = Instantiate(CurrentSaveSelectionObject.saveData);
        // teamName is set after Init, so the copy is tagged with the target team rather than the
        // source's team.
        copySaveData.Init();
        copySaveData.teamName = teamName;
        SaveLoad.SaveUserData(copySaveData);
        //Upload all data

        FileInfo[] files = Directory.GetParent(savePath).GetFiles();
        // For a team named Design this gives "userGroups/Design".
        string teamPath = "userGroups/" + teamName;
        // Files next to the original save are paired with the copy's id before the upload.
        Paths.CopyDependencies(files, copySaveData.id);
        yield return Upload.UploadSaveFiles(false, teamPath);
    }

    public void PopulateSaveSelection()
    {
        // Inactive objects skip generation; OnEnable calls this again once the object is shown.
        if (!gameObject.activeSelf)
            return;

        // After one full run, every later call returns at once.
        if (isGenerated)
            return;

        string[] directories = GetSavePaths();
        int menuCount = 0;
        for (int i = 0; i < directories.Length; i++)
        {
            string path = directories[i]; //gets the path of the selection
            string directoryName = Path.GetFileName(path);
            // A folder named Unity gets no panel, button or toggle.
            if (directoryName != "Unity")
            {
                GameObject newSelectionPanel = Instantiate(SelectionPanelPrefab, transform);
                newSelectionPanel.GetComponent<SaveSelectionPanel>().SavePath = path;
                newSelectionPanel.GetComponent<SaveSelectionPanel>().teamName = directoryName;
                // Each new panel is moved to be the first child of this transform.
                newSelectionPanel.transform.SetSiblingIndex(0);
                SelectionPanels.Add(newSelectionPanel);

                GameObject newCategoryButton = Instantiate(CategoryButtonPrefab, CategoryTransform);
                CategoryButtons.Add(newCategoryButton);
                newCategoryButton.GetComponent<Text>().text = directoryName;
                // The user's own folder gets a fixed label, its button is placed first, and its
                // panel is shown right away.
                if (directoryName == FbxFileUtils.UserStorage.auth.CurrentUser.UserId)
                {
                    newCategoryButton.GetComponent<Text>().text = "Your Animations";
                    newCategoryButton.transform.SetSiblingIndex(0);
                    MenuItemClicked(menuCount);
                }
                else
                {
                    newSelectionPanel.GetComponent<SaveSelectionPanel>().saveSelectionPrefab = SelectionObjectTeams;
                    userGroups.Add(directoryName);
                    
                    //share / new group code
                    GameObject newToggle = Instantiate(TogglePrefab, ToggleParentTransform);
                    newToggle.GetComponentInChildren<Text>().text = directoryName;
                    Toggles.Add(newToggle);
                }
                // The lambda captures this per-iteration copy; capturing menuCount itself would
                // make every button use its final value. menuCount counts only accepted folders,
                // so it matches the SelectionPanels index.
                int closureIndex = menuCount;
                newCategoryButton.GetComponent<Button>().onClick.AddListener(() => MenuItemClicked(closureIndex));
                menuCount += 1;
            }
        }

        //Hides the share button when there are no other teams to share with
        if (SelectionPanels.Count == 1)
            SelectionPanels[0].GetComponent<SaveSelectionPanel>().TurnOffShareButton();

        isGenerated = true;
    }

    public void ActivateShareDialog(SaveSelectionObject saveSelectionObject)
    {
        CurrentSaveSelectionObject = saveSelectionObject;
        ShareDialog.SetActive(true);
    }

    /// <summary>
    /// Index must be valid for both SelectionPanels and CategoryButtons; the old selection is
    /// greyed and the new one turned white.
    /// </summary>
    public void MenuItemClicked(int index)
    {
        SelectionPanels[currentMenuIndex].SetActive(false);

        SelectionPanels[index].SetActive(true);

        HighlightMenuItem(currentMenuIndex, Color.grey);
        HighlightMenuItem(index, Color.white); //change the menu color
        currentMenuIndex = index;

        if (SelectionPanels[currentMenuIndex].GetComponent<SaveSelectionPanel>().teamName != FbxFileUtils.UserStorage.auth.CurrentUser.UserId)
            RefreshButton.gameObject.SetActive(true);
        else
            RefreshButton.gameObject.SetActive(false);
    }

    private void HighlightMenuItem(int index, Color color)
    {
        // ColorBlock is a struct, so it is copied, changed and assigned back for the change to
        // take effect.
        ColorBlock colorBlock = CategoryButtons[index].GetComponent<Button>().colors;
        colorBlock.normalColor = color;
        CategoryButtons[index].GetComponent<Button>().colors = colorBlock;
    }

    private string[] GetSavePaths()
    {
        string savePath = Application.persistentDataPath;
        // Only the top-level folders are returned, not nested ones.
        string[] directories = Directory.GetDirectories(savePath);
        return directories;
    }

    private void BackPressed()
    {
        Singleton<MessageBox>.Instance.CreateWaitMessage("Loading New Scenes", "", "");
        // The state change is made after the next fixed update instead of inside the click
        // handler.
        StartCoroutine(BackPressedDelay());
    }

    IEnumerator BackPressedDelay()
    {
        yield return new WaitForFixedUpdate();
        Singleton<FlowUIManager>.Instance.SetUIState(backState);
    }
}
