/*
 * Keeps per-run backup copies of files in a SessionData folder under Unity's persistent data path.
 * On first use the folder is created and emptied. ArchiveFile copies a file there under a new GUID
 * name and records the source path in a map, and RestoreFile copies that backup back over the
 * source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Aquifer.BelvoLio
{
    public static class SessionDataUtility
    {
        public static string SessionDataPath => Path.Combine(Application.persistentDataPath, "SessionData");

        private static Dictionary<string, string> ArchiveFileManifest;

        static SessionDataUtility()
        {
            // The folder must exist before Cleanup, since listing a missing directory throws.
            if (!Directory.Exists(SessionDataPath))
                Directory.CreateDirectory(SessionDataPath);

            Cleanup();

            ArchiveFileManifest = new Dictionary<string, string>();
        }

        /// <summary>
        /// Only the folder's contents are deleted; ArchiveFileManifest keeps its entries.
        /// </summary>
        public static void Cleanup()
        {
            // Delete files
            foreach (string file in Directory.GetFiles(SessionDataPath))
            {
                File.Delete(file);
            }

            // Delete subdirectories
            foreach (string dir in Directory.GetDirectories(SessionDataPath))
            {
                Directory.Delete(dir, recursive: true);
            }
        }

        public static void ArchiveFile(string sourceFilePath)
        {
            if (!File.Exists(sourceFilePath))
            {
                Debug.LogErrorFormat("Tried to archive file \"{0}\", but file was not found", sourceFilePath);
                return;
            }

            // Archiving the same path again deletes the older copy first, so only the latest
            // snapshot of each path is kept. Keys are compared as exact strings, so differently
            // written paths are separate entries.
            if (ArchiveFileManifest.ContainsKey(sourceFilePath))
            {
                var cachedArchivePath = ArchiveFileManifest[sourceFilePath];
                if (File.Exists(cachedArchivePath))
                {
                    File.Delete(cachedArchivePath);
                }

                ArchiveFileManifest.Remove(sourceFilePath);
            }

            var archiveFileName = Guid.NewGuid().ToString();
            var archiveFilePath = Path.Combine(SessionDataPath, archiveFileName);
            File.Copy(sourceFilePath, archiveFilePath);
            ArchiveFileManifest.Add(sourceFilePath, archiveFilePath);
        }

        public static void RestoreFile(string sourceFilePath)
        {
            if (!ArchiveFileManifest.ContainsKey(sourceFilePath))
            {
                Debug.LogWarningFormat("Tried to restore session archived file \"{0}\", but file was not found", sourceFilePath);
                return;
            }

            File.Copy(ArchiveFileManifest[sourceFilePath], sourceFilePath, true);
        }
    }
}
