using UnityEngine;
using System;
using VoxelBusters.NativePlugins;

public class RateMyAppAdvanced : MonoBehaviour, IRateMyAppDelegate
{
    void Awake()
    {
        // Set in Awake so this object answers the plugin's callbacks from the start.
        NPBinding.Utility.RateMyApp.Delegate = this;
    }

    /// <summary>
    /// Returning true always allows the dialog.
    /// </summary>
    public bool CanShowRateMyAppDialog()
    {
        //Insert your condition for allowing application to trigger the dialog
        return true;
    }

    public void OnBeforeShowingRateMyAppDialog()
    {
        NPSettings.Utility.RateMyApp.Message = "My own localised message";
    }

}
