/*
 * Fetches prosody scripts through callable cloud functions, caches each script.json and its audio
 * in a local session folder, and turns that folder into the loaded kit, flow and timeline clips;
 * it also uploads templates and WAV assets over HTTP and tracks whether the signed-in user may use
 * scripts. Remote loads share one path: a callable returns a storage directory, script.json there
 * is downloaded, each line's audio is fetched, and LoadLocalScriptDir builds the scene from the
 * cached folder. Sign-in events drive UpdateScriptsAccess, which sets HasScriptsAccess and raises
 * OnGivenScriptsAccess. Every line's audio path is checked with IsInsideFolder before it is
 * downloaded or copied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Aquifer;
using Aquifer.BelvoLio;
using Aquifer.Audio;
using Aquifer.Firebase;
using Aquifer.Flow;
using Firebase.Functions;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

public class ProsodyManager : Singleton<ProsodyManager>
{
    /// <summary>
    /// Root for the HTTP upload endpoints; both upload methods append a function path to it.
    /// </summary>
    private static readonly string baseApiUrl = "https://cloud-functions.example";

    /// <summary>
    /// Raised by UpdateScriptsAccess only when access turns from false to true, not on repeated
    /// true results.
    /// </summary>
    public Action OnGivenScriptsAccess;
    /// <summary>
    /// Starts false and is replaced by each completed access check; only UpdateScriptsAccess writes
    /// it.
    /// </summary>
    public bool HasScriptsAccess { get; private set; }

    public override void Awake()
    {
        // Base Awake runs first, before the auth handler below can start a coroutine on this
        // component.
        base.Awake();

        // Auth changes are tracked only when Auth is present; a null Auth is skipped.
        if (AuthorizationService.Instance.Auth != null)
        {
            AuthorizationService.Instance.Auth.StateChanged += OnAuthChanged;
            // Runs once now for a user already signed in; later sign-ins arrive via StateChanged.
            OnAuthChanged(null, null); // event params aren't used
        }
    }

    /// <summary>
    /// Removes the handler added in Awake so later auth changes don't reach a destroyed component;
    /// like Awake, it skips a null Auth.
    /// </summary>
    private void OnDestroy()
    {
        if (AuthorizationService.Instance.Auth != null)
        {
            AuthorizationService.Instance.Auth.StateChanged -= OnAuthChanged;
        }
    }

    /// <summary>
    /// Ignores signed-out states: with no current user nothing is requested and HasScriptsAccess
    /// keeps its last value.
    /// </summary>
    void OnAuthChanged(object sender, EventArgs e)
    {
        if (AuthorizationService.Instance.Auth.CurrentUser == null)
            return;
        // Every call with a signed-in user starts a fresh access check, so repeated auth events
        // issue repeated callable requests.
        SetUserEmail(AuthorizationService.Instance.Auth.CurrentUser.Email);
    }

    // Get the next queued script and load it into the Flow assets
    IEnumerator LoadNextQueuedScript()
    {
        Dictionary<string, object> data = new Dictionary<string, object>();

        // The result of this callable is read below as the remote script directory string.
        HttpsCallableReference getScriptCallable = AuthorizationService.Instance.Functions.GetHttpsCallable("getNextProsodyScript");
        Task<HttpsCallableResult> scriptResult = getScriptCallable.CallAsync(data);

        // Polls the Task once per frame instead of blocking, so the main thread keeps running
        // while the call is pending.
        while (!scriptResult.IsCompleted)
        {
            yield return null;
        }

        // A failed call only logs the message; nothing is downloaded or loaded.
        if (scriptResult.IsFaulted)
        {
            Debug.LogError(JsonConvert.SerializeObject(scriptResult.Exception.Message));
        }
        else
        {
            // Only the last segment of the remote directory names the local cache folder, e.g.
            // "scripts/u1/abc" maps to SessionDataPath/abc.
            string scriptDir = scriptResult.Result.Data as string;

            // Example local directory for mapping remote storage as a cache
            string localDir = Path.Combine(
                SessionDataUtility.SessionDataPath,
                new DirectoryInfo(scriptDir).Name);

            // An existing folder from an earlier load is reused as it is.
            if (!Directory.Exists(localDir))
            {
                Directory.CreateDirectory(localDir);
            }

            // Download the script json file ("script.json", not "remoteFilePath.txt").
            // We will parse the json file for the paths to the rest.
            yield return StartCoroutine(FbxFileUtils.UserStorage.DownloadFile(localDir, "script.json", scriptDir + "/script.json"));

            // script.json is read back from disk only after its download coroutine has finished;
            // its lines then give audio paths relative to the script directory.
            SerialScriptData script = JsonConvert.DeserializeObject<SerialScriptData>(File.ReadAllText(Path.Combine(localDir, "script.json")));
            foreach (ScriptLineData line in script.Lines)
            {
                // Lines without audio need no download; LoadLocalScriptDir later gives them a
                // placeholder clip.
                if (!string.IsNullOrEmpty(line.Audio))
                {
                    // A relative path such as "../x.wav" resolves outside localDir, so it is
                    // logged and skipped instead of being written outside the cache.
                    if (!IsInsideFolder(localDir, Path.Combine(localDir, line.Audio)))
                    {
                        Debug.LogError("Script audio path is outside the script folder: " + line.Audio);
                        continue;
                    }
                    // Downloads run one at a time, each waiting for the previous; the remote path
                    // joins scriptDir and the same relative path with '/'.
                    yield return StartCoroutine(FbxFileUtils.UserStorage.DownloadFile(localDir, line.Audio, scriptDir + "/" + line.Audio));
                }
            }

            // The cached folder is loaded into the scene only after every download has finished.
            yield return StartCoroutine(LoadLocalScriptDir(localDir));
        }
    }

    /// <summary>
    /// Starts the coroutine and returns at once, so callers get no completion signal.
    /// </summary>
    public void LoadRemoteScriptById(string id)
    {
        StartCoroutine(LoadRemoteScriptByIdImpl(id));
    }
    IEnumerator LoadRemoteScriptByIdImpl(string id)
    {
        Dictionary<string, object> data = new Dictionary<string, object>();
        data.Add("Id", id);
        data.Add("ShouldDequeue", false);

        // Marks loading as busy; the finally below ends it on every exit, including each yield
        // break and any exception thrown inside the try.
        LoadingPanel.WorkStarted(this);
        try
        {
            HttpsCallableReference getScriptCallable = AuthorizationService.Instance.Functions.GetHttpsCallable("getProsodyScriptById");
            Task<HttpsCallableResult> scriptResult = getScriptCallable.CallAsync(data);

            while (!scriptResult.IsCompleted)
            {
                yield return null;
            }

            if (scriptResult.IsFaulted)
            {
                Debug.LogError(JsonConvert.SerializeObject(scriptResult.Exception.Message));
            }
            else
            {
                // The response must be a map holding both scriptDir and status; otherwise the
                // coroutine ends quietly with no load.
                var response = scriptResult.Result.Data as Dictionary<object, object>;
                if (response == null || !response.ContainsKey("scriptDir") || !response.ContainsKey("status"))
                    yield break;
                string scriptDir = response["scriptDir"] as string;
                // status is only checked for null; its value does not steer the load.
                string status = response["status"] as string;

                if (scriptDir == null || status == null)
                    yield break;

                // scriptDir maps to a directory in the bucket for the user, which stores:
                // - a json file, containing relative paths to the wav files
                // - a set of wav files

                // Example local directory for mapping remote storage as a cache
                string localDir = Path.Combine(
                    SessionDataUtility.SessionDataPath,
                    new DirectoryInfo(scriptDir).Name);

                if (!Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }

                // Download the script json file ("script.json", not "remoteFilePath.txt").
                // We will parse the json file for the paths to the rest.
                yield return StartCoroutine(FbxFileUtils.UserStorage.GetPublicFile(Path.Combine(localDir, "script.json"), scriptDir + "/script.json"));

                // Parsed after the download completes, from the same local path GetPublicFile
                // wrote to.
                SerialScriptData script = JsonConvert.DeserializeObject<SerialScriptData>(File.ReadAllText(Path.Combine(localDir, "script.json")));
                foreach (ScriptLineData line in script.Lines)
                {
                    if (!string.IsNullOrEmpty(line.Audio))
                    {
                        string audioPath = Path.Combine(localDir, line.Audio);
                        // Same containment check as the queued path, done on the full local path
                        // the file will be written to.
                        if (!IsInsideFolder(localDir, audioPath))
                        {
                            Debug.LogError("Script audio path is outside the script folder: " + line.Audio);
                            continue;
                        }
                        // GetPublicFile takes the full local file path, whereas DownloadFile takes
                        // the folder and file name separately.
                        yield return StartCoroutine(FbxFileUtils.UserStorage.GetPublicFile(audioPath, scriptDir + "/" + line.Audio));
                    }
                }

                yield return StartCoroutine(LoadLocalScriptDir(localDir));
            }
        }
        finally
        {
            // Paired with WorkStarted above; LoadLocalScriptDir opens its own busy period inside
            // this one.
            LoadingPanel.WorkEnded(this);
        }
    }

    /// <summary>
    /// Builds the session from a cached folder: reads script.json, loads the named kit and flow,
    /// copies script.json and each WAV into the save folder, adds one clip or placeholder per line
    /// in file order, then opens the script.
    /// </summary>
    IEnumerator LoadLocalScriptDir(string directoryPath)
    {
        LoadingPanel.WorkStarted(this);
        try
        {
            // Parsed before any UI change, so a missing or invalid script.json throws before the
            // UI state is touched.
            SerialScriptData script = JsonConvert.DeserializeObject<SerialScriptData>(File.ReadAllText(Path.Combine(directoryPath, "script.json")));
            Singleton<DesktopManager>.Instance.SetUIStateOnLoad();
            // Waits for the kit and flow load to finish before names below are read from the
            // loaded kit and flow.
            yield return StartCoroutine(Singleton<AssetLoader>.Instance.LoadKitAndFlowAsync(script.FlowName, script.KitName, render: false));

            Singleton<AssetLoader>.Instance.LoadedKitname = AddressablesLoader.currentStudioKit.name;
            // Joins kit and flow names with an underscore, e.g. kit "KitA" and flow "Intro" give
            // "KitA_Intro".
            Singleton<AssetLoader>.Instance.LoadedFlowSaveName = Singleton<AssetLoader>.Instance.LoadedKitname + "_" + Singleton<AssetLoader>.Instance.LoadedFlowData.name;
            Singleton<AssetLoader>.Instance.LoadedKitRuntimeData = AddressablesLoader.currentStudioKit.runtimeData;
            Debug.Log("Setting Savename to : " + Singleton<AssetLoader>.Instance.LoadedFlowSaveName);
            Singleton<DesktopManager>.Instance.GotoTimelineInterface();
            // Resets the wizard without cleaning up tracks, before the clips below are added.
            Singleton<SceneWizard>.Instance.Reset(cleanupTracks: false);

            // Copy the contents of the source directory to the target directory
            string savePath = Aquifer.DataSerialization.Paths.GetSaveFolderPath();
            if (!Directory.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }

            // Overwrites any script.json already in the save folder.
            File.Copy(Path.Combine(directoryPath, "script.json"), Path.Combine(savePath, "script.json"), true);

            // Each clip load is awaited, so clips are added in the same order as Lines.
            foreach (ScriptLineData line in script.Lines)
            {
                // Each tag becomes a WordTiming with the same time and the tag text as keyword; a
                // line with null Tags gets an empty list.
                var tags = new List<WordTiming>();
                if (line.Tags != null)
                {
                    foreach (TagData tag in line.Tags)
                    {
                        WordTiming wordTiming = new WordTiming { time = tag.Time, keyword = tag.Tag.ToString() };
                        tags.Add(wordTiming);
                    }
                }

                ProsodyPreSequence preSequence = null;
                // An empty name means no pre-sequence; an unmatched name also leaves it null, and
                // with several exact, case-sensitive matches the first in the flow's list wins.
                if (!string.IsNullOrEmpty(line.PreSequence))
                {
                    IEnumerable<ProsodyPreSequence> preSequences = Singleton<AssetLoader>.Instance.LoadedFlowData.PreSequences.Where(x => string.Equals(x.Name, line.PreSequence));
                    if (preSequences.Any())
                    {
                        preSequence = preSequences.First();
                    }
                }

                ProsodyPostSequence postSequence = null;
                // Same rules as the pre-sequence: exact name match, first hit, else null.
                if (!string.IsNullOrEmpty(line.PostSequence))
                {
                    IEnumerable<ProsodyPostSequence> postSequences = Singleton<AssetLoader>.Instance.LoadedFlowData.PostSequences.Where(x => string.Equals(x.Name, line.PostSequence));
                    if (postSequences.Any())
                    {
                        postSequence = postSequences.First();
                    }
                }

                // A line with no audio still gets a placeholder carrying its name and display
                // text.
                if (string.IsNullOrEmpty(line.Audio))
                {
                    Singleton<SceneWizard>.Instance.AddEmptyAudioClipPlaceholder(preSequence, postSequence, line.Name, line.Text);
                }
                else
                {
                    // Copy the contents of the source directory to the target directory
                    string wavPath = Path.Combine(savePath, line.Audio);
                    // The extension is added only when ".wav" appears nowhere in the path, e.g.
                    // "line1" becomes save/line1.wav while the source stays directory/line1;
                    // "a.WAV" becomes "a.WAV.wav".
                    if (!wavPath.Contains(".wav"))
                    {
                        wavPath = wavPath + ".wav";
                    }
                    string sourceWavPath = Path.Combine(directoryPath, line.Audio);
                    // Both source and destination must stay within their folders; a line failing
                    // either check is logged and skipped, adding no clip for it.
                    if (!IsInsideFolder(directoryPath, sourceWavPath) || !IsInsideFolder(savePath, wavPath))
                    {
                        Debug.LogError("Script audio path is outside the script folder: " + line.Audio);
                        continue;
                    }
                    // Overwrites a same-named WAV in the save folder; the clip is then loaded from
                    // that copy, not from the cache.
                    File.Copy(sourceWavPath, wavPath, true);
                    yield return StartCoroutine(Singleton<SceneWizard>.Instance.LoadAudioClip(wavPath, tags, preSequence, postSequence, lineName: line.Name, lineDisplayText: line.Text));
                }
            }

            // Title joins character and script name with ": ", e.g. "Narrator: Intro".
            yield return StartCoroutine(Singleton<SceneWizard>.Instance.OpenScript(script.Character + ": " + script.Name));
        }
        finally
        {
            LoadingPanel.WorkEnded(this);
        }
    }

    /// <summary>
    /// One script line from script.json; Audio is relative to the script folder and may be empty.
    /// </summary>
    public class ScriptLineData
    {
        public string Text;
        public string Audio; // Path to WAV File
        public bool Unresolved;
        public bool ShouldTrackAsset;
        public string Name;
        public string PreSequence;
        public string PostSequence;
        /// <summary>
        /// Left null when the JSON has no tags; LoadLocalScriptDir then uses an empty list.
        /// </summary>
        public TagData[] Tags;
    }
    /// <summary>
    /// A keyword and its time, copied into a WordTiming for the line's clip.
    /// </summary>
    public class TagData
    {
        public string Tag;
        public float Time;
    }
    public class PromptsData
    {
        public string Character;
        public string Occasion;
    }
    /// <summary>
    /// Root of script.json; Newtonsoft maps JSON properties to these fields, falling back to a
    /// case-insensitive match.
    /// </summary>
    public class SerialScriptData
    {
        public string Name;
        public string Character;
        public string FlowName;
        public string KitName;
        public int OrderId;
        public ScriptLineData[] Lines;
        public PromptsData Prompts;
    }

    public class TemplateLineData
    {
        public string Type; // "text", "asset"
        public string TTS;
        public string Name;
        public string[] Tags;
    }
    /// <summary>
    /// UploadTemplate reads only Name and KitName from this shape and sends the raw template string
    /// whole.
    /// </summary>
    public class SerialTemplateData
    {
        public string Name;
        public string Character;
        public string ResembleVoiceUUID;
        public string ResembleProjectUUID;
        public string KitName;
        public string FlowName;
        public TemplateLineData[] Lines;
        public PromptsData Prompts;
    }

    /// <summary>
    /// Reads the whole file as text and uploads it unchanged.
    /// </summary>
    public void UploadTemplateFromFile(string templatePath)
    {
        string template = File.ReadAllText(templatePath);
        UploadTemplate(template);
    }

    public void UploadTemplate(string templateString)
    {
        // Parsed only to pull out the name and kit; the original string, not a reserialized copy,
        // is what gets sent.
        SerialTemplateData template = JsonConvert.DeserializeObject<SerialTemplateData>(templateString);
        // studioKit keeps what follows the first underscore, e.g. "u123_Kit_A" gives "Kit_A"; with
        // no underscore IndexOf is -1, so Substring(0) keeps the whole name.
        Dictionary<string, string> data = new Dictionary<string, string>
        {
            { "templateName", template.Name },
            { "studioKit", template.KitName.Substring(template.KitName.IndexOf('_') + 1) }, // strips out uid prefix which identifies owner
            { "template", templateString }
        };

        // The template, already JSON, is nested as a string value inside this JSON body.
        string requestBody = JsonConvert.SerializeObject(data);
        // Post with an empty body only creates the request; the raw upload handler set next
        // supplies the UTF-8 JSON bytes and content type.
        UnityWebRequest request = UnityWebRequest.Post(baseApiUrl + "/addProsodyTemplate", "");
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(requestBody));
        request.uploadHandler.contentType = "application/json";
        // The method returns before the request completes; only the completion callback sees the
        // result.
        UnityWebRequestAsyncOperation asyncOperation = request.SendWebRequest();
        asyncOperation.completed += (op) =>
        {
            // Logs status code and body for any outcome; nothing is retried or returned to
            // callers.
            Debug.Log("Upload prosody template response: (" + asyncOperation.webRequest.responseCode + ") " + asyncOperation.webRequest.downloadHandler.text);
        };
    }
    public void UploadStudioKitProsodyAssetFromFile(string name, string studioKitName, string[] assetTags, string wavPath)
    {
        byte[] bytes = File.ReadAllBytes(wavPath);
        UploadStudioKitProsodyAsset(name, studioKitName, assetTags, bytes);
    }

    public void UploadStudioKitProsodyAsset(string name, string studioKitName, string[] assetTags, byte[] bytes)
    {
        // The WAV bytes travel as a Base64 string inside the JSON, about four thirds the file's
        // size.
        Dictionary<string, object> data = new Dictionary<string, object>
        {
            { "assetName", name },
            { "studioKit", studioKitName },
            { "assetTags", assetTags },
            { "wavFile", System.Convert.ToBase64String(bytes) }
        };

        string requestBody = JsonConvert.SerializeObject(data);
        UnityWebRequest request = UnityWebRequest.Post(baseApiUrl + "/addProsodyStudioKitAsset", "");
        request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(requestBody));
        request.uploadHandler.contentType = "application/json";
        UnityWebRequestAsyncOperation asyncOperation = request.SendWebRequest();
        asyncOperation.completed += (op) =>
        {
            Debug.Log("Upload studio kit prosody asset response: (" + asyncOperation.webRequest.responseCode + ") " + asyncOperation.webRequest.downloadHandler.text);
        };
    }



    /// <summary>
    /// Each sign-in email starts its own access-check coroutine.
    /// </summary>
    private void SetUserEmail(string email)
    {
        StartCoroutine(UpdateScriptsAccess(email));
    }

    /// <summary>
    /// Makes both paths absolute before comparing, so ".." segments are resolved: folder "/data/s1"
    /// with "/data/s1/a.wav" passes, "/data/s1/../x.wav" becomes "/data/x.wav" and fails.
    /// </summary>
    private static bool IsInsideFolder(string folder, string path)
    {
        // A trailing separator is forced so "/data/s10/a.wav" doesn't pass for folder "/data/s1";
        // an empty folder means the current directory.
        string folderPath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        // Ordinal comparison, so a case difference counts as outside; the folder itself, lacking
        // the trailing separator, also counts as outside.
        return fullPath.StartsWith(folderPath, StringComparison.Ordinal);
    }

    private IEnumerator UpdateScriptsAccess(string email)
    {
        Dictionary<string, object> data = new Dictionary<string, object>();
        data.Add("email", email);

        HttpsCallableReference getScriptCallable = AuthorizationService.Instance.Functions.GetHttpsCallable("getProsodyScriptClientAccess");
        Task<HttpsCallableResult> scriptResult = getScriptCallable.CallAsync(data);

        while (!scriptResult.IsCompleted)
        {
            yield return null;
        }

        // The callable's result is unboxed directly as a bool.
        bool scriptsAccess = (bool)scriptResult.Result.Data;

        // Fires only on a false-to-true change: two true results raise it once, and a
        // true-to-false change raises nothing.
        if (HasScriptsAccess == false && scriptsAccess == true)
        {
            OnGivenScriptsAccess();
        }

        // Set after the event, so OnGivenScriptsAccess handlers still see HasScriptsAccess as
        // false.
        HasScriptsAccess = scriptsAccess;
    }

}
