using Aquifer.BelvoLio.Studio.UI;
using Aquifer.Flow;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Windows;

[System.Serializable]
public class MultipleChoice
{
    public string titleText;
    public string textA;
    public string textB;
}
/// <summary>
/// A prompt box with two option buttons that is used throughout the app.
/// Can also show the save name and video export settings when needed.
/// </summary>
public class MultipleChoiceBox : Singleton<MultipleChoiceBox>
{
    [SerializeField]
    private Text title;
    [SerializeField]
    private TextMeshProUGUI desktopTitle, nameTitle;
    [SerializeField]
    public TMP_InputField fileName;
    [SerializeField] private TextMeshProUGUI videoFormatLabel;
    [SerializeField] private TMP_Dropdown videoFormatDropdown;
    [SerializeField] private Toggle exportAlphaToggle;
    [SerializeField] private TMP_Text exportAlphaText;
    [SerializeField] private TextMeshProUGUI upgradeMessageeRef;

    [SerializeField]
    private GameObject panel;
    [SerializeField]
    private Button exit, buttonA, buttonB;

    UnityAction eventA, eventB;

    private Transform originalParent;

    public override void Awake()
    {
        base.Awake();
        exit.onClick.AddListener(ExitPressed);
        buttonA.onClick.AddListener(ButtonAPressed);
        buttonB.onClick.AddListener(ButtonBPressed);

        // Stored so a later call without a parent can return the box to where it started.
        originalParent = gameObject.transform.parent;

        // Disable alpha video export in case the subscription needs to be checked
        exportAlphaToggle.interactable = false;
        // Alpha export stays off until WaitForSubscriptionResponse finds a Pro tier or higher.
        exportAlphaToggle.isOn = false;
    }

    private void Start()
    {
        StartCoroutine(WaitForSubscriptionResponse());
    }

    private void Update()
    {
        if(exportAlphaToggle != null && exportAlphaText != null)
        {
            if (exportAlphaToggle.interactable)
                exportAlphaText.color = Color.white;
            else
                exportAlphaText.color = Color.gray;
        }
    }

    private void OnEnable()
    {
        // Every enable starts again at MP4 with alpha off, so choices from the last export are not
        // carried over.
        videoFormatDropdown.SetValueWithoutNotify(0);
        exportAlphaToggle.SetIsOnWithoutNotify(false);
    }

    /// <summary>
    /// waits until the subscription tier is known, then sets up the available video formats
    /// </summary>
    /// <returns></returns>
    private IEnumerator WaitForSubscriptionResponse()
    {
        videoFormatDropdown.ClearOptions();
        videoFormatDropdown.AddOptions(new List<string> { "MP4 (h.264 w/ aac)" });

        // Zero means the tier is not known yet. The coroutine waits with no time limit.
        yield return new WaitUntil(() => ((int)AppMgr.SubscriptionTier) != 0);

        Debug.Log($"{AppMgr.SubscriptionTier} >= Pro = {(int)AppMgr.SubscriptionTier >= (int)AppMgr.ESubscriptionTier.Pro}");
        exportAlphaToggle.isOn = false;

        // Only Pro tier or higher gets the MOV option and the listener, and both are set up once
        // per object.
        if ((int)AppMgr.SubscriptionTier >= (int)AppMgr.ESubscriptionTier.Pro)
        {
            videoFormatDropdown.ClearOptions();
            videoFormatDropdown.AddOptions(new List<string> { "MP4 (h.264 w/ aac)", "MOV (png-sequence w/ aac)" });

            videoFormatDropdown.onValueChanged.AddListener(delegate (int val) 
            {
                //  (val == 1 -> MOV only) && (Loaded Scene supports Alpha Export)
                exportAlphaToggle.interactable = (val == 1 
                    && AssetLoader.Instance.LoadedFlowData.supportsAlphaExport);
                // Leaving MOV, or a scene without alpha support, turns alpha off so no hidden
                // setting is exported.
                if (!exportAlphaToggle.interactable)
                {
                    exportAlphaToggle.isOn = false;
                }
            });
        }
    }

    /// <summary>
    /// A multiple choice box, which has two buttons with different actions based on the users decision.
    /// after the panel opens, this will also check if the user has access to subscription permissions (releases 1.0 only)
    /// </summary>
    /// <param name="titleText">the large bold text</param>
    /// <param name="actionA">the event to happen if the user presses button a</param>
    /// <param name="textA">the text on the button a</param>
    /// <param name="actionB">the event to happen if the user presses button b</param>
    /// <param name="textB">the text on the button b</param>
    public void CreateMultipleChoiceMessage(string titleText, UnityAction actionA, string textA, UnityAction actionB, string textB, Transform newParent = null)
    {
        desktopTitle.text = titleText;
        buttonA.GetComponentInChildren<TextMeshProUGUI>().text = textA;
        buttonB.GetComponentInChildren<TextMeshProUGUI>().text = textB;

        //set the saving system for user creations to have a unique name 
        if (fileName)
        {
            // The name and export fields show only when the desktop manager is inactive, even
            // though the comment says they are disabled on desktop.
            fileName.gameObject.SetActive(!DesktopManager.Instance.isActiveAndEnabled);
            nameTitle.gameObject.SetActive(!DesktopManager.Instance.isActiveAndEnabled);
            fileName.text = AssetLoader.Instance.LoadedFlowSaveName;

            videoFormatLabel.gameObject.SetActive(!DesktopManager.Instance.isActiveAndEnabled);
            videoFormatDropdown.gameObject.SetActive(!DesktopManager.Instance.isActiveAndEnabled); 
            exportAlphaToggle.gameObject.SetActive(!DesktopManager.Instance.isActiveAndEnabled);

            //subscription does not have access
            if (desktopTitle.text == "Render scene to video?")
            {
                //disable the confirm button until the user subscribes
                buttonA.interactable = (int)AppMgr.SubscriptionTier > 1;

                videoFormatDropdown.SetValueWithoutNotify(0);

                exportAlphaToggle.interactable = false;
                exportAlphaToggle.isOn = false;
            }
        }

        //if you want to add/remove event actions (just incase)
        eventA = null;
        eventB = null;
        eventA += actionA;
        eventB += actionB;
        panel.SetActive(true);

        // Delete prompts never show the upgrade message. Any other prompt shows it below tier 2.
        if(textA == "Delete")
            upgradeMessageeRef.gameObject.SetActive(false);
        else
            upgradeMessageeRef.gameObject.SetActive((int)AppMgr.SubscriptionTier < 2);

        //parent it to be in front wherever needed (for when we make the panel a child of the ui roots)
        if (newParent != null)
        { 
            // Moving the box under newParent draws it in front of that UI root.
            gameObject.transform.SetParent(newParent);
        }
        else
        {
            gameObject.transform.SetParent(originalParent);
        }

        //if no button b exsits, hide it
        if (textB == "")
        {
            buttonB.gameObject.SetActive(false);
        }
        else
        {
            buttonB.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// performs the function when pressing button a
    /// </summary>
    private void ButtonAPressed()
    {
        // With a null action A nothing runs, the name and export settings are not stored, and the
        // box still closes.
        if (eventA != null)
        {
            UpdateFileName();
            UpdateExportSettings();
            eventA.Invoke();
        }
        panel.SetActive(false);
    }

    /// <summary>
    /// performs the function when pressing button b
    /// </summary>
    private void ButtonBPressed()
    {
        if (eventB != null)
        {
            eventB.Invoke();
        }

        panel.SetActive(false);
    }

    /// <summary>
    /// closes the prompt, performs no action
    /// </summary>
    public void ExitPressed()
    {
        panel.SetActive(false);
    }

    /// <summary>
    /// updates the saveable file name (local or server) when the user performs the event
    /// </summary>
    public void UpdateFileName()
    {
        if (fileName)
        {
            AssetLoader.Instance.LoadedFlowSaveName = fileName.text;
        }
    }

    public void UpdateExportSettings()
    {
        AssetLoader.Instance.LoadedExportAlpha = exportAlphaToggle.isOn;
        // Dropdown index 0 is always MP4; any other index is treated as MOV.
        AssetLoader.Instance.LoadedExportFormat = videoFormatDropdown.value == 0 ? "mp4" : "mov";
    }
}
