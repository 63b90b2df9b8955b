/*
 * Shows one save file as a list entry: Init reads the JSON into a FlowSaveData, fills the name and
 * date labels, and loads a preview PNG stored beside the file. A tap that stays within a small
 * vertical distance opens the save in the main flow, while larger vertical movement is ignored. An
 * options tray animates open and closed; it offers rename, duplicate, delete and, when the share
 * button is assigned, a share action routed to SaveSelectionManager. Rename, duplicate and delete
 * change local files, sync storage under a user or team path, and then ask the owning
 * SaveSelectionPanel to rebuild its list.
 */
using Aquifer;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Aquifer.DataSerialization;
using System;
using System.IO;
using System.Linq;
using Aquifer.Flow;
using System.Collections;
using DG.Tweening;


public class SaveSelectionObject : Selectable
{
    [SerializeField] private Text nameText;
    [SerializeField] private Text creationDate;
    [SerializeField] private Text modifiedDate;
    [SerializeField] private Image previewImage;
    [SerializeField] private UIStateData mainFlowState;
    [SerializeField] public Button openOptions, closeOptions, renameButton, duplicateButton, deleteButton, shareButton;

    /// <summary>
    /// Static, so one press position is shared by every entry; it is only updated when a press
    /// lands inside touchRect.
    /// </summary>
    private static Vector2 touchPos;
    public FlowSaveData saveData { get; private set; }
    public string savePath { get; private set; }
    public GameObject DeleteMessageBox;
    private GameObject deleteMessageInstance;

    [SerializeField] Vector2 startAnchorPos;
    [SerializeField] Vector2 startSizeDelta;
    [SerializeField] Vector2 endAnchorPos;
    [SerializeField] Vector2 endSizeDelta;
    [SerializeField] RectTransform touchRect;

    private bool isOpened = false;
    private Texture2D previewTex;

    SaveSelectionPanel SaveSelectionPanel;
    
    protected override void Awake()
    {
        // The serialized start values are replaced with touchRect's layout at wake, so the closed
        // state always matches the prefab's layout.
        startAnchorPos = touchRect.anchoredPosition;
        startSizeDelta = touchRect.sizeDelta;

        openOptions.onClick.AddListener(OpenOptions);
        closeOptions.onClick.AddListener(OpenOptions);
        renameButton.onClick.AddListener(OpenRenamePanel);
        duplicateButton.onClick.AddListener(Duplicate);
        deleteButton.onClick.AddListener(Delete);
        // shareButton may be unassigned, in which case no share listener is added.
        if(shareButton != null)
            shareButton.onClick.AddListener(Share);

        base.Awake();
    }

    protected override void OnDestroy()
    {
        // saveData comes from ScriptableObject.CreateInstance and previewTex from new Texture2D;
        // both are destroyed explicitly because Unity objects are not released when this component
        // goes away.
        if (saveData != null)
            Destroy(saveData);

        if (previewTex != null)
            Destroy(previewTex);
    }

    /// <summary>
    /// Returns false when the file is missing or its JSON cannot be read; the panel then destroys
    /// this entry.
    /// </summary>
    public bool Init(string path, SaveSelectionPanel saveSelectionPanel)
    {
        SaveSelectionPanel = saveSelectionPanel;

        if (File.Exists(path))
        {
            saveData = ScriptableObject.CreateInstance<FlowSaveData>();
            Debug.Log("Path: " + path);
            try { JsonUtility.FromJsonOverwrite(File.ReadAllText(path), saveData); }
            catch (Exception c)
            {
                Debug.LogError(c.Message);
                return false;
            }

            savePath = path;
            // An empty saveName falls back to flowName.
            string name = string.IsNullOrEmpty(saveData.saveName) ? saveData.flowName : saveData.saveName;
            nameText.text = name;
            creationDate.text = "Created: " + saveData.creationDate;

            // A missing modified date takes the creation date, so the panel's date filter and sort
            // still see a value.
            if (string.IsNullOrEmpty(saveData.lastModifiedDate))
                saveData.lastModifiedDate = saveData.creationDate;

            // If parsing fails, lastDate stays DateTime.MinValue and that date is shown.
            DateTime.TryParse(saveData.lastModifiedDate, out DateTime lastDate);

            string date = lastDate.ToShortDateString();

            // Short date strings are compared, so any time on the current day shows "Today".
            string releventDate = date == DateTime.Now.ToShortDateString() ? "Today" : date;

            modifiedDate.text = "Last modified: " + releventDate;

            // The entry is tagged with the panel's team, which decides the storage paths used
            // later.
            saveData.teamName = SaveSelectionPanel.teamName;

            SetPreviewImage(path);
        }
        else
        {
            return false;
        }
        return true;
    }

    private void SetPreviewImage(string path)
    {
        path = Path.GetDirectoryName(path);
        // The preview is "<id>.png" in the same folder as the save file; no file leaves the sprite
        // unchanged.
        string pngPath = Path.Combine(path, saveData.id + ".png");
        if (File.Exists(pngPath))
        {
            var data = File.ReadAllBytes(pngPath);
            // The 1x1 size is a placeholder; LoadImage resizes the texture to the PNG's size.
            previewTex = new Texture2D(1, 1);
            previewTex.LoadImage(data);
            // Centred pivot at 100 pixels per unit, covering the whole texture.
            previewImage.sprite = Sprite.Create(previewTex, new Rect(0, 0, previewTex.width, previewTex.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        if (RectTransformUtility.RectangleContainsScreenPoint(touchRect, eventData.position, eventData.enterEventCamera))
        {
            touchPos = eventData.position;
            Debug.Log("TouchPos: " + touchPos.ToString());
        }
        base.OnPointerDown(eventData);
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        if (RectTransformUtility.RectangleContainsScreenPoint(touchRect, eventData.position, eventData.enterEventCamera))
        {
            // With a centred pivot and a height of 120, rect.y is -60, so the limit is 5 pixels; a
            // release 4 pixels above the press opens the save, while 6 pixels does not.
            float yAmmount = Mathf.Abs(touchRect.rect.y / 12); //pixel amount of movement
            if (Mathf.Abs(eventData.position.y - touchPos.y) < yAmmount)
            {
                OpenSave();
            }
        }
        base.OnPointerUp(eventData);
    }

    void OpenSave()
    {
        Singleton<FlowUIManager>.Instance.SetUIState(mainFlowState);
        // An empty kitName becomes the fixed prefix shown followed by clientId.
        string flow = $"{(string.IsNullOrEmpty(saveData.kitName) ? "StudioKit_" + saveData.clientId : saveData.kitName)}";
        saveData.teamName = SaveSelectionPanel.teamName;
        Singleton<AssetLoader>.Instance.LoadKitAndFlow(saveData.flowName, flow, savePath, saveData.id, false);
    }

    /// <summary>
    /// Both the open and close buttons call this; isOpened decides which direction the 0.25 second
    /// tween runs.
    /// </summary>
    void OpenOptions()
    {
        if (isOpened)
        {
            openOptions.gameObject.SetActive(true);
            closeOptions.gameObject.SetActive(false);

            isOpened = false;
            touchRect.DOAnchorPos(startAnchorPos, 0.25f);
            touchRect.DOSizeDelta(startSizeDelta, 0.25f);
        }
        else
        {
            openOptions.gameObject.SetActive(false);
            closeOptions.gameObject.SetActive(true);

            isOpened = true;
            touchRect.DOAnchorPos(endAnchorPos, 0.25f);
            touchRect.DOSizeDelta(endSizeDelta, 0.25f);
        }
    }

    void OpenRenamePanel()
    {
        Singleton<RenameSavePanel>.Instance.Open(nameText.text, Rename);

        // The old name and id are stored before the panel calls Rename, and RenameAsync reads the
        // id back.
        SaveLoad.oldSaveName = nameText.text;
        SaveLoad.getOriginalID = saveData.id;
    }

    void Rename(string newName)
    {
        // The rename only proceeds if validation of this save, its path and its panel passes.
        if (SaveLoad.ValidateLoadedData(saveData, savePath, SaveSelectionPanel))
        {
            StartCoroutine(RenameAsync(newName));
        }
    }

    IEnumerator RenameAsync(string newName)
    {
        FlowSaveData deleteData = saveData;

        yield return new WaitForFixedUpdate();

        //OLD save is already loaded
        SaveLoad.RenameiOS(saveData, newName);
        DirectoryInfo dir = Directory.GetParent(savePath);
        FileInfo[] files = dir.GetFiles();
        
        // Files in the old save's folder are paired with the original id before the upload.
        Paths.CopyDependencies(files, SaveLoad.getOriginalID);

        string userTeamPath = "";
        // The user's own tab uploads with an empty path; a team such as Design uses
        // "userGroups/Design".
        if (SaveSelectionPanel.teamName != FbxFileUtils.UserStorage.auth.CurrentUser.UserId)
            userTeamPath = "userGroups/" + SaveSelectionPanel.teamName;
        yield return Upload.UploadSaveFiles(false, userTeamPath);

        Singleton<MessageBox>.Instance.CreateWaitMessage("Loading Saves", "", "This may take a few seconds.");

        SaveLoad.LoadedData = null;
        foreach (FileInfo f in files)
        {
            File.Delete(f.FullName);
        }

        // The folder is only removed when empty, because a non-recursive Directory.Delete throws
        // on a folder that still has entries.
        if (!Directory.EnumerateFileSystemEntries(dir.FullName).Any())
        {
            Directory.Delete(dir.FullName, false);
        }

        // Restored so the backup address below can be built from its id.
        SaveLoad.LoadedData = deleteData;

        if (SaveSelectionPanel.teamName == FbxFileUtils.UserStorage.auth.CurrentUser.UserId)
        {
            //Backup data for Logged in user
            string userAddress = Path.Combine("users", SaveSelectionPanel.teamName, "render", Paths.GetFlowFolderName(), SaveLoad.LoadedData.id).Replace("\\", "/");
            yield return FbxFileUtils.UserStorage.Backup(userAddress);
        }
        else
        {
            string userAddress = Path.Combine("userGroups", SaveSelectionPanel.teamName, "render", Paths.GetFlowFolderName(), SaveLoad.LoadedData.id).Replace("\\", "/");
            yield return FbxFileUtils.UserStorage.Backup(userAddress);
        }

        SaveLoad.LoadedData = null;

        SaveSelectionPanel.PopulateSaveSelection();
    }

    void Duplicate()
    {
        StartCoroutine(DuplicateAsync());
    }

    IEnumerator DuplicateAsync()
    {
        // Files in this save's folder are then paired with saveData.id before the upload.
        SaveLoad.DuplicateSave(saveData);

        FileInfo[] files = Directory.GetParent(savePath).GetFiles();
        Paths.CopyDependencies(files, saveData.id);

        string userTeamPath = "";
        if (SaveSelectionPanel.teamName != FbxFileUtils.UserStorage.auth.CurrentUser.UserId)
            userTeamPath = "userGroups/" + SaveSelectionPanel.teamName;

        yield return Upload.UploadSaveFiles(false, userTeamPath);

        SaveSelectionPanel.PopulateSaveSelection();
    }

    private void Share()
    {
        // The manager keeps this entry as the save to share and shows its dialog.
        Singleton<SaveSelectionManager>.Instance.ActivateShareDialog(this);
    }

    void Delete()
    {
        // The dialog is placed under the panel's parent; only its first Button found in its
        // children gets the confirm action.
        deleteMessageInstance = Instantiate(DeleteMessageBox, SaveSelectionPanel.transform.parent);
        deleteMessageInstance.GetComponentInChildren<Button>().onClick.AddListener(DeleteHard);
    }

    void DeleteHard()
    {
        // The local deletion runs before the first yield, so the files are gone before the dialog
        // is destroyed.
        StartCoroutine(DeleteAsync());

        if (deleteMessageInstance != null) { Destroy(deleteMessageInstance); }
    }

    IEnumerator DeleteAsync()
    {
        SaveLoad.LoadedData = null;

        DirectoryInfo dir = Directory.GetParent(savePath);
        // The FileInfo array keeps the file names after deletion, for the storage step below.
        FileInfo[] files = dir.GetFiles();
        foreach (FileInfo f in files)
        {
            File.Delete(f.FullName);
        }

        if (!Directory.EnumerateFileSystemEntries(dir.FullName).Any())
        {
            Directory.Delete(dir.FullName, false);
        }

        SaveLoad.LoadedData = saveData;

        // Saves without an id are removed by file list; otherwise the remote folder is removed
        // under "users" for the user's own tab or "userGroups" for a team, built the same way as
        // in RenameAsync.
        if (String.IsNullOrEmpty(saveData.id))
        {
            yield return Upload.DeleteOld(files);
        }
        else if (SaveSelectionPanel.teamName == FbxFileUtils.UserStorage.auth.CurrentUser.UserId)
        {
            string path = Path.Combine("users", SaveSelectionPanel.teamName, "render", Paths.GetFlowFolderName(), SaveLoad.LoadedData.id).Replace("\\", "/");
            yield return Upload.Delete(path);
        }
        else
        {
            string path = Path.Combine("userGroups", SaveSelectionPanel.teamName, "render", Paths.GetFlowFolderName(), SaveLoad.LoadedData.id).Replace("\\", "/");
            Debug.Log(path);
            yield return Upload.Delete(path);
        }

        SaveLoad.LoadedData = null;
        SaveSelectionPanel.PopulateSaveSelection();
    }
}
