/*
 * Logs the head position and the face camera's transposer follow offset and composer aim offset at
 * start. It then raises the front camera's priority to 20 so Cinemachine prefers it over
 * lower-priority cameras; Update does nothing.
 */
using UnityEngine;
using Cinemachine;
public class CinemachineCameraTest : MonoBehaviour 
{
    public Transform head;
    public CinemachineVirtualCamera faceCam;
    public CinemachineVirtualCamera frontCam;
    public CinemachineVirtualCamera leftCam;
    public CinemachineVirtualCamera rightCam;
    public CinemachineVirtualCamera backCam;

    // Use this for initialization
    void Start() 
	{
        Debug.Log("Head position = " + head.position);

        var facemCamTransposer = faceCam.GetCinemachineComponent<CinemachineTransposer>();
        Debug.Log("[VM]: Follow Offset = "+ facemCamTransposer.m_FollowOffset);

        var facemCamComposer = faceCam.GetCinemachineComponent<CinemachineComposer>();
        Debug.Log("[VM]: Aim Offset = " + facemCamComposer.m_TrackedObjectOffset);

        frontCam.Priority = 20;
    }

    // Update is called once per frame
    void Update() 
	{
		
	}
}
