/*
 * Drives a TransformCapture from keyboard keys in a Unity scene. R toggles recording of the target
 * transform, V clears the capture, and E adds a snapshot. P loads a file and plays it back onto
 * the target, while C or X load a file and copy its frame positions into a Cinemachine path. Each
 * Update reads input first, then mirrors the current container into a serialized field for
 * inspection, then advances the capture.
 */
using System;
using UnityEngine;
using DALVEBEX.TransformCapture;
using Cinemachine;
using Random = System.Random;

namespace DALVEBEX.TransformCapture.Demo
{
	public class DemoController : MonoBehaviour
	{
		[SerializeField]
		float fps = 15f;
		[SerializeField]
		string outputPath="SampleRecording1";
		[SerializeField]
		string inputPath="SampleRecording1";
		TransformCapture transformCapture;
		[SerializeField]
		Transform targetTransform;

		[SerializeField]
		CinemachinePath cinemachinePath;
		[SerializeField]
		CinemachineSmoothPath cinemachineSmoothPath;

		[SerializeField]
		CaptureContainer debugCaptureContainer;

		/// <summary>
		/// fps and targetTransform are read once here, so editing them in the Inspector afterwards
		/// does not change the capture's defaults.
		/// </summary>
		void Awake()
		{
			transformCapture = new TransformCapture(fps, targetTransform);
		}

		void Update()
		{
			ManageInputs();
			// Load and ResetCapture replace the container object, so the reference is copied every
			// frame to keep the Inspector view pointing at the current one.
			debugCaptureContainer = transformCapture.currentCaptureContainer;
			transformCapture.OnUpdate();
		}

		void ManageInputs()
		{
			// The else-if chain handles at most one key per frame, checked in the order R, V, E,
			// P, C, X.
			if (Input.GetKeyDown(KeyCode.R))
			{
				if (!transformCapture.IsRecording)
				{
					Debug.Log("Start Recording");
					transformCapture.StartRecording();
				}
				else
				{
					Debug.Log("Finish Recording");
					transformCapture.StopRecording();
				}
			}
			else if (Input.GetKeyDown(KeyCode.V))
			{
				Debug.Log("Save and reset");
				transformCapture.ResetCapture();
			}
			else if (Input.GetKeyDown(KeyCode.E))
			{
				Debug.Log("Take snapshot");
				transformCapture.TakeSnapshot(targetTransform);
			}
			else if (Input.GetKeyDown(KeyCode.P))
			{
				// Load's result is not checked; if it returns false, playback runs on whichever
				// container was already held.
				transformCapture.Load(inputPath);
				bool started = transformCapture.StartPlayback(OnPlayComplete);

				if (!started)
				{
					Debug.LogError("could not setup playback");
					return;
				}
			}
			else if (Input.GetKeyDown(KeyCode.C))
			{
				Debug.Log("Convert recording to cinemachinePath");
				transformCapture.Load(inputPath);
				AddPathWaypoints(transformCapture.currentCaptureContainer.timeline, cinemachinePath);
				Debug.LogWarning("cinemachine path setup successfully but does not playback according to recorded timestamp");
			}
			else if (Input.GetKeyDown(KeyCode.X))
			{
				Debug.Log("Convert recording to cinemachineSmoothPath");
				transformCapture.Load(inputPath);
				AddSmoothPathWaypoints(transformCapture.currentCaptureContainer.timeline, cinemachineSmoothPath);
				Debug.LogWarning("cinemachine path setup successfully but does not playback according to recorded timestamp");
			}
		}

		void OnPlayComplete()
		{
			Debug.Log("On play complete");
		}

		public void AddPathWaypoints(TransformTimeline timeline, CinemachinePath path)
		{
			// Waypoints get only positions; frame timing and rotation are dropped and any previous
			// waypoints are replaced, so three recorded frames give exactly three waypoints.
			path.m_Waypoints = new CinemachinePath.Waypoint[timeline.frames.Count];
			for (int i = 0; i<timeline.frames.Count; i++)
			{
				path.m_Waypoints[i] = new CinemachinePath.Waypoint();
				path.m_Waypoints[i].position = timeline.frames[i].pos;
			}
		}

		public void AddSmoothPathWaypoints(TransformTimeline timeline, CinemachineSmoothPath smoothPath)
		{
			smoothPath.m_Waypoints = new CinemachineSmoothPath.Waypoint[timeline.frames.Count];
			for (int i = 0; i<timeline.frames.Count; i++)
			{
				smoothPath.m_Waypoints[i] = new CinemachineSmoothPath.Waypoint();
				smoothPath.m_Waypoints[i].position = timeline.frames[i].pos;
			}
		}
	}
}
