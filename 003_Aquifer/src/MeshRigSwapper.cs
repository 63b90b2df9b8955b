/*
 * Rebinds this object's skinned mesh to the skeleton under root, matching bones by name, and runs
 * once on Start.
 */
using UnityEngine;
using Unity.DemoTeam.Hair;
using System.Collections.Generic;

public class MeshRigSwapper : MonoBehaviour
{
    public Transform root;

    void Start()
    {
        Swap();
    }

    public void Swap()
    {
        var newSkeletonBones = new Dictionary<string, Transform>();
        foreach (Transform child in root.GetComponentsInChildren<Transform>())
        {
            // When two transforms share a name, the one visited later by GetComponentsInChildren
            // wins.
            newSkeletonBones[child.gameObject.name] = child;
        }

        var skinnedMeshRenderer = gameObject.GetComponent<SkinnedMeshRenderer>();
        var newBones = new Transform[skinnedMeshRenderer.bones.Length];
        for (int x = 0; x < skinnedMeshRenderer.bones.Length; x++)
        {
            var boneName = skinnedMeshRenderer.bones[x].name;
            // TryGetValue writes into the array slot directly and leaves null there on a miss, so
            // the slot is refilled below.
            if (newSkeletonBones.TryGetValue(boneName, out newBones[x])) continue;

            Debug.Log($"Unable to map bone \"{boneName}\" to target skeleton.");
            // A bone that fails to map keeps its source bone, and the later ones are still mapped.
            newBones[x] = skinnedMeshRenderer.bones[x];
        }

        skinnedMeshRenderer.bones = newBones;
        // The new root bone is root itself, not the matched counterpart of the old root bone.
        skinnedMeshRenderer.rootBone = root;
    }
}
