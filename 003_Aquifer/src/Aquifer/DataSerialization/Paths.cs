/*
 * Builds the file-system locations for saved renders: a folder under the persistent data path,
 * named from the team, the kit and flow, and the save id, plus a file name ending in
 * RenderSaveExt. Names come from the flow loaded in AssetLoader when there is one, and otherwise
 * from SaveLoad.LoadedData. The folder and file-name methods also read SaveLoad.LoadedData
 * directly, so a save must be loaded before they are called. The copy and move helpers place extra
 * files into that folder.
 */
using System.IO;
using UnityEngine;
using Aquifer.Flow;

namespace Aquifer.DataSerialization
{
    public static class Paths
    {
        static string m_RenderSaveExt = ".RenderSave";

        public static string RenderSaveExt { get => m_RenderSaveExt; private set => m_RenderSaveExt = value; }

        /// <summary>
        /// Builds "kit_flow" from the loaded flow when one is present. The mobile branch also needs
        /// AddressablesLoader.currentStudioKit and takes the kit name from it, while other
        /// platforms use AssetLoader.LoadedKitname.
        /// </summary>
        public static string GetFlowFolderName()
        {
            //Mobile
            if (PlatformUISelector.IsAquiferMobilePlatform)
            {
                if (Singleton<AssetLoader>.Instance.LoadedFlowData != null
                    && AddressablesLoader.currentStudioKit != null)
                {
                    string flow_name = Singleton<AssetLoader>.Instance.LoadedFlowData.name;

                    return AddressablesLoader.currentStudioKit.name + "_" + flow_name;
                }
                else if (SaveLoad.LoadedData != null)
                {
                    string flow_name = SaveLoad.LoadedData.flowName;
                    // With kitName "KitA" and flowName "Intro" this gives "KitA_Intro"; with an
                    // empty kitName and clientId "42" it gives "StudioKit_42_Intro".
                    return (string.IsNullOrEmpty(SaveLoad.LoadedData.kitName) ? ("StudioKit_" + SaveLoad.LoadedData.clientId) : SaveLoad.LoadedData.kitName) + "_" + flow_name;
                }
            }
            else
            {
                if (Singleton<AssetLoader>.Instance.LoadedFlowData != null)
                {
                    string flow_name = Singleton<AssetLoader>.Instance.LoadedFlowData.name;

                    return Singleton<AssetLoader>.Instance.LoadedKitname + "_" + flow_name;
                }
                else if (SaveLoad.LoadedData != null)
                {
                    string flow_name = SaveLoad.LoadedData.flowName;

                    return (string.IsNullOrEmpty(SaveLoad.LoadedData.kitName) ? ("StudioKit_" + SaveLoad.LoadedData.clientId) : SaveLoad.LoadedData.kitName) + "_" + flow_name;
                }
            }
            // Reached when neither a loaded flow nor saved data is available; Path.Combine skips
            // the empty result, so the save folder path then lacks the flow segment.
            Debug.LogError("Error returning string GetFlowFolderName()");
            return string.Empty;
        }

        public static string GetSaveFolderPath()
        {
            return Path.Combine(Application.persistentDataPath, SaveLoad.LoadedData.teamName, GetFlowFolderName(), SaveLoad.LoadedData.id);
        }

        public static string GetSavePath()
        {
            return Path.Combine(GetSaveFolderPath(), GetSaveName());
        }

        public static string GetSaveName()
        {
            if (!PlatformUISelector.IsAquiferMobilePlatform)
            {
                if (!string.IsNullOrEmpty(Singleton<AssetLoader>.Instance.LoadedFlowSaveName))
                {
                    Debug.Log(Singleton<AssetLoader>.Instance.LoadedFlowSaveName);
                    // The parts are joined without a separator, so save name "Flow" with id "7"
                    // yields "Flow7.RenderSave".
                    return Singleton<AssetLoader>.Instance.LoadedFlowSaveName + SaveLoad.LoadedData.id + RenderSaveExt;
                }

                else
                    return GetFlowFolderName() + SaveLoad.LoadedData.id + RenderSaveExt;
            }
            else
                return GetFlowFolderName() + SaveLoad.LoadedData.id + RenderSaveExt;
        }

        //Save remnant files into Studio Kit Folders
        public static void CopyDependencies(FileInfo[] files, string id = "")
        {
            for (int j = 0; j < files.Length; j++)
            {
                string temppath = Path.Combine(GetSaveFolderPath(), files[j].Name);
                // Any png is renamed to the save id, so several pngs overwrite the same target and
                // the last one copied is kept.
                if (files[j].Extension == ".png")
                {
                    temppath = Path.Combine(GetSaveFolderPath(), SaveLoad.LoadedData.id + ".png");
                }
                // Files with the render-save extension are not copied; other files overwrite any
                // target of the same name.
                if (files[j].Extension != RenderSaveExt)
                {
                    File.Copy(files[j].FullName, temppath, true);
                }
            }
        }

        public static void MoveDependencies(FileInfo[] files)
        {
            for (int j = 0; j < files.Length; j++)
            {
                string temppath = Path.Combine(GetSaveFolderPath(), files[j].Name);
                // Keeps the original file name; the two-argument File.Move throws if the target
                // already exists.
                File.Move(files[j].FullName, temppath);

            }
        }
    }
}
