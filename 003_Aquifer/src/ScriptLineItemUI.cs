/*
 * One row of a script-line list that shows a line's number and display text and lets the user
 * attach or remove a WAV file for it. RegisterLineData must be called first. It stores the
 * LineData that UploadAudio and DeleteAudio later change, and shows the upload or existing-audio
 * button depending on whether AudioFilePath is set. Uploading copies the chosen file into the save
 * folder and has SceneWizard reload the line's clip.
 */
using static SceneWizard;
using System.IO;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Paths = Aquifer.DataSerialization.Paths;

public class ScriptLineItemUI : MonoBehaviour
{
    /// <summary>
    /// Unloaded shows only the upload button; Loaded shows only the existing-audio button.
    /// </summary>
    private enum AudioSelectionMode { Unloaded, Loaded }

    [SerializeField] private TextMeshProUGUI itemNumber;
    [SerializeField] private TextMeshProUGUI itemName;
    [SerializeField] private GameObject existingAudioButton; 
    [SerializeField] private GameObject uploadAudioButton;

    [Header("Existing Audio Only")]
    [SerializeField] private TextMeshProUGUI fileName;

    private LineData lineData;

    private void SetButtonMode(AudioSelectionMode mode)
    {
        // Both buttons are hidden first, so exactly one is visible afterwards.
        existingAudioButton.SetActive(false);
        uploadAudioButton.SetActive(false);
        switch (mode)
        {
            case AudioSelectionMode.Unloaded:
                uploadAudioButton.SetActive(true);
                break;
            case AudioSelectionMode.Loaded:
                existingAudioButton.SetActive(true);
                break;
        }
    }

    public void RegisterLineData(LineData line)
    {
        lineData = line;
        itemName.text = line.LineAltDisplayText;
        if (line.AudioFilePath == null)
        {
            fileName.text = "";
            SetButtonMode(AudioSelectionMode.Unloaded);            
        }
        else
        {
            fileName.text = Path.GetFileName(line.AudioFilePath);
            SetButtonMode(AudioSelectionMode.Loaded);
        }
    }

    public void SetItemNumber(int itemNum)
    {
        itemNumber.text = itemNum.ToString();
    }

    public void UploadAudio()
    {
        var extensions = new[] {
             new SFB.ExtensionFilter("wav", "wav"),
        };

        // Single-file picker filtered to .wav; a cancelled dialog yields an empty array and
        // nothing changes.
        var paths = SFB.StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
        if (paths.Length == 0)
        {
            return;
        }
        var localPath = paths[0];

        var folderPath = Paths.GetSaveFolderPath();

        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }

        // Strips every character other than word characters, dots and underscores from the name,
        // so "my take-1.wav" becomes "mytake1.wav".
        var savePath = Path.Combine(folderPath, Regex.Replace(Path.GetFileName(localPath), @"[^\w\._]", ""));
        var baseSavePath = savePath;

        var count = 1;
        // Adds an increasing suffix until the name is free: mytake1.wav, then mytake1(1).wav, then
        // mytake1(2).wav.
        while (File.Exists(savePath))
        {
            savePath = Path.Combine(Path.GetDirectoryName(baseSavePath), Path.GetFileNameWithoutExtension(baseSavePath)) +
                        "(" + count + ")" +
                        Path.GetExtension(baseSavePath);
            count++;
        }

        // The copy happens before LineData and the label are updated, so a copy that throws leaves
        // them unchanged.
        File.Copy(localPath, savePath);
        lineData.AudioFilePath = savePath;
        // The reload runs as a coroutine on this row, so it stops if the row is destroyed or
        // deactivated.
        StartCoroutine(Singleton<global::SceneWizard>.Instance.UpdateAudioClip(lineData, savePath));
        fileName.text = Path.GetFileName(savePath);
        SetButtonMode(AudioSelectionMode.Loaded);
    }

    public void DeleteAudio()
    {
        // Separators are normalised on both sides so the containment check works whichever slash
        // each path uses.
        var deletePath = (lineData.AudioFilePath).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        // Only files inside the save folder are deleted from disk; files elsewhere are just
        // detached from the line.
        if (deletePath.Contains(Paths.GetSaveFolderPath().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)))
        {
            File.Delete(deletePath);
        }

        // After the line data is cleared, the row shows the upload button again.
        lineData.Clear();
        fileName.text = "";
        SetButtonMode(AudioSelectionMode.Unloaded);
    }
}
