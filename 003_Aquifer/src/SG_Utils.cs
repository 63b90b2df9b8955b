/*
 * Copies files bundled in an Android package's StreamingAssets into persistentDataPath/ZenveTor so
 * they can be read as ordinary files.
 */
using System.IO;
using UnityEngine;

/**
 * <summary>
 * Contains utility functions for ZenveTor.
 * </summary>
 */
public static class SG_Utils
{
	public static void CopyFileAndroid(string fileName)
	{
		// On Android dataPath is the package file, and this jar URL points to an entry in its
		// assets folder.
		string src = "jar:file://" + Application.dataPath + "!/assets/" + fileName;
		string dest = System.IO.Path.Combine(Application.persistentDataPath + "/ZenveTor", fileName);

		WWW reader = new WWW(src);
		// Spins on the calling thread until the read finishes.
		while (!reader.isDone) { }

		if (string.IsNullOrEmpty(reader.error))
		{
			try
			{
				System.IO.Directory.CreateDirectory(System.IO.Directory.GetParent(dest).ToString());
				System.IO.File.WriteAllBytes(dest, reader.bytes);

				Debug.Log("The file named: " + fileName + " was copied. bytes: " + reader.bytes.Length + " destination: " + dest);
			}
			catch (System.Exception e)
			{
				Debug.Log("ERROR: " + e);
			}
		}
		else
		{
			Debug.Log("ERROR: the file named " + fileName + " doesn't exist in the StreamingAssets Folder, please copy it there.");
		}
	}

	public static void CopyResourcesAndroid(GameObject avatarPrefab)
	{
		// For a prefab named Ava this copies license and Ava.k.
		string[] files = new string[]{
			"license",
			avatarPrefab.name + ".k"
		};

		foreach (string f in files)
		{
			CopyFileAndroid(f);
		}
	}
}
