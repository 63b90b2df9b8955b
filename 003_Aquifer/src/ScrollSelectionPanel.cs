/*
 * SelectionPanel variant with serialized title and back-button labels for subclasses to display.
 * Its OnSelect override only deselects the other items, while UpdateSelection routes to the base
 * highlight-and-preview logic.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Aquifer.Flow;

public class ScrollSelectionPanel: SelectionPanel
{
    [SerializeField]
    protected string Title;

    [SerializeField]
    protected Text TitleText;

    [SerializeField]
    protected string BackLabel;

    [SerializeField]
    protected Text BackText;

    protected override void Awake()
    {
        base.Awake();
    }

    public override void PopulatePanel(List<DisplayData> data)
    {
        base.PopulatePanel(data);
    }

    protected virtual void UpdateSelection(int index)
    {
        base.OnSelect(index);
    }

    public override void OnSelect(int index)
    {
        DeSelect(index);
    }
} 
