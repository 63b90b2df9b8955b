/*
 * Base panel that creates one SelectionObject per DisplayData entry, keeps one item highlighted
 * and shows that item's description and preview. On submit it switches the flow UI to nextState.
 * Items are created in reverse data order, so slot i shows data[Count-1-i], and OnSelect maps back
 * with Count-1-index. Inspector-set displayData is shown on Awake, and the submit listener is
 * attached only while the panel is enabled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Aquifer.Flow;

public class SelectionPanel : MonoBehaviour
{
    [SerializeField]
    protected GameObject selectionPrefab;

    [SerializeField]
    protected Transform selectionParent;

    [SerializeField]
    protected Image previewImage;

    [SerializeField]
    protected Text descriptionText;

    [SerializeField]
    protected Button submitButton;

    [SerializeField]
    protected UIStateData nextState;

    [SerializeField]
    protected List<DisplayData> displayData = new List<DisplayData>();

    /// <summary>
    /// Items in slot order, which is the reverse of displayData order.
    /// </summary>
    protected List<SelectionObject> selections = new List<SelectionObject>();
    /// <summary>
    /// Index into displayData, not into selections.
    /// </summary>
    protected int currentSelectionIndex;

    /// <summary>
    /// Invoked on submit after the UI state has changed.
    /// </summary>
    public UnityAction OnSelectionSubmited;


    protected virtual void Awake()
    {
        if (displayData != null && displayData.Count > 0)
        {
            PopulatePanel(displayData);
        }
    }

    protected virtual void OnEnable()
    {
        submitButton.onClick.AddListener(Submit);
    }

    protected virtual void OnDisable()
    {
        submitButton.onClick.RemoveListener(Submit);
    }

    protected virtual void ClearAll()
    {
        if (descriptionText)
        {
            descriptionText.text = "";
        }
        // Destroys each item's GameObject, then empties the list and resets the selection to 0.
        selections.ForEach(x => Destroy(x.GetComponent<RectTransform>().gameObject));
        selections.Clear();
        currentSelectionIndex = 0;
    }

    public virtual void PopulatePanel(List<DisplayData> data)
    {
        if (data == null || data.Count == 0)
        {
            Debug.LogError("PopulatePanel Failed - No Display Data Present");
            return;
        }

        ClearAll();
        displayData = data;

        var rect = selectionParent.gameObject.GetComponent<RectTransform>();
        // Stretches the parent downward 800 units per extra item: 5 items give a bottom offset of
        // -3200 and a top offset of 0.
        rect.offsetMin = new Vector2(rect.offsetMin.x, (data.Count-1)*-800);
        rect.offsetMax = new Vector2(rect.offsetMax.x, 0);

        for (int i = 0; i < data.Count; i++)
        {
            GameObject obj = Instantiate(selectionPrefab, selectionParent);
            var select = obj.GetComponent<SelectionObject>();

            selections.Add(select);
            // Slot 0 gets the last entry: with 3 entries, slots 0, 1 and 2 show data[2], data[1]
            // and data[0].
            select.Init(this, data[data.Count-1-i], i);
            select.Deselect();
        }
    }

    public virtual void OnSelect(int index)
    {
        // Negative indices are ignored.
        if (index < 0)
        {
            return;
        }

        // Maps the slot back to a data index: slot 0 of 3 is data[2].
        currentSelectionIndex = displayData.Count - 1 - index;
        selections[index].Select();
        if (descriptionText)
        {
            descriptionText.text = displayData[currentSelectionIndex].Description;
        }
        if (previewImage)
        {
            previewImage.sprite = displayData[currentSelectionIndex].PreviewImage;
        }
        // Deselects every other item so only this one stays highlighted.
        DeSelect(index);
    }

    protected virtual void DeSelect(int index)
    {
        foreach(SelectionObject select in selections)
        {
            // Compares by reference; index must be a valid slot.
            if (select != selections[index])
            {
                select.Deselect();
            }
        }
    }

    protected virtual void Submit()
    {
        // The state is switched before any subscribers run.
        FlowUIManager.Instance.SetUIState(nextState);
        OnSelectionSubmited?.Invoke();
    }
}
