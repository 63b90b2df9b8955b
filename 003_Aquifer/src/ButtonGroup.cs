/*
 * Keeps a set of UI buttons in which the last pressed one is highlighted and every other one shows
 * the start colors. Each click is routed to the virtual Pressed, which a subclass can override,
 * and Awake selects the first button so a non-empty group starts with one highlighted.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ButtonGroup : MonoBehaviour
{
    [SerializeField] protected List<Button> buttons;
    [SerializeField] protected Color buttonStartColor, buttonPressedColor, textStartColor, textPressedColor;

    protected virtual void Awake()
    {
        // Since C# 5 each foreach pass has its own loop variable, so every lambda passes its own
        // button rather than the last one.
        foreach (Button button in buttons)
            button.onClick.AddListener(() => Pressed(button));

        if (buttons.Count > 0)
            SetActiveButton(0);
    }

    protected virtual void Pressed(Button button)
    {
        button.image.color = buttonPressedColor;
        button.GetComponentInChildren<Text>().color = textPressedColor;
        foreach (Button btn in buttons.Where(x => x != button))
        {
            btn.image.color = buttonStartColor;
            btn.GetComponentInChildren<Text>().color = textStartColor;
        }
    }

    public void Add(Button button)
    {
        buttons.Add(button);
        button.onClick.AddListener(() => Pressed(button));
    }

    public void Clear()
    {
        foreach (Button button in buttons)
            DestroyImmediate(button.gameObject);

        buttons.Clear();
    }

    public void SetActiveButton(int index)
    {
        Pressed(buttons[index]);
    }
}
