/*
 * Records a Unity transform's position and rotation over time into serializable containers that
 * JsonUtility can read, and plays them back onto a transform. A caller constructs TransformCapture
 * with a default fps and target, then calls OnUpdate once per frame, which samples frames while
 * recording or interpolates the target while playing. StartRecording ends any playback, and the
 * playback starters refuse to begin during recording or playback. All timing uses DateTime.Now
 * differences rather than Unity frame time. Snapshots are single poses kept beside the timeline
 * and can be played back at a fixed interval each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DALVEBEX.TransformCapture
{
	[Serializable]
	public class TransformSnapshot
	{
		public string objectName;
		public Vector3 pos;
		public Vector3 rotEuler;
		public float timeTaken;
	}

	[Serializable]
	public class TransformFrame
	{
		/// <summary>
		/// Seconds from the recording start to when this frame was sampled; playback compares it
		/// with seconds since playback start.
		/// </summary>
		public float timeSinceStart;
		public Vector3 pos;
		public Vector3 rotEuler;
	}

	[Serializable]
	public class TransformTimeline
	{
		public float duration;
		public float fps;
		public string objectName;
		public List<TransformFrame> frames;
	}

	[Serializable]
	public class CaptureContainer
	{
		public TransformTimeline timeline;
		public List<TransformSnapshot> snapshots;
	}

	public class TransformCapture
	{
		/// <summary>
		/// Subfolder of Application.persistentDataPath that Load falls back to when the given path
		/// does not exist.
		/// </summary>
		public const string DEFAULT_PERSISTENT_PATH = "TransformCapture";

		public bool verbose = true;

		public float snapshotPlayTime = 3f;

		private float defaultFps;
		private Transform defaultTargetTransform;

		private Transform targetTransform;

		private bool isRecording = false;
		private DateTime recordStartTime;

		private bool isPlaying = false;
		private DateTime playStartTime;
		private int frameIdx;

		private Action OnPlayComplete;

		private bool snapShotPlay;

		public bool IsRecording => isRecording;
		public bool IsPlaying => isPlaying;
		public CaptureContainer currentCaptureContainer;

		public TransformCapture(float fps, Transform targetTransform)
		{
			currentCaptureContainer = new CaptureContainer();
			defaultFps = fps;
			defaultTargetTransform = targetTransform;
			this.targetTransform = targetTransform;
		}

		public void ResetCapture()
		{
			Log("resetting capture");
			currentCaptureContainer = new CaptureContainer();
		}

		public void OnUpdate()
		{
			if (IsRecording)
			{
				OnUpdateRecording();
			}
			else if (IsPlaying)
			{
				OnUpdatePlaying();
			}
		}

		/// <summary>
		/// A zero fps or null target falls back to the constructor's defaults. Starting ends any
		/// playback and invokes its completion callback, replaces the timeline and snapshot list,
		/// and takes a first snapshot at about time zero.
		/// </summary>
		public void StartRecording(float fps=0f, Transform targetTransform=null)
		{
			Log("recording started");

			TransformTimeline timeline = new TransformTimeline();
			if (fps != 0f)
			{
				timeline.fps = fps;
			}
			else
			{
				timeline.fps = defaultFps;
			}

			if (targetTransform != null)
			{
				this.targetTransform = targetTransform;
			}
			else
			{
				this.targetTransform = defaultTargetTransform;
			}
			recordStartTime = DateTime.Now;
			timeline.frames = new List<TransformFrame>();
			timeline.duration = 0;
			if (isPlaying)
			{
				isPlaying = false;
				OnPlayComplete?.Invoke();
			}
			isRecording = true;

			currentCaptureContainer.timeline = timeline;
			currentCaptureContainer.snapshots = new List<TransformSnapshot>();
			TakeSnapshot();
		}

		/// <summary>
		/// The timestamp is relative to the last recording start. Passing a transform also makes it
		/// the target for later frames and snapshots.
		/// </summary>
		public void TakeSnapshot(Transform targetTransform=null)
		{
			Log("capturing snapshot");
			if (targetTransform != null)
			{
				this.targetTransform = targetTransform;
			}
			TransformSnapshot snapshot = new TransformSnapshot();
			snapshot.pos = this.targetTransform.transform.position;
			snapshot.rotEuler = this.targetTransform.transform.rotation.eulerAngles;
			snapshot.timeTaken = (float)(DateTime.Now - recordStartTime).TotalSeconds;

			if (currentCaptureContainer.snapshots == null)
			{
				currentCaptureContainer.snapshots = new List<TransformSnapshot>();
			}
			currentCaptureContainer.snapshots.Add(snapshot);
		}

		void OnUpdateRecording()
		{
			var timeline = currentCaptureContainer.timeline;
			// A frame is added when elapsed seconds times fps exceeds the frames already taken. At
			// 15 fps, 0.1 s in with one frame: 0.1*15 = 1.5 > 1, so a second frame is taken. Only
			// one frame is added per call, so slow updates give fewer frames than fps implies.
			if ((DateTime.Now - recordStartTime).TotalSeconds * timeline.fps > timeline.frames.Count)
			{
				CreateFrame();
			}
			timeline.duration = (float)(DateTime.Now - recordStartTime).TotalSeconds;
		}

		void CreateFrame()
		{
			if (targetTransform == null)
			{
				Debug.LogError("Recording Target not set.");
				return;
			}
			var frame = new TransformFrame();
			frame.timeSinceStart = (float)(DateTime.Now - recordStartTime).TotalSeconds;
			frame.pos = targetTransform.transform.position;
			frame.rotEuler = targetTransform.transform.rotation.eulerAngles;
			currentCaptureContainer.timeline.frames.Add(frame);
		}

		public void StopRecording()
		{
			Log("stopping recording");
			isRecording = false;
		}

		public bool Save()
		{
			Log("saving current capture container to file");
			return true;
		}

		/// <summary>
		/// Tries the path as given, then the same relative path under the persistent data folder;
		/// when it returns false the current container is kept.
		/// </summary>
		public bool Load(string filePath)
		{
			Log("loading capture from file");
			if (!File.Exists(filePath))
			{
				Log("file not found, trying default path");
				var path = Path.Combine(Application.persistentDataPath, DEFAULT_PERSISTENT_PATH, filePath);
				if (!File.Exists(path))
				{
					Debug.LogError("No file found at: " + filePath);
					return false;
				}
				filePath = path;
			}
			var data = File.ReadAllText(filePath);

			var container = JsonUtility.FromJson<CaptureContainer>(data);
			if (container == null)
			{
				Debug.LogError("The saved file is not formatted properly");
				return false;
			}

			this.currentCaptureContainer = container;
			return true;
		}

		public CaptureContainer GetCurrentContainer()
		{
			return this.currentCaptureContainer;
		}

		/// <summary>
		/// The target is reset to the default unless one is given. The immediate OnUpdatePlaying
		/// call poses the target now instead of waiting for the next OnUpdate.
		/// </summary>
		public bool StartPlayback(Action onComplete = null, Transform targetTransform=null)
		{
			Log("starting playback");
			if (isPlaying || isRecording)
			{
				Debug.LogError("Cannot play because "+(isPlaying ? "Playing" : "Recording")+" is going on right now.");
				return false;
			}

			if (targetTransform != null)
			{
				this.targetTransform = targetTransform;
			}
			else
			{
				this.targetTransform = defaultTargetTransform;
			}

			OnPlayComplete = onComplete;
			isPlaying = true;
			snapShotPlay = false;
			frameIdx = 0;
			playStartTime = DateTime.Now;
			OnUpdatePlaying();
			return true;
		}

		public bool StartSnapshotPlayback(Action onComplete=null, Transform targetTransform=null)
		{
			Log("starting playback");
			if (isPlaying || isRecording)
			{
				Debug.LogError("Cannot play because "+(isPlaying ? "Playing" : "Recording")+" is going on right now.");
				return false;
			}

			if (targetTransform != null)
			{
				this.targetTransform = targetTransform;
			}
			else
			{
				this.targetTransform = defaultTargetTransform;
			}

			OnPlayComplete = onComplete;
			isPlaying = true;
			snapShotPlay = true;
			frameIdx = 0;
			playStartTime = DateTime.Now;
			OnUpdatePlaying();
			return true;
		}

		private void OnUpdatePlaying()
		{
			var timeline = currentCaptureContainer.timeline;

			float curTime = (float)(DateTime.Now - playStartTime).TotalSeconds;
			// Snapshot i is reached at i*snapshotPlayTime seconds; during the slot ending at
			// (i+1)*snapshotPlayTime the target blends from snapshot i-1 to i. With 3 s slots at
			// 4.5 s, frameIdx is 1 and alpha is (4.5-3)/3 = 0.5. Playback ends once the index
			// reaches the snapshot count.
			if (snapShotPlay)
			{
				int snapshotCount = currentCaptureContainer.snapshots.Count;
				float nextFrameTime = (frameIdx+1)*snapshotPlayTime;
				// The loop passes over every slot already elapsed, so a long gap between updates
				// jumps ahead instead of replaying skipped slots.
				while(curTime >= nextFrameTime)
				{
					frameIdx++;
					if (frameIdx >= snapshotCount)
					{
						isPlaying = false;
						if(OnPlayComplete != null)
						{
							OnPlayComplete();
						}
						return;
					}
					nextFrameTime = (frameIdx+1)*snapshotPlayTime;
				}
				var curSnapshot = currentCaptureContainer.snapshots[frameIdx];

				if(0<frameIdx)
				{
					var prevSnapshot = currentCaptureContainer.snapshots[frameIdx-1];

					float alpha = (curTime - (frameIdx*snapshotPlayTime)) / (nextFrameTime-(frameIdx*snapshotPlayTime));
					targetTransform.position = Vector3.Lerp(prevSnapshot.pos, curSnapshot.pos, alpha);
					targetTransform.rotation = Quaternion.Slerp(Quaternion.Euler(prevSnapshot.rotEuler), Quaternion.Euler(curSnapshot.rotEuler), alpha);
				}
				else
				{
					targetTransform.position = curSnapshot.pos;
					targetTransform.rotation = Quaternion.Euler(curSnapshot.rotEuler);
				}
			}
			else
			{
				// The loop leaves frameIdx at the first frame whose timestamp lies beyond the
				// current time, and the target is interpolated from the previous frame toward it.
				// For frames at 0.0 and 0.1 s and a current time of 0.05 s, alpha is 0.05/0.1 =
				// 0.5.
				float nextFrameTime = timeline.frames[frameIdx].timeSinceStart;
				while(curTime >= nextFrameTime)
				{
					frameIdx++;
					// Playback stops when the index reaches Count-1, invoking the completion
					// callback once.
					if (frameIdx >= timeline.frames.Count-1)
					{
						isPlaying = false;
						Log("playback ended");
						if(OnPlayComplete != null)
						{
							OnPlayComplete();
						}
						return;
					}
					nextFrameTime = timeline.frames[frameIdx].timeSinceStart;
				}
				var curFrame = timeline.frames[frameIdx];

				if(0<frameIdx)
				{
					var prevFrame = timeline.frames[frameIdx-1];

					float alpha = (curTime - prevFrame.timeSinceStart) / (curFrame.timeSinceStart - prevFrame.timeSinceStart);
					targetTransform.position = Vector3.Lerp(prevFrame.pos, curFrame.pos, alpha);
					targetTransform.rotation = Quaternion.Slerp(Quaternion.Euler(prevFrame.rotEuler), Quaternion.Euler(curFrame.rotEuler), alpha);
				}
				else
				{
					targetTransform.position = curFrame.pos;
					targetTransform.rotation = Quaternion.Euler(curFrame.rotEuler);
				}
			}
		}

		void Log(string msg)
		{
			if (verbose)
			{
				Debug.Log("TransformCapture/Info:" + msg);
			}
		}
	}
}
