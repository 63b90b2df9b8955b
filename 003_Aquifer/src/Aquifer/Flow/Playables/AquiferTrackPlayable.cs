/*
 * Base playable for timeline tracks. Each frame it reads the controller's playhead and, for every
 * clip in the track data, calls SetClipTime and then exactly one of BlendIn, BlendOut,
 * ActivateClip or DeactivateClip, all of which subclasses override. SetBlendWindows precomputes
 * per-clip blend-in and blend-out spans from the clips' start and stop times. Call it after
 * trackData is set, since its arrays are sized to the clip count at that moment.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

namespace Aquifer.Flow.Playables
{
    public class AquiferTrackPlayable : PlayableBehaviour
    {
        protected float curTime;
        protected int curSelection;
        protected bool hasDefaultclip;

        /// <summary>
        /// Seconds of accumulated frame time between intervalDebug messages.
        /// </summary>
        private int EveryXSeconds = 3;
        public const float DEFAULT_BLEND_WINDOW = 1.0f;
        protected float blendWindow = DEFAULT_BLEND_WINDOW;

        protected List<FlowTrackData> trackData;

        protected float messageTimer = 0.0f;
        //Blend Info
        protected struct BlendInfo
        {
            public bool IsActive;
            public float BlendStartTime;
            public float BlendEndTime;

        }

        protected BlendInfo[] blendOutInfo;
        protected BlendInfo[] blendInInfo;
        /// <summary>
        /// Each span is centered on a clip edge and covers the full window. With window 1.0 the
        /// half is 0.5, so a clip starting at 4.0 blends in over 3.5–4.5. With no track data, both
        /// arrays are empty.
        /// </summary>
        public virtual void SetBlendWindows(float window = DEFAULT_BLEND_WINDOW)
        {
            blendWindow = window;
            var trackData = GetTrackData();
            int totalAssets = trackData == null ? 0 : trackData.Count;

            blendInInfo = new BlendInfo[totalAssets];
            blendOutInfo = new BlendInfo[totalAssets];

            window /= 2;

            for (int i = 0; i < totalAssets; i++)
            {
            
                // Without a default clip, blends are only set up between neighbors whose gap, the
                // next start minus this stop, is under half the window. Example: window 1.0, stop
                // 5.0, next start 5.2, so the gap of 0.2 is under 0.5 and both sides blend.
                if (!hasDefaultclip)
                {
                    if (i < totalAssets - 1)
                    {
                        float first = trackData[i].stopTime;
                        float second = trackData[i + 1].startTime;

                        if ((second - first) < window)
                        {
                            
                            blendOutInfo[i].IsActive = true;
                            blendOutInfo[i].BlendStartTime = first - window;
                            blendOutInfo[i].BlendEndTime = first + window;

                            blendInInfo[i + 1].IsActive = true;
                            blendInInfo[i + 1].BlendStartTime = second - window;
                            blendInInfo[i + 1].BlendEndTime = second + window;

                        }

                    }
                }
                else
                {

                    // With a default clip, every clip blends in at its start and out at its stop
                    // regardless of its neighbors.
                    blendOutInfo[i].IsActive = true;
                    blendOutInfo[i].BlendStartTime = trackData[i].stopTime - window;
                    blendOutInfo[i].BlendEndTime = trackData[i].stopTime + window;

                    if (i == 0 && trackData[i].startTime >= window)
                    {
                        blendInInfo[i].IsActive = true;
                        blendInInfo[i].BlendStartTime = trackData[i].startTime - window;
                        blendInInfo[i].BlendEndTime = trackData[i].startTime + window;

                    }
                    else
                    {

                        blendInInfo[i].IsActive = true;
                        blendInInfo[i].BlendStartTime = trackData[i].startTime - window;
                        blendInInfo[i].BlendEndTime = trackData[i].startTime + window;

                    }
                }
                

            }

        }


        public override void PrepareFrame(Playable playable, FrameData info)
        {
            messageTimer += info.deltaTime;

            curTime = Singleton<AquiferTimelineController>.Instance.GetTime();

            var trackData = GetTrackData();
            // Null or empty track data skips the frame, apart from the debug timer above.
            if (trackData == null || trackData.Count < 1)
            {
                return;
            }

            for (int i = 0; i < trackData.Count; i++)
            {
                var data = trackData[i];
           
              
                var clipTime = curTime - data.startTime;
                var trackObjLen = data.stopTime - data.startTime;

                SetClipTime(i, clipTime, trackObjLen, curTime);
             

                // Blend-in is checked first, so a time inside both spans of a clip is treated as
                // blending in. Percent example: span 3.5–4.5 with window 1.0 at t=4.0 gives 1 −
                // 0.5 = 0.5.
                if (blendWindow > 0 && blendInInfo != null && blendInInfo[i].IsActive
              && curTime <= blendInInfo[i].BlendEndTime && curTime >= blendInInfo[i].BlendStartTime)
                {
                    BlendIn(i,trackObjLen,
                        1.0f - (blendInInfo[i].BlendEndTime - curTime) / blendWindow);

                }
                else if (blendWindow > 0 && blendOutInfo != null && blendOutInfo[i].IsActive
             && curTime <= blendOutInfo[i].BlendEndTime && curTime >= blendOutInfo[i].BlendStartTime)
                {
                    // Blend-out goes from 1 at the span start to 0 at its end. For a stop at 5.0
                    // with window 1.0, t=5.25 gives (5.5 − 5.25)/1.0 = 0.25.
                    BlendOut(i,trackObjLen,
                           (blendOutInfo[i].BlendEndTime - curTime) / blendWindow);
                }
                else if (curTime >= data.startTime && curTime <= data.stopTime)
                {
                    ActivateClip(i,trackObjLen, clipTime);

                }
                else
                {
                    DeactivateClip(i);
                
                }

            }

        }

        /// <summary>
        /// Logs at most once per EveryXSeconds of frame time counted in PrepareFrame, resetting the
        /// timer when it does.
        /// </summary>
        public void intervalDebug(string msg)
        {
            if(messageTimer >= EveryXSeconds)
            {
                messageTimer = 0.0f;
                Debug.Log(msg);
            }

        }

        public virtual void ActivateClip(int clipIndex, float trackObjLen,float clipTime =0.0f )
        {

        }

        public virtual void BlendIn(int clipIndex, float trackObjLen, float blendInPercent = 0.0f)
        {

        }

        public virtual void BlendOut(int clipIndex, float trackObjLen, float blendOutPercent = 0.0f)
        {

        }

        public virtual List<FlowTrackData> GetTrackData()
        {
            return trackData;
        }

        public virtual void DeactivateClip(int clipIndex)
        {

        }

        public virtual void SetClipTime(int clipIndex, float clipRelativeTime, float trackObjLen, float playheadTime)
        {

        }
        public virtual void OnTrackEnd()
        {
           
            Debug.Log("Track End");
            curSelection++;
          
        }
    }
}
