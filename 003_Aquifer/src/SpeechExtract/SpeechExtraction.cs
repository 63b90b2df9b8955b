/*
 * On Awake the component parses the text of a JSON TextAsset into conversationData and subscribes
 * to the timeline-loaded event. Start then sizes the camera array to the clip's speaker count.
 * When the timeline loads and isActive is set, each speaker slot is filled with a timeline
 * character's default-preset camera. The camera track is cleared, and one track object is added
 * per sentence, spanning from its first word's start to its last word's end. Start must run before
 * the event fires, because both steps rely on the array it creates.
 */
using Aquifer.Flow;
using Aquifer.Flow.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace SpeechExtract
{
    public class SpeechExtraction : MonoBehaviour
    {
        [Header("Controls")]
        public bool isActive = false;
        [Header("Json Data")]
        public TextAsset jsonFile;
        /// <summary>
        /// Whatever is serialized here is overwritten in Awake by the parsed jsonFile.
        /// </summary>
        public conversationData jsonData = null;

        [Header("Camera Parameters")]
        public CameraData[] characterCameras;

        [FormerlySerializedAs("CameraTrack")] public CameraTrackMobile cameraTrackMobile;

        public List<String> errors = new List<String>();





        private  void Awake()
        {
            String json = jsonFile.ToString();
            jsonData = parseSpeech(json);

            // The event is static and keeps a reference to this instance, which is why OnDestroy
            // removes the handler.
            AquiferTimelineController.OnTimelineLoaded += GenerateCameras;
        }

        private void Start()
        {
            // This depends on Awake having parsed jsonData. A null whole_clip throws here.
            characterCameras = new CameraData[jsonData.whole_clip.num_speakers];

        }

        private void OnDestroy()
        {
            AquiferTimelineController.OnTimelineLoaded -= GenerateCameras;
        }

        public void GenerateCameras()
        {
         
                if (isActive)
                {
                Debug.Log("Generating Cameras");
                intializeCameras();
                createCameraTracks();
                }
        }

        public conversationData parseSpeech(String json)
        {
            List<String> errors = new List<String>();
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // Marking each error as handled makes Json.NET skip the bad member and carry on rather
            // than throw, so a partly malformed file still yields an object.
            settings.Error = delegate (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
            {
                errors.Add(args.ErrorContext.Error.Message);
                args.ErrorContext.Handled = true;
            };

            conversationData data = JsonConvert.DeserializeObject<conversationData>(json, settings);

            return data;

        }




        /// <summary>
        /// Speakers past the timeline's character count fall back to character 0. For example, 3
        /// speakers and 2 characters give the slots [char0, char1, char0]. With no characters at
        /// all, this throws.
        /// </summary>
        void intializeCameras()
        {

            for (int i = 0; i < this.characterCameras.Length; i++)
            {
                if (AquiferTimelineController.Instance.Characters.Count > i)
                {
                    this.characterCameras[i] = AquiferTimelineController.Instance.Characters[i].CamData[CameraPresetMgr.DefaultCameraPresetIndex];
                }
                else
                {
                    this.characterCameras[i] = AquiferTimelineController.Instance.Characters[0].CamData[CameraPresetMgr.DefaultCameraPresetIndex];
                }
            }

        }


        protected void createCameraTracks()
        {
            AquiferTimelineController.Instance.ClearCameraTrack();

            //for each sentence
            for (int i = 0; i < jsonData.sentences.Count; i++)
            {
                // This is the index of the last word. A sentence with an empty word_end_times list
                // gives -1, and the indexing on the next line throws.
                int numWord = jsonData.sentences[i].word_end_times.Count -1;
                // For example, start times [1.2, 1.8] and end times [1.5, 2.4] give (1.2, 2.4).
                // The doubles are narrowed to float for the Vector2.
                Vector2 startEndTime = new Vector2((float)(jsonData.sentences[i].word_start_times[0]),(float)(jsonData.sentences[i].word_end_times[numWord]));
                int speaker = jsonData.sentences[i].speaker;
               
                // The cast throws InvalidCastException unless the speaker's preset camera is a
                // CharacterCameraData.
                cameraTrackMobile.CreateTrackObject(startEndTime, (CharacterCameraData)characterCameras[speaker]);
            }
          
        }
    }
}
