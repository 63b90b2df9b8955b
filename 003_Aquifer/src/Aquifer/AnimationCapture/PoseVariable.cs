using UnityEngine;

namespace Aquifer.AnimationCapture
{
    [CreateAssetMenu(fileName = "PoseVariable", menuName = "Data/Pose")]
    public class PoseVariable : ScriptableObject, ISerializationCallbackReceiver
    {
#if UNITY_EDITOR
        [Multiline]
        public string DeveloperDescription = "";
#endif
        
        [SerializeField] private Pose InitialValue;

        [System.NonSerialized] public Pose RuntimeValue;

        public void OnAfterDeserialize()
        {
            RuntimeValue = InitialValue;
        }

        public void OnBeforeSerialize() { }
        
    }
}
