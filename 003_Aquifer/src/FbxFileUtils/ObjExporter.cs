using System.Collections.Generic;
using System.Collections;

using UnityEngine;

namespace FbxFileUtils
{
    /// <summary>
    /// UI Class that handles FBX Exporting and UI Reactions
    /// </summary>
    public class ObjExporter : MonoBehaviour
    {
        #region UnityEditor In-Engine Values

        /// <summary>
        /// Because this is static, the format choice is shared by all instances and outlasts a
        /// replaced singleton.
        /// </summary>
        public static bool exportBinary = true;

        #endregion

        #region Singleton
        // Private static Instance var that holds the instance.
        private static ObjExporter _instance;

        /// <summary>
        /// exporter Singleton
        /// </summary>
        public static ObjExporter Instance { get { return _instance; } }

        //Check instance on awake. If there's already an instance, delete this gameobject. 
        //Otherwise keep it and set the instance to this object.
        private void CheckInstance()
        {
            // A second exporter destroys its own GameObject, so the first instance is kept.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                _instance = this;
            }
        }

        #endregion

        private void Awake()
        {
            CheckInstance();
        }

        public void TaskOnExportClick(string takeNameInput, string blendShapePrefix, string fbxReadPath, string fbxWritePath, string modelName, string headName, string neckName, string twistName)
        {
            //save as binary or ascii
            ExportFbx.ExportFbxFile(takeNameInput, blendShapePrefix, fbxReadPath, fbxWritePath, modelName, headName, neckName, twistName, exportBinary);
            // Once ExportFbx.ExportComplete is set, the coroutine clears NodeData and ExportFbx,
            // so the animation must be loaded again before the next export.
            StartCoroutine(Instance.OnExportComplete());
        }

        public void ReadAnimCurves(string fullPath)
        {
            NodeData.ReadAnimCurves(fullPath);
            // Loading runs on a background thread. This coroutine only logs, once the animation has
            // loaded or failed.
            StartCoroutine(Instance.AnimLoaded());
        }

        public IEnumerator AnimLoaded()
        {
            yield return new WaitUntil(() => NodeData.AnimationLoaded == true || NodeData.AnimationFailed);
            Debug.Log("NodeData.AnimationLoaded " + NodeData.AnimationLoaded);
        }

        /// <summary>
        /// Trigger this when the Fbx file finished writing to file
        /// </summary>
        /// <returns>A coroutine waiting</returns>
        public IEnumerator OnExportComplete()
        {
            yield return new WaitUntil(() => ExportFbx.ExportComplete == true);
            NodeData.Reset();
            ExportFbx.Reset();
            // NodeData.Reset does not clear AnimationLoaded, so it is cleared here.
            NodeData.AnimationLoaded = false;

            Debug.Log("Export Complete " + ExportFbx.ExportComplete);
        }
    }
}
