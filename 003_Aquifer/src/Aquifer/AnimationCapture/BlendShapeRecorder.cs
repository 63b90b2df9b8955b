/*
 * Records a face-tracking take to a text file of per-frame blend shape weights and optional head,
 * neck and twist rotations, alongside an audio file from AudioRecorder. StartRecording switches
 * the scene into AR face tracking and starts a countdown. When the countdown ends, the file is
 * opened and the timer reset, and a coroutine waits for the audio device before setting the flag
 * that LateUpdate checks each frame. StopRecording closes and thins the file, stops audio and
 * restores the camera; a coroutine then waits for the audio file and the track's data before
 * handing the track and file path to the caller's callback. RecorderState moves from Countdown to
 * Recording to Finished, and callers follow progress through the UnityAction properties.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using Cinemachine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.ARFoundation;
using Object = UnityEngine.Object;

namespace Aquifer.AnimationCapture
{
    public class BlendShapeRecorder : Singleton<BlendShapeRecorder>, IAnimationRecorder
    {
        /// <summary>
        /// Elapsed recording time in seconds: set to 0 when the countdown ends, advanced by
        /// Time.deltaTime in RecordToTxt, and written as the last field of every row.
        /// </summary>
        [SerializeField]
        private FloatVariable timeStamper;
        /// <summary>
        /// Time text for the UI; cleared when sampling begins and rebuilt by SetTimeMessage.
        /// </summary>
        [SerializeField]
        private StringVariable timeMessageText;
        /// <summary>
        /// When false, RecordToTxt writes nothing, rotation rows included, though the timer keeps
        /// running.
        /// </summary>
        [SerializeField]
        private BoolVariable shapeEnabled;
        /// <summary>
        /// Adds three localRotation rows per frame, but only while shapeEnabled is also true.
        /// </summary>
        [SerializeField]
        private BoolVariable captureRotation;
        /// <summary>
        /// Source of the weights sampled each frame; every entry in its Value dictionary is written
        /// as one row.
        /// </summary>
        [SerializeField]
        private BlendShapeDictionaryVariable currentBlendShapes;
        [SerializeField]
        private PoseVariable curFacePose;
        [SerializeField]
        private BoolVariable useMirroring;
        [SerializeField]
        private AudioRecorder audioRecorder;

        /// <summary>
        /// Index 0 must carry an ARSession and index 1 an ARSessionOrigin with ARFaceManager and
        /// ARPlaneManager, since EnableAR and DisableAR fetch them by position; all entries are
        /// activated and deactivated together.
        /// </summary>
        [SerializeField]
        private List<GameObject> ARSessionObjects;

        public TextAsset sampleRecording;

        private Quaternion lastRot;
        /// <summary>
        /// Set when the countdown ends to folderPath/Recording-&lt;unix seconds&gt;.txt; the audio
        /// path reported later is this path with .txt replaced by .wav.
        /// </summary>
        [SerializeField]
        private string filePath;
        private StreamWriter streamWriter;
        /// <summary>
        /// Seconds after which RecordToTxt stops writing rows; recording itself continues until
        /// StopRecording.
        /// </summary>
        [SerializeField]
        private float maxRecordingTime;
        /// <summary>
        /// maxRecordingTime minus 60: with a 300 s limit, the time text turns red after 240 s.
        /// </summary>
        private float messageAppearTime;
        /// <summary>
        /// Countdown length in seconds; 3 gives OnCountdownUpdate calls with 3, 2 and 1, one second
        /// apart.
        /// </summary>
        private int delayTime = 3;
        private bool recording;
        private bool isProcessing;
        private TrackObject curTrackObject;
        private float cameraFocusDistance = 3.5f;
        private float originalStartTime;
        /// <summary>
        /// Last written weight per blend shape key, cleared at the start of each take and filled by
        /// RecordToTxt.
        /// </summary>
        private Dictionary<string, float> lastValues = new Dictionary<string, float>();
        /// <summary>
        /// Movie camera position and rotation saved by EnableAR and put back by DisableAR.
        /// </summary>
        private Pose cachedCameraPose;

        /// <summary>
        /// Moves Countdown, Recording, Finished; Recording is set before the audio device is
        /// running, so sampling may start a few frames later.
        /// </summary>
        public AnimationRecorderState RecorderState { get; private set; }

        public UnityAction<int, bool> OnCountdownUpdate { get; set; }
        public UnityAction OnRecordingStart { get; set; }
        public UnityAction OnVideoRecorded { get; set; }
        public UnityAction<TrackObject, string> FinishedRecording { get; set; }
        public UnityAction<int> OnProcessingProgress { get; set; }
        public UnityAction<TrackObject, string> OnAudioRecorded { get; set; }

        public bool ForceDontSmooth => false;

        /// <summary>
        /// Unity calls LateUpdate after every Update, so while the recording flag is set one sample
        /// is appended per frame.
        /// </summary>
        private void LateUpdate() {
            if (recording) {
                RecordToTxt();
            }
        }

        /// <summary>
        /// Returns at once; the file is opened only after the Countdown coroutine finishes, and the
        /// callback is invoked once the audio file and the track data are ready.
        /// </summary>
        public void StartRecording(string folderPath, UnityAction<TrackObject, string> callback, Character targetCharacter, TrackObject trackObject, string useWebcamWithName = null)
        {
            curTrackObject = trackObject;
            FinishedRecording = callback;
            EnableAR(targetCharacter);
            FaceRigController.Instance.SetTargetCharacter(targetCharacter);
            FaceRigController.Instance.ShowPreview(true);
            messageAppearTime = maxRecordingTime - 60f;
            originalStartTime = AquiferTimelineController.Instance.GetTime();
            StartCoroutine(Countdown(folderPath));
        }

        IEnumerator Countdown(string folderPath)
        {
            RecorderState = AnimationRecorderState.Countdown;

            for (int counter = delayTime; counter > 0; counter--)
            {
                Debug.Log("Countdown time = " + counter);
                OnCountdownUpdate(counter, false);
                yield return new WaitForSeconds(1);
            }
          
            // The name carries the current Unix time in seconds, so each take gets its own file
            // unless two start within the same second in the same folder.
            string temp = "Recording-" + new System.DateTimeOffset(System.DateTime.Now).ToUnixTimeSeconds();
            Debug.Log("filename " + temp);
            filePath = folderPath + "/" + temp + ".txt";
            Debug.Log("filepath " + filePath);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // A StreamWriter opened on a path replaces any existing file there; it stays open
            // until StopRecording closes it.
            streamWriter = new StreamWriter(filePath);
            // The timer only advances in RecordToTxt, so although it is reset here, row times
            // count from when _StartRecording sets the recording flag.
            timeStamper.RuntimeValue = 0f;
            lastValues.Clear();
            lastRot = new Quaternion();

            RecorderState = AnimationRecorderState.Recording;
            
            // StartCoroutine runs _StartRecording up to its first yield before returning, so audio
            // has started but sampling usually has not when OnRecordingStart fires.
            StartCoroutine(_StartRecording(temp, folderPath));
            OnRecordingStart.Invoke();
        }

        private IEnumerator _StartRecording(string fileName, string folderPath)
        {
            if(audioRecorder != null)
            {
                audioRecorder.StartRecording(folderPath + "/" + fileName);
            }

            float recordingOffset = 0;
            // Polls once per frame until the audio device reports running; only then is the
            // recording flag set, so row time 0 matches the start of live audio.
            while(!audioRecorder.audioDevice.running) {
                recordingOffset += Time.deltaTime;
                Debug.Log("Waiting for audioRecorder");
                yield return null;
            }

            // If the playhead is within 3 s of the timeline end, the timeline gains 2 s and the
            // track is stretched to it before sampling starts; length 10 at time 7.5 becomes
            // length 12.
            if (AquiferTimelineController.Instance.GetTime() > (AquiferTimelineController.Instance.TimelineLength-3)) { // if 3 seconds from end
                AquiferTimelineController.Instance.SetTimelineLength(AquiferTimelineController.Instance.TimelineLength + 2f);
                yield return StartCoroutine(NewFaceTrackLength());
            }

            recording = true;
            timeMessageText.RuntimeValue = "";
        }

        public float GetMaxRecordingTime()
        {
            return maxRecordingTime;
        }

        /// <summary>
        /// Waits for the end of a frame, sets the slider's high end to 1 (the whole normalized
        /// timeline), waits another frame end, then applies the slider range to the track data.
        /// </summary>
        IEnumerator NewFaceTrackLength()
        {
            yield return new WaitForEndOfFrame();
            curTrackObject.Slider.HighValue = 1;
            yield return new WaitForEndOfFrame();
            curTrackObject.SetDataTime(curTrackObject.Slider.LowValue, curTrackObject.Slider.HighValue, true);
        }

        /// <summary>
        /// Each call adds one frame of rows; a blend shape row reads key,value,time, such as
        /// shapeA,0.42,1.25 for weight 0.42 at 1.25 s, with the invariant culture keeping dots as
        /// decimal points.
        /// </summary>
        public void RecordToTxt()
        {
            timeStamper.RuntimeValue += Time.deltaTime;
            // Past maxRecordingTime the timer still advances but no more rows are written.
            if(timeStamper.RuntimeValue <= maxRecordingTime) {
                float tempTime = timeStamper.RuntimeValue;
                if (shapeEnabled.RuntimeValue) {
                    foreach (KeyValuePair<string, float> kvp in currentBlendShapes.Value) {
                        // Both branches write the same row; they differ only in whether lastValues
                        // gains a key or updates one.
                        if (lastValues.ContainsKey(kvp.Key)) {
                            lastValues[kvp.Key] = kvp.Value;
                            // Row format is key,value,time; values use ToString with the invariant
                            // culture.
                            streamWriter.Write(kvp.Key + "," + kvp.Value.ToString(CultureInfo.InvariantCulture) + "," + tempTime.ToString(CultureInfo.InvariantCulture) + "\n");
                        }
                        else {
                            lastValues.Add(kvp.Key, kvp.Value);
                            streamWriter.Write(kvp.Key + "," + kvp.Value.ToString(CultureInfo.InvariantCulture) + "," + tempTime.ToString(CultureInfo.InvariantCulture) + "\n");
                        }
                    }
                    if (captureRotation.RuntimeValue) {
                        lastRot = curFacePose.RuntimeValue.rotation;
                        // Head rotation comes from the tracked face pose, and neck and twist from
                        // that head rotation; each becomes a row localRotation,part,x,y,z,w,time.
                        Quaternion head = FaceRigController.Instance.GetLocalHeadRotation(curFacePose.RuntimeValue);
                        Quaternion neck = FaceRigController.Instance.GetLocalNeckRotation(head);
                        Quaternion twist = FaceRigController.Instance.GetLocalTwistRotation(head);
                        streamWriter.Write("localRotation,head," + head.x.ToString(CultureInfo.InvariantCulture) + ", " + head.y.ToString(CultureInfo.InvariantCulture) + "," + head.z.ToString(CultureInfo.InvariantCulture) + "," + head.w.ToString(CultureInfo.InvariantCulture) + "," + tempTime.ToString(CultureInfo.InvariantCulture) + "\n");
                        streamWriter.Write("localRotation,neck," + neck.x.ToString(CultureInfo.InvariantCulture) + ", " + neck.y.ToString(CultureInfo.InvariantCulture) + "," + neck.z.ToString(CultureInfo.InvariantCulture) + "," + neck.w.ToString(CultureInfo.InvariantCulture) + "," + tempTime.ToString(CultureInfo.InvariantCulture) + "\n");
                        streamWriter.Write("localRotation,twist," + twist.x.ToString(CultureInfo.InvariantCulture) + ", " + twist.y.ToString(CultureInfo.InvariantCulture) + "," + twist.z.ToString(CultureInfo.InvariantCulture) + "," + twist.w.ToString(CultureInfo.InvariantCulture) + "," + tempTime.ToString(CultureInfo.InvariantCulture) + "\n");
                    }
                }
            }
        }

        /// <summary>
        /// Builds elapsed minutes:seconds followed by the limit, so 125 s of a 300 s limit gives
        /// 02:05  05:00, with the elapsed part wrapped in a red color tag after messageAppearTime.
        /// </summary>
        void SetTimeMessage () {
            string d, s;
            float t = Mathf.Floor(timeStamper.RuntimeValue / 60);
            d = t.ToString("00");
            t = Mathf.Floor(timeStamper.RuntimeValue % 60);
            s = t.ToString("00");
            timeMessageText.RuntimeValue = "";
            if (timeStamper.RuntimeValue > messageAppearTime) {
                timeMessageText.RuntimeValue += "<color='red'>";
            }
            timeMessageText.RuntimeValue += d + ":" + s;
            if (timeStamper.RuntimeValue > messageAppearTime) {
                timeMessageText.RuntimeValue += "</color>";
            }
            timeMessageText.RuntimeValue += "  " + Mathf.Floor(maxRecordingTime / 60).ToString("00") + ":" + Mathf.Floor(maxRecordingTime % 60).ToString("00");
        }

        /// <summary>
        /// The slider end is set to the playhead's fraction of the timeline (time 6 of length 12
        /// gives 0.5), and the writer is closed before ThinFaceData so the file is complete on disk
        /// when reprocessed; the result callbacks follow from FinishAudioProcessing.
        /// </summary>
        public void StopRecording()
        {
            FaceRigController.Instance.ShowPreview(false);
            curTrackObject.Slider.HighValue = AquiferTimelineController.Instance.GetTime() / AquiferTimelineController.Instance.TimelineLength;
            curTrackObject.SetDataTime(curTrackObject.Slider.LowValue, curTrackObject.Slider.HighValue, true);
            recording = false;
            streamWriter.Close();
            AnimationFileUtility.ThinFaceData(filePath);
            audioRecorder.StopRecording();
            DisableAR();

            RecorderState = AnimationRecorderState.Finished;

            StartCoroutine(FinishAudioProcessing());
        }

        /// <summary>
        /// Waits for the audio file to reach its destination and reports it by its .wav path, then
        /// waits until the track has Data before invoking FinishedRecording with the text file
        /// path.
        /// </summary>
        private IEnumerator FinishAudioProcessing()
        {
            yield return new WaitUntil(()=>audioRecorder.AudioIsReadyInDestination());
            Debug.Log("BlendShapeRecorder::FinishAudioProcessing finished");

            OnAudioRecorded?.Invoke(curTrackObject, filePath.Replace(".txt", ".wav"));

            yield return new WaitUntil(() => curTrackObject.Data != null);

            FinishedRecording.Invoke(curTrackObject, filePath);
        }

        /// <summary>
        /// Shows a wait message until isProcessing is false, then hides it and invokes
        /// FinishedRecording if one is set.
        /// </summary>
        IEnumerator FinishedProcessing()
        {
            MessageBox.Instance.CreateWaitMessage("Processing Recording", "", "This may take a few seconds.");
            yield return new WaitUntil(() => !isProcessing);
            MessageBox.Instance.DisableMessage();
            Debug.Log("Recording Finished");
            if (FinishedRecording != null)
                FinishedRecording(curTrackObject, filePath);
        }

        /// <summary>
        /// Parses the recorded text into a dictionary and writes it back to the same path, then
        /// clears isProcessing so FinishedProcessing can continue.
        /// </summary>
        void ModifyRecording()
        {
            AnimationFileUtility.CreateTxtFromDictionary(
                AnimationFileUtility.CreateDictionaryFromTxt(
                    File.ReadAllText(filePath), "", false, false), filePath);
            isProcessing = false;
        }

        /// <summary>
        /// Activates every AR object, stops plane detection and starts face tracking, places the AR
        /// origin in front of the character's head facing it, then resets the session.
        /// </summary>
        public void EnableAR(Character targetCharacter)
        {
            foreach(GameObject GO in ARSessionObjects)
            {
                GO.SetActive(true);
            }

            ARSession session = ARSessionObjects[0].GetComponent<ARSession>();
            ARSessionOrigin origin = ARSessionObjects[1].GetComponent<ARSessionOrigin>();
            ARCameraManager origCam = origin.camera.GetComponent<ARCameraManager>();

            origin.GetComponent<ARPlaneManager>().subsystem.Stop();
            origin.GetComponent<ARFaceManager>().enabled = true;
            origin.GetComponent<ARFaceManager>().subsystem.Start();
            origCam.GetComponent<ARPoseDriver>().enabled = true;
            // With the default 3.5, the origin sits 3.5 units along the character's forward
            // direction from the head.
            origin.transform.position = targetCharacter.Head.position + targetCharacter.transform.forward * cameraFocusDistance;
            Quaternion lookDirection = Quaternion.LookRotation((targetCharacter.Head.position - origin.transform.position), Vector3.up);
            // Zeroing x and z leaves only the y and w components, a turn about the vertical axis,
            // so the camera faces the head without tilting.
            lookDirection.x = 0;
            lookDirection.z = 0;
            origin.transform.rotation = lookDirection;
            origCam.transform.localPosition = Vector3.zero;
            origCam.transform.rotation = lookDirection;
            origCam.requestedFacingDirection = CameraFacingDirection.User;
            // The Cinemachine brain is disabled so it no longer drives the movie camera, and the
            // camera's current pose is saved for DisableAR.
            Singleton<CameraMgr>.Instance.MovieCamera.GetComponent<CinemachineBrain>().enabled = false;
            cachedCameraPose.rotation = Singleton<CameraMgr>.Instance.movieCamera.transform.rotation;
            cachedCameraPose.position = Singleton<CameraMgr>.Instance.movieCamera.transform.position;
            session.Reset();
        }

        /// <summary>
        /// Undoes EnableAR: face tracking stops before the AR objects are deactivated, and the
        /// movie camera gets its saved pose back before Cinemachine is re-enabled.
        /// </summary>
        public void DisableAR()
        {
            ARSessionObjects[1].GetComponent<ARFaceManager>().subsystem.Stop();
            foreach (GameObject GO in ARSessionObjects)
            {
                GO.SetActive(false);
            }
            Singleton<CameraMgr>.Instance.movieCamera.transform.position = cachedCameraPose.position;
            Singleton<CameraMgr>.Instance.movieCamera.transform.rotation = cachedCameraPose.rotation;
            Singleton<CameraMgr>.Instance.MovieCamera.GetComponent<CinemachineBrain>().enabled = true;
            ARSessionObjects[1].GetComponent<ARSessionOrigin>().camera.GetComponent<ARCameraManager>()
                .GetComponent<ARPoseDriver>().enabled = false;
        }

        public void DiscardVideo()
        {
        }

        public void SendVideo()
        {
        }

        /// <summary>
        /// Always returns null; this recorder adds no exaggeration profile of its own.
        /// </summary>
        public ExaggerationProfile GetAdditionalExaggerationProfile()
        {
            return null;
        }
    }
}
