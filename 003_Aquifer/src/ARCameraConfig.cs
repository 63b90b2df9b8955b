/*
 * Selects one of the AR camera's supported configurations by its rank in width, using the level
 * set in the inspector, and then turns this component off. ChangeConfiguration copies the
 * configurations out of the camera manager into a list, sorts them by width, logs each resolution
 * and applies the chosen one. Awake copies the inspector value into curResolutionType, which is
 * the field the selection reads.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SubsystemsImplementation;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

public class ARCameraConfig : MonoBehaviour
{
    public enum ResolutionType
    {
        LOW,
        MED,
        HIGH
    }

    [SerializeField] ResolutionType iOSRes;

    [SerializeField] ARCameraManager cameraManager;
    ResolutionType curResolutionType;
    bool changedConfig = false;

    void Awake() 
    {
        changedConfig = false;
        curResolutionType = iOSRes;
    }

    // Update is called once per frame
    void Update()
    {
        

    }

    void ChangeConfiguration()
    {
        // Returns without doing anything until a camera manager is assigned and its subsystem
        // exists and is running.
        if (cameraManager == null || cameraManager.subsystem == null || !cameraManager.subsystem.running)
            return;

        // The Temp-allocated array is disposed when the using block ends, so its entries are
        // copied into a managed list before they are sorted and indexed.
        using (var configs = cameraManager.GetConfigurations(Allocator.Temp))
        {
            if (!configs.IsCreated || configs.Length <= 0)
                return;

            List<XRCameraConfiguration> sortedResolutions = new List<XRCameraConfiguration>();
            for (int i = 0; i < configs.Length; i++)
            {
                sortedResolutions.Add(configs[i]);
            }
            // Sorts by ascending width, so index 0 is the narrowest: widths 1920, 640 and 1280
            // become 640, 1280, 1920.
            sortedResolutions.Sort((XRCameraConfiguration x, XRCameraConfiguration y) => { return x.width.CompareTo(y.width); });

            for (int i = 0; i < sortedResolutions.Count; i++)
                Debug.Log("Resolution_" + i + " " + sortedResolutions[i].resolution);

            // Indices are clamped to the list size: with two configurations HIGH takes index 1,
            // and with one every level takes index 0; with five, HIGH still takes index 2, the
            // third narrowest.
            switch (curResolutionType)
            {
                case ResolutionType.LOW:
                    cameraManager.currentConfiguration = sortedResolutions[0];
                    break;

                case ResolutionType.MED:
                    if (sortedResolutions.Count > 1)
                        cameraManager.currentConfiguration = sortedResolutions[1];
                    else
                        cameraManager.currentConfiguration = sortedResolutions[0];
                    break;

                case ResolutionType.HIGH:
                    if (sortedResolutions.Count > 2)
                        cameraManager.currentConfiguration = sortedResolutions[2];
                    else if (sortedResolutions.Count > 1)
                        cameraManager.currentConfiguration = sortedResolutions[1];
                    else
                        cameraManager.currentConfiguration = sortedResolutions[0];
                    break;
            }
            changedConfig = true;
            // This runs only after a configuration has been applied, so an early return above
            // leaves the component enabled.
            enabled = false;
        }
    }
}
