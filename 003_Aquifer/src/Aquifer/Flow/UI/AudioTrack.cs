using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Events;
using Aquifer.DataSerialization;
using Aquifer.BelvoLio.Studio.UI;
#if UNITY_ANDROID
using UnityEngine.Android;
#endif

namespace Aquifer.Flow.UI
{
	public class AudioTrack : TimelineTrack
	{
		[Header("Options")]		
		[SerializeField] private UIStateData editState;
		[SerializeField] private Button delete;
		[SerializeField] private Button AddAudio;
		public Slider audioSlider;
		public bool mute;
		public Image muteButtonImage;
		public Sprite soundOffSprite;
		public Sprite soundOnSprite;
		private int CurTrackObjID { get; set; }
		public void ToggleMute()
		{
			if( mute == true )
			{
				mute = false;
				muteButtonImage.sprite = soundOnSprite;
			}
			else
			{
				mute = true;
				muteButtonImage.sprite = soundOffSprite;
			}
		}

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
		}
			
		private void OnToolboxRefreshed()
		{
			PopulateToolboxAudio();
		}

		public override void DeSelect(TrackObject obj)
		{
			base.DeSelect(obj);

			SelectedTrackObjPropertiesPanel.Instance.AudioTrackObjectDeselected(obj);
		}
		private void PopulateToolboxAudio()
		{
			Debug.Log("AudioTrack::PopulateToolboxAudio");

			int orderIdx = 1;

			foreach (TrackObject trackObj in TrackObjects)
			{
				AudioData ad = trackObj.Data.obj as AudioData;

				ToolboxSelectionPanel.Instance.AddAudio(GetClipName(ad.audioDataPath), ad);

				orderIdx++;
			}
		}

		private string GetClipName(string path)
		{
			string[] separated = path.Split(Path.DirectorySeparatorChar);
			return separated[separated.Length - 1];
		}
		
		protected override void EnableListeners()
		{
			if (delete)
			{
				delete.onClick.AddListener(OnDeleteButtonClick);
			}

			if (AddAudio)
			{
				AddAudio.onClick.AddListener(CreateTrackObject);
			}

			if (audioSlider)
			{
				// Hook up our callback appropriate to the event type.
				audioSlider.onValueChanged.AddListener(ChangeVolume);
			}
		}


		protected override void DisableListeners()
		{
			if (delete)
			{
				delete.onClick.RemoveListener(OnDeleteButtonClick);
			}
			
			if (AddAudio)
			{
				AddAudio.onClick.RemoveListener(CreateTrackObject);
			}
			
			if (audioSlider)
			{
				audioSlider.onValueChanged.RemoveListener(ChangeVolume);
			}
		}

		private void ChangeVolume(float volume )
		{
			AudioSource audioSrc = GetComponent<AudioSource>();
			audioSrc.volume = volume;
			
			var dataObj = TimelineTrack.selectedTrackObjects[0].GetDataObj();
			var audioData = dataObj as AudioData;
			audioData.audioVolume = volume;
		}
		
		protected override void TrackPressed(Vector2 pos)
		{
		}

		protected override void TrackObjectSelected(TrackObject curTrackObject)
		{
			if (TimelineTrack.selectedTrackObjects.Count == 0)
				return;
			CurTrackObjID = curTrackObject.GetInstanceID();

			curTrackObject.EnableMovement(true,true);

			// Move into the track edit state.
			FlowUIManager.Instance.SetUIState( editState );
			FlowUIManager.OnUIStateChange += OnEditStateChange;
			
			SelectedTrackObjPropertiesPanel.Instance.AudioTrackObjectSelected(curTrackObject);

			base.TrackObjectSelected(curTrackObject);
		}

		private void Cleanup()
		{
			TrackObject obj = m_TrackObjects.FirstOrDefault(x => x.GetInstanceID() == CurTrackObjID);
			if (obj)
			{
				obj.EnableMovement(false,true);
			}
			FlowUIManager.OnUIStateChange -= OnEditStateChange;
		}
		
		private void OnEditStateChange( UIStateData newState )
		{
			if( newState != editState ){
				Cleanup();
			}
		}
		protected void CreateTrackObject(Vector2 pos)
		{
			Debug.Log("Create Track Object");
			
			newItem = true;
			
			// Instantiate a new track and get the track object comnponent.
			TrackObject trackObject = Instantiate( trackObjectPrefab, this.gameObject.transform ).GetComponentInChildren<TrackObject>();
			float time = TrackObject.TimeToHandleConversion(AquiferTimelineController.Instance.GetTime());
			float endTime = time + TrackObject.TimeToHandleConversion(7.5f);

			// Perform the appropriate setup.
			trackObject.SetTrack( this );
			
			AudioData audioData = ScriptableObject.CreateInstance<AudioData>();
			trackObject.SetDataObj( audioData, false );
			trackObject.SetDataTime( time, endTime );
			
			// Set it as the selected track object.
			TimelineTrack.SetSelectedTrackObject(trackObject);
			
			// Refresh Ordering.
			ReorderTrackObjects(trackObject, time, endTime );
			trackObject.ValueChanged();
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				string[] supportedTypes = new string[]
				{
					"com.microsoft.waveform-audio",
					"public.mp3"
				};

				NativeFilePicker.Permission permission = NativeFilePicker.PickFile(path =>
				{
					if (path == null)
					{
						Debug.Log("Operation cancelled");
						trackObject.Delete(false);
					}
					else
					{
						Debug.Log("Picked file: " + path);
						audioData.audioDataPath = path;
						StartCoroutine(LoadWavFileAsync(audioData, trackObject));
					}
				}, supportedTypes);
				Debug.Log("Permission result: " + permission);
				return;
			}
			if( Application.platform == RuntimePlatform.WindowsEditor )
			{
				// Define the file types extensions the user is allowed to select from within the
				// Unity Editor interface.
				var extensions = new[] {
					new SFB.ExtensionFilter("Sound Files", "wav", "mp3" ),
				};
				
				// Open Windows File Dialog
				string[] paths = SFB.StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
				if ( paths != null )
				{
					if ( paths.Length > 0)
					{
						audioData.audioDataPath = paths[0];
						StartCoroutine(LoadWavFileAsync(audioData, trackObject));
						
					}else
					{
						// If no file is selected, delete the track item.
						trackObject.Delete(false);
					}
				}
			}
			
		}



		protected void CreateTrackObject()
		{
			Debug.Log("Create Track Object");

			newItem = true;
			
			// Instantiate a new track and get the track object comnponent.
			TrackObject trackObject = Instantiate( trackObjectPrefab, this.gameObject.transform ).GetComponentInChildren<TrackObject>();
			float time = TrackObject.TimeToHandleConversion(AquiferTimelineController.Instance.GetTime());
			float endTime = time + TrackObject.TimeToHandleConversion(7.5f);

			// Perform the appropriate setup.
			trackObject.SetTrack( this );
			
			AudioData audioData = ScriptableObject.CreateInstance<AudioData>();
			trackObject.SetDataObj( audioData, false );
			trackObject.SetDataTime( time, endTime );
			
			// Set it as the selected track object.
			TimelineTrack.SetSelectedTrackObject(trackObject);
			
			// Refresh Ordering.
			ReorderTrackObjects(trackObject, time, endTime );

			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				string[] supportedTypes = new string[]
				{
					"com.microsoft.waveform-audio",
					"public.mp3"
				};
				
				NativeFilePicker.Permission permission = NativeFilePicker.PickFile(path => {
					if (path == null)
					{
						Debug.Log("Operation cancelled");	
						trackObject.Delete(false);
					}
					else
					{
						Debug.Log("Picked file: " + path);
						audioData.audioDataPath = path;
						StartCoroutine(LoadWavFileAsync(audioData, trackObject));
					}
				} , supportedTypes );
				Debug.Log("Permission result: " + permission);
				return;
			}
			if( Application.platform == RuntimePlatform.WindowsEditor )
			{
				// Define the file types extensions the user is allowed to select from within the
				// Unity Editor interface.
				var extensions = new[] {
					new SFB.ExtensionFilter("Sound Files", "wav", "mp3" ),
				};

				// Open Windows File Dialog
				string[] paths = SFB.StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
				if ( paths != null )
				{
					if ( paths.Length > 0)
					{
						audioData.audioDataPath = paths[0];
						StartCoroutine(LoadWavFileAsync(audioData, trackObject));
		
					}else
					{
						// If no file is selected, delete the track item.
						trackObject.Delete(false);
					}
				}
			}


		}

		public TrackObject CreateTrackObjectDesktop(AudioData data, bool audioClipLoaded = false, float lowTime = -1)
		{
			newItem = false;
			float startTimeTemp = AquiferTimelineController.Instance.GetTime();

			if (lowTime < 0)
			{
				lowTime = AquiferTimelineController.Instance.GetTime();	
			}
			
			Debug.Log("Create Audio Track Object");
			// Instantiate a new track and get the track object comnponent.
			TrackObject trackObject = Instantiate( trackObjectPrefab, this.gameObject.transform ).GetComponentInChildren<TrackObject>();

			if (AquiferTimelineController.Instance.TimelineLength < lowTime + data.duration)
			{
				AquiferTimelineController.Instance.SetTimelineLength(lowTime + data.duration + 1.0f);
			}

			float time = TrackObject.TimeToHandleConversion(lowTime);
			float endTime = time + TrackObject.TimeToHandleConversion(data.duration);

			// Perform the appropriate setup.
			trackObject.SetTrack( this );
			trackObject.SetDataObj( data,false);
			trackObject.SetDataTime( time, endTime );

			
			// Set it as the selected track object.
			TimelineTrack.SetSelectedTrackObject(trackObject);
			
			// Refresh Ordering.
			ReorderTrackObjects(trackObject, time, endTime );
			
			// Load Audio Data asynchronously.
			if (!audioClipLoaded)
			{
				StartCoroutine(LoadAudioClipAsync(data, trackObject));
			}
			else
			{
				StartCoroutine(trackObject.UpdateLabelName(data.audioName));
			}

			AquiferTimelineController.Instance.SetPlayHeadStart();
			AquiferTimelineController.Instance.SetTime(startTimeTemp);
			
			return trackObject;
		}

		public void ImportAudio()
		{
			string audioFilePath = OpenAudioFilePicker();

			if (!string.IsNullOrEmpty(audioFilePath))
			{
				StartCoroutine(LoadAudioClipAndCreateTrack(audioFilePath));
			}
		}
		
		AudioType GetAudioTypeFromExtension(string filePath)
		{
			string extension = System.IO.Path.GetExtension(filePath);

			switch (extension.ToLower())
			{
				case ".ogg":
					return AudioType.OGGVORBIS;
				case ".mp3":
					return AudioType.MPEG;
				case ".wav":
					return AudioType.WAV;
				case ".aac":
					return AudioType.ACC;
				case ".aiff":
					return AudioType.AIFF;
				case ".mod":
					return AudioType.MOD;
				default:
					return AudioType.UNKNOWN;
			}
		}
		
		public string OpenAudioFilePicker()
		{
			SFB.ExtensionFilter[] extensions = new SFB.ExtensionFilter[] {
			    new SFB.ExtensionFilter("All Supported Files", new string[] { "wav", "ogg", "mp3", "mp2", "mpa", "aac", "aiff", "aif", "mod" }),
			    new SFB.ExtensionFilter("WAV", new string[] { "wav" }),
			    new SFB.ExtensionFilter("OGGVORBIS", new string[] { "ogg" }),
			    new SFB.ExtensionFilter("MPEG", new string[] { "mp3", "mp2", "mpa" }),
			    new SFB.ExtensionFilter("ACC", new string[] { "aac" }),
			    new SFB.ExtensionFilter("AIFF", new string[] { "aiff", "aif" }),
			    new SFB.ExtensionFilter("MOD", new string[] { "mod" })
			};

			string[] paths = null;

			paths = SFB.StandaloneFileBrowser.OpenFilePanel("Open File", "", extensions, false);
			if (paths != null)
			{
				if (paths.Length > 0)
				{
					string filePath = paths[0];
					Debug.Log("User Picked file path : " + filePath);

					if (filePath != "")
					{
						string destinationFolder = Paths.GetSaveFolderPath();
						if (!Directory.Exists(destinationFolder))
						{
							Directory.CreateDirectory(destinationFolder);
						}

						string destinationFile = System.IO.Path.Combine(destinationFolder, System.IO.Path.GetFileName(filePath));

						if (System.IO.File.Exists(destinationFile))
						{
							return destinationFile;
						}
						else
						{
							System.IO.File.Copy(filePath, destinationFile);
							return destinationFile;
						}
					}
				}
			}

			return null;
		}
		
		private IEnumerator LoadAudioClipAndCreateTrack(string audioFilePath)
		{
			AudioClip loadedAudioClip = null;

            LoadingPanel.WorkStarted(this);

			var timeout = 0;
			try
			{
				while(!File.Exists(audioFilePath))
				{
					Debug.Log("Waiting for file to exist at "+audioFilePath);
					if (++timeout > 5)
					{
						Debug.Log("Failed to find audio file at "+audioFilePath);
						yield break;
					}
					yield return new WaitForSeconds(1.0f);
				}
			}
			finally		
			{
				LoadingPanel.WorkEnded(this);
			}
			AudioType audioType = GetAudioTypeFromExtension(audioFilePath);
			
			using (UnityWebRequest uwr = UnityWebRequestMultimedia.GetAudioClip("file://" + audioFilePath, audioType))
			{
				DownloadHandlerAudioClip dlHandler = (DownloadHandlerAudioClip)uwr.downloadHandler;
				dlHandler.streamAudio = false;

				// Wait while the request is processed.
				yield return uwr.SendWebRequest();

				// Check for errors during the request.
				if (uwr.result == UnityWebRequest.Result.ConnectionError ||
				    uwr.result == UnityWebRequest.Result.ProtocolError ||
				    uwr.result == UnityWebRequest.Result.DataProcessingError)
				{
					Debug.LogError(uwr.error);
					yield break;
				}

				while (!dlHandler.isDone)
				{
					yield return new WaitForSeconds(0.25f);
				}
				
				if (dlHandler.isDone)
				{
					// Check results.
					if (dlHandler.audioClip != null)
					{
						loadedAudioClip = DownloadHandlerAudioClip.GetContent(uwr);
						loadedAudioClipPath = audioFilePath;
						Debug.Log("Found Audio Clip!");
					}
					else
					{
						Debug.Log("Couldn't find a valid Audio Clip");
						yield break;
					}
				}
				else
				{
					Debug.Log("The download process is not completely finished.");
				}
			}
			
			AudioData audioData = ScriptableObject.CreateInstance<AudioData>();
			
			audioData.audioName = GetClipName(loadedAudioClipPath);
			audioData.duration = loadedAudioClip.length;
			audioData.audioDataPath = loadedAudioClipPath;
			audioData.audioClip = loadedAudioClip;
			audioData.audioVolume = 100.0f;
			
			TrackObject trackObject = CreateTrackObjectDesktop(audioData,true);
			
			trackObject.IsBusy = false;


			audioData.audioWaveform = PaintWaveformSpectrum(loadedAudioClip,
				(int)trackObject.GetComponent<RectTransform>().rect.width, 50, Color.black);
			if (audioData.audioWaveform == null)
			{
				Debug.Log("Problem drawing waveform!");
			}
			else
			{
				var rectTX = new Rect(0, 0, audioData.audioWaveform.width, audioData.audioWaveform.height);
				
				// Sets the track icon.
				trackObject.GetTrackIcon().sprite =
					Sprite.Create(audioData.audioWaveform, rectTX, new Vector2(0.5f, 0.5f));
				trackObject.trackIcon.enabled = true;

				trackObject.SetDataObj(audioData, false);
				trackObject.ValueChanged();
			}

			PopulateToolboxAudio();
		}

		public IEnumerator LoadAudioClipAsync(AudioData data, TrackObject trackObject)
		{
			string audioFilePath = data.audioDataPath;
			AudioClip loadedAudioClip = null;
            LoadingPanel.WorkStarted(this);
			var timeout = 0;
			try
			{
				while(!File.Exists(audioFilePath))
				{
					Debug.Log("Waiting for file to exist at "+audioFilePath);
					if (++timeout > 5)
					{
						Debug.Log("Failed to find audio file at "+audioFilePath);
						yield break;
					}
					yield return new WaitForSeconds(0.25f);
				}
			}
			finally
			{
                LoadingPanel.WorkEnded( this );
			}

			AudioType audioType = GetAudioTypeFromExtension(audioFilePath);
			
			using (UnityWebRequest uwr = UnityWebRequestMultimedia.GetAudioClip("file://" + audioFilePath, audioType))
			{
				DownloadHandlerAudioClip dlHandler = (DownloadHandlerAudioClip)uwr.downloadHandler;
				dlHandler.streamAudio = false;

				// Wait while the request is processed.
				yield return uwr.SendWebRequest();

				// Check for errors during the request.
				if (uwr.result == UnityWebRequest.Result.ConnectionError ||
				    uwr.result == UnityWebRequest.Result.ProtocolError ||
				    uwr.result == UnityWebRequest.Result.DataProcessingError)
				{
					Debug.LogError(uwr.error);
					yield break;
				}
				while (!dlHandler.isDone)
				{
					yield return new WaitForSeconds(0.25f);
				}

				if (dlHandler.isDone)
				{
					// Check results.
					if (dlHandler.audioClip != null)
					{
						loadedAudioClip = DownloadHandlerAudioClip.GetContent(uwr);
						loadedAudioClipPath = audioFilePath;
						Debug.Log("Found Audio Clip!");
					}
					else
					{
						Debug.Log("Couldn't find a valid Audio Clip");
						yield break;
					}
				}
				else
				{
					Debug.Log("The download process is not completely finished.");
				}
			}
			data.audioClip = loadedAudioClip;

			trackObject.IsBusy = false;


			data.audioWaveform = PaintWaveformSpectrum(data.audioClip,
				(int)trackObject.GetComponent<RectTransform>().rect.width, 50, Color.black);

			if (data.audioWaveform == null)
			{
				Debug.Log("Problem drawing waveform!");
			}
			else
			{
				var rectTX = new Rect(0, 0, data.audioWaveform.width, data.audioWaveform.height);

				// Sets the track icon.
				trackObject.GetTrackIcon().sprite =
					Sprite.Create(data.audioWaveform, rectTX, new Vector2(0.5f, 0.5f));
				trackObject.IsBusy = false;
				trackObject.trackIcon.enabled = true;

				trackObject.SetDataObj(data, false);
				trackObject.ValueChanged();
			}
			
			PopulateToolboxAudio();

			yield return trackObject.UpdateLabelName(data.audioName);
		}

		public void LoadTrackData(SerializableAudioTrackData data)
		{
			OnTimelengthChangeHandler();
			
			// Instantiate a new track and get the track object comnponent.
			TrackObject trackObject = Instantiate( trackObjectPrefab, this.gameObject.transform ).GetComponentInChildren<TrackObject>();

			// Perform the appropriate setup.
			trackObject.SetTrack( this );
			float time = TrackObject.TimeToHandleConversion(data.startTime);
			float endTime = TrackObject.TimeToHandleConversion(data.stopTime);
			
			AudioData audioData = ScriptableObject.CreateInstance<AudioData>();
			audioData.audioName = Path.GetFileName(data.audioDataPath);
			audioData.audioVolume = data.audioVolume;
			audioData.audioDataPath = Path.Combine(Paths.GetSaveFolderPath(), Path.GetFileName(data.audioDataPath));
			
			Debug.Log("Audio path "+audioData.audioDataPath);

			StartCoroutine(LoadAudioClipAsync(audioData, trackObject));
			
			trackObject.SetDataObj(audioData,false);
			trackObject.SetDataTime( time, endTime );
			trackObject.SetSelectedState( false );

			// Refresh Ordering.
			ReorderTrackObjects(trackObject, time, endTime );
			
			trackObject.ValueChanged();
			
			PopulateToolboxAudio();
		}


	private IEnumerator GetWavAudioClip(string filePath, AudioData data, UnityAction<AudioData> callback)
	{
		AudioClip clip = null;
		AudioType audioType = AudioType.WAV;
		string extension = Path.GetExtension(filePath);
		if (extension == ".mp3")
		{
			audioType = AudioType.MPEG;
		}
		Debug.Log(extension);
		using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + filePath, audioType ))
		{
			yield return www.SendWebRequest();

			if (www.isNetworkError)
			{
				Debug.Log(www.error);
			}
			else
			{
				clip = DownloadHandlerAudioClip.GetContent(www);
				Debug.Log("Found AudioClip");
			}
		}
		
		data.audioClip = clip;
		callback?.Invoke(data);
	}

	bool newItem = true;
	string loadedAudioClipPath = "";
	private IEnumerator LoadWavFileAsync(AudioData data, TrackObject trackObject, AudioClip audioClip = null)
	{
		Debug.Log("Loading audio");

		if (File.Exists(data.audioDataPath))
		{
			yield return GetWavAudioClip(data.audioDataPath, data, null);
			data.audioWaveform = PaintWaveformSpectrum(data.audioClip,
				(int)trackObject.GetComponent<RectTransform>().rect.width, 50, Color.black);
			
			trackObject.ValueChanged();
			if(newItem)
			{
				ToolboxSelectionPanel.Instance.AddAudio(GetClipName(data.audioDataPath), data);
			}
			
		}
		else if (audioClip)
		{
			data.audioDataPath = SaveWave.Save(audioClip.name, audioClip, Paths.GetSaveFolderPath() );
			
			yield return GetWavAudioClip(data.audioDataPath, data, null);
			data.audioWaveform = PaintWaveformSpectrum(data.audioClip,
				(int)trackObject.GetComponent<RectTransform>().rect.width, 50, Color.black);
			
			trackObject.ValueChanged();

			if(newItem)
			{
				ToolboxSelectionPanel.Instance.AddAudio(GetClipName(data.audioDataPath), data);
			}
		}
		
		newItem = true;
		
		if (data.audioClip == null)
		{
			yield break;
		}
		if (data.audioWaveform != null)
		{
			var rectTX = new Rect(0, 0, data.audioWaveform.width, data.audioWaveform.height);
			trackObject.GetTrackIcon().sprite = Sprite.Create(data.audioWaveform, rectTX, new Vector2(0.5f, 0.5f));
		}
		if (AquiferTimelineController.Instance.TimelineLength < trackObject.Data.startTime + data.audioClip.length)
		{
			AquiferTimelineController.Instance.SetTimelineLength(trackObject.Data.startTime +  data.audioClip.length + 1.0f);
		}

		float time = TrackObject.TimeToHandleConversion(trackObject.Data.startTime);
		float endTime = time + TrackObject.TimeToHandleConversion(data.audioClip.length);	
		trackObject.SetDataTime( time, endTime, true);
		trackObject.SetSliderValues(time, endTime);

		trackObject.ValueChanged();
	}
		/// <summary>
		/// Paints the wave form.
		/// </summary>
		/// <param name="audio">Audio.</param>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="col">Colour.</param>
		public Texture2D PaintWaveformSpectrum(AudioClip audio, int width, int height, Color col)
	    {
	        if (width <= 0)
	        {
	            Debug.Log("Invalid Width to paint waveform spectrum!");
	            return null;
	        }
	        var max = SystemInfo.maxTextureSize;
	        if (width > max)
	        {
	            Debug.Log((width.ToString() + " is bigger than system max! Painting waveform with system max texture size : " + max.ToString()));
	            width = max;
	        }

	        try
	        {
	            Color[] black = { Color.clear};
	        
	            Texture2D outputTX = new Texture2D(width, height, TextureFormat.RGBA32, false);
	            float[] samples = new float[audio.samples];
	            float[] waveform = new float[width];
	            audio.GetData(samples, 0);

	            if (audio.samples > 0)
	            {
		            int packSize = ((audio.samples / width) + 1);
		            
		            if(width != 0)
                    {
                        packSize = (audio.samples / width) + 1;
                    }
                    
		            int s = 0;
		            for (int i = 0; i < audio.samples; i += packSize)
		            {
			            waveform[s] = Mathf.Abs(samples[i]);

			            s++;
		            }
		            
		            for (int x = 0; x < width; x++) 
		            {
			            for (int y = 0; y < height; y++) 
			            {
				            outputTX.SetPixel(x, y, black [0]);
			            }
		            }

		            for (int nCol = 0; nCol < waveform.Length; nCol++)
		            {
			            for (int i = 0; i <= (waveform[nCol] * ((float) height * 0.75f)); i++)
			            {
				            outputTX.SetPixel(nCol, (int) (height / 2) + i, col);
				            outputTX.SetPixel(nCol, (int) (height / 2) - i, col);
			            }
		            }
		            
		            
		            outputTX.Apply();
	            }
	            else
	            {
		            Debug.Log("Error with audio! No audio samples detected!");
	            }

	            return outputTX;
	        }
	        catch (System.Exception e)
	        {
	            Debug.Log("Problem drawing audio file wave form "+e);
	            return null;
	        }
	    }
	}
}
