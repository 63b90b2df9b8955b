// Stand-in for NativeFilePicker (no OS file dialog here): permission is granted, and the picked file is the first
// path that SFB's stand-in dialog would give (NextPick, or the env variable AQUIFER_STANDIN_PICKED_FILE); with none,
// the callback gets null, as for a cancelled dialog.
using System;

public static class NativeFilePicker
{
    public enum Permission
    {
        Denied = 0,
        Granted = 1,
        ShouldAsk = 2
    }

    public delegate void FilePickedCallback(string path);

    public static Permission PickFile(FilePickedCallback callback, params string[] allowedFileTypes)
    {
        string[] paths = SFB.StandaloneFileBrowser.TakePick();
        callback?.Invoke(paths.Length > 0 ? paths[0] : null);
        return Permission.Granted;
    }
}
