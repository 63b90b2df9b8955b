/*
 * Attaches a prop object to one of several bone positions. SetPosition parents the object to the
 * chosen bone, then applies that position's stored local pose. Each PropPosition pairs a bone with
 * a pose.
 */
using UnityEngine;
using UnityEngine.Events;
using Aquifer.BelvoLio.Studio;


[System.Serializable]
public class Prop
{
    /// <summary>
    /// A directly assigned prop object, kept for props set up this way.
    /// </summary>
    [SerializeField]
    [Header("Do not use this, use Create->Data->Prop for future props")]
    UnityEngine.GameObject m_PropObject;

    public UnityEngine.GameObject PropObject
    {
        get { return m_PropObject; }
        private set { m_PropObject = value; }
    }

    [System.Serializable]
    public struct PropPosition
    {
        [SerializeField] Transform m_PropBone;
        public Transform PropBone
        {
            get { return m_PropBone; }
            private set { m_PropBone = value; }
        }

        [SerializeField]
        Pose m_PropPose;
        public Pose PropPose
        {
            get { return m_PropPose; }
            private set { m_PropPose = value; }
        }
    }

    [SerializeField]
    [UnityEngine.Serialization.FormerlySerializedAs("m_PropPositions")]
    public PropPosition[] PropPositions;

    public void SetPosition(int positionIndex = 0)
    {
        // Parenting comes first because the pose is written as localPosition and localRotation,
        // which are relative to the new parent bone.
        SetParent(positionIndex);
        SetPose(positionIndex);
    }

    private void SetParent(int positionIndex = 0)
    {
        // positionIndex must be within PropPositions; an out-of-range index throws.
        m_PropObject.transform.parent = PropPositions[positionIndex].PropBone;
    }

    private void SetPose(int positionIndex)
    {
        m_PropObject.transform.localRotation = PropPositions[positionIndex].PropPose.rotation;
        m_PropObject.transform.localPosition = PropPositions[positionIndex].PropPose.position;
    }
}
