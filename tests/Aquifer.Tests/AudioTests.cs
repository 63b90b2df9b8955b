/*
 * Writes a two-channel sine clip to disk with SaveWave, then loads the file back through
 * UnityWebRequestMultimedia and checks that its length, channel count, rate and every sample
 * survive the round trip.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Aquifer.Tests
{
    public class AudioTests
    {
        [Fact]
        public void SaveWave_WritesClip_ThatLoadsBackWithTheSameSamples()
        {
            StandInEngine.Reset();
            // 2205 frames at 22050 Hz is a tenth of a second, and with 2 channels the interleaved
            // buffer holds 4410 samples.
            const int frames = 2205, channels = 2, rate = 22050;
            float[] samples = new float[frames * channels];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = Mathf.Sin(i * 0.05f) * 0.8f;
            AudioClip clip = AudioClip.Create("take1", frames, channels, rate, false);
            clip.SetData(samples, 0);

            string path = SaveWave.Save(clip.name, clip, Path.Combine(Application.persistentDataPath, "WaveTest"));

            Assert.Equal(Path.Combine(Application.persistentDataPath, "WaveTest", "take1.wav"), path);
            // Read back the way the audio track loads a clip.
            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.WAV);
            request.SendWebRequest();
            Assert.True(StandInEngine.RunUntil(() => request.isDone));
            AudioClip loaded = DownloadHandlerAudioClip.GetContent(request);
            Assert.Equal(frames, loaded.samples);
            Assert.Equal(channels, loaded.channels);
            Assert.Equal(rate, loaded.frequency);
            float[] back = new float[frames * channels];
            loaded.GetData(back, 0);
            // Each sample may drift by at most two steps of 1/32768, about 0.00006, so only
            // precision loss at that scale passes.
            for (int i = 0; i < samples.Length; i++)
                Assert.InRange(back[i], samples[i] - 2f / 32768f, samples[i] + 2f / 32768f);
        }
    }
}
