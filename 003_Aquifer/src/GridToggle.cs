/*
 * Drives a sliding-knob switch on a Unity Toggle: each value change tweens the knob to the left or
 * right anchor in 0.15 s, recolors it, relabels it and raises the static OnValueChanged, which all
 * instances share.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;

public class GridToggle : MonoBehaviour
{
    // Props
    [SerializeField] private bool isOn;
    [SerializeField] private Image toggleKnob;
    [SerializeField] RectTransform leftAnchor, rightAnchor;
    public static event Action<bool> OnValueChanged;
    [SerializeField] Text label;


    // Private Vars
    private Toggle toggle;

    private void Awake()
    {
        // Awake forces the toggle off and Start then applies the serialized isOn; setting
        // Toggle.isOn fires onValueChanged only on a real change, so a true isOn reaches
        // UpdateToggle through the listener that OnEnable adds between them.
        toggle = GetComponent<Toggle>();
        toggle.isOn = false;
    }

    public void Start()
    {
        toggle.isOn = isOn;
    }

    private void OnEnable()
    {
        toggle.onValueChanged.AddListener(UpdateToggle);
        UpdateToggle(true);
    }
    private void OnDisable()
    {
        toggleKnob.transform.DOKill();
        // RemoveAllListeners drops only listeners added at runtime; ones set in the Inspector
        // stay.
        toggle.onValueChanged.RemoveAllListeners();
    }

    /// <summary>
    /// The argument is ignored; the current toggle.isOn decides everything.
    /// </summary>
    void UpdateToggle(bool val = true)
    {
        if (toggle.isOn)
        {
            toggleKnob.transform.DOLocalMoveX(rightAnchor.anchoredPosition.x, 0.15f);

            // Configure Knob Color
            toggleKnob.color = new Color32(55, 184, 175, 255);
        }
        else
        {
            toggleKnob.transform.DOLocalMoveX(leftAnchor.anchoredPosition.x, 0.15f);

            // Configure Knob Color
            toggleKnob.color = Color.white;
        }

        // Configure Text
        label.text = toggle.isOn ? "MODEL GRID" : "STANDARD GRID";

        if (OnValueChanged != null)
            OnValueChanged(toggle.isOn);
    }
}
