/*
 * Pairs a node name with an unsigned blend shape index.
 */
using UnityEngine;

public struct SGBlendshape
{
    public string nodeName;
    public uint index;
}
