/*
 * Holds an int asset value; every deserialization resets RuntimeValue to the public InitialValue,
 * and RuntimeValue is never saved back.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "IntData", menuName = "Data/Int")]
public class IntVariable : ScriptableObject, ISerializationCallbackReceiver
{
    public int InitialValue;

    [NonSerialized] 
    public int RuntimeValue;

    public void OnAfterDeserialize()
    {
        RuntimeValue = InitialValue;
    }

    public void OnBeforeSerialize()
    {
    }
}
