/*
 * CameraData subclass that adds only a fixed position and rotation.
 */
using UnityEngine;

namespace Aquifer.Flow
{
	[CreateAssetMenu(fileName = "CameraData", menuName = "Flow/CameraData/Static Camera")]
	public class StaticCameraData : CameraData
	{
		public Vector3 position;
		public Vector3 rotation;
	}
}
