/*
 * Interface for menus set up from a BodyTrack through a single Initialize call; it declares
 * nothing else.
 */
using Aquifer.BelvoLio;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.Audio;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

using Time = UnityEngine.Time;
using BodyTrackData = Aquifer.Flow.SerializableBodyTrackData;
using Newtonsoft.Json;
using CameraTrackData = Aquifer.Flow.SerializableCameraTrackData;

namespace Aquifer.Flow.UI
{
    public interface IBodyTrackMenu
    {
        void Initialize(BodyTrack bodyTrack);
    }
}
