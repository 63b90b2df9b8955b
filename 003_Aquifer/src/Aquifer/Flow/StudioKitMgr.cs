using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Aquifer.Flow
{
    [CreateAssetMenu(fileName = "StudioKitMgr", menuName = "Flow/StudioKitMgr")]
    public class StudioKitMgr : ScriptableObject
    {
        [SerializeField] private StudioKitData m_StudioKit;
        public StudioKitData StudioKit
        {
            get { return m_StudioKit; }
            private set { m_StudioKit = value; }
        }

        public UnityAction StudioKitUpdated;

        public List<FlowData> presetFlowData;

        /// <summary>
        /// For use by other components of the Aquifer system (AquiferCorporate, etc)
        /// However, most Aquifer experiences will NOT user this method, 
        /// but will access StudioKitMgr via the end-to-end authoring tools in the SDK. 
        /// </summary>
        public void SetStudioKit(StudioKitData kitData)
        {
            m_StudioKit = kitData;
            // Listeners are optional; the event fires only when something is subscribed.
            if (StudioKitUpdated != null)
            {
                StudioKitUpdated();
            }
        }
    }
}
