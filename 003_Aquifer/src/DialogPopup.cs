/*
 * Shows one reusable dialog panel with a title, a message and up to three option buttons. Each
 * Show call rewrites all the text, hides any option with an empty label and replaces the button
 * listeners. It then shows the panel. Pressing any button runs its callback, if one was given, and
 * then hides the panel.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DialogPopup : Singleton<DialogPopup>
{
    [SerializeField]
    GameObject panel;
    [SerializeField]
    TMP_Text title;
    [SerializeField]
    TMP_Text message;
    [SerializeField]
    GameObject optionAContainer;
    [SerializeField]
    GameObject optionBContainer;
    [SerializeField]
    GameObject optionCContainer;
    [SerializeField]
    Button optionAButton;
    [SerializeField]
    Button optionBButton;
    [SerializeField]
    Button optionCButton;
    [SerializeField]
    TMP_Text optionAText;
    [SerializeField]
    TMP_Text optionBText;
    [SerializeField]
    TMP_Text optionCText;

    /// <summary>
    /// With the defaults this is a one-button "Ok" dialog. An option whose label is null or empty
    /// is hidden, but its callback is still attached.
    /// </summary>
    public void Show(string title, string message = "", string optionA = "Ok", Action aCallback = null, string optionB = null, Action bCallback = null, string optionC = null, Action cCallback = null)
    {
        this.title.text = title;
        this.message.text = message;

        optionAContainer.SetActive(!String.IsNullOrEmpty(optionA));
        optionBContainer.SetActive(!String.IsNullOrEmpty(optionB));
        optionCContainer.SetActive(!String.IsNullOrEmpty(optionC));
        
        optionAText.text = optionA;
        optionBText.text = optionB;
        optionCText.text = optionC;

        // Clearing first stops callbacks from an earlier Show from firing again when the panel is
        // reused.
        optionAButton.onClick.RemoveAllListeners();
        optionBButton.onClick.RemoveAllListeners();
        optionCButton.onClick.RemoveAllListeners();

        if (aCallback != null)
        {
            optionAButton.onClick.AddListener(() => aCallback());
        }
        // This is added after the callback, so the callback runs before the panel hides.
        optionAButton.onClick.AddListener (() => panel.SetActive(false));

        if (bCallback != null)
        {
            optionBButton.onClick.AddListener(() => bCallback());
        }
        optionBButton.onClick.AddListener (() => panel.SetActive(false));

        if (cCallback != null)
        {
            optionCButton.onClick.AddListener(() => cCallback());
        }
        optionCButton.onClick.AddListener (() => panel.SetActive(false));

        // The panel is shown only after every label and listener is set.
        panel.SetActive(true);
    }
}
