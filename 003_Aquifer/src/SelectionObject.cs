/*
 * Selectable list item that shows one DisplayData entry and reports its slot index to its owning
 * SelectionPanel when the event system selects it. Init must run before any selection event,
 * because OnSelect uses the stored panel. OnDeselect is overridden as empty, so losing focus keeps
 * the Selected look until the panel calls Deselect.
 */
using Aquifer.Flow;
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.UI;

public class SelectionObject : Selectable
{
    [SerializeField]
    private Image sprite;

    [SerializeField]
    private Text nameText;

    [SerializeField]
    private Text descriptionText;

    [SerializeField]
    private bool useDisplaySprite;

    private int index;

    private SelectionPanel panel;

    public void Init(SelectionPanel sp, DisplayData data, int ind)
    {
        panel = sp;
        // The sprite is replaced only when useDisplaySprite is set; the text fields are optional
        // and are skipped when unassigned.
        if (useDisplaySprite)
        {
            sprite.sprite = data.PreviewImage;
        }
        if (nameText)
        {
            nameText.text = data.DisplayName;
        }
        if (descriptionText)
        {
            descriptionText.text = data.Description;
        }
        index = ind;
    }
    
    public override void Select()
    {
        base.Select();
        // Passing false lets the Selected transition animate rather than snap.
        DoStateTransition(SelectionState.Selected, false);
    }

    public void Deselect()
    {
        InstantClearState();
        // Internal state is cleared first, then the Normal look is applied instantly.
        DoStateTransition(SelectionState.Normal, true);
    }

    public override void OnSelect(BaseEventData eventData)
    {
        // The panel is told first, so its highlight and preview update before the base selection
        // logic runs.
        panel.OnSelect(index);
        base.OnSelect(eventData);
    }

    public override void OnDeselect(BaseEventData eventData)
    {
    }
}
