/*
 * Stores an editable list of colors as an asset and returns them by index.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "ColorPalette", menuName = "Data/ColorPalette")]
public class ColorPalette : ScriptableObject
{
    [SerializeField] List<Color> Colors;

    public int GetColorsCount()
    {
        return Colors.Count;
    }

    public Color GetColor(int index)
    {
        // An index at or past the count returns the last color, e.g. index 7 of 5 colors gives
        // Colors[4].
        if (Colors.Count <= index)
        {
            return Colors[Colors.Count - 1];
        }
        return Colors[index];
    }
}
