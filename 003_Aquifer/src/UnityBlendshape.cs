/*
 * Locates a blend shape by mesh and index, with its initial weight.
 */
using Aquifer.Flow;
using UnityEngine;
using UnityEngine.Rendering;

public struct UnityBlendshape
{
    public SkinnedMeshRenderer mesh;
    public int index;
    public float init_weight;
}
