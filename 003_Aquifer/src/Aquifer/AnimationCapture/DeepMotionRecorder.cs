/*
 * Records webcam video and microphone audio for a track, lets the user review the video, then
 * sends it for motion processing and writes the returned glb's blendshape animation to a text
 * file. StartRecording begins auth and the Countdown coroutine, which picks a webcam, counts down
 * and creates the MP4 recorder and clock. LateUpdate then commits frames and stretches the
 * timeline and track. StopRecording runs _StopRecording, which finalizes audio and video, plays
 * the video back, waits for SendVideo (DiscardVideo stops it instead), then follows the processing
 * task and imports the result. OnGLBLoaded samples the clip and passes the file path to
 * FinishedRecording.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using NatSuite.Recorders;
using NatSuite.Recorders.Clocks;
using NatSuite.Recorders.Inputs;
using Siccity.GLTFUtility;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Video;

namespace Aquifer.AnimationCapture
{
    public class DeepMotionRecorder : Singleton<DeepMotionRecorder>, IAnimationRecorder
    {
        /// <summary>
        /// Countdown length in seconds; with 3, the callback sees 3, 2, 1, one second apart.
        /// </summary>
        private const int delayTime = 3;
        
        [SerializeField] private StringVariable timeMessageText;
        [SerializeField] private AudioRecorder audioRecorder;
        [SerializeField] private VideoPlayer videoPlayer;
        
        [SerializeField] private ExaggerationProfile exaggerationProfile;
        [SerializeField, Tooltip("These arent important for now, importer just doesnt have an option to not import the model")] 
        private ShaderSettings resultMeshShaders;
        private TrackObject curTrackObject;
        private string videoFilePath;
        
        private WebCamTexture webCamTexture;
        private WebCamDevice webCam;
        private MP4Recorder videoRecorder;
        
        // Recording variables
        private TextureInput recordingTextureInput;
        /// <summary>
        /// Non-null only while recording. LateUpdate treats it as the signal to commit frames, and
        /// clearing it in _StopRecording stops them.
        /// </summary>
        private RealtimeClock currentRecordClock;
        private string blendshapeOutputPath;
        private string audioOutputPath;
        /// <summary>
        /// Set by SendVideo. The stop coroutine waits on it after playback starts, and
        /// StartRecording resets it so that an earlier send cannot skip the review.
        /// </summary>
        private bool sendVideo;
        /// <summary>
        /// Kept so that DiscardVideo can stop the coroutine while it waits for review.
        /// </summary>
        private Coroutine stopRecordingRoutine;

        #region IAnimationRecorder

        public UnityAction<int, bool> OnCountdownUpdate { get; set; }

        public UnityAction OnRecordingStart { get; set; }
        public UnityAction OnVideoRecorded { get; set; }

        public UnityAction<TrackObject, string> FinishedRecording { get; set; }
        public UnityAction<int> OnProcessingProgress { get; set; }
        public UnityAction<TrackObject, string> OnAudioRecorded { get; set; }

        public AnimationRecorderState RecorderState
        {
            get;
            private set;
        }
        
        public bool ForceDontSmooth => true;

        #endregion
        
        /// <summary>
        /// Instead of in Update, which happens first
        /// </summary>
        private void LateUpdate()
        {
            if (currentRecordClock != null)
            {
                // Each webcam frame is written with the real-time clock's timestamp, so video
                // timing follows wall time.
                recordingTextureInput.CommitFrame(webCamTexture, currentRecordClock.timestamp);

                // Extend timeline out if we near the end
                if (AquiferTimelineController.Instance.GetTime() >
                    AquiferTimelineController.Instance.TimelineLength - 2)
                {
                    // SetTimelineLength keeps the playhead's distance from the end on desktop, so the
                    // recording's time is set back.
                    float keepTime = AquiferTimelineController.Instance.GetTime();
                    // Example: a 10 s timeline with the playhead at 8.5 s grows to 12 s, and the
                    // playhead is put back to 8.5 s.
                    AquiferTimelineController.Instance.SetTimelineLength(
                        AquiferTimelineController.Instance.TimelineLength + 2);
                    AquiferTimelineController.Instance.SetTime(keepTime);
                }
                
                // update end
                if (curTrackObject.Slider.HighValue < (AquiferTimelineController.Instance.GetTime() / AquiferTimelineController.Instance.TimelineLength))
                {
                    // HighValue is the track's end as a fraction of the timeline length and only
                    // moves forward. At 6 s of a 12 s timeline it becomes 0.5, and the track's
                    // data time runs from its low value to 6.
                    float time = AquiferTimelineController.Instance.GetTime();
                    curTrackObject.Slider.HighValue = time / AquiferTimelineController.Instance.TimelineLength;
                    curTrackObject.SetDataTime(curTrackObject.Slider.LowValue, time);
                }
            }
        }

        public void StopRecording()
        {
            // State and the busy flag are set before the coroutine starts, so callers see
            // Processing right away.
            RecorderState = AnimationRecorderState.Processing;
            curTrackObject.IsBusy = true;
            stopRecordingRoutine = StartCoroutine(_StopRecording());
        }

        private IEnumerator _StopRecording()
        {
            // Disposing the input and clearing the clock first stops LateUpdate from committing
            // frames to a recorder that is being finalized.
            recordingTextureInput.Dispose();
            recordingTextureInput = null;
            currentRecordClock = null;

            audioRecorder.StopRecording();

            // The audio must be in its destination before OnAudioRecorded hands its path on.
            yield return new WaitUntil(audioRecorder.AudioIsReadyInDestination);

            OnAudioRecorded?.Invoke(curTrackObject, audioOutputPath);

            // FinishWriting returns a task whose result is the MP4 path; the coroutine polls it
            // instead of awaiting it.
            var videoRecorderFinalize = videoRecorder.FinishWriting();
            yield return new WaitUntil(() => videoRecorderFinalize.IsCompleted);

            videoFilePath = videoRecorderFinalize.Result;
            videoRecorder = null;
            
            // The webcam view is swapped for playback of the finished file, so the user can review
            // it before SendVideo.
            CameraMgr.Instance.ReleaseWebCamTexture();
            webCamTexture.Stop();

            CameraMgr.Instance.ShowVideoPlayer(videoPlayer);
            videoPlayer.url = videoFilePath;
            videoPlayer.Play();

            OnVideoRecorded?.Invoke();
            // Waits for SendVideo; DiscardVideo stops this coroutine here instead.
            yield return new WaitUntil(() => sendVideo);
            
            CameraMgr.Instance.ReleaseVideoPlayer();
            videoPlayer.Stop();
            
            // The job is keyed by the video path, which is also what GetProgress matches on.
            Task<string> processVideo = DeepMotionClient.Instance.ProcessVideo(new DeepMotionClient.DeepMotionVideoJob(videoFilePath));
            curTrackObject.ShowProgressBar = true;
            
            // Polled every 0.5 s; a progress of 25 becomes a fill amount of 0.25.
            while (!processVideo.IsCompleted)
            {
                var progress = DeepMotionClient.Instance.GetProgress(videoFilePath);
                curTrackObject.ProgressFillAmount = progress / 100f;
                OnProcessingProgress?.Invoke(progress);
                yield return new WaitForSeconds(0.5f);
            }

            // Checks run left to right, so Result is read only when the task neither faulted nor
            // was canceled. A null or empty result means the client dropped the job.
            if (processVideo.IsFaulted || processVideo.IsCanceled || string.IsNullOrEmpty(processVideo.Result))
            {
                Debug.LogError("Deep motion processing failed: " + processVideo.Exception);
                curTrackObject.IsBusy = false;
                curTrackObject.ShowProgressBar = false;
                RecorderState = AnimationRecorderState.Finished;
                yield break;
            }

            string resultAnimPath = processVideo.Result;

            // Legacy clips with separate blendshape animation let OnGLBLoaded sample the clip
            // directly on the imported object.
            var settings = new ImportSettings
            {
                shaderOverrides = resultMeshShaders,
                animationSettings = new AnimationSettings
                {
                    useLegacyClips = true,
                    separateBlendshapeAnimation = true,
                }
            };
            Importer.ImportGLBAsync(resultAnimPath, settings, OnGLBLoaded);
        }

        private void OnGLBLoaded(GameObject go, AnimationClip[] clips)
        {
            // The first skinned mesh that has blendshapes supplies the names and weights; First
            // throws if no mesh has any.
            var rend = go.GetComponentsInChildren<SkinnedMeshRenderer>().First(x => x.sharedMesh.blendShapeCount > 0);

            string[] shapeNames = new string[rend.sharedMesh.blendShapeCount];
            for (int i = 0; i < shapeNames.Length; i++)
            {
                // Only the text after the last dot is kept, so a name like head.jawOpen is written
                // as jawOpen.
                shapeNames[i] = rend.sharedMesh.GetBlendShapeName(i).Split('.').Last();
            }

            var outFile = new StreamWriter(blendshapeOutputPath);
            // Samples once per frame of the first clip. A 2 s clip at 30 fps gives times 0, 1/30,
            // 2/30 and so on, about 60 samples, though float steps can shift the count by one.
            for (float t = 0; t < clips[0].length; t += 1f / clips[0].frameRate)
            {
                clips[0].SampleAnimation(go, t);

                for (var i = 0; i < shapeNames.Length; i++)
                {
                    // Writes one line per shape per sample as name,weight,time, using invariant
                    // culture so decimals use a dot in any locale.
                    outFile.Write(
                        shapeNames[i] + "," +
                        rend.GetBlendShapeWeight(i).ToString(CultureInfo.InvariantCulture) + "," +
                        t.ToString(CultureInfo.InvariantCulture) + "\n");
                }
            }
            outFile.Flush();
            outFile.Close();
            
            // The imported object is needed only for sampling, so it is destroyed once the file is
            // written.
            Destroy(go);
            
            // The file is thinned before the state is reset and FinishedRecording receives the
            // path.
            AnimationFileUtility.ThinFaceData(blendshapeOutputPath);
            curTrackObject.IsBusy = false;
            curTrackObject.ShowProgressBar = false;
            RecorderState = AnimationRecorderState.Finished;
            
            FinishedRecording?.Invoke(curTrackObject, blendshapeOutputPath);
        }

        public void StartRecording(string folderPath, UnityAction<TrackObject, string> callback, Character targetCharacter, TrackObject trackObject, 
            string useWebcamWithName = null)
        {
            // The flag is cleared and the callback replaced first, so earlier recordings do not
            // carry over.
            sendVideo = false;
            curTrackObject = trackObject;
            FinishedRecording = callback;
            // Auth is sent before the countdown so it can run meanwhile; it is skipped if the last
            // auth is still within its window.
            DeepMotionClient.Instance.Authenticate();
            StartCoroutine(Countdown(folderPath, useWebcamWithName));
        }
        
        private IEnumerator Countdown(string folderPath, string useWebcamWithName = null)
        {
            RecorderState = AnimationRecorderState.Countdown;

            // An already playing webcam texture is reused. Otherwise the first front-facing device
            // is opened, or, when a name is given, the first device whose name matches ignoring
            // case.
            if (webCamTexture == null || !webCamTexture.isPlaying)
            {
                // Pick Webcam
                foreach (var webCamDevice in WebCamTexture.devices)
                {
                    if (string.IsNullOrEmpty(useWebcamWithName))
                    {
                        // If not using a webcam by name, just use the first front facing webcam
                        if (!webCamDevice.isFrontFacing)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // If we are using a webcam by name, check the name
                        if (!(string.Equals(webCamDevice.name, useWebcamWithName,
                            StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                    }
                    webCam = webCamDevice;
                    // Asks for 1920x1080 at 30 fps; the recorder later uses the texture's actual
                    // width and height.
                    webCamTexture = new WebCamTexture(webCam.name, 1920, 1080, 30);
                    webCamTexture.Play();
                    break;
                }
            }

            // With no device found, the coroutine throws before any countdown, so the state never
            // moves past Countdown.
            if (webCamTexture == null)
            {
                throw new ArgumentException("Could not find suitable webcam to use for deep motion recording" +
                                            (string.IsNullOrEmpty(useWebcamWithName) ? "" : ", Selected webcam: " + useWebcamWithName));
            }

            CameraMgr.Instance.ShowWebCamTexture(webCamTexture);
            for (int counter = delayTime; counter > 0; counter--)
            {
                Debug.Log("Countdown time = " + counter);
                // OnCountdownUpdate and OnRecordingStart are invoked without a null check, so both
                // must be assigned before StartRecording.
                OnCountdownUpdate(counter, true);
                yield return new WaitForSeconds(1);
            }
            
            videoRecorder = new MP4Recorder(webCamTexture.width, webCamTexture.height, 30);
            recordingTextureInput = new TextureInput(videoRecorder);

            currentRecordClock = new RealtimeClock();

            // Unix seconds form the base name shared by the .txt blendshape file and the audio
            // file.
            string outputFilename = $"Recording-{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}";
            blendshapeOutputPath = $"{folderPath}/{outputFilename}.txt";

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            
            RecorderState = AnimationRecorderState.Recording;

            // Audio starts from a separate coroutine after the state becomes Recording.
            StartCoroutine(_StartRecording(outputFilename, folderPath));
            OnRecordingStart();
        }

        IEnumerator _StartRecording(string fileName, string folderPath)
        {
            // Do start recording audio
            if (audioRecorder != null)
            {
                // The audio recorder gets the path without an extension; the stored path adds .wav
                // for OnAudioRecorded.
                audioOutputPath = $"{folderPath}/{fileName}";
                audioRecorder.StartRecording(audioOutputPath);
                audioOutputPath += ".wav";
            }

            timeMessageText.RuntimeValue = "";
            yield return null;
        }

        public void DiscardVideo()
        {
            // Stopping the routine ends it wherever it is waiting, normally at the wait for
            // SendVideo, so no processing is started before playback is released.
            if (stopRecordingRoutine != null)
            {
                StopCoroutine(stopRecordingRoutine);
                stopRecordingRoutine = null;
            }
            CameraMgr.Instance.ReleaseVideoPlayer();
            videoPlayer.Stop();
        }

        public void SendVideo()
        {
            sendVideo = true;
        }

        public ExaggerationProfile GetAdditionalExaggerationProfile()
        {
            return exaggerationProfile;
        }
    }
}
