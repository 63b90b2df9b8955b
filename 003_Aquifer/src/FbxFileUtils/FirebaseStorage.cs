/*
 * Keeps a signed-in user's render files in the app's persistent data folder in step with Firebase
 * Storage. Cloud Functions calls return lists of render folders and file URLs, which are parsed
 * into SyncURL values. Those values become queued DownloadFile coroutines that fetch each file
 * unless the local copy's MD5 already matches the server's. When only saves are synced,
 * CleanMissingSyncFiles then deletes local folders that are no longer listed. Most public methods
 * are Unity coroutines that wait on Tasks by polling or WaitUntil, and nearly all need
 * AuthorizationService to have a current user. CurrentPage, PageData and _pageSize are static
 * state shared by the paging methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Aquifer;
using Aquifer.BelvoLio.Util;
using Aquifer.Firebase;
using Firebase;
using Firebase.Auth;
using Firebase.Extensions;
using Firebase.Functions;
using Firebase.Storage;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using Paths = Aquifer.DataSerialization.Paths;

namespace FbxFileUtils 
{
    /// <summary>
    /// Nested serializable shape for a list of documents: each Document has a name and Fields, and
    /// each field value is wrapped in an object holding a stringValue.
    /// </summary>
    [Serializable]
    public class FileList 
    {
        [Serializable]
        public class Document 
        {
            [Serializable]
            public class Fields 
            {
                [Serializable]
                public class StoragePath 
                {
                    public string stringValue;
                }

                [Serializable]
                public class FileName 
                {
                    public string stringValue;
                }

                public StoragePath storagePath;
                public FileName fileName;
            }

            public string name;
            public Fields fields;
        }
        public Document[] documents;
    }

    public class UserStorage 
    {
        /// <summary>
        /// Reads through to AuthorizationService on every access, so it always reflects that
        /// service's current Auth instance.
        /// </summary>
        public static FirebaseAuth auth => AuthorizationService.Instance.Auth;

        /// <summary>
        /// Last page size passed to GetRenderSavePage; GetTotalNumProjects multiplies it by the
        /// total page count.
        /// </summary>
        public static int _pageSize;

        //will hold info about the last downloaded file set..
        private static FileDownload curDownload = new FileDownload();
        public static List<string> userFileList = new List<string>();

        /// <summary>
        /// Shape that Newtonsoft fills from the text of a getRenderSyncUrls result: the page's
        /// render entries plus pagination info.
        /// </summary>
        public struct ResponseData 
        {
            public SyncURL[] data {get; set;}
            public PaginationData pagination {get; set;}
        }

        public struct PaginationData 
        {
            /// <summary>
            /// Only field read from the pagination object; GetTotalNumProjects uses it.
            /// </summary>
            public int totalPages {get; set;}
        }

        /// <summary>
        /// One remote render folder. folderPath is split on '/' to pick the local subfolder, and
        /// renderName names the local folder the files go into.
        /// </summary>
        public struct SyncURL {
            public string folderPath;
            public string renderName;
            public List<UserFile> renderFiles;
        }

        public struct UserFile 
        {
            public string fileName;
            /// <summary>
            /// Used both as the Storage URL passed to DownloadFile and as a path whose
            /// second-to-last segment must equal the owning renderName.
            /// </summary>
            public string url;
        }

        /// <summary>
        /// Page most recently loaded by GetRenderSavePage. GetNextRenderSavePage increments it
        /// before it requests the page.
        /// </summary>
        public static int CurrentPage;
        public static PaginationData PageData;

        //this should be inside login coroutine and after auth has completed.
        public static void InitializeFirebase(string email, string password) 
        {
            // Fire-and-forget sign-in: the outcome is only logged, and nothing is returned that a
            // caller could wait on.
            auth.SignInWithEmailAndPasswordAsync(email, password).ContinueWithOnMainThread(task => {
                if (task.IsCanceled) {
                    Debug.LogError("SignInWithEmailAndPasswordAsync was canceled.");
                    return;
                }
                if (task.IsFaulted) {
                    Debug.LogError("SignInWithEmailAndPasswordAsync encountered an error: " + task.Exception);

                    FirebaseException ex = task.Exception.Flatten()
                        .InnerExceptions[0] as FirebaseException;

                    Debug.Log($"Error Code: {ex.ErrorCode} - {ex.Message}");
                    return;
                }

                // Success only logs; the signed-in user becomes visible through
                // AuthorizationService's Auth.CurrentUser.
                Debug.LogFormat("User signed in successfully: {0} ({1})", task.Result.User.DisplayName, task.Result.User.UserId);
            });
        }

        //this will upload a single file - doesnt need to be packaged in an fbx.
        public static IEnumerator UploadFile(string srcPath, string destPath, string destFile, UnityAction<bool> callback) 
        {
            // Coroutine wrapper that checks the Task once per frame, then reports its bool through
            // the callback.
            var task = UploadFileAsync(srcPath, destPath, destFile);

            while (!task.IsCompleted) 
            {
                yield return null;
            }

            // Reading Result is safe on the normal path because UploadFileAsync turns most
            // failures into false instead of throwing.
            if (task.Result == true) {
                Debug.Log("Successfully uploaded the file");
                callback?.Invoke(true);
            }
            else {
                Debug.Log("Failed to upload the file");
                callback?.Invoke(false);
            }
        }

        //this will upload a single file - doesnt need to be packaged in an fbx.
        public static async Task<bool> UploadFileAsync(string srcPath, string destPath, string destFile) 
        {
            if (AuthorizationService.Instance.Auth.CurrentUser != null) 
            {
                var user = AuthorizationService.Instance.Auth.CurrentUser;
                
                string localPath = "file://" + srcPath;

                //Creates the storage url of the destination folder
                string upload_url = DirectoryUtils.GetStorageAddress() + destPath;

                
                Debug.Log("upload url " + upload_url);

                var firebaseRef = AuthorizationService.Instance.Storage.GetReferenceFromUrl(upload_url);
                var fileRef = firebaseRef.Child(destFile);

                try
                {
                    await fileRef.PutFileAsync(localPath);
                    Debug.Log($"Finished uploading...");
                    return true;
                }
                catch (Exception e)
                {
                    // Only a FunctionsException with code Unauthenticated triggers a single
                    // reauthentication and a single retry. Any other exception is logged and
                    // yields false. A failure during the retry is not caught here and surfaces
                    // through the returned task.
                    var firebaseFunctionsException = e as FunctionsException;
                    if (firebaseFunctionsException is FunctionsException) 
                    {
                        if ((firebaseFunctionsException as FunctionsException).ErrorCode == FunctionsErrorCode.Unauthenticated) 
                        {
                            Debug.Log("Firebase Unauthenticated");
                            Debug.Log("Attempting to reauthenticate...");

                            await AuthorizationService.Instance.WaitUntilReauthenticated();

                            await fileRef.PutFileAsync(localPath);
                            return true;
                        }
                        else 
                        {
                            Debug.LogException(e);
                            return false;
                        }
                    }    
                    else 
                    {
                        Debug.LogException(e);
                        return false;
                    } 
                }
            }
            else 
            {
                // With no signed-in user the upload is not attempted.
                return false;
            }
        }

        /// <summary>
        /// Resolves the Storage download URI for destPath/destFile and passes it to the callback.
        /// The callback receives null when there is no user or the request fails.
        /// </summary>
        public static IEnumerator GetFileDownloadUrl(string srcPath, string destPath, string destFile, UnityAction<Uri> callback) 
        {
            if (AuthorizationService.Instance.Auth.CurrentUser != null) 
            {
                var user = AuthorizationService.Instance.Auth.CurrentUser;

                string localPath = "file://" + srcPath;
                string upload_url = DirectoryUtils.GetStorageAddress() + destPath;

                var firebaseRef = AuthorizationService.Instance.Storage.GetReferenceFromUrl(upload_url);
                var fileRef = firebaseRef.Child(destFile);

                bool finishedGettingUrl = false;
                Uri downloadUrl = null;

                // The continuation runs on the main thread and sets downloadUrl before the flag,
                // so the WaitUntil below sees a finished value.
                fileRef.GetDownloadUrlAsync().ContinueWithOnMainThread(task => {
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        Debug.LogException(task.Exception);
                    } else
                    {
                        //Only add if it was successful.
                        downloadUrl = task.Result;
                    }
                    finishedGettingUrl = true;
                });

                //Wait until the url request has finished...
                yield return new WaitUntil(() => finishedGettingUrl);

                callback?.Invoke(downloadUrl);
            }
            else 
            {
                callback?.Invoke(null);
            }
        }

        /// <summary>
        /// Deletes destPath/destFile from Storage. The callback gets true only when the delete task
        /// completed without fault or cancellation.
        /// </summary>
        public static IEnumerator DeleteFile(string destPath, string destFile, UnityAction<bool> callback) 
        {
            if (AuthorizationService.Instance.Auth.CurrentUser != null) 
            {
                var user = AuthorizationService.Instance.Auth.CurrentUser;

                string upload_url = DirectoryUtils.GetStorageAddress() + destPath;

                Debug.Log("upload url " + upload_url);

                var firebaseRef = AuthorizationService.Instance.Storage.GetReferenceFromUrl(upload_url);
                var fileRef = firebaseRef.Child(destFile);

                bool finished = false;
                bool completed = false;

                // The completed flag is set only on success, while finished is set on every
                // outcome so the coroutine can never hang on a failed delete.
                fileRef.DeleteAsync().ContinueWithOnMainThread(task => {
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        Debug.LogException(task.Exception);
                    } else
                    {
                        //Only set if it was successful.
                        completed = true;
                    }

                    finished = true;
                });

                //Wait until the delete request has finished...
                yield return new WaitUntil(() => finished);

                callback?.Invoke(completed);
            } else 
            {
                callback?.Invoke(false);
            }
        }

        /*
        gets a file from a public URL - not the DownloadUrlAsync..?
        */
        public static IEnumerator GetPublicFile(string localPath, string downloadUrl) {

            // Plain HTTP GET with no Firebase auth, so downloadUrl must be reachable without
            // credentials.
            UnityWebRequest getScriptReq = UnityWebRequest.Get (downloadUrl);
            yield return getScriptReq.SendWebRequest ();
            // Any status of 300 or above is treated as a failure and nothing is written. Transport
            // errors with no status code are treated as failures too.
            if (getScriptReq.result != UnityWebRequest.Result.Success || getScriptReq.responseCode >= 300)
            {
                Debug.LogErrorFormat("Failed to get file from {0}, response code: {1}, error: {2}", getScriptReq.url, getScriptReq.responseCode, getScriptReq.error);
                yield break;
            }

            // Writes the whole response body at once. The coroutine ends when the write task
            // completes, and the write's own outcome is not checked.
            Task writeTask = File.WriteAllBytesAsync(localPath, getScriptReq.downloadHandler.data);
            yield return new WaitUntil(() => writeTask.IsCompleted);
        }
        
        /// <summary>
        /// Downloads one Storage object (downloadPath is a full Storage URL) to savePath/savefile.
        /// Forcing deletes the local copy and always downloads. Otherwise an existing file is kept
        /// when its MD5 matches the server metadata. A missing file is always downloaded.
        /// </summary>
        public static IEnumerator DownloadFile(string savePath, string savefile, string downloadPath, bool forceOverrideLocalCopy = false) 
        {
            bool downloading = true;
            bool checkingMetadata = true;
            bool needsToDownloadNewVersion = false;         
            string newFileMD5 = "";

            if (AuthorizationService.Instance.Auth.CurrentUser != null) 
            {
                string localSavePath = "file://" + savePath + "/" + savefile;
                string localCheckPath = savePath + "/" + savefile;

                var firebaseRef = AuthorizationService.Instance.Storage.GetReferenceFromUrl(downloadPath);

                //If we're forcing all files down - delete the existing local one first.
                if (forceOverrideLocalCopy) {

                    Debug.Log("ForceOverrideExistingLocalCopy: " + localCheckPath);
                    if (File.Exists(localCheckPath)) {
                        try
                        {
                            // A failed delete is logged and the download still goes ahead,
                            // overwriting the file through GetFileAsync.
                            File.Delete(localCheckPath);
                        }
                        catch (IOException iox)
                        {
                            Debug.LogError(iox.Message);
                        }
                    }

                    needsToDownloadNewVersion = true;
                    checkingMetadata = false;

                }
                //Otherwise, check if we already have a version of the file
                else {

                    //Get our local version and the MD5 from the server and see if it has changed and we need to redownload
                    if (File.Exists(localCheckPath)) {

                        Debug.Log("CacheCheck - File exists: " + savefile);

                        // Fetches server metadata only when a local copy exists, to get the hash
                        // that decides whether a download is needed.
                        var metadataTask = firebaseRef.GetMetadataAsync();
                        while (!metadataTask.IsCompleted)
                        {
                            yield return null;
                        }
                        newFileMD5 = metadataTask.Result.Md5Hash;
                        // For example, equal Base64 hashes give needsToDownloadNewVersion = false,
                        // and the file is left untouched.
                        needsToDownloadNewVersion = !CompareFileMD5(localCheckPath, newFileMD5);

                        checkingMetadata = false;

                    } else {
                        
                        Debug.Log("CacheCheck - file didn't exist: " + savefile);

                        //The file doesnt exist
                        needsToDownloadNewVersion = true;
                        checkingMetadata = false;
                    }
                }
                
                // Every branch above has already cleared checkingMetadata, so this wait returns
                // without delay.
                yield return new WaitUntil(() => checkingMetadata == false);

                if (needsToDownloadNewVersion)
                {
                    //Pull the file from the database...
                    yield return firebaseRef .GetFileAsync(localSavePath).ContinueWithOnMainThread(task => {
                    
                        if (!task.IsFaulted && !task.IsCanceled) {
                            Debug.Log("File downloaded: " + savefile);
                        }

                        // Failures are only logged and the coroutine still finishes normally, so
                        // callers cannot tell a failed download from a success.
                        if(task.IsFaulted) {
                            Debug.Log(task.Exception);
                        }

                        downloading = false;
                    });
                }
                else {
                    // No download is needed, so the final wait passes at once.
                    downloading = false;
                }

                yield return new WaitUntil(() => downloading == false);
            }
        }
        
        /// <summary>
        /// Exact string comparison, so both hashes must use the same encoding; CalculateMD5
        /// produces Base64 for that reason.
        /// </summary>
        private static bool CompareFileMD5(string filename, string md5) {

            string localmd5 = CalculateMD5(filename);
           
            return (localmd5 == md5);
        }

        /// <summary>
        /// Returns the Base64 encoding of the MD5 digest of the file's bytes.
        /// </summary>
        private static string CalculateMD5(string filename)
        {
            using (var md5 = MD5.Create())
            {
                if (File.Exists(filename)) {

                    using (var stream = File.OpenRead(filename))
                    {
                        var hash = md5.ComputeHash(stream);
                        return Convert.ToBase64String(hash);
                    }
                }
                else {
                    // The message returned here never equals a hash, so CompareFileMD5 fails and
                    // the file is downloaded.
                    return "File Not Found: " + filename;
                }
            }
        }
        
        /// <summary>
        /// Three sequential phases: fetch the user's group names, fetch sync URLs for each group's
        /// render folder, then download (and, with onlySaves, clean) each group's files under
        /// persistentDataPath/&lt;group&gt;.
        /// </summary>
        public static IEnumerator SyncUserGroupFiles(string renderDir = "", bool onlySaves = false) {
            List<List<SyncURL>> syncGroupURLS = new List<List<SyncURL>>();
            // Kept index-aligned with syncGroupURLS; both are appended together, only on success,
            // so renderDirectoryNames[i] always names syncGroupURLS[i].
            List<string> renderDirectoryNames = new List<string>();

            List<string> renderDirectories = new List<string>();
            bool groupSyncing = true;

            // Yielding the Task waits no longer than a frame; the groupSyncing flag below is what
            // holds the coroutine until the call finishes.
            yield return GetRenderGroups().ContinueWithOnMainThread(task => {
                if (task.IsFaulted) {
                    Debug.Log("Get Group Sync Urls Failed");
                    Debug.Log(task.Exception.Message);
                    
                    // On failure errors are only logged and renderDirectories stays empty, so
                    // nothing is downloaded.
                    foreach (var e in task.Exception.InnerExceptions) {
                        if (e is FunctionsException) {
                            var functionsException = e as FunctionsException;
                            var code = functionsException.ErrorCode;
                            Debug.Log(e.Message);
                        }
                    };  
                }
                else {
                    Debug.Log("Group Sync URLs found");
                    // Here Data is read as a list, unlike SyncUserFiles, which parses Data's text
                    // as ResponseData.
                    var urls = task.Result.Data as System.Collections.IList;
                    Debug.Log($"Group Urls: {urls.Count}");
                    foreach (object obj in urls) {

                        var jsonBefore = JsonConvert.SerializeObject(obj);
                        // Each element is serialized and then deserialized as a string, turning
                        // the untyped result item into a group name.
                        var name = JsonConvert.DeserializeObject<string>(jsonBefore);

                        Debug.Log($"Group Node Path: {jsonBefore}");

                        renderDirectories.Add(name);
                    }
                }

                groupSyncing = false;
            });


            yield return new WaitUntil(() => groupSyncing == false);

            // Groups are requested one at a time, each waiting for the previous call to finish.
            foreach (var renderDirectory in renderDirectories) 
            {
                bool directorySyncing = true;

                // The group path "userGroups/<name>/render" is sent as the render filter.
                yield return GetRenderSyncUrls("userGroups/" + renderDirectory + "/render").ContinueWithOnMainThread(task => {
                    if (task.IsFaulted) {
                        Debug.Log("Get Sync Urls Failed");
                        Debug.Log(task.Exception.Message);
                        
                        foreach (var e in task.Exception.InnerExceptions) {
                            if (e is FunctionsException) {
                                var functionsException = e as FunctionsException;
                                var code = functionsException.ErrorCode;
                                Debug.Log(e.Message);
                            }
                        };  
                    }
                    else {
                        syncGroupURLS.Add(new List<SyncURL>());
                        renderDirectoryNames.Add(renderDirectory);
                        Debug.Log("Sync URLs found");
                        var urls = task.Result.Data as System.Collections.IList;
                        Debug.Log($"Urls: {urls.Count}");
                        foreach (object obj in urls) {

                            var jsonBefore = JsonConvert.SerializeObject(obj);
                            var syncURL = JsonConvert.DeserializeObject<SyncURL>(jsonBefore);
                            syncGroupURLS[syncGroupURLS.Count-1].Add(syncURL);
                        }
                    }

                    directorySyncing = false;
                });

                yield return new WaitUntil(() => directorySyncing == false);
            }

            // i walks renderDirectoryNames in step with syncGroupURLS, so each group's files land
            // under that group's folder.
            int i = 0;
            foreach (var syncList in syncGroupURLS) 
            {
                yield return DownloadSyncFiles(syncList, onlySaves, renderDirectoryNames[i]);
                if (onlySaves) {
                    yield return CleanMissingSyncFiles(syncList, renderDirectoryNames[i]);
                }

                i++;
            }
        }

        /// <summary>
        /// Upper bound, not an exact count: 3 pages of size 20 give 60 even if the last page holds
        /// only 5 projects.
        /// </summary>
        public static int GetTotalNumProjects() 
        {
            return (PageData.totalPages * _pageSize);
        }
        public static IEnumerator GetNextRenderSavePage(int pageSize)
        {
            // CurrentPage is advanced even if the request then fails or there is no user.
            CurrentPage++;
            yield return GetRenderSavePage(CurrentPage, pageSize);
        }

        public static IEnumerator GetRenderSavePage(int page = 1, int pageSize = int.MaxValue)
        {
            // Stored before the user check, so GetTotalNumProjects uses this size even when
            // nothing is fetched.
            _pageSize = pageSize;
            List<SyncURL> syncUrls = new();
            
            if (AuthorizationService.Instance.Auth.CurrentUser != null)
            {
                // Polled each frame rather than awaited, because this is a coroutine.
                var t = GetRenderSyncUrls(page: page, pageSize: pageSize);
                while (!t.IsCompleted) yield return null;

                if (t.Result != null)
                {
                    var result = t.Result;
                    CurrentPage = page;
                    // Updates PageData as a side effect through ParseCurrentPage.
                    syncUrls = ParseCurrentPage(result);
                }
            }
            else
            {
                yield break;
            }

            // Files go under the user's id folder and onlySaves is false, so no cleanup runs. If
            // the result was null the list is empty and nothing is downloaded.
            yield return DownloadSyncFiles(false, syncUrls);
        }

        /// <summary>
        /// Expects Data's text to be JSON with data and pagination. syncingUserFiles = true leaves
        /// PageData alone, so a full sync does not overwrite paging state.
        /// </summary>
        private static List<SyncURL> ParseCurrentPage(HttpsCallableResult result, bool syncingUserFiles = false)
        {
            var syncUrls = new List<SyncURL>();

            // Parse pagination data if we're NOT syncing the full userFile list
            var data = JsonConvert.DeserializeObject<ResponseData>(result.Data.ToString());
            if (!syncingUserFiles)
            {
                PageData = data.pagination;
            }

            Debug.Log($"Urls: {data.data.Length}");
            foreach (var syncUrl in data.data)
            {
                syncUrls.Add(syncUrl);
            }

            return syncUrls;
        }

        /// <summary>
        /// Fetches all sync URLs in one request (page 1, page size int.MaxValue) and then downloads
        /// them into the user's id folder.
        /// </summary>
        public static IEnumerator SyncUserFiles(string renderDir = "", bool onlySaves = false) {
            List<SyncURL> syncUrls = new List<SyncURL>();

            // Convert from an async block to a blocking coroutine.
            bool syncing = true;
            yield return GetRenderSyncUrls(renderDir).ContinueWithOnMainThread(task => {
                if (task.IsFaulted) {
                    Debug.Log("Get Sync Urls Failed");
                    Debug.Log(task.Exception.Message);
                    
                    foreach (var e in task.Exception.InnerExceptions) {
                        if (e is FunctionsException) {
                            var functionsException = e as FunctionsException;
                            var code = functionsException.ErrorCode;
                            Debug.Log(e.Message);
                        }
                    };  
                }
                else {
                    Debug.Log($"Sync URLs found");
                    Debug.Log($"Response: {task.Result.Data.ToString()}");
                    Debug.Log(task.Result.Data.ToString());

                    var data = JsonConvert.DeserializeObject<ResponseData>(task.Result.Data.ToString());
                    Debug.Log($"Sync URLs found: {data.data.Length}");
                    // Each pass reparses the same result and replaces syncUrls, so the outcome
                    // equals one parse. An empty data array leaves syncUrls empty.
                    foreach (var syncUrl in data.data)
                    {
                        syncUrls = ParseCurrentPage(task.Result, true);
                    }
                }

                syncing = false;
            }); 
            yield return new WaitUntil(() => syncing == false);

            yield return DownloadSyncFiles(onlySaves, syncUrls);
        }

        /// <summary>
        /// Uses the current user's id as the parent folder, so a signed-in user is required.
        /// Cleanup runs only when onlySaves is set.
        /// </summary>
        private static IEnumerator DownloadSyncFiles(bool onlySaves, List<SyncURL> syncUrls) 
        {
            yield return DownloadSyncFiles(syncUrls, onlySaves, AuthorizationService.Instance.Auth.CurrentUser.UserId);
            
            if (onlySaves) {
                yield return CleanMissingSyncFiles(syncUrls, AuthorizationService.Instance.Auth.CurrentUser.UserId);
            }
        }

        /// <summary>
        /// Builds every download first, then runs them in batches. The local folder is
        /// persistentDataPath/[parentDirectory]/[segment]/renderName, where segment is the
        /// second-to-last part of folderPath and is dropped when it is "render".
        /// </summary>
        public static IEnumerator DownloadSyncFiles(List<SyncURL> syncURLS, bool onlySaves, string parentDirectory = "", int maxConcurrentDownloads = 10) 
        {
            Debug.Log($"SyncURls: {syncURLS.Count}");
            var downloads = new Queue<IEnumerator>();
            foreach (var syncingURL in syncURLS) 
            {                
                string rendername = syncingURL.renderName;

                //Get Local Folder Structure path
                var folderStructureStrings = syncingURL.folderPath.Split('/');
                // For example, folderPath "a/b/c" gives "b", so rendername becomes
                // "b/<renderName>"; with "a/render/c" it stays renderName.
                string foldername = folderStructureStrings[folderStructureStrings.Length-2];
                if (foldername != "render") {
                    rendername = Path.Combine(foldername, rendername); 
                }
                if (parentDirectory != "")
                {
                    rendername = Path.Combine(parentDirectory, rendername);
                }

                string newSavePathFolder = Path.Combine(Application.persistentDataPath, rendername);
                if(!Directory.Exists(newSavePathFolder)) 
                {
                    Directory.CreateDirectory(newSavePathFolder);
                }
                
                foreach (var file in syncingURL.renderFiles) 
                {
                    string ext = Path.GetExtension(file.url);

                    // With onlySaves set, only files with the render-save extension or ".png" are
                    // kept.
                    if (onlySaves && ext != Paths.RenderSaveExt && ext != ".png") continue;

                    //Only download from valid render directories - some userfiles will be in thumbnails folder - 
                   
                    var fileFolderStructureStrings = file.url.Split('/');
                    // Reuses foldername for the file URL's second-to-last segment, so only files
                    // sitting directly in a folder named renderName are queued.
                    foldername = fileFolderStructureStrings[fileFolderStructureStrings.Length-2];
                    if (foldername == syncingURL.renderName) {
                        // DownloadFile is created but not started; it runs only when dequeued
                        // below.
                        downloads.Enqueue(DownloadFile(newSavePathFolder, file.fileName, file.url));
                    }
                }
            }

            // Run the queued downloads in batches of at most maxConcurrentDownloads
            while (downloads.Count > 0)
            {
                // Each batch starts at most maxConcurrentDownloads coroutines and waits for all of
                // them before the next: 25 downloads with a limit of 10 run as 10, 10, then 5.
                // maxConcurrentDownloads must be at least 1 for the queue to drain.
                var runningDownloads = new List<Coroutine>();
                while (runningDownloads.Count < maxConcurrentDownloads && downloads.Count > 0)
                {
                    var download = downloads.Dequeue();
                    // Started on CoroutineRunner.Instance, so that runner must exist and stay
                    // active for the downloads to finish.
                    runningDownloads.Add(CoroutineRunner.Instance.StartCoroutine(download));
                }

                foreach (var runningDownload in runningDownloads)
                {
                    yield return runningDownload;
                }
            }
        }

        public static IEnumerator CleanMissingSyncFiles(List<SyncURL> syncURLs, string parentDirectory = "")
        {
            // With an empty list nothing is deleted.
            if (syncURLs.Count == 0) yield break;

            // Parse sync URLs for the path to the local render dir
            var parts = syncURLs[0].folderPath.Split("/").ToList();
            // The remote root is everything up to the last "render" segment of the first entry:
            // "u1/render/Chair" gives "u1/render".
            var rootIdx = parts.LastIndexOf("render");
            var remoteLocalDataDir = string.Join("/", parts.Take(rootIdx + 1));
            // With an empty parentDirectory this is persistentDataPath itself, so every top-level
            // folder there is checked for deletion. The directory must exist, or the enumeration
            // below throws.
            var localDataDir = Path.Combine(Application.persistentDataPath, parentDirectory);

            // Store paths to expected rendersaves (including thumbnails dir)
            var savePaths = new List<string>();
            foreach (var syncUrl in syncURLs)
            {
                // Any entry outside the first entry's root aborts the whole cleanup before
                // anything is deleted.
                if (!syncUrl.folderPath.StartsWith(remoteLocalDataDir))
                {
                    // Data directories should be the same across sync urls (in the same pagination).
                    // If not, pagination should be fixed (shouldn't arbitrarily jump around)
                    yield break;
                }

                // The part after the root and its slash is appended to the local folder, so
                // "u1/render/Chair" maps to <localDataDir>/Chair.
                savePaths.Add(Path.Combine(localDataDir, syncUrl.folderPath.Substring(remoteLocalDataDir.Length + 1)));
            }
            
            // Iterate over local synced save dirs
            foreach (var dir in Directory.EnumerateDirectories(localDataDir))
            {
                // If directory doesn't contain any files from syncURLs, delete it
                if (!savePaths.Any(x => x.StartsWith(dir)))
                {
                    // The check is a plain string prefix: a folder is kept if any expected path
                    // starts with its full path. Otherwise it is deleted with all its contents.
                    Debug.LogFormat("Deleting unused cache directory \"{0}\"", dir);
                    Directory.Delete(dir, true);
                    continue;
                }
                
                // Iterate over per-save dirs ("", thumbnail)
                foreach (var perSaveDir in Directory.EnumerateDirectories(dir))
                {
                    // If the per-save directory isn't a currently synced RenderSave, delete it
                    if (!syncURLs.Any(x => perSaveDir.EndsWith(x.renderName)))
                    {
                        // Inside a kept folder, a subfolder survives only if its path ends with
                        // some entry's renderName.
                        Debug.LogFormat("Deleting unused cached rendersave \"{0}\"", perSaveDir);
                        Directory.Delete(perSaveDir, true);
                    }
                }
                
                // Yields one frame per top-level folder so large caches do not stall a single
                // frame.
                yield return null;
            }
        }

        /// <summary>
        /// Polls BackupAsync each frame. Success or failure is only logged and is not reported to
        /// the caller.
        /// </summary>
        public static IEnumerator Backup(string folderPath) {
            var task = BackupAsync(folderPath);

            while (!task.IsCompleted) {
                yield return null;
            }
        }
        
        /// <summary>
        /// Calls backupAndDelete for folderPath. An Unauthenticated FunctionsException causes one
        /// reauthentication and one retry. Other errors only log "Backup failed".
        /// </summary>
        private static async Task BackupAsync(string folderPath) {
            try
            {
                await BackupAndDelete(folderPath);
                Debug.Log("Backup succeeded");
            }
            catch (Exception e)
            {
                var firebaseFunctionsException = e as FunctionsException;
                if (firebaseFunctionsException is FunctionsException) 
                {
                    if ((firebaseFunctionsException as FunctionsException).ErrorCode == FunctionsErrorCode.Unauthenticated) 
                    {
                        Debug.Log("Firebase Unauthenticated");
                        Debug.Log("Attempting to reauthenticate...");

                        await AuthorizationService.Instance.WaitUntilReauthenticated();

                        await BackupAndDelete(folderPath);
                        return;
                    }
                    else 
                    {
                        Debug.Log("Backup failed");
                        return;
                    }
                }    
                else 
                {
                    Debug.Log("Backup failed");
                    return;

                }
            }
        }

        /// <summary>
        /// The payload always carries uid, page and pageSize, and adds render only for a non-empty
        /// renderDir. The defaults return everything as one page. CurrentUser must be set. The Task
        /// is returned unawaited, and callers wait on it themselves.
        /// </summary>
        public static Task<HttpsCallableResult> GetRenderSyncUrls(string renderDir = "", int page = 1, int pageSize = int.MaxValue) { 
            
            var data = new Dictionary<string, object>();
            data["uid"] = AuthorizationService.Instance.Auth.CurrentUser.UserId;
            data["page"] = page;
            data["pageSize"] = pageSize;
            
            if (!String.IsNullOrEmpty(renderDir)) {
                data["render"] = renderDir;
            }

            Debug.Log(renderDir);

            var function = AuthorizationService.Instance.Functions.GetHttpsCallable("getRenderSyncUrls");
            return function.CallAsync(data);
        }

        /// <summary>
        /// Looks up groups by the current user's email, so CurrentUser must be set.
        /// </summary>
        public static Task<HttpsCallableResult> GetRenderGroups() {
            var data = new Dictionary<string, object>();

            data["email"] = AuthorizationService.Instance.Auth.CurrentUser.Email; 

            var function = AuthorizationService.Instance.Functions.GetHttpsCallable("getGroupsForUser");
            return function.CallAsync(data);
        }

        /// <summary>
        /// Sends the user id, render folder and render name to exportRender and returns the call's
        /// Task without waiting on it.
        /// </summary>
        public static Task<HttpsCallableResult> ExportRender(string renderDir, string renderName) {
            
            var data = new Dictionary<string, object>();
            data["uid"] = AuthorizationService.Instance.Auth.CurrentUser.UserId;  
            data["renderDir"] = renderDir; 
            data["renderName"] = renderName; 

            var function = AuthorizationService.Instance.Functions.GetHttpsCallable("exportRender");
            return function.CallAsync(data);
        }

        /// <summary>
        /// The payload carries only the render key, with no user id.
        /// </summary>
        public static Task<HttpsCallableResult> BackupAndDelete(string renderDir) {
            var data = new Dictionary<string, object>();
            data["render"] = renderDir;

            var function = AuthorizationService.Instance.Functions.GetHttpsCallable("backupAndDelete");
            return function.CallAsync(data);
        }
    }
}
