/*
 * Rebuilds its overlay list from the .txt files in StreamingAssets/EmotionLayeringData on every
 * GetIndex call and returns it as a dictionary from name to file path.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;

[CreateAssetMenu(fileName = "ExpressionOverlayProfile", menuName = "Data/ExpressionOverlayProfile")]
public class ExpressionOverlayProfile : ScriptableObject
{
    [System.Serializable]
    public struct ExpressionOverlay
    {
        public string Name;
        public string FilePath;
    }

    public List<ExpressionOverlay> expressionOverlays;

    public Dictionary<string, string> GetIndex()
    {
        // Directory.GetFiles throws if the folder does not exist, and the order of the returned
        // files is not guaranteed.
        string[] expressNames = Directory.GetFiles(Application.streamingAssetsPath + "/EmotionLayeringData/", "*.txt");

        // Clearing first stops repeated calls from piling up entries. "Default Mood" always comes
        // first, with an empty path.
        expressionOverlays.Clear();

        ExpressionOverlay defaultOverlay;
        defaultOverlay.Name = "Default Mood";
        defaultOverlay.FilePath = "";
        expressionOverlays.Add(defaultOverlay);


        foreach (string name in expressNames)
        {
            Debug.Log("Found Face file :" + name);
            ExpressionOverlay overlay;
            overlay.FilePath = name;
            overlay.Name = Path.GetFileNameWithoutExtension(name);
            // A file named Blinking.txt is left out of the list.
            if (overlay.Name != "Blinking")
                expressionOverlays.Add(overlay);
        }


        Dictionary<string, string> expressionIndex = new Dictionary<string, string>();
        foreach (ExpressionOverlay overlay in expressionOverlays)
        {
            // Dictionary.Add throws on a repeated key, so a file named "Default Mood.txt" makes
            // this call fail.
            expressionIndex.Add(overlay.Name, overlay.FilePath);
        }

		return expressionIndex;
    }
}
