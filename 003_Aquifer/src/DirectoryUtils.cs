/*
 * Builds paths under Application.persistentDataPath, creates the recording folder, and picks an
 * unused dated session folder name by trying alphabetical suffixes. CreateNewSessionDirectory runs
 * as a coroutine, yielding one frame for each suffix it tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;


public static class DirectoryUtils
{
    #region Folder References

    public static string RootPath
    {
        get
        {
            return Application.persistentDataPath;
        }
    }

    public static string FaceFolderPath
    {
        get
        {
            return RootPath + FaceRecordingFolder;
        }
    }
    
    /// <summary>
    /// Public and mutable, so changing it moves FaceFolderPath; it must begin with a slash because
    /// it is appended to RootPath directly.
    /// </summary>
    public static string FaceRecordingFolder = "/FaceRecordings";

    #endregion

    #region Folder Creation
    /// <summary>
    /// Function that checks and ensures the necessary folders exist. 
    /// </summary>
    public static void CreateFolders()
    {
        List<string> repAssetDirs = new List<string>();

        repAssetDirs.Add(FaceFolderPath);

        foreach (var dirPath in repAssetDirs)
        {
            DirectoryInfo newDir = new DirectoryInfo(dirPath);
            // Existing folders are left untouched, so repeated calls create nothing new.
            if (!newDir.Exists)
            {
                newDir.Create();
            }
        }
    }

    public static IEnumerator CreateNewSessionDirectory(string sessionNameText)
    {
        string completeSuffix = "";
        string currentSessionName = "";

        // Date parts are not zero-padded, giving names shaped like "Demo_Y-M-D_session_a"; an
        // empty name drops both the prefix and its underscore.
        if (sessionNameText != "")
        {
            currentSessionName = sessionNameText + "_" + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day + "_session_";
        }
        else
        {
            currentSessionName = DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day + "_session_";
        }
        
        //go through alphabet until we find a character combination that is not used
        List<char> suffixList = new List<char>();
        bool checking = true;

        suffixList.Add('a');
        while(checking)
        {
            completeSuffix = "";

            for(int i = 0; i < suffixList.Count; i++)
            {
                completeSuffix += suffixList[i];
            }

            // An existing folder with no top-level files is reused as it is; only a folder that
            // holds files forces the next suffix.
            if(Directory.Exists(Application.persistentDataPath + "/" + currentSessionName + completeSuffix))
            {
                //see if there are any files heres
                if(Directory.GetFiles(Application.persistentDataPath + "/" + currentSessionName + completeSuffix).Length != 0)
                {
                    // Only the last letter advances, so after a suffix ending in z every letter
                    // resets and one more is added: "z" goes to "aa", and "az" goes to "aaa".
                    if(suffixList[suffixList.Count - 1] == 'z')
                    {
                        for(int i = 0; i < suffixList.Count; i++)
                        {
                            suffixList[i] = 'a';
                        }
                        suffixList.Add('a');
                    }
                    else
                    {
                        suffixList[suffixList.Count - 1]++;
                    }
                }
                else
                {
                    checking = false;
                }
            }
            else
            {
                checking = false;
            }
            yield return null;
        }

        currentSessionName += completeSuffix;

        // The folder is created directly under persistentDataPath, not under FaceFolderPath.
        Directory.CreateDirectory(Application.persistentDataPath + "/" + currentSessionName);
    }

    #endregion

    #region Firebase Storage
    /// <summary>
    /// Returns the Firebase Storage address.
    /// </summary>
    public static string GetStorageAddress()
    {
        return "gs://your-project-id.appspot.com/";
    }
    #endregion
}
