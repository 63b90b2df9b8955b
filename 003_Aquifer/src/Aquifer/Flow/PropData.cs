/*
 * Asset pairing a prop prefab with a list of attachments, each naming a bone and giving a pose
 * offset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.Flow
{
    [CreateAssetMenu(fileName = "PropData", menuName = "Data/Prop")]
    public class PropData : ScriptableObject
    {
        public GameObject PropPrefab;
        public List<PropAttachment> PropAttachments;
        
        [Serializable]
        public struct PropAttachment
        {
            [Tooltip("The name of the bone to attach to, only use the part after the \":\"")]
            public string AttachTo;
            /// <summary>
            /// Pose offset paired with the bone named in AttachTo.
            /// </summary>
            public Pose AttachOffset;
        }
    }
}
