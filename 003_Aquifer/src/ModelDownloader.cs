/*
 * On start, creates the app's file folders, waits one frame and removes old user files. It then
 * copies bundled models from StreamingAssets/Models into the model folder and starts the sibling
 * SceneLoader's scene-loading coroutine.
 */
using System.Collections.Generic;
using System.IO;
using FbxFileUtils;
using UnityEngine;

public class ModelDownloader : MonoBehaviour
{
    private SceneLoader sceneLoader;

    private System.Collections.IEnumerator Start()
    {
        sceneLoader = GetComponent<SceneLoader>();
        FileUtils.CreateFolders();
        yield return null;
        FileUtils.RemoveOldUserFiles(UserStorage.userFileList, FileUtils.downloadPath);
        MoveDefaultModels();
        StartCoroutine(sceneLoader.LoadYourAsyncScene());
    }

    public static void MoveDefaultModels()
    {
        var tPath = Path.Combine(Application.streamingAssetsPath, "Models");

        // The copy is skipped when no bundled Models folder exists.
        if (Directory.Exists(tPath))
        {
            FileUtils.CopyFiles(new DirectoryInfo(tPath).GetFiles(), FileUtils.modelPath);
        }
    }
}
