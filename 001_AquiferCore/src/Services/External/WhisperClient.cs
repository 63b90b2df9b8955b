/*
 * A singleton MonoBehaviour that sends audio files to the OpenAI transcription endpoint.
 * TranscribeAudio builds a multipart form with model and file fields and posts it with a bearer
 * header. It throws on a non-success status, and otherwise logs the elapsed time and the raw
 * response body. Start can run a test that waits one second, then calls TranscribeAudio on a
 * thread-pool task. SendRequest is a separate coroutine path for a UnityWebRequest that reports
 * results through the two delegates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Aquifer.Core.Utilities;
using Newtonsoft.Json;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Aquifer.Core.Services.External
{
    public class WhisperClient : Singleton<WhisperClient>
    {
        private enum APIRequestType
        {
            None,
            Transcription,
            Translation
        }
        
        private static string _baseUrl = "https://api.openai.com/v1"; 
        private static string apiToken = "";
        /// <summary>
        /// These URLs are built once during static initialization from _baseUrl, which is declared
        /// earlier and so is already set. Changing _baseUrl later does not update them.
        /// </summary>
        private static readonly Dictionary<APIRequestType, string> apiUrls = new Dictionary<APIRequestType, string>()
        {
            {APIRequestType.Transcription, $"{_baseUrl}/audio/transcriptions"},
            {APIRequestType.Translation, $"{_baseUrl}/audio/translations"}
        };
        
        private class WhisperRequest
        {
            public string file;
            public string model;
        }

        /// <summary>
        /// The same delegate shape carries the transcribed text on success and the message on
        /// error.
        /// </summary>
        public delegate void ResponseReceived(string text);

        public ResponseReceived OnResponseReceived;
        public ResponseReceived OnErrorReceived;

        [SerializeField] private bool runTranscriptionTest = false;

        private void Start()
        {
            if (runTranscriptionTest)
            {
                StartCoroutine(RunTranscriptionTest());
            }
        }

        private IEnumerator RunTranscriptionTest()
        {
            yield return new WaitForSeconds(1);
            
            // The coroutine starts the task and ends without waiting for it, so the transcription
            // runs off the main thread.
            Task.Run(() =>
            {
                return TranscribeAudio("/Users/jdoe/Downloads/Estimate me 2.wav");
            });
        }
        
        // Send API call to OpenAI with audio file
        public async Task TranscribeAudio(string audioFilePath)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            
            Debug.Log("TranscribeAudio");
            var httpClient = new HttpClient();
            var req = new HttpRequestMessage(HttpMethod.Post, apiUrls[APIRequestType.Transcription]); 
            req.Headers.Add("Authorization", $"Bearer {apiToken}"); 
            var content = new MultipartFormDataContent(); 
            content.Add(new StringContent("whisper-1"), "model");
            // Only the file name is sent as the form filename, so "/a/b/clip.wav" is posted as
            // "clip.wav". File.OpenRead throws if the path does not exist.
            content.Add(new StreamContent(File.OpenRead(audioFilePath)), "file", Path.GetFileName(audioFilePath)); 
            req.Content = content; 
            var response = await httpClient.SendAsync(req);
            // A non-2xx status throws HttpRequestException here, so the timing and body logs below
            // run only on success.
            response.EnsureSuccessStatusCode();
            
            sw.Stop();
            Debug.Log($"Response took {sw.ElapsedMilliseconds} ms.");
            
            Debug.Log(await response.Content.ReadAsStringAsync());
        }

        IEnumerator SendRequest(UnityEngine.Networking.UnityWebRequest req)
        {
            Debug.Log("WhisperClient::SendRequest");
            yield return req.SendWebRequest();
            // Any result other than Success, including connection, protocol and data-processing
            // errors, goes to OnErrorReceived.
            if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                OnErrorReceived?.Invoke("WhisperClient::SendRequest failed: " + req.responseCode + " " + req.downloadHandler.error);
            }
            else
            {
                dynamic json = JsonConvert.DeserializeObject(req.downloadHandler.text);
                // Expects a top-level choices array whose first element has a text field, and
                // reads it through dynamic binding at runtime.
                string text = json.choices[0].text;
                Debug.Log(text);
                OnResponseReceived?.Invoke(text);
            }
            // Disposed after both branches, so the request is released whichever one ran.
            req.Dispose();
        }
    }
}
