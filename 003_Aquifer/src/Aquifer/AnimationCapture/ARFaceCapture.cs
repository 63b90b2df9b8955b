/*
 * Feeds AR face tracking into shared data assets. On enable it subscribes to this object's ARFace
 * updates and sets every known blend-shape location to 0. On each update it publishes whether the
 * face is tracked and where it is.
 */
using UnityEngine;
using UnityEngine.XR.ARFoundation;

namespace Aquifer.AnimationCapture
{
    public class ARFaceCapture : MonoBehaviour
    {
        [SerializeField] private BlendShapeDictionaryVariable currentBlendShapes;
        [SerializeField] private PoseVariable curFacePose;
        [SerializeField] private BoolVariable shapeEnabled;
        [SerializeField] private BoolVariable useMirroring;

        private ARFace face;
        
        void Awake()
        {
            face = GetComponent<ARFace>();
        }

        void OnEnable()
        {
            var session = FindObjectOfType<ARFaceManager>();

            face.updated += OnFaceUpdated;

            // Add initial blendshapes to data object
            for (int i = 0; i < BlendShapeUtils.Locations.Length; i++)
            {
                // Existing keys are overwritten rather than added, because Dictionary.Add throws
                // on a duplicate key. Re-enabling therefore restarts every location at 0.
                if (currentBlendShapes.Value.ContainsKey(BlendShapeUtils.Locations[i]))
                {
                    currentBlendShapes.Value[BlendShapeUtils.Locations[i]] = 0;
                }
                else
                {
                    currentBlendShapes.Value.Add(BlendShapeUtils.Locations[i], 0);
                }
            }
        }

        void OnDisable()
        {
            face.updated -= OnFaceUpdated;
        }

        private void OnFaceUpdated(ARFaceUpdatedEventArgs eventArgs)
        {
            shapeEnabled.RuntimeValue = eventArgs.face.trackingState == UnityEngine.XR.ARSubsystems.TrackingState.Tracking;
            // Only the position is written; the pose's rotation keeps whatever it already held.
            curFacePose.RuntimeValue.position = face.transform.position;
        }
    }
}
