/*
 * Asset that holds a list of named render textures, one entry per camera aspect ratio, created
 * from the Data menu.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CameraAspectConfig", menuName = "Data/CameraAspectConfig", order = 10000)]
public class CameraAspectConfig : ScriptableObject
{
    #region Public Variables

    //config for various aspect ratios
    public List<CameraAspectData> AspectRatioData;

    #endregion

    #region Class Variables

    //data for camera aspect
    [System.Serializable]
    public class CameraAspectData
    {
        public string Name;
        public RenderTexture RenderTexture;
    }

    #endregion
}
