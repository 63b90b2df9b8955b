/*
 * Holds capture settings for a camera on the same object; Awake sets folderPath to the
 * application's data path when it is left empty.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

[RequireComponent(typeof(Camera))]
public class CameraCapture : MonoBehaviour
{
    /// <summary>
    /// Looks the camera up on each access; RequireComponent ensures one is present.
    /// </summary>
    public Camera TargetCamera
    {
        get
        {
            return GetComponent<Camera>();
        }
    }

    public string folderPath;
    public string fileName = "FileName";
    public float scale = 1;

    public bool useFlowName = false;
    public bool appendDateTime = false;

    void Awake()
    {
        // Default to Application.dataPath if folderPath isn't set.
        if (string.IsNullOrEmpty(folderPath))
            folderPath = Application.dataPath;
    }
}
