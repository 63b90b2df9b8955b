/*
 * Drives a set of virtual cameras from timeline track entries. Initialize clears the camera
 * manager and registers one virtual camera per entry. Each frame, every camera is advanced to its
 * local time, and the active camera data is picked and broadcast when it changes. The handle array
 * is indexed in parallel with the track list, so Initialize must run before frames are prepared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

namespace Aquifer.Flow.Playables
{
    public class CameraPlayable : AquiferTrackPlayable
    {
        /// <summary>
        /// Camera data reported on the previous frame, compared by reference so the change event
        /// fires only on a switch, including to or from null.
        /// </summary>
        CameraData lastCameraData;
        
        /// <summary>
        /// One handle per track entry, at the same index as that entry.
        /// </summary>
        CameraMgr.VirtualCameraHandle[] cameraHandles;
        CameraMgr.VirtualCameraHandle defaultCameraHandle;
        
        public void Initialize(List<FlowTrackData> trackDatas)
        {
            trackData = trackDatas;
            blendWindow = 0;
            // Clears the manager's virtual cameras before this set is registered.
            Singleton<CameraMgr>.Instance.CleanupVirtualCameras();

            cameraHandles = new CameraMgr.VirtualCameraHandle[trackData.Count];
            for (int i = 0; i < trackData.Count; ++i)
            {
                // Each camera gets its entry's duration; for example, start 1 and stop 4 give 3.
                cameraHandles[i] =
                    Singleton<CameraMgr>.Instance.AddVirtualCamera(trackData[i].obj as CameraData, trackData[i].stopTime - trackData[i].startTime);
            }
        }

        public override void PrepareFrame(Playable playable, FrameData info)
        {
            messageTimer += info.deltaTime;
            curTime = Singleton<AquiferTimelineController>.Instance.GetTime();

            List<FlowTrackData> trackDatas = GetTrackData();
            if (trackDatas == null || trackDatas.Count < 1)
                return;

            CameraData curCameraData = null;

            // If no entry contains the current time, the one that started and ended most recently
            // wins. With entries [0,2] and [3,5] at time 2.5, the first is chosen with a gap of
            // 0.5, and the second is skipped because it has not started. Before any entry starts,
            // the result is null.
            float minDiff = float.MaxValue;
            for (int jj = 0; jj < trackDatas.Count; ++jj)
            {
                FlowTrackData trackData = trackDatas[jj];
                if (curTime >= trackData.startTime && curTime <= trackData.stopTime)
                {
                    curCameraData = trackData.obj as CameraData;
                    break;
                }
                else if (curTime >= trackData.startTime && curTime - trackData.stopTime < minDiff)
                {
                    minDiff = curTime - trackData.stopTime;
                    curCameraData = trackData.obj as CameraData;
                }
            }

            for(int i = 0; i < trackDatas.Count; ++i)
            {
                // Every camera is updated, not only the active one, using time relative to its own
                // start, which is negative before the entry begins.
                Singleton<CameraMgr>.Instance.UpdateVirtualCamera(cameraHandles[i],curTime - trackDatas[i].startTime);
            }
            
            if(lastCameraData != curCameraData)
            {
                lastCameraData = curCameraData;
                AquiferTimelineController.OnCameraChange?.Invoke(lastCameraData);
            }
        }

        public override void OnGraphStop(Playable playable)
        {
            base.OnGraphStop(playable);
            curTime = Singleton<AquiferTimelineController>.Instance.GetTime();
            List<FlowTrackData> trackDatas = GetTrackData();
            // Pushes the final timeline time to every camera when the graph stops.
            for (int i = 0; i < trackDatas.Count; ++i)
            {
                Singleton<CameraMgr>.Instance.UpdateVirtualCamera(cameraHandles[i],curTime - trackDatas[i].startTime);
            }
        }
    }
}
