/*
 * Switches the UI between states by turning GameObjects on and off, using two dictionaries keyed
 * by UIStateData: one lists objects shown in a state, the other lists objects hidden in it. The
 * current state is static, and every switch raises OnUIStateChange. The same component drives
 * leaving the flow editor: BackButtonPopup opens the save popup, and Save or DontSave ends in
 * QuitAsync. QuitAsync unloads assets, stops the timeline and returns to the selection state. When
 * saving, the upload finishes before the quit begins.
 */
using Aquifer;
using Firebase.Auth;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using Aquifer.Flow;
using Aquifer.DataSerialization;
using System.Collections;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.BelvoLio.Studio;

public class FlowUIManager : Singleton<FlowUIManager>
{
    [SerializeField]
    UIStateData defaultState;
    /// <summary>
    /// Static, so it is shared by every instance. It is null before the first switch, and then no
    /// previous-state objects are hidden.
    /// </summary>
    static UIStateData curState;

    public static UnityAction<UIStateData> OnUIStateChange;

    public Dictionary<UIStateData, List<GameObject>> stateDictionary = new Dictionary<UIStateData, List<GameObject>>();
    /// <summary>
    /// Objects listed here are hidden while their key state is active, and shown again when that
    /// state is left.
    /// </summary>
    public Dictionary<UIStateData, List<GameObject>> inverseStateDictionary = new Dictionary<UIStateData, List<GameObject>>();
    /// <summary>
    /// When false, SetUIState only logs and returns: no objects change, curState stays, and no
    /// event fires.
    /// </summary>
    public static bool EnableStateChange = true;

    [SerializeField]
    public GameObject popup;
    [SerializeField]
    public GameObject desktopPages;
    [SerializeField]
    public GameObject desktopFlowEditor;
    [SerializeField]
    public TMP_InputField fileName;
    [SerializeField]
    public MyProjectsPage myProjectsPage;
    [SerializeField]
    UIStateData selectionState;

    [SerializeField] public GameObject QuickCreateToggle;
    [SerializeField] public GameObject LookTrackToolboxToggle;
    public bool isMobile;

    public FilterConfig FilterConfig;

    public override void Awake()
    {
        base.Awake();
        if(PlatformUISelector.IsAquiferMobilePlatform)
        {
            isMobile = true;
        }
        // Passing true includes inactive children, so setters under hidden panels also run. This
        // happens in Awake, before Start applies the default state.
        foreach(UIStateSetter states in GetComponentsInChildren<UIStateSetter>(true))
        {
            states.SetObjectStates();
        }
    }

    private void Start()
    {
        // Applied in Start so that every Awake, including the UIStateSetter calls, has already
        // run.
        if (defaultState != null)
            SetUIState(defaultState);
    }

    public void SetUIState(UIStateData state)
    {
        if (!EnableStateChange)
        {
            Debug.Log("Ignoring State Change: " + state.name);
            return;
        }
        // Targets are collected first and applied at the end. Enables go first, and anything in
        // both lists stays enabled.
        List<Transform> transformsToEnable = new List<Transform>();
        List<Transform> transformsToDisable = new List<Transform>();

        if (curState != null && stateDictionary.ContainsKey(curState) && stateDictionary[curState] != null)
        {
            foreach (GameObject obj in stateDictionary[curState])
            {
                if (isMobile)
                {
                    // On mobile, GetComponentsInParent(true) returns the object and all its
                    // ancestors. For a button in panel A under canvas C, that gives button, A and
                    // C, so the whole chain is toggled.
                    transformsToDisable.AddRange(obj.GetComponentsInParent<Transform>(true).ToList());
                }
                else
                {
                    transformsToDisable.Add(obj.transform);
                }
            }
        }

        if (stateDictionary.ContainsKey(state)) 
        {
            foreach (GameObject obj in stateDictionary[state])
            {
                if (isMobile)
                {
                    transformsToEnable.AddRange(obj.GetComponentsInParent<Transform>(true).ToList());
                }
                else
                {
                    transformsToEnable.Add(obj.transform);
                }
            }
        }

        if (inverseStateDictionary.ContainsKey(state))
        {
            foreach (GameObject obj in inverseStateDictionary[state])
            {
                if (isMobile)
                {
                    transformsToDisable.AddRange(obj.GetComponentsInParent<Transform>(true).ToList());
                }
                else
                {
                    transformsToDisable.Add(obj.transform);
                }
            }
        }

        // Objects hidden by the previous state's inverse list are shown again, unless this switch
        // already disables them. The Contains check looks only at the object's own transform, not
        // its ancestors.
        if (curState != null && inverseStateDictionary.ContainsKey(curState) && inverseStateDictionary[curState] != null)
        {
            foreach (GameObject obj in inverseStateDictionary[curState])
            {
                if(!transformsToDisable.Contains(obj.transform))
                {
                    if (isMobile)
                    {
                        transformsToEnable.AddRange(obj.GetComponentsInParent<Transform>(true).ToList());
                    }
                    else
                    {
                        transformsToEnable.Add(obj.transform);
                    }
                }
            }
        }

        // The palette is swapped before any objects are activated.
        if (state.palette != null)
        {
            PaletteColorSetter.SetNewColorPalette(state.palette);
        }

        foreach (Transform obj in transformsToEnable)
        {
            // Skipped only when the object is already visible in the hierarchy. An object whose
            // parent is inactive still gets SetActive(true).
            if (!obj.gameObject.activeInHierarchy)
            {
                obj.gameObject.SetActive(true);
            }
        }

        // Except drops anything also being enabled and removes duplicates. For example, old state
        // X,Y to new state Y,Z gives a disable list of X,Y minus Y,Z, which is X, so Y stays on.
        transformsToDisable = transformsToDisable.Except(transformsToEnable).ToList();
        foreach (Transform obj in transformsToDisable)
        {
            obj.gameObject.SetActive(false);
        }

        // Set after toggling, so OnUIStateChange listeners and the next switch see the new state.
        curState = state;

        Debug.Log("Curr State" + curState + " --SetUIState " + state.stateName + " objectName " + state.name);

        if (OnUIStateChange != null)
            OnUIStateChange(state);
    }

    public void SignOut()
    {
        FirebaseAuth.DefaultInstance.SignOut();
        SceneManager.LoadScene("UserLogin");
    }

    //UI Utils
    public void BackButtonPopup()
    {
        if(QuickCreateManager.Instance != null)
        {
            // The quick-create UI and its preview options are reset before the save popup covers
            // them.
            QuickCreateManager.Instance.ResetUI(true);
            QuickCreateManager.Instance.showPreviewOptions = false;
        }

        if (ToolboxSelectionPanel.Instance != null)
        {
            ToolboxSelectionPanel.Instance.QuickCreatePanel.SetActive(false);
            ToolboxSelectionPanel.Instance.QuickCreateButtonBackground.SetActive(false);
        }
        //Open popup to save file
        popup.SetActive(true);
        // The popup is pre-filled with the name of the currently loaded flow save.
        fileName.text = AssetLoader.Instance.LoadedFlowSaveName;
    }

    public void BackButtonSave()
    {
        Save();
    }

    public void DontSave()
    {
        // Skips saving and uploading and goes straight to the quit sequence.
        StartCoroutine(QuitAsync(selectionState));
    }

    void Save()
    {
        // Saves under the name typed in the popup. The projects page is found lazily if not
        // assigned, and gets a button built from the just-saved data and path.
        SaveLoad.SaveUserData(fileName.text);
        if (myProjectsPage == null)
            myProjectsPage = FindObjectOfType<MyProjectsPage>();
        myProjectsPage.AddButton(SaveLoad.LoadedData, SaveLoad.lastSavePath);
        StartCoroutine(WaitForSave());
    }

    IEnumerator WaitForSave()
    {
        // The quit waits until UploadSaveFiles has finished, so assets are unloaded only after the
        // upload.
        yield return Upload.UploadSaveFiles(false, "");

        StartCoroutine(QuitAsync(selectionState));
    }

    IEnumerator QuitAsync(UIStateData switchToState)
    {
        // Waits one frame, then unloads assets. After that come the quit event, track cleanup and
        // a timeline stop. The UI state switches, pages show and the popup hides only at the end.
        yield return new WaitForEndOfFrame();
        //Clear Out all the task data from the flow.
        yield return AssetLoader.Instance.UnloadAssetsAsync();

        AquiferTimelineController.OnFlowQuit?.Invoke();
        AquiferTimelineController.Instance.CleanupTracks();
        AquiferTimelineController.Instance.Stop();

        FlowUIManager.Instance.SetUIState(switchToState);
        desktopPages.SetActive(true);
        popup.SetActive(false);
    }
}
