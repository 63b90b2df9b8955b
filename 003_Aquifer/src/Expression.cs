/*
 * Pairs a renderer's blend shape setting with material, texture and emission swap fields.
 */
using System;
using UnityEngine;

[Serializable]
public struct Expression
{
    public SkinnedMeshRenderer smr;
    public string blendShapeName;
    public float blendShapeValue;
    public Material material;
    public float swapTime;
    public Texture texture;
    public bool swapEmission;
}
