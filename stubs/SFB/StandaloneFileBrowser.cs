// Stand-in for SFB's StandaloneFileBrowser (no OS file dialog here): the chosen paths come from NextPick (set by a
// test, used once) or else the env variable AQUIFER_STANDIN_PICKED_FILE (paths separated by the OS path separator);
// with neither, the dialog answers as a cancelled one does, with no path.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        public const string PickedFileVariable = "AQUIFER_STANDIN_PICKED_FILE";

        static StandaloneFileBrowser()
        {
            StandInEngine.Resetting += () => NextPick = null;
        }

        public static string[] NextPick { get; set; }

        // The paths the user picks in the next dialog; empty when the dialog is cancelled.
        internal static string[] TakePick()
        {
            string[] pick = NextPick;
            NextPick = null;
            if (pick == null)
            {
                string env = Environment.GetEnvironmentVariable(PickedFileVariable);
                pick = string.IsNullOrEmpty(env) ? new string[0] : env.Split(Path.PathSeparator);
            }
            return pick.Where(p => !string.IsNullOrEmpty(p)).ToArray();
        }

        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            string[] paths = TakePick();
            if (!multiselect && paths.Length > 1) paths = new[] { paths[0] };
            Debug.Log($"{title}: " + (paths.Length == 0 ? "cancelled" : string.Join(", ", paths)));
            return paths;
        }
    }
}
