/*
 * Lists the axis choices: both, horizontal only or vertical only.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public enum AxisOptions { Both, Horizontal, Vertical }
