/*
 * Runs a camera-capture session in three phases: preparation, where joystick and slider input
 * steer an AR view; a countdown; and timed recording that ends by handing a capture to a caller.
 * FixedUpdate sends the current world position, rotation and scale to CameraMgr on every physics
 * step, while Update reads input only during preparation and advances the timer only while
 * recording. ReadyRecording resets the sliders and opens the preparation phase, and StartRecording
 * begins the countdown. Progress is announced through static actions, and the callback given to
 * StartRecording receives the CaptureContainer that CameraMgr returns when recording stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DALVEBEX.TransformCapture;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Aquifer.Flow;

namespace Aquifer.CameraCapture
{
    public class CameraRecorder : Singleton<CameraRecorder>
    {
        [SerializeField] const int DEFAULT_PLAYBACK_FRAMERATE = 30;

        [SerializeField] private float moveSpeed = 5f;
        [SerializeField] private float rotationSpeed = 15f;

        [SerializeField] private FloatVariable timeStamper;
        [SerializeField] private StringVariable timeMessageText;

        public float staticRecordDuration = 5f;
        [SerializeField] private string filePath;

        [SerializeField] private FixedJoystick preRecordLeft;
        [SerializeField] private FixedJoystick preRecordRight;
        [SerializeField] private Slider recordScaleSlider;
        [SerializeField] private Slider preRecordScaleSlider;
        [SerializeField] private CanvasGroup preRecordscaleSliderGroup;

        [SerializeField] private Slider frameRateSlider;
        [SerializeField] private Text frameRateText;
        [SerializeField] private Text scaleARText;

        [SerializeField] private float maxRecordingTime;

        /// <summary>
        /// Countdown length in seconds; each second raises OnCountdownUpdate with the count still
        /// remaining.
        /// </summary>
        private int delayTime = 3;
        /// <summary>
        /// Display multiplier for the frame-rate slider: a slider value of 0.5 shows as 10.0.
        /// </summary>
        private float maxSmoothing = 20;
        private Dictionary<string, Vector3> lastValues = new Dictionary<string, Vector3>();
        private Vector2 worldRotation = Vector2.zero;
        private Vector2 worldPosition = Vector2.zero;
        /// <summary>
        /// Starts at 1 and is replaced by the snapped pre-record slider value once preparation
        /// input is read.
        /// </summary>
        private float worldScaleSize = 1f;

        private bool recording = false;
        private bool preRecording = false;

        public static UnityAction<int, bool> OnCountdownUpdate;
        public static UnityAction OnRecordingStart;
        /// <summary>
        /// Static, so it holds the callback from the latest StartRecording call, shared by every
        /// instance.
        /// </summary>
        public static UnityAction<CaptureContainer> FinishedRecording;

        public override void Awake()
        {
            base.Awake();
            recordScaleSlider.minValue = 0.01f;
            preRecordScaleSlider.minValue = 0.01f;
            frameRateSlider.minValue = 0.1f;
        }

        private void FixedUpdate()
        {
            // Runs in every phase, so after preparation ends the last joystick and scale values
            // keep being applied.
            CameraMgr.Instance.ARFixedMoveInput(worldPosition, worldRotation, worldScaleSize);
        }

        private void Update()
        {
            // Inputs
            CalculateInputs();

            // Main loop
            if (recording)
            {
                RecordFrames();
            }
        }

        private void CalculateInputs()
        {
            // Input is frozen outside preparation, so the values sent from FixedUpdate stay fixed
            // during recording.
            if (!preRecording)
            {
                return;
            }

            // A hidden or missing control leaves its value at whatever was last read.
            if (preRecordLeft != null && preRecordLeft.gameObject.activeInHierarchy)
            {
                worldPosition = new Vector2(preRecordLeft.Horizontal, preRecordLeft.Vertical);
            }
            if (preRecordRight != null && preRecordRight.gameObject.activeInHierarchy)
            {
                worldRotation = new Vector2(preRecordRight.Horizontal, preRecordRight.Vertical);
            }
            if (preRecordScaleSlider != null && preRecordScaleSlider.gameObject.activeInHierarchy)
            {
                // Uses the SliderSnap value, so the scale moves in snapped steps rather than
                // following the raw slider.
                worldScaleSize = preRecordScaleSlider.GetComponent<SliderSnap>().GetSnapValue();
            }

            scaleARText.text = "x" + worldScaleSize.ToString();
            frameRateText.text = (frameRateSlider.value * maxSmoothing).ToString("0.0");
        }

        public void ReadyRecording()
        {
            // minValue was set to 0.01 in Awake, so each session starts at scale 0.01.
            preRecordScaleSlider.value = preRecordScaleSlider.minValue;
            // Displays as 10.0 and gives a capture pace of 8 when recording starts.
            frameRateSlider.value = 0.5f;

            CameraMgr.Instance.SetupARView();
            preRecording = true;
        }

        public void StartRecording(string folderPath, UnityAction<CaptureContainer> callback)
        {
            FinishedRecording = callback;
            preRecordscaleSliderGroup.alpha = 0.5f;
            // Locks the scale controls during the countdown and recording; StopRecording unlocks
            // them.
            preRecordscaleSliderGroup.interactable = false;
            StartCoroutine(Countdown(folderPath));
        }

        private IEnumerator Countdown(string folderPath)
        {
            int counter = delayTime;
            // With delayTime 3 this reports 3, 2 and 1 one second apart, then 0 with false to
            // close the countdown.
            while (counter > 0)
            {
                Debug.Log("Countdown time = " + counter);
                OnCountdownUpdate(counter, true);
                yield return new WaitForSeconds(1);
                counter--;
            }
            OnCountdownUpdate(counter, false);

            // Beginning of file recording
            string date = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
            string fileDescription = "CameraRecording-" + date;
            filePath = Path.Combine(folderPath, fileDescription + ".txt");
            // Ensure the directory exists
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // The timer restarts at zero, so maxRecordingTime applies to this recording alone.
            timeStamper.RuntimeValue = 0;
            lastValues.Clear();

            // Carries the scale chosen during preparation over to the recording slider.
            recordScaleSlider.value = preRecordScaleSlider.value;
            // The inverse of the frame-rate slider times 4: 0.5 gives 8, and the minimum 0.1 gives
            // 40.
            float capturePace = (1f / frameRateSlider.value) * 4f;
            CameraMgr.Instance.ARRecordStart(capturePace);

            OnRecordingStart();
            // From the next Update the timer runs and input reading stops.
            recording = true;
            preRecording = false;
            Debug.Log("Camera Recorder start called");
        }

        public void RecordFrames()
        {
            // Accumulates scaled frame time, so the limit is measured in game seconds.
            timeStamper.RuntimeValue += Time.deltaTime;

            // Once the limit is reached, StopRecording clears recording, so this check fires only
            // once per session.
            if (timeStamper.RuntimeValue >= maxRecordingTime)
            {
                StopRecording();
            }
        }

        /// <summary>
        /// Only resets the phase flags, without touching CameraMgr, the slider group or the
        /// callback.
        /// </summary>
        public void ClearRecord()
        {
            recording = false;
            preRecording = false;
        }

        public void StopRecording()
        {
            preRecordscaleSliderGroup.alpha = 1;
            preRecordscaleSliderGroup.interactable = true;
            CaptureContainer cameraCap = CameraMgr.Instance.ARRecordStop();

            // The flags are cleared before the transition, so Update no longer advances the timer.
            recording = false;
            preRecording = false;

            CameraMgr.Instance.TransitionToFlow();

            FinishedProcessing(cameraCap);
        }

        private void FinishedProcessing(CaptureContainer cameraCap)
        {
            // The timeline and the snapshots are each logged only when present in the container.
            if (cameraCap.timeline != null) Debug.Log("Camera Recording Finished: " + cameraCap.timeline.duration);
            if (cameraCap.snapshots != null) Debug.Log("Camera Snapshots Finished: " + cameraCap.snapshots.Count);

            // Skipped when no callback was supplied to StartRecording.
            if (FinishedRecording != null) FinishedRecording(cameraCap);
        }
    }
}
