using System.IO;
using UnityEngine;
using Xunit;

namespace Aquifer.Tests
{
    // Capture, render and export jobs (J40-J48).
    public class CaptureRenderTests
    {
        // J44: no device gives a microphone here, so the recorder runs with the mic off.
        [Fact]
        public void VideoRecorderSavesTheMainCameraAsAnMp4NamedWithTheFrameCount()
        {
            StandInEngine.Reset();
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            var holder = new GameObject("VideoRecorder");
            holder.SetActive(false);
            var recorder = TestScene.Set(holder.AddComponent<VideoRecorder>(), "videoWidth", 640);
            holder.SetActive(true);
            string path = Path.Combine(Application.persistentDataPath, "take-" + System.Guid.NewGuid().ToString("N"));

            recorder.StartCoroutine(recorder.StartRecording(path, false));
            StandInEngine.Frames(10);
            recorder.StopRecording(10);

            Assert.True(StandInEngine.RunUntil(() => File.Exists(path + "__Framecount_10_.mp4")));
            Assert.False(File.Exists(path + ".wav"));
            File.Delete(path + "__Framecount_10_.mp4");
        }
    }
}
