/*
 * Asset describing a stage: its display name, scene and render scene names, their Inspector-hidden
 * paths, a preview sprite and a skybox.
 */
using UnityEngine;

namespace Aquifer.Flow
{
	[CreateAssetMenu(fileName = "StageData", menuName = "Flow/StageData")]
	public class StageData : ScriptableObject
	{
		public string stageName;
		public string sceneName;
		public string renderSceneName;
		[HideInInspector] public string stagePath;
		[HideInInspector] public string renderStagePath;
		public Sprite previewSprite;
		public Material skybox;
	}
}
