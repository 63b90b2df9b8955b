/*
 * Manages the native speech-animation session and shares its handles and audio settings with the
 * other components. InitialiseAPIs initialises the library once with the license. StartSession
 * loads character data from a TextAsset or from a file, creates a player, and then creates an
 * engine bound to that player, setting the mood if one is given. EndSession destroys the engine
 * and then the player, and ShutDownAPIs shuts the library down, so the expected order is
 * initialise, start, end, shut down. SG_AudioInput reads mEngineHandle, mSampleRateHz and
 * mTotalSamplesForRecordDuration from this singleton to capture and submit audio.
 */
using System;
using System.Text;
using UnityEngine;
using System.Runtime.InteropServices;

using ZenveTor;

public class SGComState : SG_Singleton<SGComState>
{
    // Callbacks
    [AOT.MonoPInvokeCallback(typeof(SG_COM.SG_COM_EngineStatusCallback))]
    public static void EngineStatusCallback(IntPtr engine_handle, SG_COM.SG_COM_Status status, [MarshalAs(UnmanagedType.LPStr)] string message, IntPtr custom_engine_data)
    {
    }

    /// <summary>
    /// Receives log text from the native library through mLoggingDelegate and writes it to the
    /// Unity console. EngineStatusCallback above has an empty body, so engine status reports are
    /// accepted and dropped.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(SG_COM.SG_COM_EngineStatusCallback))]
    public static void LoggingCallback([MarshalAs(UnmanagedType.LPStr)] string message)
    {
        Debug.Log(message);
    }

    // Class for SG COM
    public IntPtr mEngineHandle = IntPtr.Zero;
    /// <summary>
    /// Both handles stay IntPtr.Zero until StartSession creates them. EndSession destroys each
    /// non-zero handle and resets it, and SG_AudioInput waits for mEngineHandle to become non-zero
    /// before it feeds any audio.
    /// </summary>
    public IntPtr mPlayerHandle = IntPtr.Zero;

    // Audio input rate
    SG.SG_AudioSampleRate mAudioSampleRate = SG.SG_AudioSampleRate.SG_AUDIO_44_1_KHZ;
    /// <summary>
    /// Stays zero until StartSession gets past player creation, then holds the Hz value for
    /// mAudioSampleRate. SG_AudioInput uses it as the microphone recording rate.
    /// </summary>
    public uint mSampleRateHz = 0;

    // Audio Settings
    public const int mMicrophoneRecordDurationInSeconds = 20;               // The duration of the microphone buffer
    /// <summary>
    /// Length of the looping microphone clip in samples, computed as
    /// mMicrophoneRecordDurationInSeconds times mSampleRateHz. SG_AudioInput uses it to count the
    /// samples that follow a wrap of the record position.
    /// </summary>
    public uint mTotalSamplesForRecordDuration = 0;
    const SG.SG_AudioSampleType mAudioSampleType = SG.SG_AudioSampleType.SG_AUDIO_FLOAT_32;  // The audio sample type that the Engine expects to receive
    const uint mUserDataSampleSize = 0;                                // Custom struct size

    // Animation delays
    const float mInputBufferSeconds = 0.03f;                        // Buffer size that we are allowed to submit to the engine
    const float mOutputBufferSeconds = 0.03f;                        // When outputting, specify a fixed duration that we do not care about exceeding

    public bool mPlayerInitialised = false;

    /// <summary>
    /// Must be non-empty before InitialiseAPIs runs, because that method returns early on a null or
    /// empty license.
    /// </summary>
    public static string license = "";
    /// <summary>
    /// StartSession reads the character file from this folder when it gets no config asset. The
    /// file name is the prefab name plus ".k".
    /// </summary>
    string res_dir = Application.dataPath + "/StreamingAssets/";

    /// <summary>
    /// The delegates are held in static fields so the instances handed to native code stay
    /// referenced and are not garbage-collected while the library may still call them.
    /// </summary>
    static SG_COM.SG_COM_EngineStatusCallback mEngineStatusDelegate = new SG_COM.SG_COM_EngineStatusCallback(SGComState.EngineStatusCallback);
    static SG.SG_LoggingCallback mLoggingDelegate = new SG.SG_LoggingCallback(SGComState.LoggingCallback);

    /// <summary>
    /// Set only when SG_COM_Initialize returns an error.
    /// </summary>
    public bool SGComFailed = false;

    bool apiInitialized = false;
    /// <summary>
    /// Initialises the native library once with the license and logging delegate. The
    /// apiInitialized guard makes repeat calls return immediately.
    /// </summary>
    public void InitialiseAPIs()
    {
        if(apiInitialized == true)
        {
            Debug.Log("SG Com api already initialized."); 
            return;
        }

        if (String.IsNullOrEmpty(license))
        {
            Debug.Log("[SGCOM] : Failed to get SG Com license!");
            return;
        }

        // The license is copied into unmanaged ANSI memory, which is released once
        // SG_COM_Initialize returns.
        IntPtr keyPtr = Marshal.StringToHGlobalAnsi(license);

        SG_COM.SG_COM_Error err = SG_COM.SG_COM_Initialize(SG.SG_LoggingLevel.SG_LOGLEVEL_NONE, SGComState.mLoggingDelegate, keyPtr, IntPtr.Zero, IntPtr.Zero);
        if (err != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
        {
            Debug.Log("[SGCOM] : Failed to initialise SG Com");
            SGComFailed = true;
            LogException(err);
        }

        Marshal.FreeHGlobal(keyPtr);

        apiInitialized = true;
    }

    /// <summary>
    /// SG_App calls this on quit after EndSession, so the handles are already destroyed when the
    /// library shuts down.
    /// </summary>
    public void ShutDownAPIs()
    {
        SG_COM.SG_COM_Error err;

        err = SG_COM.SG_COM_Shutdown();
        if (err != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
        {
            Debug.Log("[SGCOM] : Failed to shutdown SG Com");
            LogException(err);
        }
    }

    // Start a speech animation engine session
    public bool StartSession(GameObject avatarPrefab, float? cliplength_sec = null, string mood = null, int? sampleRate = null, TextAsset configFile = null)
    {

        // Collects the result of each step. A failed create or a failed mood query makes the
        // method return false, but the unmanaged blocks are still freed at the end.
        bool bSuccess = true;

        string res_path;
        byte[] binaryData;
        IntPtr mFileBinding;
        // A supplied TextAsset takes priority over the file on disk. In both cases the bytes go
        // into one unmanaged block that the player and engine configs both point to.
        if (configFile != null)
        {
            binaryData = configFile.bytes;
            mFileBinding = Marshal.AllocHGlobal(binaryData.Length);
            Marshal.Copy(binaryData, 0, mFileBinding, binaryData.Length);
        }
        else
        {
            // Throws if avatarPrefab is null or if File.ReadAllBytes cannot find the file.
            res_path = this.res_dir + avatarPrefab.name + ".k";
            binaryData = System.IO.File.ReadAllBytes(res_path);
            mFileBinding = Marshal.AllocHGlobal(binaryData.Length);
            Marshal.Copy(binaryData, 0, mFileBinding, binaryData.Length);
        }

        //
        // Create the Player
        //
        SG_COM.SG_COM_PlayerConfig playerConfig = new SG_COM.SG_COM_PlayerConfig();
        playerConfig.character_file_in_memory = mFileBinding;
        playerConfig.character_file_bytes = (uint)binaryData.Length;

        // A known clip length gets one extra second of buffer, so 5 s gives 6 s. Without a clip
        // length, mOutputBufferSeconds is used.
        if (cliplength_sec != null)
        {
            playerConfig.buffer_sec = (float)cliplength_sec + 1;
        }
        else
        {
            playerConfig.buffer_sec = SGComState.mOutputBufferSeconds;
        }

        playerConfig.animation_type = SG.SG_AnimationType.SG_NORMAL_ANIMATION; 

        // The struct is marshalled into unmanaged memory. This block and mFileBinding are freed at
        // the end of the method whether or not the creates succeed.
        IntPtr player_config_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(playerConfig));
        Marshal.StructureToPtr(playerConfig, player_config_ptr, true);

        // The engine is created only when the player was, because the engine config links to
        // mPlayerHandle.
        SG_COM.SG_COM_Error err = SG_COM.SG_COM_CreatePlayer(player_config_ptr, out mPlayerHandle);
        if (err != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
        {
            Debug.Log(err);
            LogException(err);
            bSuccess = false;
        }
        else
        {
            //
            // Create the Speech Engine
            //

            SG_COM.SG_COM_EngineConfig config = new SG_COM.SG_COM_EngineConfig();
            config.character_file_in_memory = mFileBinding;
            config.character_file_bytes = (uint)binaryData.Length;

            config.audio_sample_type = SGComState.mAudioSampleType;
            // set sample rate (if anything is specified, otherwise just go with default rate)
            if (sampleRate != null)
            {
                // Only an explicit sampleRate replaces mAudioSampleRate, and the new value carries
                // over to later sessions.
                mAudioSampleRate = SG.getSampleRateEnum((int)sampleRate);
            }
            config.audio_sample_rate = mAudioSampleRate;
            // Uses the same buffer rule as the player, so the player and engine get equal buffer
            // lengths.
            if (cliplength_sec != null)
            {
                config.buffer_sec = (float)cliplength_sec + 1;
            }
            else
            {
                config.buffer_sec = SGComState.mOutputBufferSeconds;
            }
            config.local_player = mPlayerHandle;
            config.engine_broadcast_callback = null;
            config.engine_status_callback = SGComState.mEngineStatusDelegate;
            config.flag = SG_COM.SG_COM_EngineConfigFlag.SG_COM_ENGINE_CONFIG_NONE;
            config.custom_engine_data = IntPtr.Zero;

            IntPtr config_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(config));
            Marshal.StructureToPtr(config, config_ptr, true);

            // Computed here so SG_AudioInput opens the microphone at the engine's rate. For
            // example, at 44100 Hz the 20 s buffer holds 882000 samples.
            mSampleRateHz = SG.get_audio_sample_rate(mAudioSampleRate);
            mTotalSamplesForRecordDuration = (uint)mMicrophoneRecordDurationInSeconds * mSampleRateHz;

            err = SG_COM.SG_COM_CreateEngine(config_ptr, out mEngineHandle);
            if (err != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
            {
                Debug.Log(err);
                LogException(err);
                bSuccess = false;
            }

            
            // config_ptr is freed as soon as SG_COM_CreateEngine returns.
            Marshal.FreeHGlobal(config_ptr);

            // The mood list and mood names pass through 1024-capacity StringBuilders. The list is
            // only logged.
            StringBuilder moodlist = new StringBuilder(1024);
            SG_COM.SG_COM_GetMoodList(mEngineHandle, moodlist, 1024);
            Debug.Log("all Moods : " + moodlist);

            if (mood != null)
            {
                // The mood name is lowercased before SG_COM_SetMood. Its result is not checked, so
                // the GetMood call below logs the mood that is actually in effect.
                mood = mood.ToLower();
                StringBuilder moodNameSB = new StringBuilder(mood);
                SG_COM.SG_COM_SetMood(mEngineHandle, moodNameSB);
            }

            StringBuilder currentMood = new StringBuilder(1024);
            err = SG_COM.SG_COM_GetMood(mEngineHandle, currentMood, 1024);
            if (err != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
            {
                Debug.Log(err);
                LogException(err);
                bSuccess = false;
            }
            else
            {
                Debug.Log("Current mood: " + currentMood);
            }

        }
        Marshal.FreeHGlobal(mFileBinding);
        Marshal.FreeHGlobal(player_config_ptr);
        return bSuccess;
    }

    /// <summary>
    /// SG_App calls this on quit. It only ends the session and leaves the library initialised.
    /// </summary>
    public void OnDestroy()
    {
        Debug.Log("Freeing up SG Lib");
        EndSession();
    }

    // End an active speech animation engine session
    public void EndSession()
    {
        // Destroys the engine before the player it links to. Each handle is zeroed even if its
        // destroy call fails, so repeated calls do nothing.
        SG_COM.SG_COM_Error err;

        if (mEngineHandle != IntPtr.Zero)
        {
            err = SG_COM.SG_COM_DestroyEngine(mEngineHandle);
            if (err != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
            {
                Debug.Log("[SGCOM] : Failed to destroy engine");
                LogException(err);
            }

            mEngineHandle = IntPtr.Zero;
        }

        if (mPlayerHandle != IntPtr.Zero)
        {
            err = SG_COM.SG_COM_DestroyPlayer(mPlayerHandle);
            if (err != SG_COM.SG_COM_Error.SG_COM_ERROR_OK)
            {
                Debug.Log("[SGCOM] : Failed to destroy player");
                LogException(err);
            }

            mPlayerHandle = IntPtr.Zero;
            mPlayerInitialised = false;
        }
    }

    /// <summary>
    /// Only the exception error code has extra text to fetch. Other codes log nothing here, so
    /// callers log the code themselves.
    /// </summary>
    public void LogException(SG_COM.SG_COM_Error ec)
    {
        if (ec == SG_COM.SG_COM_Error.SG_COM_ERROR_EXCEPTION)
        {
            IntPtr ptr = SG_COM.SG_COM_GetExceptionText();
            if (ptr != IntPtr.Zero)
            {
                Debug.Log("[SGCOM] : " + Marshal.PtrToStringAnsi(ptr));
            }
            else
            {
                Debug.Log("[SGCOM] : Failed to get exception text.");
            }
        }
    }
}
