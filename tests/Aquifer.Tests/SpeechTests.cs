/*
 * Tests SpeechUtility's text-to-speech as run by the scene's ResembleAIClient, with the backend
 * installed. SpeechScene resets the engine, drops registered pregenerated phrases, adds the client
 * and waits for the voice list. Errors starts a fresh collector of logged errors and exceptions,
 * replacing the previous one. Each test asks for speech with a callback that receives a WAV path,
 * or null on failure. It polls until the callback fires or the client's job list empties, then
 * reads the file back through UnityWebRequest to check its samples.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aquifer.Audio;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Aquifer.Audio.ResembleAIClient;

namespace Aquifer.Tests
{
    // Text-to-speech, and lip-sync behind the SG licence.
    public class SpeechTests
    {
        // The scene's speech client, the backend (with the speech service's stand-in) and the voices it lists.
        static List<ResembleVoice> SpeechScene()
        {
            // Reset runs before Start so the start-up set-up applies to the fresh state.
            StandInEngine.Reset();
            StandInEngine.Start();
            StandIn.Backend.Install();
            // Phrases registered by another test would otherwise be spliced into this test's
            // output.
            SpeechUtility.ClearPregeneratedSpeechData();
            Scenes.Add<ResembleAIClient>("ResembleAIClient");
            List<ResembleVoice> voices = null;
            // The callback sets the list; the wait below runs the engine until it arrives.
            SpeechUtility.GetVoices(v => voices = v);
            Assert.True(StandInEngine.RunUntil(() => voices != null));
            return voices;
        }

        static AudioClip Load(string path)
        {
            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.WAV);
            request.SendWebRequest();
            Assert.True(StandInEngine.RunUntil(() => request.isDone));
            // Assumes the request succeeded; on failure the clip content is not available.
            return DownloadHandlerAudioClip.GetContent(request);
        }

        // The errors and exceptions logged from now on (until the next call).
        static Application.LogCallback watch;
        internal static List<string> Errors()
        {
            var errors = new List<string>();
            // Unsubscribing the previous handler leaves a single list receiving messages, so a
            // list returned earlier stops filling.
            Application.logMessageReceived -= watch;
            watch = (message, stack, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error) lock (errors) errors.Add(message);
            };
            Application.logMessageReceived += watch;
            return errors;
        }

        [Fact]
        public void TextToSpeechWritesTheVoicesWavToTheTemporaryCache()
        {
            // The second voice listed; its id appears in the output file name checked below.
            ResembleVoice voice = SpeechScene()[1];
            List<string> errors = Errors();
            string path = null;

            SpeechUtility.GenerateTextToSpeech(voice, "Hello there", 60f, 1, p => path = p);

            Assert.True(StandInEngine.RunUntil(() => path != null));
            Assert.Equal(Application.temporaryCachePath, Path.GetDirectoryName(path));
            // Output is named TTS_ plus the voice id plus a number.
            Assert.Matches("^TTS_voice-b-[0-9]+\\.wav$", Path.GetFileName(path));
            AudioClip clip = Load(path);
            Assert.Equal(44100, clip.frequency);
            float[] samples = new float[clip.samples];
            clip.GetData(samples, 0);
            // At least one sample above 0.1 in magnitude: the file is not silence.
            Assert.Contains(samples, s => Mathf.Abs(s) > 0.1f);
            string longer = null;
            SpeechUtility.GenerateTextToSpeech(voice, "Hello there, and welcome to the show", 60f, 1, p => longer = p);
            Assert.True(StandInEngine.RunUntil(() => longer != null));
            // A longer text must give audio over half a second longer.
            Assert.True(Load(longer).length > clip.length + 0.5f);
            Assert.Empty(errors);
            // A finished job is removed from the client's running list.
            Assert.Empty(Singleton<ResembleAIClient>.Instance.GetCurrentRunningJobs());
        }

        [Fact]
        public void APregeneratedPhraseIsSplicedAheadOfTheSynthesisedRest()
        {
            ResembleVoice voice = SpeechScene()[0];
            List<string> errors = Errors();
            // 4410 samples at 44100 Hz: 0.1 s held at 0.5, easy to recognise in the output.
            AudioClip welcome = AudioClip.Create("welcome", 4410, 1, 44100, false);
            welcome.SetData(Enumerable.Repeat(0.5f, 4410).ToArray(), 0);
            var phrase = ScriptableObject.CreateInstance<PregeneratedSpeechData>();
            phrase.SourceText = "Welcome";
            phrase.Audio = welcome;
            SpeechUtility.RegisterPregeneratedSpeechData(phrase);
            string path = null;

            // The text starts with lower-case "welcome", so the match against the registered
            // "Welcome" ignores case.
            SpeechUtility.GenerateTextToSpeech(voice, "welcome to the show", 60f, 1, p => path = p);

            Assert.True(StandInEngine.RunUntil(() => path != null));
            // A spliced result gets a TTS-composite_ name instead of the per-voice one.
            Assert.Matches("^TTS-composite_[0-9]+\\.wav$", Path.GetFileName(path));
            AudioClip clip = Load(path);
            float[] samples = new float[clip.samples];
            clip.GetData(samples, 0);
            // The first 4410 samples are the phrase (0.5 within ±0.01), so it was placed first and
            // unchanged.
            Assert.All(samples.Take(4410), s => Assert.InRange(s, 0.49f, 0.51f));
            Assert.Contains(samples.Skip(4410), s => Mathf.Abs(s) > 0.1f);

            // A line made only of registered phrases is stitched from them alone.
            var rest = ScriptableObject.CreateInstance<PregeneratedSpeechData>();
            // The leading space makes "Welcome" + " to the show" cover the whole text.
            rest.SourceText = " to the show";
            rest.Audio = AudioClip.Create("rest", 2205, 1, 44100, false);
            SpeechUtility.RegisterPregeneratedSpeechData(rest);
            path = null;
            SpeechUtility.GenerateTextToSpeech(voice, "welcome to the show", 60f, 1, p => path = p);
            Assert.True(StandInEngine.RunUntil(() => path != null));
            // Nothing is synthesised: the result is exactly 4410 + 2205 = 6615 samples.
            Assert.Equal(4410 + 2205, Load(path).samples);
            // Cleared so the phrases do not leak into later tests.
            SpeechUtility.ClearPregeneratedSpeechData();
            Assert.Empty(errors);
        }

        // An empty line is refused by the speech service: the client ends in its error path once, which closes
        // FlowMain's speech loading panel, answers the caller with no file, and drops the job.
        [Fact]
        public void AnEmptyLineEndsInTheErrorPathAndClosesTheSpeechLoadingPanel()
        {
            StandInEngine.Reset();
            TestScene.SignIn(TestKit.Uid);
            // The loading panel of FlowMain's speech UI controller, watched below.
            var panel = TestKit.FlowMain().Root.GetComponentInChildren<ResembleUIController>().loadingPanel;
            List<ResembleVoice> voices = null;
            SpeechUtility.GetVoices(v => voices = v);
            Assert.True(StandInEngine.RunUntil(() => voices != null));
            List<string> errors = Errors();
            bool opened = false;
            StandInEngine.AfterUpdate += Watch;
            // Runs after every update, so opened records whether the panel was active on any
            // frame, even briefly.
            void Watch() => opened |= panel.activeSelf;

            bool answered = false;
            // answered becomes true only if the callback receives null.
            SpeechUtility.GenerateTextToSpeech(voices[0], "", 60f, 1, p => answered = p == null);

            Assert.True(StandInEngine.RunUntil(() => Singleton<ResembleAIClient>.Instance.GetCurrentRunningJobs().Count == 0));
            // A few frames for the panel to close after the job is dropped.
            StandInEngine.Frames(3);
            StandInEngine.AfterUpdate -= Watch;
            Assert.True(opened && answered);
            Assert.False(panel.activeSelf);
            // Exactly one error for the refused line.
            Assert.Contains("'data' is required", Assert.Single(errors));

            // A gateway's empty reply to a line ends the same way instead of failing every frame.
            WebHosts.Map(StandIn.ResembleStandIn.SynthesisHost, request => WebResponseData.Text("", 502));
            try
            {
                answered = false;
                SpeechUtility.GenerateTextToSpeech(voices[0], "Hello there", 60f, 1, p => answered = p == null);
                Assert.True(StandInEngine.RunUntil(() => Singleton<ResembleAIClient>.Instance.GetCurrentRunningJobs().Count == 0));
                Assert.True(answered);
                // One new error, making two with the earlier one.
                Assert.Equal(2, errors.Count);
            }
            finally { StandIn.ResembleStandIn.Install(); }
        }
    }
}
