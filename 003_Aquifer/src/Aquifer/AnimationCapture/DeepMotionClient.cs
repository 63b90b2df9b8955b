/*
 * Drives a one-request-at-a-time state machine against a remote motion-capture web API, and Update
 * advances it once per frame. Authenticate starts a chain that caches the account's character
 * models. ProcessVideo queues a video job, and Update turns the front job into a chain of
 * requests: get an upload URL, PUT the video bytes, start processing, poll status, fetch download
 * links, then save the resulting glb. Each response handler reads the finished request and either
 * sends the next request by setting currentAPIType and currentAPIRequest, or returns to idle with
 * None. The auth, model and job chains all share those two fields.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Aquifer.AnimationCapture
{
    public class DeepMotionClient : Singleton<DeepMotionClient>
    {
        /// <summary>
        /// A video job as it moves through the queue. VideoPath is the local input, and the upload
        /// and process steps fill VideoUrl and DeepMotionJobId. Status polls update Progress, and
        /// the final download sets OutputPath.
        /// </summary>
        public class DeepMotionVideoJob
        {
            public string VideoPath;
            public int Progress;
            public string OutputPath;
            public string DeepMotionJobId;
            public string VideoUrl;
            public bool IsCurrent;

            public DeepMotionVideoJob(string videoPath)
            {
                VideoPath = videoPath;
            }

            /// <summary>
            /// A job counts as finished once the downloaded glb path is set. A failed job never
            /// gets one and is dropped from the queue instead.
            /// </summary>
            public bool IsDone => !string.IsNullOrEmpty(OutputPath);
        }

        /// <summary>
        /// Update relies on the declared order here: UploadVideo and every value after it are job
        /// steps whose errors fail the front job. New values must keep that grouping.
        /// </summary>
        private enum APIRequestType
        {
            None,
            Authenticate,
            ListModels,
            UploadModel,
            UploadModelPut,
            StoreModel,
            UploadVideo,
            UploadVideoPut,
            ProcessVideo,
            CheckJobStatus,
            DownloadJob,
            DownloadJobFiles,
        }

        private static readonly string apiServerURL = "https://service.deepmotion.com";
        
        [Header("Authentication (Should move to our server ASAP)")]
        [SerializeField] private TextAsset apiCredentials;

        /// <summary>
        /// These are endpoints for steps that call the service directly. UploadModelPut,
        /// UploadVideoPut and DownloadJobFiles have no entry because they target URLs returned by
        /// an earlier response.
        /// </summary>
        private static readonly Dictionary<APIRequestType, string> apiUrls = new Dictionary<APIRequestType, string>
        {
            {APIRequestType.Authenticate, apiServerURL + "/session/auth"},
            {APIRequestType.ListModels, apiServerURL + "/character/listModels"},
            {APIRequestType.UploadModel, apiServerURL + "/character/getModelUploadUrl"},
            {APIRequestType.StoreModel, apiServerURL + "/character/storeModel"},
            {APIRequestType.UploadVideo, apiServerURL + "/upload"},
            {APIRequestType.ProcessVideo, apiServerURL + "/process"},
            {APIRequestType.CheckJobStatus, apiServerURL + "/status"},
            {APIRequestType.DownloadJob, apiServerURL + "/download"},
        };
        /// <summary>
        /// Maps the step of a completed request to the handler that reads it and chooses the next
        /// step. Every value except None has a handler, so Update indexes this without a check.
        /// </summary>
        private static readonly Dictionary<APIRequestType, Action<DeepMotionClient, UnityWebRequest>> responseHandlers = new Dictionary<APIRequestType, Action<DeepMotionClient, UnityWebRequest>>
        {
            {APIRequestType.Authenticate, HandlerAuthenticate},
            {APIRequestType.ListModels, HandlerListModels},
            {APIRequestType.UploadModel, HandlerUploadModel},
            {APIRequestType.UploadModelPut, HandlerUploadModelPut},
            {APIRequestType.StoreModel, HandlerStoreModel},
            {APIRequestType.UploadVideo, HandlerUploadVideo},
            {APIRequestType.UploadVideoPut, HandlerUploadVideoPut},
            {APIRequestType.ProcessVideo, HandlerProcessVideo},
            {APIRequestType.CheckJobStatus, HandlerCheckStatus},
            {APIRequestType.DownloadJob, HandlerDownloadJob},
            {APIRequestType.DownloadJobFiles, HandlerDownloadJobFiles},
        };

        /// <summary>
        /// The single request in flight and the step it belongs to. None means idle; while a type
        /// is set, Update waits on this request each frame.
        /// </summary>
        private UnityWebRequest currentAPIRequest;
        private APIRequestType currentAPIType = APIRequestType.None;
        /// <summary>
        /// Authenticate skips sending a new auth request if the last one was sent less than 100
        /// minutes ago, unless it is forced.
        /// </summary>
        private static readonly TimeSpan reauthPeriod = TimeSpan.FromMinutes(100);
        private DateTime lastAuthTime = DateTime.MinValue;

        /// <summary>
        /// Model list cached from the service. The first entry's id is the model used for every
        /// video job, and a non-empty cache lets auth skip listing models again.
        /// </summary>
        private List<ListModelsResponse.ListModelData> availableModelDatas;
        private static readonly string uploadModelFileName = "model";
        private static readonly string uploadModelFileExt = "fbx";
        /// <summary>
        /// Signed upload URL from the model-upload step, reused as modelUrl when the model is
        /// stored.
        /// </summary>
        private string lastModelUrl;
        private string lastModelName;
        
        /// <summary>
        /// Jobs wait here in order. Only the front job, read through currentJob, is worked on, and
        /// it leaves the queue either once it is done or through FailCurrentJob.
        /// </summary>
        private Queue<DeepMotionVideoJob> processing = new Queue<DeepMotionVideoJob>();
        private DeepMotionVideoJob currentJob => processing.Peek();

        /// <summary>
        /// Drops the job at the front of the queue without an output and returns to idle.
        /// </summary>
        private static void FailCurrentJob(DeepMotionClient client)
        {
            // Guarded so that a failure with an empty queue still resets the client to idle.
            if (client.processing.Count > 0)
            {
                client.processing.Dequeue();
            }
            client.currentAPIRequest = null;
            client.currentAPIType = APIRequestType.None;
        }
        
        private static void HandlerAuthenticate(DeepMotionClient client, UnityWebRequest req)
        {
            // With models already cached there is nothing more to fetch after auth, so the client
            // goes idle.
            if (client.availableModelDatas != null && client.availableModelDatas.Count > 0)
            {
                client.currentAPIType = APIRequestType.None;
                client.currentAPIRequest = null;
                return;
            }

            // The auth response body is not read; the chain continues straight to listing models.
            client.currentAPIType = APIRequestType.ListModels;
            client.currentAPIRequest = UnityWebRequest.Get(apiUrls[APIRequestType.ListModels]);
            client.currentAPIRequest.SendWebRequest();
        }

        private static void HandlerListModels(DeepMotionClient client, UnityWebRequest req)
        {
            // Replaces the cached list with the response's list, then goes idle.
            var response = JsonConvert.DeserializeObject<ListModelsResponse>(req.downloadHandler.text);
            client.availableModelDatas = response.list;
            client.currentAPIRequest = null;
            client.currentAPIType = APIRequestType.None;
        }
        
        private static void HandlerUploadModel(DeepMotionClient client, UnityWebRequest req)
        {
            // The response gives a signed URL. The local file model.fbx is read from
            // StreamingAssets and sent there with a raw octet-stream PUT.
            var urlDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(req.downloadHandler.text);
            client.lastModelUrl = urlDict["modelUrl"];
            
            var path = $"{Application.streamingAssetsPath}/{uploadModelFileName}.{uploadModelFileExt}";
            var bytes = File.ReadAllBytes(path);
            
            client.currentAPIType = APIRequestType.UploadModelPut;
            client.currentAPIRequest = UnityWebRequest.Put(client.lastModelUrl, bytes);
            client.currentAPIRequest.SetRequestHeader("Content-Type", "application/octet-stream");
            client.currentAPIRequest.SendWebRequest();
        }

        private static void HandlerUploadModelPut(DeepMotionClient client, UnityWebRequest req)
        {
            // Once the bytes are uploaded, the model is registered by URL and name. The null thumb
            // URL and model id, plus createThumb "0", are serialized into the JSON body as they
            // are.
            var dict = new Dictionary<string, string>();
            dict.Add("modelUrl", client.lastModelUrl);
            dict.Add("modelName", client.lastModelName);
            dict.Add("thumbUrl", null);
            dict.Add("modelId", null);
            dict.Add("createThumb", "0");
            string json = JsonConvert.SerializeObject(dict);
            
            client.currentAPIType = APIRequestType.StoreModel;
            // Post with an empty string only creates the request; the raw upload handler replaces
            // its body with the JSON and sets the content type.
            client.currentAPIRequest = UnityWebRequest.Post(apiUrls[APIRequestType.StoreModel], "");
            client.currentAPIRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            client.currentAPIRequest.uploadHandler.contentType = "application/json";
            client.currentAPIRequest.SendWebRequest();
        }

        private static void HandlerStoreModel(DeepMotionClient client, UnityWebRequest req)
        {
            // A status of 400 or above logs the body and ends the chain without refreshing models.
            // Otherwise the model list is fetched again so the new model can enter the cache.
            if (client.currentAPIRequest.responseCode >= 400)
            {
                Debug.LogError(req.downloadHandler.text);
                client.currentAPIType = APIRequestType.None;
                return;
            }
            
            client.currentAPIType = APIRequestType.ListModels;
            client.currentAPIRequest = UnityWebRequest.Get(apiUrls[APIRequestType.ListModels]);
            client.currentAPIRequest.SendWebRequest();
        }

        private static void HandlerUploadVideo(DeepMotionClient client, UnityWebRequest req)
        {
            // The response's url is both where the video bytes are PUT and the URL later passed to
            // the process step.
            var urlDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(req.downloadHandler.text);
            client.currentJob.VideoUrl = urlDict["url"];
            var path = client.currentJob.VideoPath;
            
            var bytes = File.ReadAllBytes(path);
            
            client.currentAPIType = APIRequestType.UploadVideoPut;
            client.currentAPIRequest = UnityWebRequest.Put(client.currentJob.VideoUrl, bytes);
            client.currentAPIRequest.SetRequestHeader("Content-Type", "application/octet-stream");
            client.currentAPIRequest.SendWebRequest();
        }

        private static void HandlerUploadVideoPut(DeepMotionClient client, UnityWebRequest req)
        {
            // Processing needs a model id, so without a cached list the job is failed instead of
            // sent.
            if (client.availableModelDatas == null || client.availableModelDatas.Count == 0)
            {
                Debug.LogError("No model available to process the video with");
                FailCurrentJob(client);
                return;
            }

            // The body carries url, processor video2anim, and params as key=value strings. The
            // params ask for fbx and glb outputs using the first cached model, with trackFace=True
            // (bool.ToString gives "True").
            var dict = new Dictionary<string, object>();
            dict.Add("url", client.currentJob.VideoUrl);
            dict.Add("processor", "video2anim");
            dict.Add("params", new List<string>()
            {
                "config=configDefault",
                "formats=fbx,glb",
                "model=" + client.availableModelDatas[0].id,
                "trackFace=" + true.ToString(),
            });
            string json = JsonConvert.SerializeObject(dict);
            
            client.currentAPIType = APIRequestType.ProcessVideo;
            client.currentAPIRequest = UnityWebRequest.Post(apiUrls[APIRequestType.ProcessVideo], "");
            client.currentAPIRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            client.currentAPIRequest.uploadHandler.contentType = "application/json";
            client.currentAPIRequest.SendWebRequest();
        }

        private static void HandlerProcessVideo(DeepMotionClient client, UnityWebRequest req)
        {
            var responseDict =
                JsonConvert.DeserializeObject<Dictionary<string, string>>(req.downloadHandler.text);
            // The rid from the response identifies the job for the status and download endpoints.
            client.currentJob.DeepMotionJobId = responseDict["rid"];
            
            client.currentAPIType = APIRequestType.CheckJobStatus;
            client.currentAPIRequest = UnityWebRequest.Get(
                $"{apiUrls[APIRequestType.CheckJobStatus]}/{client.currentJob.DeepMotionJobId}");
            client.currentAPIRequest.SendWebRequest();
            // Starting the throttle here makes the first status result wait out the check period
            // too.
            client.lastStatusCheckTime = Time.unscaledTime;
        }

        /// <summary>
        /// Seconds between status polls, measured with unscaled time so that pausing or scaling
        /// game time does not slow polling.
        /// </summary>
        private const float StatusCheckPeriod = 5;
        private float lastStatusCheckTime = 0;
        private static void HandlerCheckStatus(DeepMotionClient client, UnityWebRequest req)
        {
            // A finished poll response stays as currentAPIRequest, so Update calls this handler
            // every frame; returning early holds it until the period passes. Example: a poll sent
            // at 10.0 s and answered at 10.8 s is handled on the first frame after 15.0 s.
            if (Time.unscaledTime - client.lastStatusCheckTime <= StatusCheckPeriod)
            {
                return;
            }

            client.lastStatusCheckTime = Time.unscaledTime;
            var responses = JsonConvert.DeserializeObject<JobStatusResponse>(req.downloadHandler.text);
            // Only the first status entry is used, and an empty reply fails the job.
            if (responses.count == 0 || responses.status == null || responses.status.Count == 0)
            {
                Debug.LogError("Nothing in response for job status poll");
                FailCurrentJob(client);
                return;
            }

            var response = responses.status[0];
            
            // SUCCESS moves on to the download step and FAILURE drops the job. RETRY, PROGRESS and
            // any other status fall through to send another poll.
            if (response.status == "SUCCESS")
            {
                client.currentAPIType = APIRequestType.DownloadJob;
                client.currentAPIRequest = UnityWebRequest.Get(
                    $"{apiUrls[APIRequestType.DownloadJob]}/{client.currentJob.DeepMotionJobId}");
                client.currentAPIRequest.SendWebRequest();
                return;
            }
            else if (response.status == "FAILURE")
            {
                Debug.LogError("(FAILURE) Failed to process job, Exception: " + response.details.exc_message[0]);
                FailCurrentJob(client);
                return;
            }
            else if (response.status == "RETRY")
            {
                Debug.LogError("(RETRY) Failed to process job, but will retry, Exception: " + response.details.exc_message[0]);
            }
            else if (response.status == "PROGRESS")
            {
                // Integer percent. Step 3 of 12 gives 300 / 12 = 25, and step 1 of 3 gives 33
                // because the division truncates.
                client.currentJob.Progress = ((response.details.step * 100) / response.details.total);
            }
            

            // The step type stays CheckJobStatus, so the next response comes back to this handler
            // and is throttled again from the time set above.
            client.currentAPIRequest = UnityWebRequest.Get(
                $"{apiUrls[APIRequestType.CheckJobStatus]}/{client.currentJob.DeepMotionJobId}");
            client.currentAPIRequest.SendWebRequest();
        }

        private static void HandlerDownloadJob(DeepMotionClient client, UnityWebRequest req)
        {
            var response = JsonConvert.DeserializeObject<DownloadJobResponse>(req.downloadHandler.text);
            // Only the first link entry is read. Within it, the URL group whose name matches the
            // link's modelId is searched for a file map that has a glb key.
            if (response.count == 0)
            {
                Debug.LogError("Nothing in response for job download");
                FailCurrentJob(client);
                return;
            }
            
            string animationFileUrl = "";
            foreach (var downloadJobUrls in response.links[0].urls)
            {
                if (!string.Equals(downloadJobUrls.name, response.links[0].modelId))
                {
                    continue;
                }
                foreach (var file in downloadJobUrls.files)
                {
                    // TryGetValue writes null on a miss, so the variable can end up null rather
                    // than empty. This break leaves only the inner loop.
                    if (file.TryGetValue("glb", out animationFileUrl))
                    {
                        break;
                    }
                }
            }

            // IsNullOrEmpty covers both the initial empty string and a null left by a failed
            // lookup.
            if (string.IsNullOrEmpty(animationFileUrl))
            {
                Debug.LogError("Recieved a completed job without an glb file");
                FailCurrentJob(client);
                return;
            }
            
            client.currentAPIType = APIRequestType.DownloadJobFiles;
            client.currentAPIRequest = UnityWebRequest.Get(animationFileUrl);
            client.currentAPIRequest.SendWebRequest();
        }
        
        private static void HandlerDownloadJobFiles(DeepMotionClient client, UnityWebRequest req)
        {
            // Saved in the temporary cache as the job id plus .glb. Setting OutputPath marks the
            // job done, so ProcessVideo returns the path, and going idle lets Update dequeue the
            // job on a later frame.
            var filePath = Application.temporaryCachePath + "/" + client.currentJob.DeepMotionJobId + ".glb";
            File.WriteAllBytes(filePath, req.downloadHandler.data);
            client.currentJob.OutputPath = filePath;
            client.currentAPIType = APIRequestType.None;
        }

        private void Update()
        {
            // While idle, Update either removes a finished front job or starts the next one by
            // asking for an upload URL with the video's file name, so /a/clip.mp4 sends
            // name=clip.mp4. Nothing new starts until a chain returns to None.
            if (currentAPIType == APIRequestType.None)
            {
                if (processing.Count > 0)
                {
                    if (currentJob.IsDone)
                    {
                        processing.Dequeue();
                        return;
                    }

                    currentAPIType = APIRequestType.UploadVideo;
                    currentAPIRequest = UnityWebRequest.Get(
                        $"{apiUrls[APIRequestType.UploadVideo]}?name={Path.GetFileName(currentJob.VideoPath)}&resumable=0");
                    currentAPIRequest.SendWebRequest();
                }
                return;
            }
            // Nothing happens until the in-flight request completes.
            if (!currentAPIRequest.isDone)
            {
                return;
            }

            if (!string.IsNullOrEmpty(currentAPIRequest.error))
            {
                Debug.LogError($"{currentAPIType} request failed: {currentAPIRequest.error}");
                // Errors in job steps drop the front job so its ProcessVideo call ends. Errors in
                // auth or model steps only return the client to idle.
                if (currentAPIType >= APIRequestType.UploadVideo)
                {
                    FailCurrentJob(this);
                }
                else
                {
                    currentAPIType = APIRequestType.None;
                    currentAPIRequest = null;
                }
                return;
            }

            // Each handler either sends the next request or sets None. Until then, the same
            // request is handed in again on the next frame.
            responseHandlers[currentAPIType](this, currentAPIRequest);
        }

        public void Authenticate(bool forceReauth = false)
        {
            // Skip because we are still authenticated
            if (DateTime.UtcNow - lastAuthTime < reauthPeriod && !forceReauth)
            {
                return;
            }
            
            // Credentials come from a serialized JSON text asset with clientId and clientSecret
            // keys. They are joined as id:secret and Base64-encoded for HTTP Basic auth.
            Dictionary<string, string> deserializeObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(apiCredentials.text);
            
            currentAPIType = APIRequestType.Authenticate;
            currentAPIRequest = UnityWebRequest.Get(apiUrls[APIRequestType.Authenticate]);
            string header = $"{deserializeObject["clientId"]}:{deserializeObject["clientSecret"]}";

            currentAPIRequest.SetRequestHeader("Authorization", "Basic " + Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(header)));
            currentAPIRequest.SendWebRequest();
            // The time is recorded when the request is sent, and the reauth window is measured
            // from that moment.
            lastAuthTime = DateTime.UtcNow;
        }


        /// <summary>
        /// Waits for the client to go idle, then queues the job and polls every 10 ms until it has
        /// an output path. If the job fails, it is dropped from the queue and this returns null.
        /// </summary>
        public async Task<string> ProcessVideo(DeepMotionVideoJob videoJob)
        {
            // Waits out any request in flight, including auth or model steps, before queuing.
            while (currentAPIType != APIRequestType.None)
            {
                await Task.Delay(10);
            }

            videoJob.Progress = 0;
            processing.Enqueue(videoJob);
            // A job that left the queue without an output was dropped by FailCurrentJob, which
            // ends this wait with a null path.
            while (!videoJob.IsDone && processing.Contains(videoJob))
            {
                await Task.Delay(10);
            }

            return videoJob.OutputPath;
        }

        public int GetProgress(string videoPath)
        {
            // Only the front job reports progress; jobs still waiting or already removed report 0.
            // Paths are compared as exact strings.
            if (processing.Count > 0 && string.Equals(currentJob.VideoPath, videoPath))
            {
                return currentJob.Progress;
            }

            return 0;
        }
        
        /// <summary>
        /// Response shapes for the service's JSON; Newtonsoft binds the fields by name.
        /// </summary>
        private class ListModelsResponse
        {
            public int count;
            public List<ListModelData> list;
                
            public class ListModelData
            {
                public string id;
                public string name;
                public string thumb;
                public string rigId;
                public long faceDataType;
                public long ctime;
                public long mtime;
            }
        }

        /// <summary>
        /// Status poll reply. step and total drive the progress percent, and exc_message holds the
        /// text logged on FAILURE or RETRY.
        /// </summary>
        private class JobStatusResponse
        {
            public int count;
            public List<JobStatusData> status;
            
            public class JobStatusDetails
            {
                public int step;
                public int total;
                public string[] exc_message;
                public string exc_type;
            }

            public class JobStatusData
            {
                public string rid;
                public string status;
                public JobStatusDetails details;
            }

            
        }
        /// <summary>
        /// Download reply. urls groups the file maps by name, and each map goes from format key to
        /// file URL.
        /// </summary>
        private class DownloadJobResponse
        {
            public int count;
            public List<DownloadJobData> links;

            public class DownloadJobUrls
            {
                public string name;
                public List<Dictionary<string, string>> files;
            }

            public class DownloadJobData
            {
                public string rid;
                public string name;
                public long size;
                public long duration;
                public string input;
                public string modelId;
                public List<DownloadJobUrls> urls;
            }
        }
    }
}
