/*
 * Asset bundling kit-wide settings: a client ID, the stages, characters and preset flows on offer,
 * an enumerated string database, output frame rate, resolution, render scale and runtime
 * depth-of-field defaults. The client ID, stages, characters, frame rate and resolution sit in
 * serialized private fields behind properties with private setters. Of these, other code can
 * change only frame rate and resolution, through SetFrameRate and SetResolution.
 */
using System.Collections.Generic;
using Aquifer.BelvoLio;
using UnityEngine;

namespace Aquifer.Flow
{
    [CreateAssetMenu(fileName = "StudioKit", menuName = "Flow/StudioKit")]
    public class StudioKitData : ScriptableObject
    {
        [SerializeField] private string m_ClientID;

        [SerializeField] private List<StageData> m_Stages;

        [SerializeField] private List<CharacterData> m_Characters;

        public List<FlowData> presetFlowData;
        public EnumeratedStringDB enumeratedStringDB;

        public string ClientID
        {
            get { return m_ClientID; }
            private set
            {
                m_ClientID = value;
            }
        }

        /// <summary>
        /// The default of 24 applies to newly created assets; a saved value replaces it.
        /// </summary>
        [SerializeField] private int m_FrameRate = 24;

        public int FrameRate
        {
            get { return m_FrameRate; }
            private set
            {
                m_FrameRate = value;
            }
        }
        [SerializeField] private Vector2Int m_Resolution = new Vector2Int(1920, 1080);

        public Vector2Int Resolution
        {
            get { return m_Resolution; }
            private set
            {
                m_Resolution = value;
            }
        }
        
        [SerializeField, Tooltip("How many pixels in relation to the output resolution to use for renders, higher values will supersample for very high quality, very expensive AA")]
        private float m_renderScaleFactor = 1;

        /// <summary>
        /// Getter only, so the factor is changed only through the serialized field in the
        /// Inspector.
        /// </summary>
        public float RenderScaleFactor
        {
            get
            {
                return m_renderScaleFactor;
            }
        }

        public List<StageData> Stages
        {
            get { return m_Stages; }
            private set
            {
                m_Stages = value;
            }
        }

        public List<CharacterData> Characters
        {
            get { return m_Characters; }
            private set
            {
                m_Characters = value;
            }
        }

        public RuntimeData runtimeData;

        /// <summary>
        /// Serializable, so Unity saves its fields inline with the kit asset.
        /// </summary>
        [System.Serializable]
        public class RuntimeData{
            public bool shouldDefaultDofOn;
            [SerializeField, Tooltip("Value factored into the DOF calculation, higher values will make more blur and may obscure characters")]
            public float dofCircleOfConfusion = 0.09261f;
        }

        /// <summary>
        /// The value is stored without checks; zero or negative rates are kept as given.
        /// </summary>
        public void SetFrameRate(int frameRate)
        {
            m_FrameRate = frameRate;
        }

        /// <summary>
        /// The value is stored without checks; any width and height are kept as given.
        /// </summary>
        public void SetResolution(Vector2Int resolution)
        {
            m_Resolution = resolution;
        }
    }
}
