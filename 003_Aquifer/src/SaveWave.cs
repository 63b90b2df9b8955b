using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes AudioClips as 16-bit PCM WAV files.
/// </summary>
public static class SaveWave
{
    /// <summary>
    /// Saves the clip as folder/name, adding ".wav" when the name has no such extension, and
    /// returns the file's path. An existing file of that name is replaced.
    /// </summary>
    public static string Save(string name, AudioClip clip, string folder)
    {
        if (!name.ToLower().EndsWith(".wav"))
        {
            name += ".wav";
        }

        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);

        // Interleaved samples of every channel, as the clip keeps them.
        float[] samples = new float[clip.samples * clip.channels];
        clip.GetData(samples, 0);
        int dataSize = samples.Length * 2;

        using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + dataSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));

            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)clip.channels);
            writer.Write(clip.frequency);
            writer.Write(clip.frequency * clip.channels * 2);
            writer.Write((short)(clip.channels * 2));
            writer.Write((short)16);

            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);
            foreach (float sample in samples)
            {
                writer.Write((short)Mathf.RoundToInt(Mathf.Clamp(sample, -1f, 1f) * short.MaxValue));
            }
        }

        return path;
    }
}
