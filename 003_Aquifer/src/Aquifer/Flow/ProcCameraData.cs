/*
 * Asset describing one camera shot: a character, a flow entity and a preset index, a procedural
 * flag, a shot type and option from CameraPresetMgr, and a fixed position, rotation, text and
 * camera name.
 */
using Cinemachine;
using UnityEngine;

namespace Aquifer.Flow
{
	[CreateAssetMenu(fileName = "ProcCameraData", menuName = "Data/ProcCamera")]
	public class ProcCameraData : ScriptableObject
	{
		[HideInInspector] public Character character;
		[HideInInspector] public FlowAsset entity;
		[HideInInspector] public int characterPresetIndex;
		public bool isProcedural;
		public CameraPresetMgr.ShotTypes shotType;
		public CameraPresetMgr.ShotOptions shotOption;
		public Vector3 position;
		public Vector3 rotation;
		public string text;

		[HideInInspector] private CinemachineVirtualCamera virtualCam;
		public string cameraName;
	}
}
