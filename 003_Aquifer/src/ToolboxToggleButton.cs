/*
 * Each call flips the on flag and swaps the two serialized colors between icon and background;
 * starting from off, the first call gives the icon backgroundColor.
 */
using UnityEngine;
using UnityEngine.UI;

public class ToolboxToggleButton : MonoBehaviour
{
    [SerializeField]
    private Color backgroundColor;
    [SerializeField]
    private Color trackTypeColor;
    [SerializeField]
    private Image icon;
    [SerializeField]
    private Image background;

    private bool on;

    public void ToggleButtonColors()
    {
        on = !on;
        if(on)
        {
            icon.color = backgroundColor;
            background.color = trackTypeColor;
        } else
        {
            icon.color = trackTypeColor;
            background.color = backgroundColor;
        }
        
    }
}
