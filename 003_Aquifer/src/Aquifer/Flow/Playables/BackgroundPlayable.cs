/*
 * Holds a background Image, its AspectRatioFitter and the background track data for the base track
 * playable. No per-clip hooks are overridden, so PrepareFrame only reaches the base no-ops.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;


namespace Aquifer.Flow.Playables
{
    public class BackgroundPlayable : AquiferTrackPlayable
    {
        Image backgroudImage;
        private AspectRatioFitter aspectFitter;

        private BackgroundData data;

        /// <summary>
        /// This assigns trackData, which SetBlendWindows and PrepareFrame read through
        /// GetTrackData.
        /// </summary>
        public void Inititalize(Image bg, AspectRatioFitter aspectRatioFitter, List<FlowTrackData> bgData)
        {
            backgroudImage = bg;
            aspectFitter = aspectRatioFitter;
            trackData = bgData;
        }

    }
}
