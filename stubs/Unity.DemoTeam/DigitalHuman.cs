// Stand-in for Unity.DemoTeam.DigitalHuman's skin attachment types (package not available here): plain data; nothing is rendered.
using UnityEngine;

namespace Unity.DemoTeam.DigitalHuman
{
    public class SkinAttachmentData : ScriptableObject { }

    public class SkinAttachmentTarget : MonoBehaviour
    {
        public SkinAttachmentData attachData;
    }
}
