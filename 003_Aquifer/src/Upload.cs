using System.Collections;
using System.Collections.Generic;
using System.IO;
using Aquifer.DataSerialization;
using FbxFileUtils;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Mirrors the loaded save's folder to cloud storage through UserStorage, and removes cloud copies.
/// A save lives under "&lt;root&gt;/render/&lt;flow folder&gt;/&lt;save id&gt;", where the root is
/// "users/&lt;uid&gt;" for the user's own saves and "userGroups/&lt;team&gt;" for a team's.
/// </summary>
public static class Upload
{
    public static IEnumerator UploadSaveFiles()
    {
        yield return UploadSaveFiles(false, "");
    }

    public static IEnumerator UploadSaveFiles(bool export)
    {
        yield return UploadSaveFiles(export, "");
    }

    /// <summary>
    /// Uploads every file of the loaded save's folder (the save file, its thumbnail and its audio).
    /// teamPath is "userGroups/&lt;team&gt;" for a team save, or empty for the user's own. With
    /// export set, the uploaded save is then handed to the backend to be rendered.
    /// </summary>
    public static IEnumerator UploadSaveFiles(bool export, string teamPath)
    {
        if (SaveLoad.LoadedData == null || UserStorage.auth.CurrentUser == null)
        {
            Debug.LogError("Upload: no save loaded or no user signed in");
            yield break;
        }

        string localFolder = Paths.GetSaveFolderPath();
        string cloudFolder = GetCloudFolder(string.IsNullOrEmpty(teamPath) ? "users/" + UserStorage.auth.CurrentUser.UserId : teamPath);
        if (!Directory.Exists(localFolder))
        {
            Debug.LogError("Upload: save folder not found: " + localFolder);
            yield break;
        }

        int failed = 0;
        foreach (FileInfo file in new DirectoryInfo(localFolder).GetFiles())
        {
            yield return UserStorage.UploadFile(file.FullName, cloudFolder, file.Name, success => { if (!success) failed++; });
        }

        if (failed > 0)
        {
            Debug.LogError($"Upload: {failed} file(s) of {localFolder} failed to upload");
            yield break;
        }

        if (export)
        {
            var exportTask = UserStorage.ExportRender(cloudFolder, Paths.GetSaveName());
            while (!exportTask.IsCompleted)
            {
                yield return null;
            }

            if (exportTask.IsFaulted || exportTask.IsCanceled)
                Debug.LogError("Upload: export request failed: " + exportTask.Exception?.GetBaseException().Message);
            else
                Debug.Log("Upload: export requested for " + cloudFolder);
        }
    }

    /// <summary>
    /// Deletes every file stored in a save's cloud folder, as listed by the backend.
    /// </summary>
    public static IEnumerator Delete(string cloudUrl)
    {
        var listTask = UserStorage.GetRenderSyncUrls(cloudUrl);
        while (!listTask.IsCompleted)
        {
            yield return null;
        }

        if (listTask.IsFaulted || listTask.IsCanceled)
        {
            Debug.LogError("Upload: could not list " + cloudUrl + ": " + listTask.Exception?.GetBaseException().Message);
            yield break;
        }

        var response = JsonConvert.DeserializeObject<UserStorage.ResponseData>(listTask.Result.Data.ToString());
        foreach (var syncUrl in response.data ?? new UserStorage.SyncURL[0])
        {
            // The listing matches by prefix; only the save's own folder is removed, never the
            // saves beside it.
            if (syncUrl.folderPath == null || syncUrl.folderPath.TrimEnd('/') != cloudUrl.TrimEnd('/'))
                continue;

            foreach (var file in syncUrl.renderFiles ?? new List<UserStorage.UserFile>())
            {
                yield return UserStorage.DeleteFile(syncUrl.folderPath, file.fileName, null);
            }
        }
    }

    /// <summary>
    /// Deletes the cloud copies of a save from before saves had ids: its files lay directly in the
    /// flow folder, so they are removed one by one by name.
    /// </summary>
    public static IEnumerator DeleteOld(FileInfo[] localFiles)
    {
        if (UserStorage.auth.CurrentUser == null)
            yield break;

        string cloudFolder = GetOldCloudFolder();
        foreach (FileInfo file in localFiles)
        {
            yield return UserStorage.DeleteFile(cloudFolder, file.Name, null);
        }
    }

    /// <summary>
    /// Moves an old save (no id) to the current layout in the cloud: uploads the save's new folder,
    /// then removes the old save file and the files that were moved out of the old folder.
    /// </summary>
    public static IEnumerator UpdateOldSaveFiles(string loadPath, FileInfo[] files)
    {
        yield return UploadSaveFiles(false, GetTeamPath());

        if (UserStorage.auth.CurrentUser == null)
            yield break;

        yield return UserStorage.DeleteFile(GetOldCloudFolder(), Path.GetFileName(loadPath), null);
        yield return DeleteOld(files);
    }

    private static string GetCloudFolder(string root)
    {
        return Path.Combine(root, "render", Paths.GetFlowFolderName(), SaveLoad.LoadedData.id).Replace("\\", "/");
    }

    private static string GetOldCloudFolder()
    {
        string root = GetTeamPath();
        if (string.IsNullOrEmpty(root))
            root = "users/" + UserStorage.auth.CurrentUser.UserId;
        return Path.Combine(root, "render", Paths.GetFlowFolderName()).Replace("\\", "/");
    }

    // The loaded save's team root, or empty when it is the signed-in user's own save.
    private static string GetTeamPath()
    {
        string team = SaveLoad.LoadedData != null ? SaveLoad.LoadedData.teamName : null;
        if (string.IsNullOrEmpty(team) || UserStorage.auth.CurrentUser == null || team == UserStorage.auth.CurrentUser.UserId)
            return "";
        return "userGroups/" + team;
    }
}
