/*
 * Adds a camera TagStateMachine subtype that can be created from the SceneWizard asset menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "TagStateMachine", menuName = "SceneWizard/Camera Tag State Machine")]
public class CameraTagStateMachine : TagStateMachine { }
