/*
 * Sample asset holding a float, an int, a text and a list of serializable items, plus a memberless
 * class deriving from Singleton.
 */
using System.Collections.Generic;

using UnityEngine;

[System.Serializable]
public class ArrayItemData
{
    public string someMoreTest;
}

public class DataSerializationExample : Singleton<DataSerializationExample>
{

}

public class DataSOExample : ScriptableObject
{
    public float someFloat;
    public int someInt;
    
    public string someText;
    
    public List<ArrayItemData> array;

}
