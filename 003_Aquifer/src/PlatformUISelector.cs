/*
 * Stores in a static flag whether the app runs on mobile, and activates only the matching
 * interface root.
 */
using UnityEngine;

public class PlatformUISelector : MonoBehaviour
{
    [SerializeField]
    private GameObject desktopInterfaceRef;
    [SerializeField]
    private GameObject mobileInterfaceRef;

    public static bool IsAquiferMobilePlatform;

    void Awake()
    {
        IsAquiferMobilePlatform = Application.isMobilePlatform;
        mobileInterfaceRef?.SetActive(IsAquiferMobilePlatform);
        desktopInterfaceRef?.SetActive(!IsAquiferMobilePlatform);
    }
}
