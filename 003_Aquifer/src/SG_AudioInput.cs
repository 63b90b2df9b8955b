/*
 * Feeds audio to the speech engine once SGComState has an engine handle. Each frame, Update
 * measures how many new samples the microphone or the playing clip has produced, counting wraps of
 * the looping clip. submitAudioData then copies those samples into unmanaged memory and passes
 * them to the engine. A successful submit signals a wait handle that wakes a background task, and
 * that task ticks the engine until it reports no remaining frames. ShutDown stops the task and
 * must run before the engine is destroyed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

using ZenveTor;

public class SG_AudioInput : SG_SingletonBehaviour<SG_AudioInput> {
    private AudioSource mAudioSource;
    private string mMicDeviceName;
    /// <summary>
    /// These positions are sample indices into the looping clip. Previous and current bound each
    /// frame's new samples, mSamplesReady counts samples not yet submitted, and mTransmitStartPos
    /// is where the next submit starts reading.
    /// </summary>
    private uint mCurrentReadPos = 0;
    private uint mPreviousReadPos = 0;
    private uint mSamplesReady = 0;
    private uint mTransmitStartPos = 0;

    /// <summary>
    /// AutoReset means several Set calls before the worker waits wake it only once. That is enough,
    /// because each wake ticks until no frames remain.
    /// </summary>
    private EventWaitHandle audioInputWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
    private volatile bool mProcessThreadRunning = false;
    private Task processTask;

    protected override void onAwake() {
        mAudioSource = GetComponent<AudioSource>();
    }

    // Called for initialisation
    void Start() {
        // Uses the first device, so at least one microphone must be present.
        mMicDeviceName = getAudioInputDeviceNames()[0];
    }

    // cover mic to source and vic-vasa
    void Update() {
        if (SG_Singleton<SGComState>.Instance.mEngineHandle != IntPtr.Zero) {
            if (!mProcessThreadRunning) { // process thread has to start here instead of Start(), because it is dependent of engineHandle
                mProcessThreadRunning = true;
                processTask = Task.Run(process_frames);
            }
            // With no clip yet, or while the microphone is recording, the microphone path runs. A
            // clip that is not a recording is played and streamed instead.
            if (!mAudioSource.clip || Microphone.IsRecording(mMicDeviceName)) {
                listenMicrophone();
            }
            else {
                streamAudioFile();
            }
            submitAudioData();
        }
    }

    public void ShutDown() {
        mProcessThreadRunning = false;
        // Set releases a worker blocked in WaitOne so it can see the cleared flag and exit. Wait
        // then blocks until the task has finished.
        audioInputWaitHandle.Set();
        if (processTask != null) {
            processTask.Wait();
        }
    }

    // Returns the names of current microphone devices
    private string[] getAudioInputDeviceNames() {
        return Microphone.devices;
    }

    private void listenMicrophone() {
        // The first call opens a looping recording at the engine's rate and clears every position.
        if (mAudioSource.clip == null) {
            mSamplesReady = 0;
            mTransmitStartPos = 0;
            mPreviousReadPos = 0;
            mCurrentReadPos = 0;
            mAudioSource.clip = Microphone.Start(mMicDeviceName, true, SGComState.mMicrophoneRecordDurationInSeconds, (int)SG_Singleton<SGComState>.Instance.mSampleRateHz);
        }

        mCurrentReadPos = (uint)Microphone.GetPosition(mMicDeviceName);
        // A smaller position means the recording wrapped. For example, with a total of 882000,
        // previous 881000 and current 500, this adds 1000 + 500 = 1500 samples.
        if (mPreviousReadPos > mCurrentReadPos) {
            mSamplesReady += SG_Singleton<SGComState>.Instance.mTotalSamplesForRecordDuration - mPreviousReadPos;
            mSamplesReady += mCurrentReadPos;
        }
        else if (mPreviousReadPos != mCurrentReadPos) {
            mSamplesReady += (mCurrentReadPos - mPreviousReadPos);
        }

        mPreviousReadPos = mCurrentReadPos;
    }

    private void streamAudioFile() {
        // Restarts playback and clears the positions whenever the clip has stopped.
        if (!mAudioSource.isPlaying) {
            mSamplesReady = 0;
            mTransmitStartPos = 0;
            mPreviousReadPos = 0;
            mCurrentReadPos = 0;

            mAudioSource.Play();
        }

        mCurrentReadPos = (uint)mAudioSource.timeSamples;

        // Same wrap rule as the microphone, but measured against the clip length.
        if (mPreviousReadPos > mCurrentReadPos) {
            mSamplesReady += (uint)mAudioSource.clip.samples - mPreviousReadPos;
            mSamplesReady += mCurrentReadPos;
        }
        else if (mPreviousReadPos != mCurrentReadPos) {
            mSamplesReady += (mCurrentReadPos - mPreviousReadPos);
        }

        mPreviousReadPos = mCurrentReadPos;
    }

    // Submit the captured audio data to the SG Engine
    private void submitAudioData() {
        if (mSamplesReady == 0) {
            return;
        }
        // Reads exactly the pending samples, starting at mTransmitStartPos, into a new array. At 4
        // bytes per sample, 1500 samples become 6000 bytes.
        float[] mWaveBuffer = new float[(int)mSamplesReady];
        mAudioSource.clip.GetData(mWaveBuffer, (int)mTransmitStartPos);
        
        int audioInputBufferByteSize = sizeof(float) * mWaveBuffer.Length;
        IntPtr audioInputBuffer = Marshal.AllocHGlobal(audioInputBufferByteSize);

        Marshal.Copy(mWaveBuffer, 0, audioInputBuffer, mWaveBuffer.Length);
        SG_COM.SG_COM_Error err = SG_COM.SG_COM_InputAudio(SG_Singleton<SGComState>.Instance.mEngineHandle, audioInputBuffer, (uint)audioInputBufferByteSize);
        if (err != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
        {
            Debug.Log("[SGCOM] : Failed to input audio: " + err);
            SG_Singleton<SGComState>.Instance.LogException(err);
        }
        else
        {
            // The worker is woken only after the engine accepts the audio.
            audioInputWaitHandle.Set();
        }

        // The read start advances whether or not the submit succeeded, then wraps. For example,
        // 881500 + 1500 = 883000 becomes 1000 for an 882000-sample clip.
        mTransmitStartPos += mSamplesReady;
        if (mTransmitStartPos >= mAudioSource.clip.samples) {
            mTransmitStartPos -= (uint)mAudioSource.clip.samples;
        }
        mSamplesReady = 0;
        Marshal.FreeHGlobal(audioInputBuffer);
    }


    /// <summary>
    /// Runs on a worker thread. After each wake it ticks until the engine reports no frames
    /// remaining or shutdown is requested; an error does not end the inner loop.
    /// </summary>
    private void process_frames() {
        int num_remaining = 0;
        int num_frames = 0;

        while (mProcessThreadRunning) {
            audioInputWaitHandle.WaitOne();

            // Seeding num_remaining with 1 makes each wake tick at least once before the engine's
            // reported count takes over.
            num_remaining = 1;
            while (num_remaining > 0 && mProcessThreadRunning) {
                SG_COM.SG_COM_Error err;

                err = SG_COM.SG_COM_ProcessTick(SG_Singleton<SGComState>.Instance.mEngineHandle, out num_frames, out num_remaining);
                if (err != SG_COM.SG_COM_Error.SG_COM_ERROR_OK) {
                    Debug.Log("[SGCOM] : Failed to process frame: " + err);
                    SG_Singleton<SGComState>.Instance.LogException(err);
                }
            }
        }
    }
}
