using Aquifer.BelvoLio.Studio;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.DataSerialization;
using Aquifer.Flow;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;


public class NavPanel : MonoBehaviour
{
    public MultipleChoice quitOption;
    public MultipleChoice exportOption;

    [SerializeField] private Button quit;
    [SerializeField] private Button export;
    [SerializeField] private Button save;

    [SerializeField] private UIStateData quitState;
    [SerializeField] private UIStateData selectionState;
    [SerializeField] private MyProjectsPage myProjectsPage;

    public MultipleChoice unableToExportOption;

    private void Awake()
    {
        if(quit)
            quit.onClick.AddListener(QuitPressed);

        if(export)
            export.onClick.AddListener(ExportPressed);
        
        if(save)
            save.onClick.AddListener(Save);
    }

    /// <summary>
    /// Prompts the quit confirmation
    /// </summary>
    private void QuitPressed()
    {
        // Quit is ignored during a countdown or while the timeline blocks interaction.
        if (FaceTrack.IsCountDown || !AquiferTimelineController.Instance.GetTimeLineandObjectsInteract())
        {
            return;
        }
        
        // Playback is paused first so the timeline is not running behind the prompt.
        if (AquiferTimelineController.Instance.IsPlaying)
            AquiferTimelineController.Instance.TogglePlay();

        MultipleChoiceBox.Instance.CreateMultipleChoiceMessage(quitOption.titleText, SaveFiles, quitOption.textA, Quit, quitOption.textB, null);
    }

    /// <summary>
    /// saves the users progress in local save files and to the server
    /// </summary>
    private void SaveFiles()
    {
        StartCoroutine(SaveFilesAsync());
    }

    private IEnumerator SaveFilesAsync()
    {
        SaveLoad.SaveUserData((string)null);
        if (SaveLoad.LoadedData != null && myProjectsPage != null)
            myProjectsPage.AddButton(SaveLoad.LoadedData, SaveLoad.lastSavePath);
        // Waits for the upload to finish before asking where to go next.
        yield return Upload.UploadSaveFiles();
        StartCoroutine(SelectReturnState());
    }

    private void Quit()
    {
        StartCoroutine(SelectReturnState());
    }

    private IEnumerator SelectReturnState()
    {
        // Waits a frame because this runs from a box button whose handler hides the panel after
        // the callback; opening at once would be closed again.
        yield return new WaitForEndOfFrame();
        MultipleChoiceBox.Instance.CreateMultipleChoiceMessage("Return to your saved scenes or create a new one?", QuitToSaved, "Saved Scenes", QuitToNew, "New Scene");
    }

    /// <summary>
    /// Unloads the current scene and returns to the saved scenes page.
    /// </summary>
    private void QuitToSaved()
    {
        StartCoroutine(QuitAsync(quitState));
    }

    private void QuitToNew()
    {
        StartCoroutine(QuitAsync(selectionState));
    }

    /// <summary>
    /// Quits to the desired ui state after unoading assets and resetting timeline director
    /// </summary>
    /// <param name="switchToState"></param>
    /// <returns></returns>
    private IEnumerator QuitAsync(UIStateData switchToState)
    {
        //remove/unload assets
        yield return AssetLoader.Instance.UnloadAssetsAsync();
        AquiferTimelineController.OnFlowQuit?.Invoke();
        AquiferTimelineController.Instance.CleanupTracks();
        AquiferTimelineController.Instance.Stop();

        QuickCreateManager.Instance.ResetUI();
        QuickCreateManager.Instance.showPreviewOptions = false;
        ToolboxSelectionPanel.Instance.QuickCreatePanel.SetActive(false);
        ToolboxSelectionPanel.Instance.QuickCreateButtonBackground.SetActive(false);

        //switch from flow editor back to the selection page, also making sure media player is turned off
        FlowUIManager.Instance.SetUIState(switchToState);
        FlowUIManager.Instance.desktopPages.SetActive(true);
    }

    /// <summary>
    /// A simple open menu, select to export the current scene and asks for confirming settings
    /// </summary>
    private void ExportPressed()
    {
        //cant export while counting down during a take
        if (FaceTrack.IsCountDown || !AquiferTimelineController.Instance.GetTimeLineandObjectsInteract())
        {
            return;
        }
        //stop timline
        if (AquiferTimelineController.Instance.IsPlaying)
            AquiferTimelineController.Instance.TogglePlay();

        //check if any track objects are still busy
        if (AquiferTimelineController.Instance.AnyTrackObjectsBusy())
        {
            // Both actions are null, so either button just closes the box without saving.
            MultipleChoiceBox.Instance.CreateMultipleChoiceMessage(unableToExportOption.titleText, null, unableToExportOption.textA, null, unableToExportOption.textB, null);
        }
        else if (PlatformUISelector.IsAquiferMobilePlatform) //export needs to save the project in case you go back
        {
            // On mobile the second button saves without exporting, so work is kept on either
            // choice.
            MultipleChoiceBox.Instance.CreateMultipleChoiceMessage(exportOption.titleText, SaveExport, exportOption.textA, Save, exportOption.textB, null);
        }
        else //on desktop, allow user to cancel. else data might be lost
        {
            MultipleChoiceBox.Instance.CreateMultipleChoiceMessage(exportOption.titleText, SaveExport, exportOption.textA, Cancel, exportOption.textB, null);
        }
    }

    /// <summary>
    /// close the popup that was created
    /// </summary>
    private void Cancel()
    {
        MultipleChoiceBox.Instance.ExitPressed();
    }

    private void Save()
    {
        // Mobile saves without a name; desktop saves under the loaded name and adds a
        // projects-page entry.
        if(PlatformUISelector.IsAquiferMobilePlatform)
        {
            SaveLoad.SaveUserData((string)null);
            StartCoroutine(Upload.UploadSaveFiles());
        }
        else
        {
            SaveLoad.SaveUserData(AssetLoader.Instance.LoadedFlowSaveName);
            if(SaveLoad.LoadedData != null && myProjectsPage != null)
                myProjectsPage.AddButton(SaveLoad.LoadedData, SaveLoad.lastSavePath);

            StartCoroutine(Upload.UploadSaveFiles());
        }
    }

    /// <summary>
    /// Saves the users creation and uploads it for export, based on the multiple choice box
    /// </summary>
    private void SaveExport()
    {
        if (PlatformUISelector.IsAquiferMobilePlatform)
        {
            SaveLoad.SaveUserData((string)null);
            // Passing true marks the upload for export as well as saving.
            StartCoroutine(Upload.UploadSaveFiles(true));
        }
        else
        {
            SaveLoad.SaveUserData(AssetLoader.Instance.LoadedFlowSaveName);
            if (SaveLoad.LoadedData != null && myProjectsPage != null)
                myProjectsPage.AddButton(SaveLoad.LoadedData, SaveLoad.lastSavePath);

            StartCoroutine(Upload.UploadSaveFiles(true));
        }
    }
}
