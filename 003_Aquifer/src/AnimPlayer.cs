/*
 * On start, adds the assigned clip to this object's Animation component under its own name and
 * plays it.
 */
using UnityEngine;

public class AnimPlayer : MonoBehaviour
{
    [SerializeField] AnimationClip animClip;

    private void Start()
    {
        if (animClip == null) return;
        Debug.Log(animClip.name);
        Animation anim = GetComponent<Animation>();
        anim.AddClip(animClip, animClip.name);
        anim.Play(animClip.name);
    }
}
