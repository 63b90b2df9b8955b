/*
 * Audio track playable that builds a mixer with one input per audio clip in the track data and
 * routes it to a given AudioSource. When PrepareFrame activates a clip, its mixer weight is set to
 * 1 and it is seeked to the clip-relative time. The source volume and mute follow the controller's
 * audio track. Deactivation sets the weight back to 0. During blend windows PrepareFrame calls
 * BlendIn and BlendOut, which stay base no-ops here, so weights are left unchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Playables;

namespace Aquifer.Flow.Playables
{
    public class AudioPlayable : AquiferTrackPlayable
    {
        private PlayableGraph Graph;
        private AudioSource audioSource;
        private AudioClipPlayable AudioClipPlayable;
        private int activeClipIndex = -1;

        public AudioMixerPlayable audioMixerPlayable;

        public void Initialize(  AudioSource aSource ,List<FlowTrackData> audioDataList, PlayableGraph graph)
        {
            trackData = audioDataList;
            Graph = graph;
            audioSource = aSource;

            // Mixer input i matches track data index i, which PlayAudio relies on when fetching
            // the input by clip index.
            audioMixerPlayable = AudioMixerPlayable.Create(graph, audioDataList.Count);
            AudioPlayableOutput audioOutput = AudioPlayableOutput.Create(graph, "AudioTrack", audioSource);
            audioOutput.SetEvaluateOnSeek(false);
            audioOutput.SetSourcePlayable(audioMixerPlayable);

            for (int i = 0; i < audioDataList.Count; i++)
            {
                // The hard cast throws if an entry's obj is not AudioData.
                var audioData = (AudioData)audioDataList[i].obj;

                AudioClipPlayable = AudioClipPlayable.Create(graph, audioData.audioClip, false);
                graph.Connect(AudioClipPlayable, 0, audioMixerPlayable, i);
                audioMixerPlayable.SetInputWeight(i, 0.0f);
            }
        }

        public override void ActivateClip(int clipIndex, float trackObjLen, float clipTime)
        {
            PlayAudio(clipIndex, clipTime);

            var clip = GetTrackData()[clipIndex].obj as AudioData;

            // Volume is applied in both branches, so unmuting later plays at the clip's volume.
            if(Singleton<AquiferTimelineController>.Instance.audioTrack.mute == true)
            {
                audioSource.volume = clip.audioVolume;
                audioSource.mute = true;
            }
            else
            {
                audioSource.mute = false;
                audioSource.volume = clip.audioVolume;
            }
            if (Singleton<AquiferTimelineController>.Instance.audioTrack.audioSlider != null)
            {
                // SetValueWithoutNotify updates the slider without invoking its change callback.
                Singleton<AquiferTimelineController>.Instance.audioTrack.audioSlider.SetValueWithoutNotify(clip.audioVolume);
            }


        }

        public void PlayAudio(int clipIndex, float clipTime)
        {
            // For the clip already active, the time is only re-seeked when the channel has stopped
            // playing. This avoids restarting playback on every frame.
            if (activeClipIndex == clipIndex)
            {
                if (!AudioClipPlayable.IsChannelPlaying())
                {
                    AudioClipPlayable.SetTime(clipTime);
                }
                return;
            }
            Debug.Log(clipTime);
            activeClipIndex = clipIndex;

            // The previous clip's weight is not cleared here. It drops to 0 when PrepareFrame
            // calls DeactivateClip for it.
            audioMixerPlayable.SetInputWeight(clipIndex, 1.0f);
            AudioClipPlayable = (AudioClipPlayable)audioMixerPlayable.GetInput(clipIndex);
            AudioClipPlayable.SetTime(clipTime);
        }


        public override void DeactivateClip(int clipIndex)
        {
            audioMixerPlayable.SetInputWeight(clipIndex, 0.0f);
            // Resetting the index makes a later activation of the same clip take the full seek
            // path again.
            if (activeClipIndex == clipIndex)
            {
                activeClipIndex = -1;
            }
        }
    }
}
