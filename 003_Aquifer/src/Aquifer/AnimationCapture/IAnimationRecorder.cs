/*
 * Defines recorder states and the contract for an animation recorder. The recorder exposes methods
 * to start and stop recording and to discard or send a video, and reports countdown, start,
 * recorded video, processing progress and recorded audio through settable UnityAction callbacks.
 */
using UnityEngine;
using UnityEngine.Events;
using Aquifer.Flow.UI;

namespace Aquifer.AnimationCapture
{
    /// <summary>
    /// None is the zero value and so the default; the other states are declared as Countdown,
    /// Recording, Processing, Finished.
    /// </summary>
    public enum AnimationRecorderState
    {
        None,
        Countdown,
        Recording,
        Processing,
        Finished
    }

    public interface IAnimationRecorder
    {
        AnimationRecorderState RecorderState { get; }
        bool ForceDontSmooth { get; }
        UnityAction<int, bool> OnCountdownUpdate
        {
            get;
            set;
        }
        UnityAction OnRecordingStart
        {
            get;
            set;
        }
        UnityAction OnVideoRecorded
        {
            get;
            set;
        }
        UnityAction<int> OnProcessingProgress
        {
            get;
            set;
        }
        UnityAction<TrackObject, string> OnAudioRecorded
        {
            get;
            set;
        }
        void StopRecording();
        /// <summary>
        /// useWebcamWithName defaults to null, so callers may leave it out.
        /// </summary>
        void StartRecording(string folderPath, UnityAction<TrackObject, string> callback, Character targetCharacter, TrackObject trackObject, string useWebcamWithName = null);
        void DiscardVideo();
        void SendVideo();
        ExaggerationProfile GetAdditionalExaggerationProfile();
    }
}
