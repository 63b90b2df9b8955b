/*
 * Holds a float asset value; every deserialization resets RuntimeValue to InitialValue, and
 * RuntimeValue is never saved back to the asset.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "FloatData", menuName = "Data/Float")]
public class FloatVariable : ScriptableObject, ISerializationCallbackReceiver
{
    [SerializeField] private float InitialValue;

    [NonSerialized] 
    public float RuntimeValue;

    public void OnAfterDeserialize()
    {
        RuntimeValue = InitialValue;
    }

    public void OnBeforeSerialize()
    {
    }
}
