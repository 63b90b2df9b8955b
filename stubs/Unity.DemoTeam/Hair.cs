// Stand-in for Unity.DemoTeam.Hair (package not available here): hair assets and instances as plain data; nothing is rendered.
using System;
using UnityEngine;

namespace Unity.DemoTeam.Hair
{
    public class HairAsset : ScriptableObject { }

    public class HairInstance : MonoBehaviour
    {
        [Serializable]
        public struct GroupProvider
        {
            public HairAsset hairAsset;
            public bool hairAssetQuickEdit;
        }

        public GroupProvider[] strandGroupProviders = new GroupProvider[0];
    }
}
