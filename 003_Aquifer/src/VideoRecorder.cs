/*
 * Records Camera.main to an MP4 at 30 fps with NatSuite, optionally mixing in microphone audio and
 * optionally also writing that audio to a separate 16-bit PCM WAV beside it. StartRecording builds
 * the clock, recorder and camera input and starts the microphone callback; OnSampleBuffer feeds
 * each audio buffer to the MP4 and the WAV stream while recording is set; StopRecording stops
 * audio, finalizes the WAV through Dispose, finishes the MP4 and moves it to a name built from the
 * caller's path and frame count. These calls share the recorder, clock, camera input and stream
 * fields, so StartRecording must run before StopRecording.
 */
using System.Collections;
using System.IO;
using NatSuite.Recorders;
using UnityEngine;
using UnityEngine.UI;
using NatSuite.Devices;
using System;
using NatSuite.Recorders.Clocks;
using NatSuite.Recorders.Inputs;

public class VideoRecorder : MonoBehaviour
{

    #region --Inspector--
    [Header("Recording")]
    [SerializeField] private int videoWidth;
    private int videoHeight;
    [SerializeField, Tooltip("Bits per second")] private int bitrate = 2954880;
    [Header("Microphone")]
    [SerializeField] private bool recordMicrophone;
    [SerializeField] private bool includeAudioFile;
    [SerializeField] private int sampleRate = 44100;
    [SerializeField] private int channelCount = 1;
    #endregion


    #region --Properties--

    public static VideoRecorder Instance { get; private set; }
    public AudioDevice audioDevice { get; private set; }

    #endregion


    #region --Members--
    private MP4Recorder videoRecorder;
    private IClock recordingClock;
    private CameraInput cameraInput;
    private string currentEndPath;
    private int currentFramecount;
    private bool recording;
    private FileStream outputStream;
    private int totalSamples;
    #endregion

    #region --Awake--

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            // Height keeps the screen's aspect ratio with integer division: videoWidth 720 on a
            // 1080×2340 screen gives 720 × 2340 / 1080 = 1560.
            videoHeight = (videoWidth * Screen.height) / Screen.width;
            return;
        }

        Destroy(gameObject);
    }

    /// <summary>
    /// Asks for microphone access once at startup and only logs the outcome.
    /// </summary>
    public IEnumerator Start()
    {
        yield return Application.RequestUserAuthorization(UnityEngine.UserAuthorization.Microphone);
        if (Application.HasUserAuthorization(UnityEngine.UserAuthorization.Microphone))
        {
            Debug.Log("Microphone found");
        }
        else
        {
            Debug.Log("Microphone not found");
        }
    }
    #endregion
     
    #region --Record--

    public IEnumerator StartRecording(string filePath, bool includeAudio = true)
    {
        currentEndPath = filePath;
        includeAudioFile = includeAudio;

        // Start recording
        recordingClock = new RealtimeClock();
        videoRecorder = new MP4Recorder(
            videoWidth,
            videoHeight,
            30,
            recordMicrophone ? sampleRate : 0,
            recordMicrophone ? channelCount : 0,
            bitrate
    );

        // Create recording inputs
        cameraInput = new CameraInput(videoRecorder, recordingClock, Camera.main);

        if (recordMicrophone)
        {
            var query = new MediaDeviceQuery(MediaDeviceCriteria.AudioDevice);
            audioDevice = query.current as AudioDevice;
            if (includeAudioFile && outputStream == null)
            {
                outputStream = new FileStream(currentEndPath + ".wav", FileMode.Create);
                // Reserves 44 zero bytes at the start, which WriteHeader later overwrites once the
                // data length is known.
                for (int i = 0; i < 44; i++)
                {
                    outputStream.WriteByte(0);
                }
            }
            audioDevice.StartRunning((sampleBuffer, timestamp) => OnSampleBuffer(sampleBuffer, (long)timestamp));
        }

        // Set only after everything is built; OnSampleBuffer drops every buffer until then.
        recording = true;
        yield return null;
    }

    /// <summary>
    /// As async void, the method returns to its caller at the first await, so the MP4 may still be
    /// finishing and not yet moved when the caller continues.
    /// </summary>
    public async void StopRecording(int framecount = 0)
    {
        currentFramecount = framecount;
        // Cleared first so audio callbacks arriving during shutdown are dropped instead of
        // reaching a finishing recorder.
        recording = false;
        if (recordMicrophone)
        {
            audioDevice.StopRunning();
            if (includeAudioFile)
            {
                Dispose();
            }
        }

        cameraInput.Dispose();
        cameraInput = null;
        var path = await videoRecorder.FinishWriting();
        videoRecorder = null;
        Debug.Log($"Saved recording to: {path}");
        // Builds the final name: path "clip" with framecount 120 becomes
        // "clip__Framecount_120_.mp4".
        currentEndPath = currentEndPath + "__Framecount_" + currentFramecount.ToString() + "_" + ".mp4";
        // Remove an earlier take at the same path so the move doesn't throw.
        if (File.Exists(currentEndPath))
        {
            File.Delete(currentEndPath);
        }
        File.Move(path, currentEndPath);
    }
    

    private void OnSampleBuffer(float[] sampleBuffer, long timestamp)
    {
        if (!recording)
        {
            return;
        }

        // Samples are stamped with the same clock the camera input uses, so audio and video share
        // one timeline.
        videoRecorder.CommitSamples(sampleBuffer, recordingClock.timestamp);
        
        if (includeAudioFile)
        {
            // Creates the WAV here if StartRecording did not, reserving the same 44 header bytes.
            if (outputStream == null)
            {
                outputStream = new FileStream(currentEndPath + ".wav", FileMode.Create);
                for (int i = 0; i < 44; i++)
                {
                    outputStream.WriteByte(0);
                }
            }
            short[] intData = new short[sampleBuffer.Length];
            Byte[] bytesData = new Byte[intData.Length * 2];
            for (int i = 0; i < sampleBuffer.Length; i++)
            {
                // Converts floats in [-1, 1] to 16-bit PCM by scaling with 32767 and truncating:
                // 0.5 gives 16383.
                intData[i] = (short)(sampleBuffer[i] * short.MaxValue);
            }
            // BlockCopy keeps the machine's byte order, which matches WAV's little-endian layout
            // on little-endian devices.
            Buffer.BlockCopy(intData, 0, bytesData, 0, bytesData.Length);

            outputStream.Write(bytesData, 0, bytesData.Length);

            totalSamples += sampleBuffer.Length;
        }
    }

    /// <summary>
    /// Overwrites the 44 reserved bytes with a canonical PCM header whose fields add up to exactly
    /// 44 bytes. ChunkSize is the file length minus 8, and at 44100 Hz mono ByteRate is 44100 × 1 ×
    /// 2 = 88200 and BlockAlign is 2. Int values written with a length of 2 keep their low two
    /// bytes on little-endian machines. The data size is totalSamples × 2 because samples of all
    /// channels are counted together.
    /// </summary>
    private void WriteHeader()
    {
        outputStream.Seek(0, SeekOrigin.Begin);

        // ChunkID
        outputStream.Write(System.Text.Encoding.UTF8.GetBytes("RIFF"), 0, 4);

        // ChunkSize
        outputStream.Write(BitConverter.GetBytes(outputStream.Length - 8), 0, 4);

        // Format
        outputStream.Write(System.Text.Encoding.UTF8.GetBytes("WAVE"), 0, 4);

        // Subchunk1ID
        outputStream.Write(System.Text.Encoding.UTF8.GetBytes("fmt "), 0, 4);
        // Subchunk1Size
        outputStream.Write(BitConverter.GetBytes(16), 0, 4);
        // AudioFormat
        outputStream.Write(BitConverter.GetBytes((UInt16)1), 0, 2);
        // NumChannels
        outputStream.Write(BitConverter.GetBytes(channelCount), 0, 2);
        // SampleRate
        outputStream.Write(BitConverter.GetBytes(sampleRate), 0, 4);
        // ByteRate
        outputStream.Write(BitConverter.GetBytes(sampleRate * channelCount * 2), 0, 4);
        // BlockAlign
        outputStream.Write(BitConverter.GetBytes((UInt16)(channelCount * 2)), 0, 2);
        // BitsPerSample
        outputStream.Write(BitConverter.GetBytes((UInt16)16), 0, 2);


        // Subchunk2ID
        outputStream.Write(System.Text.Encoding.UTF8.GetBytes("data"), 0, 4);
        // Subchunk2Size
        outputStream.Write(BitConverter.GetBytes(totalSamples * 2), 0, 4);

    }

    /// <summary>
    /// Does nothing when no WAV is open; otherwise writes the header, closes the file and clears
    /// the field so the next recording opens a new one.
    /// </summary>
    public void Dispose()
    {
        if (outputStream == null)
        {
            return;
        }
        
        this.WriteHeader();
        outputStream.Dispose();
        outputStream = null;
    }

    #endregion

    #region --Utilities--

    /// <summary>
    /// Builds a full recorder and camera input, waits 0.25 s, then hands off to PrepareStop, which
    /// finishes the MP4 and deletes it.
    /// </summary>
    private IEnumerator PrepareForRecording()
    {
        Debug.Log("Preparing for Recording");

        // includeAudioFile is cleared here and restored in PrepareStop so that this run writes no
        // WAV.
        bool include = includeAudioFile;
        includeAudioFile = false;

        recordingClock = new RealtimeClock();
        videoRecorder = new MP4Recorder(
           videoWidth,
           videoHeight,
           30,
           recordMicrophone ? sampleRate : 0,
           recordMicrophone ? channelCount : 0,
           bitrate
       );

        // Create recording inputs
        cameraInput = new CameraInput(videoRecorder, recordingClock, Camera.main);

        if (recordMicrophone)
        {
            var query = new MediaDeviceQuery(MediaDeviceCriteria.AudioDevice);
            audioDevice = query.current as AudioDevice;
        }

        yield return new WaitForSeconds(0.25f);

        PrepareStop(include);
    }

    async void PrepareStop(bool include)
    {
        if (recordMicrophone)
        {
            audioDevice.StopRunning();
            if (includeAudioFile)
            {
                Dispose();
            }
        }

        cameraInput.Dispose();
        cameraInput = null;
        var path = await videoRecorder.FinishWriting();
        videoRecorder = null;
        includeAudioFile = include;
        File.Delete(path);
        Debug.Log("Prepared for Recording");
    }

    #endregion 
}
