/*
 * Runs voice conversion jobs against a remote speech synthesis API and lists the voices it offers.
 * Text-to-speech jobs post a message directly, while speech-to-speech jobs first upload a local
 * recording to the user's cloud storage, fetch a public download URL for it and send that URL
 * wrapped in a convert tag. GenerateTextToSpeech and GenerateSpeechToSpeech only queue jobs in
 * currentJobs. Update then advances each job one state per frame by polling StepCompleted flags
 * set by storage coroutines and the pending web request. A finished job has its base64 audio
 * written as a WAV file in the temporary cache, and its callback gets that path, or null on error.
 * Voice listing is separate: GetVoices sends a static GET and hands the result to every callback
 * registered since the last response.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Networking;
using Newtonsoft.Json;
using UnityEngine;
using System.Linq;
using System.IO;
using FbxFileUtils;
using UnityEngine.Events;
using System.Text;
using Aquifer.BelvoLio.Studio;
using Aquifer.Firebase;

namespace Aquifer.Audio
{
    /// <summary>
    /// Jobs move forward only while this singleton's Update runs, so an inactive or destroyed
    /// instance stalls every queued job.
    /// </summary>
    public class ResembleAIClient : Singleton<ResembleAIClient>
    {
        /// <summary>
        /// Overall budget in seconds for one attempt, counted down in every state, unlike the
        /// per-request timeout, which only counts while a request is pending; both are restored on
        /// each retry.
        /// </summary>
        const float FailsafeTimeoutDuration = 300;

        /// <summary>
        /// Read by GetEmphaisisAnimTimes for grapheme timestamps.
        /// </summary>
        private CreateClipResponse lastClipResponse = null;

        public string lastClipText = "";

        /// <summary>
        /// Only GetVoices and CreateClip have entries in apiUrls, so looking up any other value
        /// throws KeyNotFoundException.
        /// </summary>
        private enum APIRequestType { None, GetVoices, GetClip, CreateClip }

        /// <summary>
        /// Sent as the x-access-token header for synthesis and inside the Authorization header for
        /// voice listing.
        /// </summary>
        private static string TEMPCLIENTTOKEN = "YOUR_RESEMBLE_API_TOKEN";
        private static string baseUrl = "https://app.resemble.ai/api/v2";
        private static string directSynthUrl = "https://p.cluster.resemble.ai/synthesize";
        private static string apiProjectUuid = "YOUR_RESEMBLE_PROJECT_UUID";

        /// <summary>
        /// Static initializers run in textual order, so baseUrl and directSynthUrl must stay
        /// declared above this dictionary or their values would still be null when it is built.
        /// </summary>
        private static readonly Dictionary<APIRequestType, string> apiUrls =
            new Dictionary<APIRequestType, string>()
            {
                {APIRequestType.GetVoices, baseUrl + "/voices?page=1&page_size=500"},
                {APIRequestType.CreateClip,  directSynthUrl}
            };

        /// <summary>
        /// Deserialized from the voice listing JSON, so field names must match the response keys
        /// exactly.
        /// </summary>
        public class ResembleVoice
        {
            public string uuid;
            public string name;
            public string status;
            public string default_language;
            public string[] supported_languages;
            public DateTime created_at;
            public DateTime updated_at;

            public bool IsInvalid() => string.IsNullOrEmpty(uuid);
            /// <summary>
            /// Ordinal comparison, so uuids differing only in letter case do not match.
            /// </summary>
            public bool MatchesUuid(string otherUuid) => string.Equals(uuid, otherUuid, StringComparison.Ordinal);

            /// <summary>
            /// Each read builds a new instance with a null uuid, so test it with IsInvalid rather
            /// than by reference.
            /// </summary>
            public static ResembleVoice InvalidVoice => new ResembleVoice()
            {
                uuid = null,
                name = "Natural",
                status = null,
                default_language = null,
                supported_languages = null,
                created_at = DateTime.UtcNow,
                updated_at = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Only items is read; the request asks for page 1 with a page size of 500, so later pages
        /// are never fetched.
        /// </summary>
        private class GetVoiceResponse
        {
            public bool success;

            public int page;

            public int num_pages;

            public int page_size;

            public List<ResembleVoice> items;
        }

        private class ResembleClip
        {
            public string uuid;
            public string title;
            public string body;
            public string voice_uuid;
            public bool is_public;
            public bool is_archived;
            public string audio_src;
            public string raw_audio;
            public DateTime created_at;
            public DateTime updated_at;
        }

        /// <summary>
        /// The grapheme arrays run in parallel: graph_times[i] holds the times for graph_chars[i],
        /// and its first element is used as the start time.
        /// </summary>
        private class ResemblePhonemeTimestamps
        {
            public string[] graph_chars;

            public float[][] graph_times;

            public string[] phon_chars;

            public float[][] phon_times;
        }

        /// <summary>
        /// Update treats a response as failed when it is null, success is false or audio_content is
        /// empty; otherwise audio_content is decoded from base64 into the WAV file.
        /// </summary>
        private class CreateClipResponse
        {
            public bool success;
            public string[] issues;
            public string audio_content;
            public float duration;
            public float synth_duration;
            public string output_format;
            public ResemblePhonemeTimestamps phoneme_timestamps;
        }

        /// <summary>
        /// Mutable job record shared by Update and the storage coroutine callbacks below; Update is
        /// the only code that changes Status.
        /// </summary>
        public class ResembleAIJob
        {
            /// <summary>
            /// Text-to-speech goes Created, JobSent, Completed; speech-to-speech goes Created,
            /// UploadingSource, GettingPublicUrl, JobSent, CleaningUp, Completed; any state can
            /// switch to Error on a timeout or a bad response.
            /// </summary>
            public enum JobStatus { Created, UploadingSource, GettingPublicUrl, JobSent, CleaningUp, Completed, Error }
            public enum JobType { SpeechToSpeech, TextToSpeech }

            /// <summary>
            /// Used with RemainingTime to compute the progress fraction while a request is pending.
            /// </summary>
            public float TotalTimeoutDuration;
            /// <summary>
            /// Counts down only in JobSent.
            /// </summary>
            public float RemainingTime;
            public float RemainingFailsafeTime;
            /// <summary>
            /// Stored as a float although it is set from an int; each timeout takes one away and
            /// restarts the job.
            /// </summary>
            public float RemainingRetryCount;
            public JobStatus Status;
            public JobType ConversionType;
            /// <summary>
            /// Set by the callbacks below when a coroutine step finishes, and cleared by Update
            /// before it starts the next step.
            /// </summary>
            public bool StepCompleted;
            public Coroutine CurrentRoutine;
            public ResembleVoice VoiceToUse;
            /// <summary>
            /// Sent without waiting; Update polls isDone each frame in JobSent.
            /// </summary>
            public UnityWebRequest CurrentRequest;
            public string ErrorMessage;

            //TTS Inputs
            public string TTSMessage;

            //Speech 2Speech Inputs
            public string LocalSourcePath;
            public string CloudSourcePath;
            public string CloudSourceFileName;
            public string PublicSourceDownloadUrl;

            //Results
            public string ResultPath;

            /// <summary>
            /// Receives the saved WAV path on success and null on error.
            /// </summary>
            public Action<string> Callback;
            /// <summary>
            /// Key for BackgroundTaskUtility progress records; it includes the local time so that
            /// jobs with the same input get different names.
            /// </summary>
            public string BgTaskName;

            public ResembleAIJob()
            {
                Status = JobStatus.Created;
            }

            /// <summary>
            /// The flag is ignored, so a reported upload result of either kind moves the job on to
            /// fetching the download URL.
            /// </summary>
            public void SourceUploaded(bool wasUploaded)
            {
                StepCompleted = true;
            }

            /// <summary>
            /// Stores the escaped absolute form of the URL, which GettingPublicUrl embeds in the
            /// request body.
            /// </summary>
            public void PublicDownloadCreated(Uri downloadUrl)
            {
                PublicSourceDownloadUrl = downloadUrl.AbsoluteUri;
                StepCompleted = true;
            }

            /// <summary>
            /// The deletion result is ignored; any callback moves CleaningUp to Completed.
            /// </summary>
            public void TempFileDeleted(bool arg0)
            {
                StepCompleted = true;
            }
        }

        /// <summary>
        /// Collects callbacks from every GetVoices call made while a request is in flight, so one
        /// response serves them all; it is cleared after firing so each callback runs once.
        /// </summary>
        private static event Action<List<ResembleVoice>> getVoiceCallbacks;


        private void Update()
        {
            // Indexing by hand lets terminal states remove the current job and step i back so the
            // next job is not skipped.
            for (int i = 0; i < currentJobs.Count; ++i)
            {
                ResembleAIJob currentJob = currentJobs[i];
                currentJob.RemainingFailsafeTime -= Time.deltaTime;

                //Check if timed out and / or retry requested
                if (currentJob.RemainingTime <= 0f || currentJob.RemainingFailsafeTime <= 0f)
                {
                    // With retries left, the job goes back to Created and restarts from the
                    // beginning, which for speech-to-speech means uploading the source again; e.g.
                    // timeout 60 and retryCount 1 allow two attempts of up to 60 seconds of
                    // request time each.
                    if (currentJob.RemainingRetryCount > 0)
                    {
                        currentJob.Status = ResembleAIJob.JobStatus.Created;
                        currentJob.RemainingTime = currentJob.TotalTimeoutDuration;
                        currentJob.RemainingFailsafeTime = FailsafeTimeoutDuration;
                        currentJob.RemainingRetryCount--;
                        Debug.LogWarning("Timed out, retrying resemble request");
                    }
                    else
                    {
                        // The switch below handles Error in this same frame, so the callback
                        // receives null at once.
                        currentJob.Status = ResembleAIJob.JobStatus.Error;
                        currentJob.ErrorMessage = "Request timed out";
                    }
                }


                switch (currentJob.Status)
                {
                    case ResembleAIJob.JobStatus.Created:
                        BelvoLio.Studio.BackgroundTaskUtility.RecordTaskProgress(currentJob.BgTaskName, 0f);
                        switch (currentJob.ConversionType)
                        {
                            case ResembleAIJob.JobType.SpeechToSpeech:
                                // The upload coroutine calls SourceUploaded when it finishes, and
                                // that sets StepCompleted for the next state.
                                currentJob.CurrentRoutine = StartCoroutine(UserStorage.UploadFile(currentJob.LocalSourcePath, currentJob.CloudSourcePath, currentJob.CloudSourceFileName, currentJob.SourceUploaded));
                                currentJob.Status = ResembleAIJob.JobStatus.UploadingSource;
                                break;

                            case ResembleAIJob.JobType.TextToSpeech:
                                // No coroutine step comes first, so the request is built and sent
                                // right away in this frame.
                                currentJob.StepCompleted = false;
                                currentJob.CurrentRoutine = null;

                                // The title is a random number plus UTC time so clip titles do not
                                // collide; raw set to true asks for the audio inline as base64,
                                // which JobSent relies on.
                                Dictionary<string, object> ttsFormData = new Dictionary<string, object>()
                                {

                                    {"title", string.Format("{0} {1}", UnityEngine.Random.Range(0, int.MaxValue), DateTime.UtcNow)},
                                    {"data", currentJob.TTSMessage},
                                    {"is_archived", true},
                                    {"voice_uuid", currentJob.VoiceToUse.uuid},
                                    {"project_uuid", apiProjectUuid},
                                    {"precision", "PCM_16" },
                                    {"sample_rate", 44100},
                                    {"output_format", "wav" },
                                    {"raw", true}
                                };

                                string ttsJson = JsonConvert.SerializeObject(ttsFormData);

                                // An empty string body is passed, then the upload handler is
                                // replaced so that the body is raw JSON instead of form-encoded
                                // data.
                                currentJob.CurrentRequest = UnityWebRequest.Post(apiUrls[APIRequestType.CreateClip], "");
                                currentJob.CurrentRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(ttsJson));
                                currentJob.CurrentRequest.uploadHandler.contentType = "application/json";
                                currentJob.CurrentRequest.SetRequestHeader("x-access-token", TEMPCLIENTTOKEN);
                                currentJob.CurrentRequest.SendWebRequest();

                                currentJob.Status = ResembleAIJob.JobStatus.JobSent;
                                break;
                        }

                        break;
                    case ResembleAIJob.JobStatus.UploadingSource:
                        BelvoLio.Studio.BackgroundTaskUtility.RecordTaskProgress(currentJob.BgTaskName, 0.2f);
                        if (currentJob.StepCompleted)
                        {
                            currentJob.StepCompleted = false;

                            // PublicDownloadCreated stores the URL and sets StepCompleted, which
                            // this state's next check picks up.
                            currentJob.CurrentRoutine = StartCoroutine(UserStorage.GetFileDownloadUrl(currentJob.LocalSourcePath, currentJob.CloudSourcePath, currentJob.CloudSourceFileName, currentJob.PublicDownloadCreated));

                            currentJob.Status = ResembleAIJob.JobStatus.GettingPublicUrl;
                        }
                        break;
                    case ResembleAIJob.JobStatus.GettingPublicUrl:
                        BelvoLio.Studio.BackgroundTaskUtility.RecordTaskProgress(currentJob.BgTaskName, 0.4f);
                        if (currentJob.StepCompleted)
                        {

                            currentJob.StepCompleted = false;
                            currentJob.CurrentRoutine = null;

                            // The source audio is referenced by URL inside markup, so ampersands
                            // are escaped; e.g. "?a=1&b=2" becomes "?a=1&amp;b=2".
                            Dictionary<string, object> sstsFormData = new Dictionary<string, object>()
                            {

                                {"title", string.Format("{0} {1}", UnityEngine.Random.Range(0, int.MaxValue), DateTime.UtcNow)},
                                {"data", $"<resemble:convert src=\"{currentJob.PublicSourceDownloadUrl.Replace("&", "&amp;")}\"></resemble:convert>"},
                                {"is_archived", true},
                                {"voice_uuid", currentJob.VoiceToUse.uuid},
                                {"project_uuid", apiProjectUuid},
                                {"precision", "PCM_16" },
                                {"sample_rate", 44100},
                                {"output_format", "wav" },
                                {"raw", true}
                            };

                            string sstsJson = JsonConvert.SerializeObject(sstsFormData);

                            currentJob.CurrentRequest = UnityWebRequest.Post(apiUrls[APIRequestType.CreateClip], "");
                            currentJob.CurrentRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(sstsJson));
                            currentJob.CurrentRequest.uploadHandler.contentType = "application/json";
                            currentJob.CurrentRequest.SetRequestHeader("x-access-token", TEMPCLIENTTOKEN);
                            currentJob.CurrentRequest.SendWebRequest();

                            currentJob.Status = ResembleAIJob.JobStatus.JobSent;
                        }
                        break;
                    case ResembleAIJob.JobStatus.JobSent:
                        // Maps the elapsed part of the timeout onto 0.4 to 0.6; e.g. timeout 60
                        // with RemainingTime 30 gives a fraction of 0.5 and progress 0.5.
                        BelvoLio.Studio.BackgroundTaskUtility.RecordTaskProgress(currentJob.BgTaskName, Mathf.Lerp(0.4f, 0.6f, (currentJob.TotalTimeoutDuration - currentJob.RemainingTime) / currentJob.TotalTimeoutDuration));
                        currentJob.RemainingTime -= Time.deltaTime;
                        if (currentJob.CurrentRequest.isDone)
                        {
                            // On failure the raw response body becomes the error message logged in
                            // the Error state.
                            CreateClipResponse clipResponse = JsonConvert.DeserializeObject<CreateClipResponse>(currentJob.CurrentRequest.downloadHandler.text);
                            if (clipResponse == null || !clipResponse.success || string.IsNullOrEmpty(clipResponse.audio_content))
                            {
                                currentJob.Status = ResembleAIJob.JobStatus.Error;
                                currentJob.ErrorMessage = currentJob.CurrentRequest.downloadHandler.text;
                                break;
                            }


                            string savePath = null;

                            switch (currentJob.ConversionType)
                            {
                                case ResembleAIJob.JobType.SpeechToSpeech:
                                    // Named from the voice uuid and source file name, so
                                    // converting the same file with the same voice again
                                    // overwrites the earlier result.
                                    savePath = Application.temporaryCachePath + "/" + currentJob.VoiceToUse.uuid + "-" + currentJob.CloudSourceFileName;
                                    break;
                                case ResembleAIJob.JobType.TextToSpeech:
                                    // A random number in the name keeps separate text-to-speech
                                    // results from overwriting each other.
                                    savePath = Application.temporaryCachePath + "/TTS_" + currentJob.VoiceToUse.uuid + "-" + UnityEngine.Random.Range(0, int.MaxValue) + ".wav";
                                    break;
                            }

                            File.WriteAllBytes(savePath, Convert.FromBase64String(clipResponse.audio_content));

                            currentJob.ResultPath = savePath;

                            switch (currentJob.ConversionType)
                            {
                                case ResembleAIJob.JobType.SpeechToSpeech:
                                    currentJob.Status = ResembleAIJob.JobStatus.CleaningUp;
                                    // Removes the uploaded source from the user's temp folder;
                                    // TempFileDeleted then lets CleaningUp finish.
                                    currentJob.CurrentRoutine = StartCoroutine(UserStorage.DeleteFile(currentJob.CloudSourcePath, currentJob.CloudSourceFileName, currentJob.TempFileDeleted));
                                    break;
                                case ResembleAIJob.JobType.TextToSpeech:
                                    currentJob.Status = ResembleAIJob.JobStatus.Completed;
                                    break;
                            }
                        }
                        break;

                    case ResembleAIJob.JobStatus.CleaningUp:
                        BelvoLio.Studio.BackgroundTaskUtility.RecordTaskProgress(currentJob.BgTaskName, 0.8f);
                        if (currentJob.StepCompleted)
                        {
                            currentJob.Status = ResembleAIJob.JobStatus.Completed;
                        }
                        break;

                    case ResembleAIJob.JobStatus.Completed:
                        // Marks the background task done before the callback, and the job is
                        // dropped from the queue in the same frame.
                        BelvoLio.Studio.BackgroundTaskUtility.RecordTaskCompletion(currentJob.BgTaskName);
                        currentJob.Callback?.Invoke(currentJob.ResultPath);
                        currentJobs.RemoveAt(i);
                        i--;
                        break;

                    case ResembleAIJob.JobStatus.Error:
                        currentJob.Callback?.Invoke(null);
                        // Errors are also reported to the UI controller, not only to the job's
                        // callback.
                        Singleton<ResembleUIController>.Instance.TasksError();
                        Debug.LogError(currentJob.ErrorMessage);
                        currentJobs.RemoveAt(i);
                        i--;
                        break;
                }
            }
        }

        /// <summary>
        /// Each external call resets the retry counter and adds its callback; internal retries pass
        /// null so neither the callback list nor the count is touched.
        /// </summary>
        public static void GetVoices(Action<List<ResembleVoice>> callback)
        {
            if(callback != null)
            {
                getVoiceRetryCount = 0;
                getVoiceCallbacks += callback;
            }
            UnityWebRequest getVoicesRequest = UnityWebRequest.Get(apiUrls[APIRequestType.GetVoices]);

            // Voice listing authenticates through an Authorization header in token format, unlike
            // the x-access-token header used for synthesis.
            getVoicesRequest.SetRequestHeader("Authorization", "Token token=" + TEMPCLIENTTOKEN);
            getVoicesRequest.SendWebRequest().completed += (op) => ResHandlerGetVoices(getVoicesRequest);
        }
        /// <summary>
        /// With 3, a failing listing is tried up to four times before the callbacks receive null.
        /// </summary>
        const int getVoiceMaxRetries = 3;
        static int getVoiceRetryCount = 0;
        private static void ResHandlerGetVoices(UnityWebRequest req)
        {
            if(req.result != UnityWebRequest.Result.Success)
            {
                if(getVoiceRetryCount >= getVoiceMaxRetries)
                {
                    Debug.LogError("Could not get resemble voices from the API after " + getVoiceMaxRetries.ToString() + " Retries");
                    getVoiceCallbacks?.Invoke(null);
                    getVoiceCallbacks = null;
                }
                else
                {
                    getVoiceRetryCount++;
                    GetVoices(null);
                }
                return;
            }

            // Success path: every pending callback gets the deserialized items list and the event
            // is then cleared.
            GetVoiceResponse getVoicesResponse = JsonConvert.DeserializeObject<GetVoiceResponse>(req.downloadHandler.text);
            getVoiceCallbacks?.Invoke(getVoicesResponse.items);
            getVoiceCallbacks = null;
        }

        /// <summary>
        /// Only queues the job; it requires a signed-in user, since the cloud temp folder is built
        /// from the current user id.
        /// </summary>
        public void GenerateSpeechToSpeech(ResembleVoice voiceToUse, string sourcePath, float timeout = 60f, int retryCount = 1, Action<string> callback = null)
        {
            ResembleAIJob newJob = new ResembleAIJob
            {
                ConversionType = ResembleAIJob.JobType.SpeechToSpeech,

                TotalTimeoutDuration = timeout,
                RemainingTime = timeout,
                RemainingFailsafeTime = FailsafeTimeoutDuration,
                RemainingRetryCount = retryCount,

                VoiceToUse = voiceToUse,

                LocalSourcePath = sourcePath,
                CloudSourcePath = Path.Combine("users", AuthorizationService.Instance.Auth.CurrentUser.UserId, "temp").Replace("\\", "/"),
                CloudSourceFileName = Path.GetFileName(sourcePath),

                Callback = callback
            };
            newJob.BgTaskName = $"Resemble Convert ({DateTime.Now.ToString()} [{Path.Combine(newJob.CloudSourcePath, newJob.CloudSourceFileName)}])";

            // Work begins on the next Update, in the Created state.
            currentJobs.Add(newJob);
        }

        /// <summary>
        /// Only queues the job; Update sends the request on its next frame.
        /// </summary>
        public void GenerateTextToSpeech(ResembleVoice voiceToUse, string ttsMessage, float timeout = 60, int retryCount = 1, Action<string> callback = null)
        {
            ResembleAIJob newJob = new ResembleAIJob
            {
                ConversionType = ResembleAIJob.JobType.TextToSpeech,

                TotalTimeoutDuration = timeout,
                RemainingTime = timeout,
                RemainingFailsafeTime = FailsafeTimeoutDuration,
                RemainingRetryCount = retryCount,

                VoiceToUse = voiceToUse,

                TTSMessage = ttsMessage,

                Callback = callback,
                BgTaskName = $"Resemble Convert ({DateTime.Now.ToString()} [TTS\"{ttsMessage}\"])"
            };

            currentJobs.Add(newJob);
        }

        /// <summary>
        /// Returns null for a null or empty keyword list; otherwise one timing for every occurrence
        /// of every keyword in the last clip's graphemes.
        /// </summary>
        WordTiming[] GetEmphaisisAnimTimes(List<string> keywords)
        {
            if (keywords == null || keywords.Count == 0)
            {
                Debug.Log("Keywords parameter is empty, no reason to search through resemble graphemes.");
                return null;
            }
            Debug.Log($"Processing Graphemes and Phonemes for emphasis animations...");
            List<WordTiming> timings = new List<WordTiming>();
            foreach (string keyword in keywords)
            {
                Debug.Log($"processing graphemes for keyword {keyword}");
                var graphChars = lastClipResponse.phoneme_timestamps.graph_chars;
                var graphTimes = lastClipResponse.phoneme_timestamps.graph_times;
                // Slides a window of keyword.Length entries over graph_chars, joins them and
                // compares without regard to case; e.g. "hi" against ["o","h","i"] matches at
                // index 1, so its time is graph_times[1][0].
                var keywordGraphemeIndexes = Enumerable.Range(0, graphChars.Length - keyword.Length + 1)
                    .Where(i => string.Join("", graphChars.Skip(i).Take(keyword.Length)).Equals(keyword, StringComparison.OrdinalIgnoreCase));
                keywordGraphemeIndexes.FirstOrDefault();

                foreach (var keywordGraphemeIndex in keywordGraphemeIndexes)
                {
                    float[] graphTime = graphTimes[keywordGraphemeIndex];
                    WordTiming newTiming = new WordTiming
                    {
                        keyword = keyword,
                        time = graphTime[0]
                    };
                    timings.Add(newTiming);
                    Debug.LogFormat("Word Timing Generated; keyword: {0}, time: {1} ", newTiming.keyword, newTiming.time);
                }
            }
            Debug.Log("Done processing graphemes!");

            return timings.ToArray();
        }

        //UI - Compatability
        List<ResembleAIJob> currentJobs = new List<ResembleAIJob>();
        /// <summary>
        /// Returns the live list as a read-only view, so it reflects jobs added or removed
        /// afterwards.
        /// </summary>
        public IReadOnlyList<ResembleAIJob> GetCurrentRunningJobs()
        {
            return currentJobs;
        }

        /// <summary>
        /// Dropped jobs never reach Completed or Error, so their callbacks are not invoked and
        /// their background tasks are not marked complete.
        /// </summary>
        public void CancelAllJobs()
        {
            currentJobs.Clear();
        }
    }
}
