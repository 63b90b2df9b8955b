/*
 * Singleton panel for renaming a save. Open shows it with the current name and a callback. The
 * field's end-edit event stores the typed text, confirm passes that text to the callback and then
 * hides, and exit hides without calling it.
 */
using UnityEngine.UI;
using Aquifer.Flow;
using UnityEngine.Events;
using UnityEngine;

public class RenameSavePanel : Singleton<RenameSavePanel>
{
    [SerializeField] private InputField inputField;
    [SerializeField] private Button exit, confrim;
    [SerializeField] private GameObject panel;

    private string inputString;
    private UnityAction<string> eventAction;

    public override void Awake()
    {
        base.Awake();
        exit.onClick.AddListener(ExitPressed);
        confrim.onClick.AddListener(ConfirmPressed);
        inputField.onEndEdit.AddListener(FinishedInput);
    }

    public void Open(string curName, UnityAction<string> callback)
    {
        panel.SetActive(true);
        // Clearing before adding leaves only the latest callback, so one from an earlier Open
        // never fires.
        eventAction = null;
        eventAction += callback;
        inputString = curName;
        inputField.text = inputString;
        inputField.ActivateInputField();
    }

    private void FinishedInput(string input)
    {
        inputString = input;
    }

    /// <summary>
    /// performs the action that was input on the confirm button
    /// </summary>
    private void ConfirmPressed()
    {
        if (eventAction != null)
        {
            eventAction.Invoke(inputString);
        }
        panel.SetActive(false);
    }

    private void ExitPressed()
    {
        panel.SetActive(false);
    }
}
