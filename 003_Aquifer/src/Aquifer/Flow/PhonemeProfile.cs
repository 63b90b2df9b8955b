/*
 * An asset holding minimum and maximum phoneme blend speeds plus the list of phoneme blendshape
 * faces with their thresholds.
 */
using System.Collections.Generic;
using UnityEngine;
using Aquifer;

namespace Aquifer.Flow
{
	[System.Serializable]
	[CreateAssetMenu(fileName = "New Phoneme Profile", menuName = "Data/Phoneme Profile")]
	public class PhonemeProfile : ScriptableObject
	{
		public float maxBlendSpeed = 20;

		public float minBlendSpeed = 10;
		
		[Space(10)]
		[Tooltip("The phoneme blendshapes to use and their thresholds.")]
		public List<PhonemeFace> phonemeFaces = new List<PhonemeFace>();
	}
}
