/*
 * Scroll panel listing the current studio kit's preset flows; submitting loads the chosen flow
 * through AssetLoader and then moves to the next UI state. While enabled, it rebuilds from
 * AddressablesLoader.currentStudioKit and from each OnStudioKitUpdated event. On disable it
 * unsubscribes and empties its items and data. Once an item is selected, the submit button
 * replaces the question text.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Aquifer.Flow;

public class TemplateFlowSelectionPanel : ScrollSelectionPanel
{
    [SerializeField]
    private string question;

    [SerializeField]
    private Text questionText;

    [SerializeField]
    private Button backButton;

    [SerializeField]
    private UIStateData backState;

    protected override void Awake()
    {
        base.Awake();
        // Submit stays hidden and the question shown until an item is selected.
        EnableSubmit(false);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        questionText.text = question;
        TitleText.text = Title;
        BackText.text = BackLabel;
        backButton.onClick.AddListener(BackPressed);
        backButton.gameObject.SetActive(true);
       
        // Fills immediately if a kit is already loaded; later kit changes arrive through the
        // event.
        if (AddressablesLoader.currentStudioKit != null)
        {
            UpdatePanel(AddressablesLoader.currentStudioKit);
        }

        AddressablesLoader.OnStudioKitUpdated += UpdatePanel;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        AddressablesLoader.OnStudioKitUpdated -= UpdatePanel;
        backButton.onClick.RemoveListener(BackPressed);
        // Items and data are dropped so the next enable rebuilds from whichever kit is current
        // then.
        ClearAll();
        displayData.Clear();
    }

    public override void PopulatePanel(List<DisplayData> data)
    {
        if (data == null || data.Count == 0)
        {
            Debug.LogError("PopulatePanel Failed - No Display Data Present");
            return;
        }

        ClearAll();
        displayData = data;

        var rect = selectionParent.gameObject.GetComponent<RectTransform>();
        rect.offsetMin = new Vector2(rect.offsetMin.x, (data.Count - 1) * -800);
        rect.offsetMax = new Vector2(rect.offsetMax.x,0);

        for (int i = 0; i < data.Count; i++)
        {
            GameObject obj = Instantiate(selectionPrefab, selectionParent);
            var select = obj.GetComponent<SelectionObject>();

            selections.Add(select);
            select.Init(this, data[data.Count-1 - i], i);
            select.Deselect();
        }
    }

    protected override void Submit()
    {
        // The selected entry is cast to FlowData, and the flow is loaded before the state switch.
        FlowData f = displayData[currentSelectionIndex] as FlowData;
        AssetLoader.Instance.LoadFlow(f, false);
        base.Submit();
    }

    protected override void UpdateSelection(int index)
    {
        EnableSubmit(true);
        base.UpdateSelection(index);
    }

    public override void OnSelect(int index)
    {
        EnableSubmit(true);
        // Slot-to-data mapping, e.g. slot 1 of 4 gives data index 2; ScrollSelectionPanel.OnSelect
        // then deselects the other items.
        currentSelectionIndex = displayData.Count - (index + 1);
        base.OnSelect(index);
    }

    void UpdatePanel(StudioKitData data)
    {
        // The cast to DisplayData requires each preset flow to derive from it.
        PopulatePanel(data.presetFlowData.Cast<DisplayData>().ToList());
    }

    private void EnableSubmit(bool value = true)
    {
        submitButton.gameObject.SetActive(value);
        questionText.gameObject.SetActive(!value);
    }

    void BackPressed()
    {
        FlowUIManager.Instance.SetUIState(backState);
    }
}
