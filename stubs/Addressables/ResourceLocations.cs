// Stand-in for Addressables' resource locations and locators (IResourceLocation, IResourceLocator, ResourceLocationMap, SceneInstance).
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    /// <summary>
    /// The Addressables interface also has ProviderId, Dependencies and Data, which this stub
    /// leaves out.
    /// </summary>
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

    public class ResourceLocationMap : IResourceLocator
    {
        public ResourceLocationMap(string id, int capacity = 0)
        {
            LocatorId = id;
            Locations = new Dictionary<object, IList<IResourceLocation>>(capacity);
        }

        public string LocatorId { get; private set; }

        public Dictionary<object, IList<IResourceLocation>> Locations { get; private set; }

        public IEnumerable<object> Keys => Locations.Keys;

        public void Add(object key, IResourceLocation location)
        {
            if (!Locations.TryGetValue(key, out IList<IResourceLocation> list))
                Locations[key] = list = new List<IResourceLocation>();
            list.Add(location);
        }

        // A null type or a location of unknown type matches; otherwise the location's type must fit the asked one.
        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            locations = null;
            if (key == null || !Locations.TryGetValue(key, out IList<IResourceLocation> all))
                return false;
            var found = new List<IResourceLocation>();
            foreach (var loc in all)
                if (type == null || type == typeof(object) || loc.ResourceType == null || type.IsAssignableFrom(loc.ResourceType))
                    found.Add(loc);
            if (found.Count == 0)
                return false;
            locations = found;
            return true;
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    /// <summary>
    /// Only the Scene is kept here; the Addressables struct also has ActivateAsync for a scene
    /// loaded with activation held off.
    /// </summary>
    public struct SceneInstance
    {
        internal SceneInstance(Scene scene) { Scene = scene; }

        public Scene Scene { get; }
    }
}
