/*
 * Colors a UI Graphic from a shared palette. Each enabled instance registers in a static list, so
 * SetNewColorPalette can recolor all of them at once. An instance enabled before any palette is
 * set keeps its color until that call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Graphic))]
public class PaletteColorSetter : MonoBehaviour
{

    private static List<PaletteColorSetter> paletteColorSetters = new List<PaletteColorSetter>();

    [SerializeField]
    int colorIndex;

    static ColorPalette palette;

    void OnEnable()
    {
        paletteColorSetters.Add(this);

        if(palette)
        {
            SetColor();
        }
    }
    void OnDisable()
    {
        paletteColorSetters.Remove(this);
    }

    /// <summary>
    /// An index outside the palette is ignored, and the color is reapplied from the current index.
    /// </summary>
    public void SetColorIndex(int index)
    {
        if(index >= 0 && index < palette.GetColorsCount())
        {
            colorIndex = index;
        }

        SetColor();
    }


    public void SetColor()
    {
        GetComponent<Graphic>().color = palette.GetColor(colorIndex);
    }

    public static void SetNewColorPalette(ColorPalette newPalette)
    {
        palette = newPalette;

        foreach (var setter in paletteColorSetters)
        {
            setter.SetColor();
        }
    }

}
