/*
 * Asset naming a track's data type: the Inspector picks a ScriptableObject subclass, and
 * TrackDataType returns it.
 */
using System;
using TypeReferences;
using UnityEngine;

namespace Aquifer.Flow
{
	[CreateAssetMenu(fileName = "Track", menuName = "Flow/Track")]
	public class TrackType : ScriptableObject
	{
		[SerializeField,Inherits(typeof(ScriptableObject))]
		private TypeReference typeReference;
		public Type TrackDataType()
		{
			return typeReference.Type;
		}
	}
}
