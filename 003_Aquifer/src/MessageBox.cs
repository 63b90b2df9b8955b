using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

/// <summary>
/// A message box that is used throughout the app for a variety of uses. Has four functions that call it
/// Inlcudes: Text only panel, panel with an option function, panel with option and can exit, panel with loading wheel
/// </summary>
public class MessageBox : Singleton<MessageBox>
{
    [SerializeField]
    private Text title, sub, info;
    [SerializeField]
    private TextMeshProUGUI desktopTitle, desktopSub, desktopInfo;
    [SerializeField]
    private Button exit, confrim, link;
    [SerializeField]
    private GameObject panel, loadingLoop;
    UnityAction eventAction, linkAction;



    /// <summary>
    /// Listeners are added once here; later calls only swap the stored actions.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        exit.onClick.AddListener(ExitPressed);
        confrim.onClick.AddListener(ConfirmPressed);
        link.onClick.AddListener(LinkPressed);
    }

    /// <summary>
    /// simple message box, typically a success or result indicator
    /// </summary>
    /// <param name="titleText">the large bold text</param>
    /// <param name="subText">the large subheader text</param>
    /// <param name="infoText">large body text</param>
    public void CreateTextMessage(string titleText = "", string subText = "", string infoText = "")
    {
        SetBoxInfo(titleText, subText, infoText);

        // Each Create call sets every button and the spinner itself, so no state carries over from
        // an earlier message.
        confrim.gameObject.SetActive(false);
        exit.gameObject.SetActive(true);
        loadingLoop.SetActive(false);
        panel.SetActive(true);
        link.gameObject.SetActive(false);
    }

    /// <summary>
    /// the message box black screen with a spinning wheel, typically used when the user is waiting on something,
    /// such as geometry loading, then it would fade out only when those things are complete (using loading scripts)
    /// </summary>
    /// <param name="titleText">the large bold text</param>
    /// <param name="subText">the large subheader text</param>
    /// <param name="infoText">large body text</param>
    public void CreateWaitMessage(string titleText = "", string subText = "", string infoText = "")
    {
        SetBoxInfo(titleText, subText, infoText);

        confrim.gameObject.SetActive(false);
        // No exit or confirm button here, so the box stays until DisableMessage is called.
        exit.gameObject.SetActive(false);
        loadingLoop.SetActive(true);
        panel.SetActive(true);
        link.gameObject.SetActive(false);
    }

    /// <summary>
    /// The message box where there is a button associated with a function, typically a confirm and continue message
    /// </summary>
    /// <param name="messageEvent">the function to happen if they confirm on the button</param>
    /// <param name="confrimText">the large text of the button</param>
    /// <param name="titleText">the large bold text</param>
    /// <param name="subText">the large subheader text</param>
    /// <param name="infoText">large body text</param>
    /// <param name="canExit">if the user can perform the action or they are stuck on the screen until they hit the action message</param>
    public void CreateEventMessage(UnityAction messageEvent, string confrimText = "", string titleText = "", string subText = "", string infoText = "", bool canExit = false)
    {
        SetBoxInfo(titleText, subText, infoText);

        // With canExit false the confirm button is the only way out.
        exit.gameObject.SetActive(canExit);
        confrim.gameObject.SetActive(true);
        //change name of confirm text
        confrim.GetComponentInChildren<TextMeshProUGUI>().text = confrimText;

        //if you want to add/remove event actions (just incase)
        eventAction = null;
        // Clearing first means only the latest message's action runs, never a stacked one.
        eventAction += messageEvent;

        loadingLoop.SetActive(false);
        panel.SetActive(true);
        link.gameObject.SetActive(false);
    }

    public void CreateEventLinkMessage(UnityAction messageEvent, UnityAction linkEvent, string confrimText = "", string titleText = "", string subText = "", string infoText = "", string linkText = "", bool canExit = false)
    {
        SetBoxInfo(titleText, subText, infoText);

        exit.gameObject.SetActive(canExit);
        confrim.gameObject.SetActive(true);
        //change name of confirm text
        confrim.GetComponentInChildren<TextMeshProUGUI>().text = confrimText;

        //if you want to add/remove event actions (just incase)
        eventAction = null;
        eventAction += messageEvent;

        loadingLoop.SetActive(false);
        panel.SetActive(true);

        //set up link
        link.GetComponentInChildren<TextMeshProUGUI>().text = linkText;
        // The link button only appears in this variant; all the others hide it.
        link.gameObject.SetActive(true);

        //if you want to add/remove event actions (just incase)
        linkAction = null;
        // Cleared as well, so a link press never runs an action from an earlier message.
        linkAction += linkEvent;

    }

    /// <summary>
    /// Hides the message panel
    /// </summary>
    public void DisableMessage()
    {
        panel.SetActive(false);
    }

    /// <summary>
    /// common function use for each of the message menus to update the visible text
    /// </summary>
    /// <param name="titleText"></param>
    /// <param name="subText"></param>
    /// <param name="infoText"></param>
    private void SetBoxInfo(string titleText = "", string subText = "", string infoText = "")
    {
        // Only the TextMeshPro fields are written; the Text fields title, sub and info are never
        // set here.
        desktopTitle.text = titleText;
        desktopSub.text = subText;
        desktopInfo.text = infoText;
    }

    /// <summary>
    /// performs the action that was input on the confirm button
    /// </summary>
    private void ConfirmPressed()
    {
        // The panel hides first, so a new message that the action opens stays shown.
        panel.SetActive(false);
        if (eventAction != null)
        {
            eventAction.Invoke();
        }
    }

    /// <summary>
    /// performs the action that was input on the link button
    /// </summary>
    private void LinkPressed()
    {
        panel.SetActive(false);
        if (linkAction != null)
        {
            linkAction.Invoke();
        }
    }

    /// <summary>
    /// exits the message box, called upon pressing exit (when available)
    /// </summary>
    public void ExitPressed()
    {
        panel.SetActive(false);
    }

    /// <summary>
    /// Adds to the Awake listener, so exit both closes the box and unloads. Each call adds another
    /// listener.
    /// </summary>
    public void ExitPressedFlowNotFound()
    {
        exit.onClick.AddListener(() =>
        {
            UnloadAssetsOnError();
        });
    }

    public void UnloadAssetsOnError()
    {
        FlowUIManager.Instance.DontSave();
        // Puts exit back to the plain listener from Awake, so the unload runs only once per
        // ExitPressedFlowNotFound call.
        exit.onClick.RemoveAllListeners();
        exit.onClick.AddListener(ExitPressed);
    }
}
