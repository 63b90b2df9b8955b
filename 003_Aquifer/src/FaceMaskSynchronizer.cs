/*
 * Mirrors a face mesh's blendshape weights onto the mask mesh on this object every frame, in
 * LateUpdate so the values read are the ones the face received during that frame's update and
 * animation.
 */
using UnityEngine;

public class FaceMaskSynchronizer : MonoBehaviour
{
    [SerializeField] private SkinnedMeshRenderer targetRenderer; // The original face SkinnedMeshRenderer
    private SkinnedMeshRenderer currentRenderer; // The current SkinnedMeshRenderer on the mask

    void Awake()
    {
        currentRenderer = GetComponent<SkinnedMeshRenderer>();
        if (currentRenderer == null)
        {
            Debug.LogError("No SkinnedMeshRenderer found on this GameObject!");
        }
    }

    void LateUpdate()
    {
        if (targetRenderer != null && currentRenderer != null)
        {
            int targetBlendshapeCount = targetRenderer.sharedMesh.blendShapeCount;
            int currentBlendshapeCount = currentRenderer.sharedMesh.blendShapeCount;

            // When the counts differ nothing is copied, and the warning repeats every frame.
            if (currentBlendshapeCount != targetBlendshapeCount)
            {
                Debug.LogWarning("Blendshape counts do not match! Current: " + currentBlendshapeCount + ", Target: " + targetBlendshapeCount);
                return;
            }

            // Weights are matched by index, not by name, so shape i on the face drives shape i on
            // the mask.
            for (int i = 0; i < targetRenderer.sharedMesh.blendShapeCount; i++)
            {
                float weight = targetRenderer.GetBlendShapeWeight(i);
                currentRenderer.SetBlendShapeWeight(i, weight);
            }
        }
    }
}
