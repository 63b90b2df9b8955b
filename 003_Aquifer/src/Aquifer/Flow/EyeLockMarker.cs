/*
 * Keeps a static registry that maps each eye-lock location to the enabled marker placed there, so
 * other code can find a marker without searching the scene. Enabling a marker registers it and
 * disabling unregisters it, and every instance shares the same registry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.Flow
{
    //attach to a gameobject to add to search lookup
    public class EyeLockMarker : MonoBehaviour
    {
        // STATIC -- 

        static Dictionary<EyeLockLocation, EyeLockMarker> lookup = new Dictionary<EyeLockLocation, EyeLockMarker>();


        // PUBLIC --

        public EyeLockLocation Location;
        public string DisplayName;
        
        

        // PUBLIC -- 

        public void OnEnable()
        {
            // Dictionary.Add throws if another enabled marker already holds the same Location.
            lookup.Add(Location, this);
        }

        public void OnDisable()
        {
            lookup.Remove(Location);
        }

        public static EyeLockMarker GetMarker(EyeLockLocation loc)
        {
            EyeLockMarker marker;
            // Returns null when no enabled marker currently holds the location.
            if (lookup.TryGetValue(loc, out marker))
            {
                return marker;
            }
            else
            {
                return null;
            }
        }

        public static Dictionary<EyeLockLocation, EyeLockMarker> GetAvailableMarkers()
        {
            // Returns a copy, so callers can iterate it while markers are enabled or disabled.
            return new Dictionary<EyeLockLocation, EyeLockMarker>(lookup);
        }



    }
}
