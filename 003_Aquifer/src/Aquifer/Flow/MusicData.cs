/*
 * Asset holding a music clip with its file format, text and volume; GetMusicFileType turns the
 * format into a file extension.
 */
using UnityEngine;

namespace Aquifer.Flow
{
	[CreateAssetMenu(fileName = "MusicData", menuName = "Data/Music")]
	public class MusicData : ScriptableObject
	{
		public enum MusicFileType
		{
			MP3, WAV
		}

		public AudioClip clip;
		public MusicFileType fileType;
		public string text;
		public float volume;
	
		public static string GetMusicFileType(MusicFileType fileType)
		{
			switch (fileType)
			{
				case MusicFileType.WAV:
					return ".wav";
				case MusicFileType.MP3:
					return ".mp3";
				// Reached only for values cast from integers outside the enum.
				default:
					return "";
			}
		}
	}
}
