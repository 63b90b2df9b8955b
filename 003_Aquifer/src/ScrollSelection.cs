/*
 * Switches a list entry's look: selected uses selectColor behind white text, deselected a white
 * background behind fixed dark text.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScrollSelection : MonoBehaviour
{
    public Image image;
    [SerializeField] private Color selectColor;
    public Button button;
    public Text text;

    public void Select()
    {
        image.color = selectColor;
        text.color = Color.white;
    }

    public void DeSelect()
    {
        image.color = Color.white;
        text.color = new Color32(50, 50, 50, 255);
    }
}
