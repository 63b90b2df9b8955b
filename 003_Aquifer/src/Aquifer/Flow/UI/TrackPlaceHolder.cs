/*
 * Recursive span: start and end floats plus a list of child placeholders, which is null in a
 * default instance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Aquifer.Flow.UI;
using Studio = Aquifer.BelvoLio.Studio;
using Aquifer.BelvoLio.Studio.UI;

namespace Aquifer.Flow.UI
{
    public struct TrackPlaceHolder
    {
        public float start, end;
        public List<TrackPlaceHolder> subTracks;
    }
}
