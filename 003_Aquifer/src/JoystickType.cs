/*
 * Lists the joystick types: Fixed, Floating and Dynamic.
 */
using UnityEngine;

public enum JoystickType { Fixed, Floating, Dynamic }
