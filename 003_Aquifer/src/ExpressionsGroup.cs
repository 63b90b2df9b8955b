/*
 * Variant of ButtonGroup where pressing the selected button again resets its background and leaves
 * nothing selected.
 */
using UnityEngine;
using UnityEngine.UI;

public class ExpressionsGroup : ButtonGroup
{
    private Button curButton;

    protected override void Pressed(Button button)
    {
        if (button == curButton)
        {
            button.image.color = buttonStartColor;
            curButton = null;
        }
        else
        {
            // Base Awake also goes through this override, so the first button starts as curButton.
            base.Pressed(button);
            curButton = button;
        }
    }
}
