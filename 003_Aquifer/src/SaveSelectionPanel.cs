/*
 * Lists every file with the render save extension anywhere under SavePath as one
 * SaveSelectionObject, and keeps a single entry per save id. When ids repeat, CompareLastModified
 * keeps the entry with the newer modified date. The remaining entries are ordered newest first in
 * both the list and the hierarchy. This runs on enable, from SaveSelectionManager, and after an
 * entry renames, duplicates or deletes a save, with a wait message shown during the rebuild.
 */
using Aquifer;
using UnityEngine;
using UnityEngine.UI;
using Aquifer.DataSerialization;
using System.IO;
using System.Collections.Generic;
using System;
using System.Linq;

public class SaveSelectionPanel : MonoBehaviour
{
    [SerializeField] public GameObject saveSelectionPrefab;
    [SerializeField] Transform contentParent;
    List<SaveSelectionObject> saveObjects = new List<SaveSelectionObject>();
    public string SavePath;
    public string teamName;

    private void OnEnable()
    {
        // Returns early while the object is inactive, via the activeSelf check.
        PopulateSaveSelection();
    }

    public void PopulateSaveSelection()
    {
        if (!gameObject.activeSelf)
            return;

        Singleton<MessageBox>.Instance.CreateWaitMessage("Loading Saves", "", "This may take a few seconds.");

        // Old entries are destroyed and the list emptied before files are read again.
        Clear();
        string[] savePaths = GetSavePaths(SavePath);
        foreach (var path in savePaths)
        {
            GameObject tempObject = Instantiate(saveSelectionPrefab, contentParent);
            var saveSelectionButton = tempObject.GetComponent<SaveSelectionObject>();
            // Destroy is deferred, so a failed entry is skipped here rather than checked below.
            if (!saveSelectionButton.Init(path, this))
            {
                Destroy(tempObject);
                continue;
            }

            if (saveSelectionButton != null)
            {
                bool canReturn = false;
                foreach (SaveSelectionObject saveObj in saveObjects)
                {
                    // When A is already listed and B has the same id, a true result keeps A and
                    // drops B; otherwise A is destroyed and B takes its place. Breaking right away
                    // avoids iterating a list that has just changed.
                    if (saveObj.saveData.id == saveSelectionButton.saveData.id)
                    {
                        canReturn = true;

                        //Compare the Last Modified dates of each and select the newer one.
                        if (CompareLastModified(saveObj.saveData.lastModifiedDate, saveSelectionButton.saveData.lastModifiedDate))
                        {
                            Destroy(tempObject);
                            break;
                        }
                        Destroy(saveObj.gameObject);
                        saveObjects.Remove(saveObj);
                        saveObjects.Add(saveSelectionButton);
                        break;
                    }
                }

                if(!canReturn)
                    saveObjects.Add(saveSelectionButton);
            }
        }
        // Only entries whose modified date is still empty are dropped, since Init already copied
        // in the creation date.
        saveObjects = saveObjects.Where(x => !string.IsNullOrEmpty(x.saveData.lastModifiedDate)).ToList();
        // Dates that fail to parse give 0 ticks and sort last.
        saveObjects = saveObjects.OrderByDescending(x => GetLastDateTicks(x)).ToList();
        for (int i = 0; i < saveObjects.Count; i++)
        {
            // Hierarchy order matches the sorted list, so the newest save is the first child.
            saveObjects[i].transform.SetSiblingIndex(i);
            saveObjects[i].enabled = true;
        }
        Singleton<MessageBox>.Instance.DisableMessage();
    }

    /// <summary>
    /// Expects "a/b/c h:m:s AM|PM" and compares field [2] first, then [0], then [1], then AM/PM,
    /// then hour, minute and second; for example, "2/3/2024 1:00:00 PM" beats "2/3/2024 11:00:00
    /// AM" on the AM/PM step alone. A hour of 12 is compared as smaller than 1.
    /// </summary>
    public bool CompareLastModified(string dateTime1, string dateTime2)
    {
        // Equal timestamps return false, so in the duplicate check the newer file read replaces
        // the listed one. A missing field or non-numeric part makes the split or float.Parse
        // throw.
        if (string.IsNullOrEmpty(dateTime2))
            return true;
        if (string.IsNullOrEmpty(dateTime1))
            return false;
        string d1Month = dateTime1.Split(' ')[0];
        string d2Month = dateTime2.Split(' ')[0];
        float d1MDay = float.Parse(d1Month.Split('/')[2]);
        float d2MDay = float.Parse(d2Month.Split('/')[2]);
        float d1Day = float.Parse(d1Month.Split('/')[1]);
        float d2Day = float.Parse(d2Month.Split('/')[1]);
        float d1Year = float.Parse(d1Month.Split('/')[0]);
        float d2Year = float.Parse(d2Month.Split('/')[0]);

        float d1Hour, d2Hour;
        float d1Minute, d2Minute;
        float d1Second, d2Second;

        if (d1MDay > d2MDay)
            return true;
        if (d2MDay > d1MDay)
            return false;

        if (d1Year > d2Year)
            return true;
        if (d2Year > d1Year)
            return false;

        if (d1Day > d2Day)
            return true;
        if (d2Day > d1Day)
            return false;

        string d1Time = dateTime1.Split(' ')[2];
        string d2Time = dateTime2.Split(' ')[2];

        if (d1Time.Equals("PM") && d2Time.Equals("AM"))
            return true;
        if (d1Time.Equals("AM") && d2Time.Equals("PM"))
            return false;

        string d1TotalTime = dateTime1.Split(' ')[1];
        string d2TotalTime = dateTime2.Split(' ')[1];

        d1Hour = float.Parse(d1TotalTime.Split(':')[0]) % 12;
        d2Hour = float.Parse(d2TotalTime.Split(':')[0]) % 12;
        if (d1Hour > d2Hour)
            return true;
        if (d2Hour > d1Hour)
            return false;

        d1Minute = float.Parse(d1TotalTime.Split(':')[1]);
        d2Minute = float.Parse(d2TotalTime.Split(':')[1]);
        if (d1Minute > d2Minute)
            return true;
        if (d2Minute > d1Minute)
            return false;

        d1Second = float.Parse(d1TotalTime.Split(':')[2]);
        d2Second = float.Parse(d2TotalTime.Split(':')[2]);
        if (d1Second > d2Second)
            return true;

        return false;
    }

    public void TurnOffShareButton()
    {
        for (int i = 0; i < saveObjects.Count; i++)
            saveObjects[i].shareButton.enabled = false;
    }

    private long GetLastDateTicks(SaveSelectionObject saveObj)
    {
        DateTime.TryParse(saveObj.saveData.lastModifiedDate, out DateTime date);
        return date.Ticks;
    }

    private void Clear()
    {
        // Destroy is deferred until the end of the frame, so the child count and indices stay
        // valid for the whole loop.
        int count = contentParent.childCount;
        for (int i = 0; i < count; i++)
        {
            if (contentParent.GetChild(i))
                Destroy(contentParent.GetChild(i).gameObject);
        }

        saveObjects.Clear();
    }

    private string[] GetSavePaths(string savePath)
    {
        // AllDirectories includes files in nested folders under SavePath.
        string[] paths = Directory.GetFiles(savePath, "*" + Paths.RenderSaveExt, SearchOption.AllDirectories);
        return paths;
    }
}
