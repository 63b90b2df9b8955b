/*
 * Builds a stage's camera list from flow data: CreateCameras replaces the list, turns each
 * selected locator into a new StaticCameraData, then appends the flow's existing camera data. Both
 * AddCamera overloads set the camera's entity to this stage before adding it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.Flow
{
    public class Stage : FlowAsset
    {
        [SerializeField] private List<Transform> m_characterLocators;

        [SerializeField] private List<Transform> m_cameraLocators;

        public List<Transform> CharacterLocators
        {
            get { return m_characterLocators; }
            private set { m_characterLocators = value; }
        }

        public List<Transform> CameraLocators
        {
            get { return m_cameraLocators; }
            private set { m_cameraLocators = value; }
        }
        
        public void AddCamera(FlowLocator loc)
        {
            var data = ScriptableObject.CreateInstance<StaticCameraData>();
            data.position = loc.position;
            data.rotation = loc.rotation.eulerAngles;
            data.minDuration = loc.minDuration;
            data.maxDuration = loc.maxDuration;
            data.noiseProfile = loc.defaultNoiseProfile;
            var cameraScale = loc.scale.x;
            // The locator's x scale doubles as field of view; values at or below 1 become 21, so
            // scale 0.5 gives 21 while scale 40 gives 40.
            if (cameraScale <= 1)
            {
                cameraScale = 21;
            }

            data.fieldOfView = cameraScale;
            data.Tags = loc.tags;
            if (loc.Name == "")
            {
                // The count is read before adding, so an unnamed locator that arrives when two
                // cameras already exist is named Stage2.
                data.cameraName = "Stage" + CamData.Count;
            }
            else
            {
                data.cameraName = loc.Name;
            }

            data.entity = this;
            CamData.Add(data);
        }


        public void AddCamera(CameraData data)
        {
            data.entity = this;
            CamData.Add(data);
        }


        public override string GetName()
        {
            return "Stage";
        }


        public void CreateCameras(FlowData flow)
        {
            // Locator cameras are added first, so automatic names number from Stage0 upward.
            CamData = new List<CameraData>();

            foreach (var loc in flow.selectedCameraLocations)
            {
                AddCamera(loc);
            }

            foreach (var data in flow.CamData)
            {
                AddCamera(data);
            }
        }
    }
}
