using System.Collections.Generic;
using UnityEngine;



[CreateAssetMenu(fileName = "UIStateData", menuName = "Flow/UIState")]
public class UIStateData : ScriptableObject
{
    public string stateName;
    public ColorPalette palette;
}

/// <summary>
/// Registers this object under each assigned UI state in the manager's state dictionary.
/// </summary>
public class UIStateSetter : MonoBehaviour
{
    [TextArea]
    [Tooltip("Doesn't do anything. Just comments shown in inspector")]
    public string Notes = "Disable will cause the script to ignore state changes";

    //  Used to decide if the object should be within the state dictionary
    [SerializeField] List<UIStateData> stateData;

    //  Used to determine if the UI active when NONE of the states given are called.
    //  Can be used in cases where the different states don't want to write out seperate cases
    [SerializeField]
    [Tooltip("Only show this one if none of the state datas are active")]
    bool invert = false;

    [SerializeField] bool Disable = false;

    [SerializeField] bool LogMessageWhenActivating = false;
    [SerializeField]
    string Message;

    public void SetObjectStates()
    {
        // With Disable set, the object is never registered, so state changes ignore it.
        if(Disable)
        {
            return;
        }


        var dictionary = FlowUIManager.Instance.stateDictionary;
        //  handling inversion
        if(invert)
        {
            // Inverted objects go into a separate dictionary, to be shown only when none of their
            // states is active.
            dictionary = FlowUIManager.Instance.inverseStateDictionary;
        }

        foreach(UIStateData data in stateData)
        {
            //  as long as the state data is valid, add it to the dictionary
            if(data != null)
            {
                // Calling this again adds the same object again; there is no duplicate check.
                if(dictionary.ContainsKey(data))
                {
                    dictionary[data].Add(this.gameObject);
                }
                else
                {
                    // The first object for a state creates that state's list.
                    dictionary.Add(data, new List<GameObject>() { this.gameObject });
                }
            }
        }
    }
}
