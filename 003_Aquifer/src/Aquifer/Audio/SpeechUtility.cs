/*
 * Forwards speech requests to ResembleAIClient and adds one step for text-to-speech: pieces of
 * text that match registered pregenerated clips reuse those clips' audio. The rest of the text is
 * synthesized in separate jobs, and the pieces are joined in their original order into one WAV
 * file. The registration list is static and lasts across calls until ClearPregeneratedSpeechData
 * is called.
 */
using System.Collections.Generic;
using System.IO;
using System;
using UnityEngine;
using Aquifer.Audio;
using UnityEngine.Networking;

namespace Aquifer.Audio
{
    public static class SpeechUtility
    {
        /// <summary>
        /// Each entry pairs a SourceText with the clip that replaces it whenever that text shows up
        /// in a text-to-speech message.
        /// </summary>
        static List<PregeneratedSpeechData> registeredPregenerated;

        static SpeechUtility() {
            registeredPregenerated = new List<PregeneratedSpeechData>();
        }

        public static void GetVoices(Action<List<ResembleAIClient.ResembleVoice>> callback)
        {
            ResembleAIClient.GetVoices(callback);
        }

        public static void RegisterPregeneratedSpeechData(PregeneratedSpeechData data)
        {
            registeredPregenerated.Add(data);
        }
        public static void RegisterPregeneratedSpeechData(List<PregeneratedSpeechData> data)
        {
            registeredPregenerated.AddRange(data);
        }
        public static void RegisterPregeneratedSpeechData(params PregeneratedSpeechData[] data)
        {
            registeredPregenerated.AddRange(data);
        }
        public static void ClearPregeneratedSpeechData()
        {
            registeredPregenerated.Clear();
        }
        public static void GenerateSpeechToSpeech(ResembleAIClient.ResembleVoice voiceToUse, string sourcePath, float timeout = 60f, int retryCount = 1, Action<string> callback = null)
        {
            Singleton<ResembleAIClient>.Instance.GenerateSpeechToSpeech(voiceToUse, sourcePath, timeout, retryCount, callback);
        }

        /// <summary>
        /// This loads one finished chunk's WAV into its own slot. When every slot has samples, it
        /// stitches them. The last job to finish does the stitch, whatever order the jobs finish
        /// in. The thread is blocked until the local file loads, and on a load error this logs and
        /// returns without stitching.
        /// </summary>
        static void TryStitchAudio(ref List<(string, float[])> inputs, int currentIndex, string currentFilePath, Action<string> finalCallback)
        {
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + currentFilePath, AudioType.WAV))
            {
                www.Send();
                while (!www.isDone) { System.Threading.Thread.Sleep(1); }
                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError(www.error);
                    return; //Abort
                }
                else
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                    float[] info = new float[clip.samples];
                    clip.GetData(info, 0);
                    inputs[currentIndex] = (inputs[currentIndex].Item1, info);

                    foreach ((string, float[]) taskValue in inputs)
                    {
                        if (taskValue.Item2 == null) { return; } //Abort
                    }
                    StitchAudio(inputs, finalCallback);
                }
            }
        }

        /// <summary>
        /// This concatenates the chunks into one mono 44100 Hz clip. For example, chunks of 1000
        /// and 2000 samples give 3000 samples, with the second chunk written at offset 1000. The
        /// clip is saved under a random cache name, and the path is passed to the callback.
        /// </summary>
        private static void StitchAudio(List<(string, float[])> inputs, Action<string> finalCallback)
        {
            int totalSamples = 0;
            foreach ((string, float[]) taskValue in inputs) { totalSamples += taskValue.Item2.Length; }
            AudioClip stitchedClip = AudioClip.Create("ttsResult", totalSamples, 1, 44100, false);
            totalSamples = 0;
            foreach ((string, float[]) taskValue in inputs)
            {
                stitchedClip.SetData(taskValue.Item2, totalSamples);
                totalSamples += taskValue.Item2.Length;
            }
            var stitchedClipPath = Application.temporaryCachePath + "/TTS-composite_" + UnityEngine.Random.Range(0, int.MaxValue) + ".wav";
            SaveWave.Save(Path.GetFileName(stitchedClipPath), stitchedClip, Path.GetDirectoryName(stitchedClipPath));
            finalCallback?.Invoke(stitchedClipPath);
        }

        /// <summary>
        /// This splits the message around every registered SourceText, matched with culture-aware
        /// ignore-case. For example, "Hello world, bye" with "world" registered becomes "Hello ",
        /// then "world" with its audio, then ", bye". The loop steps back once after a split so the
        /// remaining text is searched again for more matches.
        /// </summary>
        public static void GenerateTextToSpeech(ResembleAIClient.ResembleVoice voiceToUse, string ttsMessage, float timeout = 60, int retryCount = 1, Action<string> callback = null)
        {
            //Chunk spoken text into acceptable chunk sizes and inject any Pregenerated data into it as well
            List<(string,float[])> ttsInputs = new List<(string, float[])>() { (ttsMessage, null) };

            foreach (PregeneratedSpeechData preGenData in registeredPregenerated)
            {
                for (int i = 0; i < ttsInputs.Count; i++)
                {
                    string testInput = ttsInputs[i].Item1;
                    int index = testInput.IndexOf(preGenData.SourceText, StringComparison.CurrentCultureIgnoreCase);
                    string pre = null;
                    string post = null;
                    string bridge = null;
                    if (index >= 0)
                    {
                        pre = testInput.Substring(0, index);
                        bridge = preGenData.SourceText;
                        post = testInput.Substring(index + preGenData.SourceText.Length);

                        ttsInputs.RemoveAt(i);

                        if (!string.IsNullOrEmpty(pre))
                        {
                            ttsInputs.Insert(i, (pre, null));
                            i++;
                        }

                        float[] floats = new float[preGenData.Audio.samples];
                        preGenData.Audio.GetData(floats, 0);
                        ttsInputs.Insert(i, (bridge, floats));
                        i++;

                        if (!string.IsNullOrEmpty(post))
                        {
                            ttsInputs.Insert(i, (post, null));
                        }
                        --i;
                    }
                }
            }

            // Only a single chunk goes straight to the client unsplit, so the callback gets that
            // job's own result path.
            if (ttsInputs.Count == 1)
            {
                //Short circut in the case a chunk artifact wasn't injected
                Singleton<ResembleAIClient>.Instance.GenerateTextToSpeech(voiceToUse, ttsMessage, timeout, retryCount, callback);
                return;
            }
            // When every chunk came from pregenerated audio, no request is made and stitching
            // happens at once.
            if (ttsInputs.TrueForAll(x => x.Item2 != null))
            {
                StitchAudio(ttsInputs, callback);
                return;
            }
            // Each text chunk becomes its own client job. Copying i into bindedInt keeps each
            // callback tied to its own slot, so results are stitched in message order.
            for (int i = 0; i < ttsInputs.Count; i++)
            {
                int bindedInt = i;
                if (ttsInputs[bindedInt].Item2 == null)
                {
                    //Only inference tagged data
                    Singleton<ResembleAIClient>.Instance.GenerateTextToSpeech(voiceToUse, ttsInputs[bindedInt].Item1, timeout, retryCount, (newPath) => {
                        TryStitchAudio(ref ttsInputs, bindedInt, newPath, callback);
                    });
                }
            }
        }
    }
}
