using System.Collections.Generic;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine.UI;
using TMPro;

namespace Aquifer.Flow.UI
{
    public class CameraTrackBase : TimelineTrack
    {
        public TrackObject AddCameraTrackData(Vector2 vecIndex, float? newLow = null, float? newHigh = null, List<CharacterEyeLockData> eyeLockData = null, bool? dof = null)
        {
            CameraData cam = Instantiate(Singleton<CameraMgr>.Instance.CameraAssets[(int)vecIndex.x].CamData[(int)vecIndex.y]);
            if (cam.duration <= 0.0f)
            {
                cam.duration = 7.5f;
            }
            if (eyeLockData != null)
            {
                List<CharacterEyeLockData> characterEyeData = new List<CharacterEyeLockData>();
                foreach(CharacterEyeLockData data in eyeLockData)
                {
                    CharacterEyeLockData eyelockData;
                    eyelockData.characterName = data.characterName;
                    eyelockData.target = data.target;
                    characterEyeData.Add(eyelockData);
                }
                cam.CharacterEyeLock = characterEyeData;
            }
            else
            {
                List<CharacterEyeLockData> characterEyeData = new List<CharacterEyeLockData>();
                var characters = Singleton<AquiferTimelineController>.Instance.Characters;
                foreach (var character in characters)
                {
                    CharacterEyeLockData eyelockData;
                    eyelockData.characterName = character.CharacterName;
                    eyelockData.target = EyeLockLocation.TowardsCamera;
                    characterEyeData.Add(eyelockData);
                }
                cam.CharacterEyeLock = characterEyeData;
            }

            //DoF
            if(dof != null)
            {
                if(dof == true)
                {
                    cam.DepthOfField = true;
                }
            }

            TrackObject currentTrackObj = null;
            if (selectedTrackObjects.Count > 0)
                currentTrackObj = selectedTrackObjects[0];

            if (currentTrackObj != null && typeof(CameraTrackBase).IsAssignableFrom(selectedTracks[0].GetType()))
            {
                float trackLowValue = currentTrackObj.Slider.LowValue;
                float newHandleValue = TrackObject.TimeToHandleConversion(cam.duration);
                int currentTrackObjIndex = m_TrackObjects.FindIndex(x => x == currentTrackObj);

                if (currentTrackObjIndex != -1 && currentTrackObjIndex < m_TrackObjects.Count - 1)
                {
                    currentTrackObjIndex++;
                    float nextTrackLowValue = m_TrackObjects[currentTrackObjIndex].Slider.LowValue;
                }

                currentTrackObj.SetDataObj(cam);
                StartCoroutine(currentTrackObj.UpdateLabelName(cam.cameraName));
                TimelineTrack.TrackObjectUpdated(currentTrackObj);
                return currentTrackObj;
            }

            Debug.Log("CameraTrack:Create Track Object");
            currentTrackObj = Instantiate(trackObjectPrefab, this.gameObject.transform).GetComponentInChildren<TrackObject>();
            float old = 0.0f;

            float lowValue = 0.0f;
            float highValue = 0.0f;
            if (newLow == null || newHigh == null)
            {
                lowValue = TrackObject.TimeToHandleConversion(Singleton<AquiferTimelineController>.Instance.GetTime());
                highValue = lowValue + TrackObject.TimeToHandleConversion(cam.duration);
            }
            else
            {
                lowValue = TrackObject.TimeToHandleConversion((float)newLow);
                highValue = TrackObject.TimeToHandleConversion((float)newHigh);
            }

            //Offset if ending off clip: the timeline grows to a second past the clip's own end
            if (highValue >= 1.0f)
            {
                old = lowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                float length = (highValue - lowValue) * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                Singleton<AquiferTimelineController>.Instance.SetTimelineLength(old + length + 1);
                lowValue = TrackObject.TimeToHandleConversion(old);
                highValue = lowValue + TrackObject.TimeToHandleConversion(length);
            }

            float min1 = highValue - lowValue;
            foreach (FlowTrackData data in GetTrackData())
            {
                if ((data.obj as CameraData) != null)
                {

                    float val2 = data.startTime;
                    float val3 = data.stopTime;
                    float _lowValue = TrackObject.TimeToHandleConversion(val2);
                    float _highValue = TrackObject.TimeToHandleConversion(val3);
                    old = lowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    float num3 = highValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    if (old <= data.stopTime && num3 >= data.startTime || data.startTime <= num3 && data.stopTime >= old)
                    {
                        float min2 = Mathf.Max(old, data.startTime);
                        float min3 = Mathf.Min(num3, data.stopTime);
                        if (min2 - old >= 0.5f)
                        {
                            num3 = min2;
                        }
                        else
                        {
                            lowValue = _highValue;
                            highValue = lowValue + min1;
                        }
                    }
                }
            }
            currentTrackObj.SetTrack(this);
            currentTrackObj.SetDataObj(cam);
            currentTrackObj.SetDataTime(lowValue, highValue, true, false);
            // MA.D.A.1 - reorder track objects in case there are track objects after the camera track object
            UpdateTrackObjectPositions();
            ReorderTrackObjects(currentTrackObj, lowValue, highValue, false);
            currentTrackObj.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = cam.cameraName;
            StartCoroutine(currentTrackObj.SetTargetLabelSize());
            currentTrackObj.ValueChanged();
            return currentTrackObj;
        }

        public TrackObject AddCameraTrackData(CameraData data, float? newLow = null, float? newHigh = null, List<CharacterEyeLockData> eyeLockData = null, bool? dof = null)
        {
            CameraData cam = Instantiate(data);
            if (cam.duration <= 0.0f)
            {
                cam.duration = 7.5f;
            }
            if (eyeLockData != null)
            {
                List<CharacterEyeLockData> characterEyeData = new List<CharacterEyeLockData>();
                foreach (CharacterEyeLockData camData in eyeLockData)
                {
                    CharacterEyeLockData eyelockData;
                    eyelockData.characterName = camData.characterName;
                    eyelockData.target = camData.target;
                    characterEyeData.Add(eyelockData);
                }
                cam.CharacterEyeLock = characterEyeData;
            }
            else
            {
                List<CharacterEyeLockData> characterEyeData = new List<CharacterEyeLockData>();
                var characters = Singleton<AquiferTimelineController>.Instance.Characters;
                foreach (var character in characters)
                {
                    CharacterEyeLockData eyelockData;
                    eyelockData.characterName = character.CharacterName;
                    eyelockData.target = EyeLockLocation.TowardsCamera;
                    characterEyeData.Add(eyelockData);
                }
                cam.CharacterEyeLock = characterEyeData;
            }

            //DoF
            if (dof != null)
            {
                if (dof == true)
                {
                    cam.DepthOfField = true;
                }
            }

            TrackObject currentTrackObj = null;
            if (selectedTrackObjects.Count > 0)
                currentTrackObj = selectedTrackObjects[0];

            if (currentTrackObj != null && typeof(CameraTrackBase).IsAssignableFrom(selectedTracks[0].GetType()))
            {
                float trackLowValue = currentTrackObj.Slider.LowValue;
                float newHandleValue = TrackObject.TimeToHandleConversion(cam.duration);
                int currentTrackObjIndex = m_TrackObjects.FindIndex(x => x == currentTrackObj);

                if (currentTrackObjIndex != -1 && currentTrackObjIndex < m_TrackObjects.Count - 1)
                {
                    currentTrackObjIndex++;
                    float nextTrackLowValue = m_TrackObjects[currentTrackObjIndex].Slider.LowValue;
                }

                currentTrackObj.SetDataObj(cam);
                StartCoroutine(currentTrackObj.UpdateLabelName(cam.cameraName));
                TimelineTrack.TrackObjectUpdated(currentTrackObj);
                return currentTrackObj;
            }

            Debug.Log("CameraTrack:Create Track Object");
            currentTrackObj = Instantiate(trackObjectPrefab, this.gameObject.transform).GetComponentInChildren<TrackObject>();
            float old = 0.0f;

            float lowValue = 0.0f;
            float highValue = 0.0f;
            if (newLow == null || newHigh == null)
            {
                lowValue = TrackObject.TimeToHandleConversion(Singleton<AquiferTimelineController>.Instance.GetTime());
                highValue = lowValue + TrackObject.TimeToHandleConversion(cam.duration);
            }
            else
            {
                lowValue = TrackObject.TimeToHandleConversion((float)newLow);
                highValue = TrackObject.TimeToHandleConversion((float)newHigh);
            }

            //Offset if ending off clip: the timeline grows to a second past the clip's own end
            if (highValue >= 1.0f)
            {
                old = lowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                float length = (highValue - lowValue) * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                Singleton<AquiferTimelineController>.Instance.SetTimelineLength(old + length + 1);
                lowValue = TrackObject.TimeToHandleConversion(old);
                highValue = lowValue + TrackObject.TimeToHandleConversion(length);
            }

            float min1 = highValue - lowValue;
            foreach (FlowTrackData data1 in GetTrackData())
            {
                if ((data1.obj as CameraData) != null)
                {

                    float val2 = data1.startTime;
                    float val3 = data1.stopTime;
                    float _lowValue = TrackObject.TimeToHandleConversion(val2);
                    float _highValue = TrackObject.TimeToHandleConversion(val3);
                    old = lowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    float num3 = highValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    if (old <= data1.stopTime && num3 >= data1.startTime || data1.startTime <= num3 && data1.stopTime >= old)
                    {
                        float min2 = Mathf.Max(old, data1.startTime);
                        float min3 = Mathf.Min(num3, data1.stopTime);
                        if (min2 - old >= 0.5f)
                        {
                            num3 = min2;
                        }
                        else
                        {
                            lowValue = _highValue;
                            highValue = lowValue + min1;
                        }
                    }
                }
            }
            currentTrackObj.SetTrack(this);
            currentTrackObj.SetDataObj(cam);
            currentTrackObj.SetDataTime(lowValue, highValue, true, false);
            // MA.D.A.1 - reorder track objects in case there are track objects after the camera track object
            UpdateTrackObjectPositions();
            ReorderTrackObjects(currentTrackObj, lowValue, highValue, false);
            currentTrackObj.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = cam.cameraName;
            StartCoroutine(currentTrackObj.SetTargetLabelSize());
            currentTrackObj.ValueChanged();
            return currentTrackObj;
        }

        public void CreateTrackObject(Vector2 pos, CharacterCameraData characterCamera)
        {
            Debug.Log("CameraTrack:Create Track Object");
            TrackObject currentTrackObj = Instantiate(trackObjectPrefab, this.gameObject.transform).GetComponentInChildren<TrackObject>();

            float lowValue = TrackObject.TimeToHandleConversion(pos.x);
            float highValue = TrackObject.TimeToHandleConversion(pos.y);
            float min1 = highValue - lowValue;
            foreach (FlowTrackData data1 in GetTrackData())
            {
                if ((data1.obj as CameraData) != null)
                {

                    float val2 = data1.startTime;
                    float val3 = data1.stopTime;
                    float _lowValue = TrackObject.TimeToHandleConversion(val2);
                    float _highValue = TrackObject.TimeToHandleConversion(val3);
                    float old = lowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    float num3 = highValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    if (old <= data1.stopTime && num3 >= data1.startTime || data1.startTime <= num3 && data1.stopTime >= old)
                    {
                        float min2 = Mathf.Max(old, data1.startTime);
                        float min3 = Mathf.Min(num3, data1.stopTime);
                        if (min2 - old >= 0.5f)
                        {
                            num3 = min2;
                        }
                        else
                        {
                            lowValue = _highValue;
                            highValue = lowValue + min1;
                        }
                    }
                }
            }
            currentTrackObj.SetTrack(this);
            CharacterCameraData cam = characterCamera;
            currentTrackObj.SetDataObj(cam);
            currentTrackObj.SetDataTime(lowValue, highValue, true, false);
            TimelineTrack.SetSelectedTrackObject(currentTrackObj, true);
            ReorderTrackObjects(currentTrackObj, lowValue, highValue, false);
            currentTrackObj.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = cam.cameraName;
            StartCoroutine(currentTrackObj.SetTargetLabelSize());
            currentTrackObj.ValueChanged();
        }

        public void LoadTrackData(SerializableCameraTrackData data)
        {
            OnTimelengthChangeHandler();
            TrackObject currentTrackObj = Instantiate(trackObjectPrefab, this.gameObject.transform).GetComponentInChildren<TrackObject>();
            currentTrackObj.SetTrack(this);

            float lowValue = TrackObject.TimeToHandleConversion(data.startTime);
            float highValue = TrackObject.TimeToHandleConversion(data.stopTime);
            List<CharacterEyeLockData> eyeLockData = new List<CharacterEyeLockData>();
            if (data.CharacterEyeLock == null)
            {
                var characters = Singleton<AquiferTimelineController>.Instance.Characters;
                foreach (var character in characters)
                {
                    CharacterEyeLockData eyelockData;
                    eyelockData.characterName = character.CharacterName;
                    eyelockData.target = EyeLockLocation.TowardsCamera;
                    eyeLockData.Add(eyelockData);
                }
            }
            else
            {
                eyeLockData = data.CharacterEyeLock;
            }
            bool dof = data.DepthOfField;

            // Check for v2 CameraData
            FlowAsset cameraAsset = Singleton<CameraMgr>.Instance.CameraAssets[0];
            
            ARRecordData arRecordData = JsonUtility.FromJson<ARRecordData>(data.recordedJSONData);
            CameraData cam = null;
            if (arRecordData != null)
            {
                cam = cameraAsset.LoadARRecordData(arRecordData);
            }
            else if (data.characterPresetIndex >= 0 && cameraAsset.CamData.Count > data.characterPresetIndex)
            {
                cam = Instantiate(cameraAsset.CamData[data.characterPresetIndex]);
            }
            else
            {
                Debug.LogWarning("CameraTrack:Cam index not found, reverting to default camera.");
                cam = Instantiate(cameraAsset.CamData[0]); // default 
            }

            if (cam == null)
            {
                Debug.Log("CameraTrack:No cam data found, setting first preset");
                cam = Instantiate(cameraAsset.CamData[0]);
            }
            cam.CharacterEyeLock = eyeLockData;
            currentTrackObj.SetDataObj(cam);
            currentTrackObj.SetDataTime(lowValue, highValue, true, false);
            currentTrackObj.SetSelectedState(false);
            currentTrackObj.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = cam.cameraName;
            StartCoroutine(currentTrackObj.SetTargetLabelSize());
            cam.DepthOfField = dof;
            ReorderTrackObjects(currentTrackObj, lowValue, highValue, false);
            currentTrackObj.ValueChanged();
        }
    }
}
