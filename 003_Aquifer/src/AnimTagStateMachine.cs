/*
 * Adds a TagStateMachine subtype that can be created from the SceneWizard asset menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "TagStateMachine", menuName = "SceneWizard/Animation Tag State Machine")]
public class AnimTagStateMachine : TagStateMachine { }
