// Stand-in for VideoCreator's MediaSaver (no device gallery here): saving a video logs its path.
using UnityEngine;

namespace VideoCreator
{
    public static class MediaSaver
    {
        public static void SaveVideo(string path)
        {
            Debug.Log("Saved video to the gallery: " + path);
        }
    }
}
