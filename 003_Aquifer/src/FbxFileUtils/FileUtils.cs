/*
 * Manages the app's working folders under Application.persistentDataPath: it builds their paths,
 * creates them, moves files dropped into Inbox into input/models and input/animation, lists the
 * .fbx and .txt files found there, and fills UI dropdowns with those file names. The paths live in
 * static fields set by Start or CreateFolders, so one of these must run before AnimParseList or
 * ClearInbox, which read them. ModelParseList, ModelDownLoadsList and the model move in ClearInbox
 * build their own paths instead. GetFileList and GetModelPrefab load prefabs from Resources rather
 * than from the file system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Dropdown = UnityEngine.UI.Dropdown;
using FbxFileUtils;

namespace FbxFileUtils
{
    public class FileUtils : MonoBehaviour
    {
        /// <summary>
        /// Static so any script can read the paths without a reference to this component; they stay
        /// null until Start or CreateFolders runs.
        /// </summary>
        public static string outputPath;

        public static string inputPath;
        public static string modelPath;
        public static string downloadPath;
        public static string animPath;
        public static string inboxPath;
        public static string mobileRootPath;
        public static string editorRootPath;

        /// <summary>
        /// Unity calls this once when the component starts; it is the only place the two root paths
        /// are set.
        /// </summary>
        public void Start()
        {
            mobileRootPath = Application.persistentDataPath;
            editorRootPath = Application.dataPath;
            inboxPath = $"{Application.persistentDataPath}/Inbox";
            inputPath = $"{Application.persistentDataPath}/input";
            outputPath = $"{Application.persistentDataPath}/output";
            modelPath = $"{inputPath}/models";
            downloadPath = $"{modelPath}/downloads";
            animPath = $"{inputPath}/animation";
        }

        // Folders to instatiate

        public static void CreateFolders()
        {
            // Recomputed here with the same values as Start, so the folders can be created before
            // any FileUtils component has started.
            inboxPath = $"{Application.persistentDataPath}/Inbox";
            inputPath = $"{Application.persistentDataPath}/input";
            outputPath = $"{Application.persistentDataPath}/output";
            modelPath = $"{inputPath}/models";
            downloadPath = $"{modelPath}/downloads";
            animPath = $"{inputPath}/animation";

            // Inbox is not in this list, so it is not created here; ClearInbox checks whether it
            // exists before using it.
            List<string> paths = new List<string>{
            inputPath,
            outputPath,
            modelPath, 
            downloadPath,
            animPath
            };

            foreach(string path in paths){
                // DirectoryInfo.Create also makes missing parent folders, so a nested path such as
                // downloads can be created even if models does not exist yet.
                var folderInfo = new DirectoryInfo(path);
                if (!folderInfo.Exists)
                {
                    Debug.Log($"Creating subdirectory\n{inputPath}");
                    folderInfo.Create();

                }
            }


        }

        // --- START MODEL AND ANIM PARSE ---

        public static List<string> AnimParseList()
        {
            // Anim
            DirectoryInfo animFolderInfo = new DirectoryInfo($"{animPath}");
            // Only the top level of the animation folder is searched, and only file names are
            // returned, such as "walk.txt"; GetFiles throws DirectoryNotFoundException if the
            // folder is missing.
            FileInfo[] animFileInfo = animFolderInfo.GetFiles("*.txt");
            var animList = new List<string>();

            foreach (FileInfo file in animFileInfo)
            {
                animList.Add(file.Name);
            }

            return animList;
        }

        public static List<string> ModelParseList()
        {
            //MODEL

            DirectoryInfo modelFolderInfo = new DirectoryInfo($"{Application.persistentDataPath}/input/models");
            // AllDirectories includes the downloads subfolder, so downloaded models also appear
            // here; two files with the same name in different folders both appear, since
            // duplicates are removed by full path.
            FileInfo[] modelFileInfo = modelFolderInfo.GetFiles("*.fbx", SearchOption.AllDirectories);
            FileInfo[] modelFileInfoUpperCase = modelFolderInfo.GetFiles("*.FBX", SearchOption.AllDirectories);
            // On a file system that ignores case both searches find the same file, which is listed once.
            var combinedFiles = modelFileInfo.Concat(modelFileInfoUpperCase).GroupBy(f => f.FullName).Select(f => f.First()).ToArray();
            var modelList = new List<string>();

            foreach (FileInfo file in combinedFiles)
            {
                modelList.Add(file.Name);
            }

            return modelList;
        }

        public static List<string> ModelDownLoadsList()
        {
            //MODEL

            DirectoryInfo modelFolderInfo = new DirectoryInfo($"{Application.persistentDataPath}/input/models/downloads");
            FileInfo[] modelFileInfo = modelFolderInfo.GetFiles("*.fbx", SearchOption.AllDirectories);
            FileInfo[] modelFileInfoUpperCase = modelFolderInfo.GetFiles("*.FBX", SearchOption.AllDirectories);
            // On a file system that ignores case both searches find the same file, which is listed once.
            var combinedFiles = modelFileInfo.Concat(modelFileInfoUpperCase).GroupBy(f => f.FullName).Select(f => f.First()).ToArray();
            var modelList = new List<string>();

            foreach (FileInfo file in combinedFiles)
            {
                modelList.Add(file.Name);
            }

            return modelList;
        }


        /// <summary>
        /// modelName is given without extension; the lowercase ".fbx" matches come before the
        /// ".FBX" ones, only the first match is returned, and an empty string, never null, means no
        /// file was found.
        /// </summary>
        public static string GetModelFilePath(string modelName, string path)
        {

            DirectoryInfo modelFolderInfo = new DirectoryInfo($"{path}");
            FileInfo[] modelFileInfo = modelFolderInfo.GetFiles($"{modelName}.fbx", SearchOption.AllDirectories);
            FileInfo[] modelFileInfoUpperCase = modelFolderInfo.GetFiles($"{modelName}.FBX", SearchOption.AllDirectories);
            var combinedFiles = modelFileInfo.Concat(modelFileInfoUpperCase).ToArray();


            if (combinedFiles.Length > 0)
            {

                return combinedFiles[0].FullName;
            }
            else
            {
                return string.Empty;
            }


        }

        public static void ClearInbox()
        {

            var folderInfo = new DirectoryInfo(inboxPath);


            // Does nothing unless Inbox exists and holds at least one file.
            if (folderInfo.Exists && folderInfo.GetFiles().Any())
            {
                // Check Model file extensions

                // Get fbx files
                var files = folderInfo.GetFiles("*.fbx");
                var filesUpperCase = folderInfo.GetFiles("*.FBX");
                // Models go to the top of input/models, not to downloads.
                // On a file system that ignores case both searches find the same file, which is moved once.
                MoveFiles(files.Concat(filesUpperCase).GroupBy(f => f.FullName).Select(f => f.First()).ToArray(), $"{Application.persistentDataPath}/input/models");

                // Get txt files
                var animFiles = folderInfo.GetFiles("*.txt");
                var animFilesUpper = folderInfo.GetFiles("*.TXT");
                // Text files go to animPath; files with any other extension stay in Inbox.
                MoveFiles(animFiles.Concat(animFilesUpper).GroupBy(f => f.FullName).Select(f => f.First()).ToArray(), $"{animPath}");


            }
        }

        /// <summary>
        /// The destination folder must already exist, because listing it throws otherwise.
        /// </summary>
        public static void MoveFiles(FileInfo[] inboxFiles, string path)
        {

            // Gets current file infos
            FileInfo[] userFilesInfo = new DirectoryInfo(path).GetFiles();

            // Get unique in inboxFiles
            var existingNames = new HashSet<string>(userFilesInfo.Select(f => f.Name));
            // Files are skipped by exact, case-sensitive name: if the destination holds a.fbx and
            // the inbox holds a.fbx and b.fbx, only b.fbx moves and a.fbx stays in the inbox.
            var filesExcept = inboxFiles.Where(f => !existingNames.Contains(f.Name));

            if (filesExcept.Any())
            {
                foreach (FileInfo fileInfo in filesExcept)
                {
                    string sourcePath = fileInfo.FullName;
                    string destinationPath = $"{path}/{fileInfo.Name}";

                    // Move the file from the source to dest directory
                    File.Move(sourcePath, destinationPath);
                }
            }
        }

        public static void CopyFiles(FileInfo[] files, string path)
        {
            // Gets current file infos
            FileInfo[] userFilesInfo = new DirectoryInfo(path).GetFiles();

            // Get unique in files
            var filesExcept = files.Except(userFilesInfo);

            if (filesExcept.Any())
            {
                foreach (FileInfo fileInfo in filesExcept)
                {
                    string sourcePath = fileInfo.FullName;
                    string destinationPath = $"{path}/{fileInfo.Name}";

                    // Copy the file from the source to dest directory
                    try
                    {
                        // Overwrite is on, so an existing file of the same name is replaced; a
                        // failure is logged and the loop goes on to the next file.
                        File.Copy(sourcePath, destinationPath, true);
                    }
                    catch (Exception e)
                    {
                        Debug.Log(e.Message);
                    }
                }
            }
        }

        public static void RemoveOldUserFiles(List<string> userFiles, string path)
        {

            // Get current file infos
            FileInfo[] userFilesInfo = new DirectoryInfo(path).GetFiles();

            // Deletes each top-level file whose name is not in userFiles, comparing names exactly
            // and case-sensitively; an empty list deletes every file, and subfolders are left
            // alone.
            foreach (FileInfo fileInfo in userFilesInfo)
            {
                // Delete file if not in database
                if (!userFiles.Contains(fileInfo.Name))
                {
                    File.Delete(fileInfo.FullName);
                }
            }
        }


        // Fill dropdown with file names
        public static void PopulateDropdown(Dropdown dropdown, List<string> optionsObjects)
        {
            List<string> options = new List<string>(); //填充选项
            foreach (string element in optionsObjects)
            {
                options.Add(element);
            }

            // Old options are cleared first so they do not remain alongside the new ones; the
            // dropdown shows the names in list order.
            dropdown.ClearOptions();
            //填充选项
            dropdown.AddOptions(options);

        }


        // Ues this in editor to load static files
        public List<UnityEngine.Object> GetFileList(string subdirectory = "Models")
        {
            // An instance method, unlike the rest, so it needs a FileUtils object; it loads every
            // GameObject asset under Resources/subdirectory.
            UnityEngine.Object[] prefabs = Resources.LoadAll(subdirectory, typeof(GameObject));
            List<UnityEngine.Object> modelList = new List<UnityEngine.Object>();

            foreach (UnityEngine.Object element in prefabs)
            {
                modelList.Add(element);
            }
            return modelList;
        }


        public static UnityEngine.Object GetModelPrefab(string fileName, string subdirectory = "Models")
        {

            // Resources.Load returns null when no GameObject exists at that path inside a
            // Resources folder.
            return Resources.Load(Path.Combine(subdirectory, fileName), typeof(GameObject));
        }
    }
}
