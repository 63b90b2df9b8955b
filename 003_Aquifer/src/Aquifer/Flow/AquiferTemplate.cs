/*
 * Defines a template asset holding a list of story blocks, each bundling preview media, kit, flow
 * and saved flow data. Init stamps an id and dates from the local clock, records the current
 * version, then writes each block's save file through SaveToPersistentData. IsValid accepts only
 * templates stamped with the current static version.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;
using Newtonsoft.Json;

using Aquifer.DataSerialization;
using Aquifer.BelvoLio;

namespace Aquifer.Flow
{
    [CreateAssetMenu(fileName = "AquiferTemplate", menuName = "Flow/AquiferTemplate")]
    public class AquiferTemplate : ScriptableObject
    {
        [Serializable]
        public class StoryBlock
        {
            public string videoURL;
            public Sprite previewImage;
            public StudioKitData studioKitData;
            public FlowData flowData;
            public FlowSaveData flowSaveData;

            public string savePath = "";
        }
        
        public static float version = 1.0f;
        public string id = "";
        public string templateName;
        public string description;
        public string fullVideoURL = "";
        public bool isUserTemplate;

        public string targetPlatform;
        public string creationDate;
        public string lastModifiedDate;
        public float v;

        public List<StoryBlock> storyBlocks;
        public List<string> tags;

        public void Init(bool userTemplate = false) {
            // The id has one-second resolution, so two Init calls within the same second give the
            // same id.
            id = DateTime.Now.ToString("yyyyMMddHHmmss");
            creationDate = DateTime.Now.ToShortDateString();
            lastModifiedDate = creationDate;
            v = version;
            isUserTemplate = userTemplate;
            SaveToPersistentData();
        }

        public void SaveToPersistentData()
        {
            // Needs storyBlocks and each flowSaveData to be non-null. A blank save id becomes
            // "DEFAULT_TEMPLATE", the team name is set to the current user id, and the path
            // returned by WriteSaveFile is stored on the block.
            foreach (var storyBlock in storyBlocks)
            {
                if(String.IsNullOrEmpty(storyBlock.flowSaveData.id))
                {
                    storyBlock.flowSaveData.id = "DEFAULT_TEMPLATE";
                }                    
                storyBlock.flowSaveData.teamName = FbxFileUtils.UserStorage.auth.CurrentUser.UserId;
                storyBlock.savePath = SaveLoad.WriteSaveFile(storyBlock.flowSaveData, true);
            }
        }

        public bool IsValid()
        {
            // This is an exact float comparison, so any stored value other than the current
            // version is rejected.
            if (v != version)
            {
                return false;
            }

            return true;
        }
    }
}
