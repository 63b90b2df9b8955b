/*
 * Holds a bool asset value; every deserialization resets RuntimeValue to InitialValue, and
 * RuntimeValue is never saved back to the asset.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "BoolData", menuName = "Data/Bool")]
public class BoolVariable : ScriptableObject, ISerializationCallbackReceiver
{
    [SerializeField] private bool InitialValue;

    [NonSerialized] 
    public bool RuntimeValue;

    public void OnAfterDeserialize()
    {
        RuntimeValue = InitialValue;
    }

    public void OnBeforeSerialize()
    {
    }
}
