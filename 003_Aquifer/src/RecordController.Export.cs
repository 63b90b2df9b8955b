using System.IO;
using DALVEBEX.TransformCapture;
using UnityEngine;

public partial class RecordController
{
    /// <summary>
    /// Writes the current capture as JSON under persistentDataPath/TransformCapture/outputPath,
    /// where TransformCapture.Load finds it by name.
    /// </summary>
    private void OnExport()
    {
        CaptureContainer container = transformCapture.GetCurrentContainer();
        if (container == null)
        {
            Debug.LogError("Nothing recorded to export");
            return;
        }

        string folder = Path.Combine(Application.persistentDataPath, TransformCapture.DEFAULT_PERSISTENT_PATH);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, outputPath);
        File.WriteAllText(path, JsonUtility.ToJson(container, true));
        Debug.Log("Exported capture to " + path);
    }
}
