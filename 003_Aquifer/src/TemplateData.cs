/*
 * Display asset that adds an Addressables reference to a studio kit, created from the
 * Flow/Template entry of the Create menu.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "TemplateData", menuName = "Flow/Template")]
public class TemplateData : DisplayData
{
    [SerializeField]
    private AssetReference m_StudioKit;
    public AssetReference StudioKit { get => m_StudioKit; private set => m_StudioKit = value; }
}
