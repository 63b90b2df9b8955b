/*
 * Each frame, forces the listed blendshape weights onto one skinned mesh renderer. Every entry's
 * name is matched against the mesh's blendshape names, ignoring case and with or without a
 * "blendShape." prefix, and the weight is set on the first match.
 */
using System.Collections.Generic;
using UnityEngine;
using static Character;

namespace Aquifer.BelvoLio
{
    public class ConstantBlendshapeSetter : MonoBehaviour
    {
        [SerializeField] public SkinnedMeshRenderer targetRenderer;
        public List<ConstantBlendshapes> constantBlendshapes = new();

        /// <summary>
        /// LateUpdate runs after Update and after animation evaluation, so weights set here
        /// override animated values for that frame.
        /// </summary>
        private void LateUpdate()
        {
            if (targetRenderer == null || targetRenderer.sharedMesh == null) return;

            Mesh mesh = targetRenderer.sharedMesh;
           
            
            for (int i = 0; i < constantBlendshapes.Count; i++)
            {
                string rawName = constantBlendshapes[i].blendshapeName;
                float targetWeight = constantBlendshapes[i].weight;

                int actualIndex = -1;
                for (int j = 0; j < mesh.blendShapeCount; j++)
                {
                    string meshName = mesh.GetBlendShapeName(j);
                    // For rawName "Smile", a mesh shape named "smile" or "blendShape.Smile"
                    // matches; the linear scan is repeated every frame.
                    if (meshName.Equals(rawName, System.StringComparison.OrdinalIgnoreCase) ||
                        meshName.Equals("blendShape." + rawName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        actualIndex = j;
                        break;
                    }
                }

                if (actualIndex != -1)
                {
                    targetRenderer.SetBlendShapeWeight(actualIndex, targetWeight);
                }
                else
                {
                    Debug.LogWarning($"Blendshape '{rawName}' not found on '{targetRenderer.name}'.");
                }
            }
        }
    }
}
