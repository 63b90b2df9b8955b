/*
 * Holds a string asset value; every deserialization resets RuntimeValue to InitialValue, and
 * RuntimeValue is never saved back to the asset.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "StringData", menuName = "Data/String")]
public class StringVariable : ScriptableObject, ISerializationCallbackReceiver
{
    [SerializeField] private string InitialValue;

    [NonSerialized] 
    public string RuntimeValue;

    public void OnAfterDeserialize()
    {
        RuntimeValue = InitialValue;
    }

    public void OnBeforeSerialize()
    {
    }
}
