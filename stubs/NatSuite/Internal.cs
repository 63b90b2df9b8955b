// Stand-in for NatSuite.Recorders.Internal (NatCorder's helpers): where recordings are written.
using System;
using System.IO;
using UnityEngine;

namespace NatSuite.Recorders.Internal
{
    public static class Utility
    {
        private static readonly object gate = new object();

        // A new file in Application.persistentDataPath, e.g. recording_2024_05_01_10_30_00_123.mp4.
        public static string GetPath(string extension)
        {
            string directory = Application.persistentDataPath;
            Directory.CreateDirectory(directory);
            lock (gate)
            {
                string stem = "recording_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff");
                string path = Path.Combine(directory, stem + extension);
                for (int i = 1; File.Exists(path); i++)
                    path = Path.Combine(directory, stem + "_" + i + extension);
                // NatCorder only returns the path, whereas here an empty file is created at once
                // to hold the name.
                File.Create(path).Dispose();
                return path;
            }
        }
    }
}
