/*
 * Tracks a set of downloads by name: Complete marks one as finished, and isComplete becomes true
 * only once every entry in fileList is true.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class FileDownload
{
    public Dictionary<string, bool> fileList = new Dictionary<string, bool>();
    public bool isComplete;
    
    public void Clear()
    {
        fileList.Clear();
        isComplete = false;
    }

    public void Complete(string file)
    {
        fileList[file] = true;
        CheckComplete();
    }

    public void CheckComplete()
    {
        // Stops at the first pending entry. An empty list counts as complete, and completing an
        // unknown name adds it as finished.
        foreach (var MyKVP in fileList)
        {
            if (MyKVP.Value == false)
            {
                Debug.Log(MyKVP.Key + "Still donwloading");
                return;
            }
        }
        isComplete = true;
    }
}
