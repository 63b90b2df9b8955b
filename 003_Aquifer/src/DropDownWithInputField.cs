/*
 * Extends the UI Extensions ComboBox with public controls for its dropdown panel: hiding it when
 * typing begins, opening or closing it, reading the typed text and destroying the listed item
 * objects.
 */
using UnityEngine.UI.Extensions;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
public class DropDownWithInputField : ComboBox
{
    [SerializeField] private GameObject closeOverlay;

    public void OnBeginEdit()
    {
        ShowDropDownPanel(false);
    }

    public void ShowDropDownPanel(bool show)
    {
        _isPanelActive = show;
        _overlayRT.gameObject.SetActive(_isPanelActive);
        if (_isPanelActive)
        {
            // Moving to the last sibling draws the combo box above its siblings while the panel is
            // open.
            transform.SetAsLastSibling();
        }
    }

    public string GetCurrentInputText()
    {
        return _mainInput.text;
    }

    public void ClearItems()
    {
        for (int i = 0; i < itemObjs.Count; i++)
        {
            Destroy(itemObjs[i]);
        }

        // A fresh list replaces the old one, whose entries now refer to destroyed objects.
        itemObjs = new List<GameObject>();
    }

    public void CloseDropdown()
    {
        _isPanelActive = false;
        _overlayRT.gameObject.SetActive(_isPanelActive);
    }
}
