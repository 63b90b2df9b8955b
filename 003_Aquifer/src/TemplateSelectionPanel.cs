/*
 * Scroll panel listing the available templates; submitting switches to the next UI state and then
 * loads the chosen template's studio kit through AppMgr. The list is built once in Start from
 * AddressablesLoader.templates. The back button shows a wait message and changes state after a
 * fixed-update delay.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Aquifer.Flow;

public class TemplateSelectionPanel : ScrollSelectionPanel
{
    [SerializeField]
    private string question;

    [SerializeField]
    private Text questionText;

    [SerializeField]
    private Button backButton;

    [SerializeField] UIStateData backState;

    protected override void Awake()
    {
        base.Awake();
        EnableSubmit(false);
    }

    IEnumerator Start()
    {
        PopulatePanel(AddressablesLoader.templates.Cast<DisplayData>().ToList());
        yield return null;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        backButton.gameObject.SetActive(true);
        questionText.text = question;
        TitleText.text = Title;
        BackText.text = BackLabel;
        backButton.onClick.AddListener(BackPressed);
        // Clears any message still showing when this panel opens.
        MessageBox.Instance.DisableMessage();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        backButton.onClick.RemoveListener(BackPressed);
    }

    protected override void Submit()
    {
        // Unlike the flow panel, the state changes before the kit load starts.
        base.Submit();
        TemplateData t = displayData[currentSelectionIndex] as TemplateData;
        AppMgr.Instance.LoadStudioKit(t.StudioKit);
    }

    protected override void UpdateSelection(int index)
    {
        EnableSubmit(true);
        base.UpdateSelection(index);
    }

    public override void OnSelect(int index)
    {
        EnableSubmit(true);
        // Slot 0 of 3 maps to template index 2.
        currentSelectionIndex = displayData.Count - (index + 1);
        base.OnSelect(index);
    }

    private void EnableSubmit(bool value = true)
    {
        submitButton.gameObject.SetActive(value);
        questionText.gameObject.SetActive(!value);
    }

    void BackPressed()
    {
        MessageBox.Instance.CreateWaitMessage("Loading Your Scenes", "", "");
        StartCoroutine(BackPressedDelay());
    }

    IEnumerator BackPressedDelay()
    {
        // The state change waits for the next fixed update after the wait message is created.
        yield return new WaitForFixedUpdate();
        FlowUIManager.Instance.SetUIState(backState);
    }
}
