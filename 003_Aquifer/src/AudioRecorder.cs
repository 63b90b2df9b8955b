/*
 * Records microphone audio to a WAV file with NatSuite, as a ScriptableObject asset. The expected
 * order is InitializeRecording to request permission, StartRecording with a path that has no
 * extension, then StopRecording, and after that polling AudioIsReadyInDestination. The microphone
 * can be chosen by name through GetMics and SetCurrentMic; otherwise the system's current device
 * is used. The selected device is held in audioDevice and shared by all these methods.
 */
using System.Collections;
using System.Collections.Generic;
using NatSuite.Devices;
using NatSuite.Recorders;
using UnityEngine;
using System;
using System.IO;

[CreateAssetMenu(fileName = "AudioRecorder", menuName = "Data/Recorders/Audio")]
public class AudioRecorder : ScriptableObject
{
    /// <summary>
    /// Both values are passed to each new WAVRecorder; the defaults give mono audio at 44.1 kHz.
    /// </summary>
    [SerializeField] private int sampleRate = 44100;
    [SerializeField] private int channelCount = 1;

    WAVRecorder wavRecorder;
    String destinationFilePath;

    public AudioDevice audioDevice { get; private set; }

    public IEnumerator InitializeRecording()
    {
        yield return Application.RequestUserAuthorization(UserAuthorization.Microphone);
        // The result is only logged; StartRecording does not check it.
        if (Application.HasUserAuthorization(UserAuthorization.Microphone))
        {
            Debug.Log("Microphone found");
        }
        else
        {
            Debug.Log("Microphone not found");
        }
    }

    public void StartRecording(string filePath)
    {
        // The extension is added here, so "take1" becomes "take1.wav".
        destinationFilePath = filePath + ".wav";

        var query = new MediaDeviceQuery(MediaDeviceCriteria.AudioDevice);
        if (audioDevice == null)
        {
            audioDevice = query.current as AudioDevice;
        }

        wavRecorder = new WAVRecorder(sampleRate, channelCount);
        // Each sample buffer from the microphone goes straight into the WAV recorder, together
        // with its timestamp.
        audioDevice.StartRunning((sampleBuffer, timestamp) => wavRecorder.CommitSamples(sampleBuffer, timestamp));
    }

    /// <summary>
    /// This is async void, so callers cannot await it and should poll AudioIsReadyInDestination
    /// instead.
    /// </summary>
    public async void StopRecording()
    {
        // Stop mic
        audioDevice.StopRunning();
        // Remove an earlier take at the same path so the readiness check waits for this one.
        if (File.Exists(destinationFilePath))
        {
            File.Delete(destinationFilePath);
        }

        string path = await wavRecorder.FinishWriting();
        Debug.Log($"Saved recording to: {path}");
        Debug.Log($"Moving recording to: {destinationFilePath}");
        // File.Move fails when the destination already exists, which the deletion above also
        // prevents.
        File.Move(path, destinationFilePath);
    }

    public bool AudioIsReadyInDestination()
    {
        // True only when the moved file exists and the device has stopped.
        return File.Exists(destinationFilePath) && !audioDevice.running;
    }

    public List<string> GetMics()
    {
        var names = new List<string>();
        foreach (var device in new MediaDeviceQuery(MediaDeviceCriteria.AudioDevice))
        {
            var sourceDevice = (AudioDevice)device;
            names.Add(sourceDevice.name);
        }
        return names;
    }

    public string GetCurrentMic()
    {
        var query = new MediaDeviceQuery(MediaDeviceCriteria.AudioDevice);
        // A microphone chosen earlier is kept; the system default is taken only when none was.
        if (audioDevice == null)
        {
            audioDevice = query.current as AudioDevice;
        }
        return audioDevice.name;
    }

    /// <summary>
    /// Takes the first device whose name matches; when none matches, the current selection is kept
    /// and false is returned.
    /// </summary>
    public bool SetCurrentMic(string micName)
    {
        foreach (var device in new MediaDeviceQuery(MediaDeviceCriteria.AudioDevice))
        {
            var sourceDevice = (AudioDevice)device;
            if (sourceDevice.name == micName)
            {
                audioDevice = sourceDevice;
                return true;
            }
        }

        Debug.Log("Mic with that name not found!");
        return false;
    }
}
