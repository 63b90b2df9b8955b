// Stand-in for Addressables' content loading: catalogs are local JSON files and assets are made from local files.
//
// Catalog: {"entries": [{"address": "...", "guid": "...", "labels": ["..."], "type": "TypeName",
//           "file": "relative/or/absolute/path", "components": ["ComponentType", ...]}]}
// - a ScriptableObject asset is a JSON file read with the JsonUtility rules; a field holding a UnityEngine.Object
//   (or a list or array of them) may hold an address string, which is loaded from the catalogs in turn;
// - a GameObject (prefab) asset is a blank placeholder prefab (not in any scene) carrying the named components;
// - TextAsset (text file), Texture2D (PNG/JPG) and Sprite (whole texture) assets come from their files;
// - an asset built in memory and registered with Resources.RegisterAsset("StandInAddressables/<address>") is given as it is.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace UnityEngine.AddressableAssets
{
    internal sealed class CatalogLocation : IResourceLocation
    {
        public string InternalId { get; set; }
        public string PrimaryKey { get; set; }
        public Type ResourceType { get; set; }
        public string TypeName { get; set; }
        public List<string> Components { get; set; }
        public override string ToString() => PrimaryKey;
    }

    internal static class LocalContent
    {
        public static readonly List<IResourceLocator> Locators = new List<IResourceLocator>();
        static readonly Dictionary<IResourceLocation, Object> assets = new Dictionary<IResourceLocation, Object>();
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        static readonly Dictionary<Type, bool> refTypes = new Dictionary<Type, bool>();
        static bool builtInLoaded;

        static LocalContent()
        {
            StandInEngine.Resetting += () =>
            {
                Locators.Clear();
                assets.Clear();
                builtInLoaded = false;
            };
        }

        public static string ContentFolder => Path.Combine(StandInEngine.Root, "content");

        // Unity loads the player's own catalog at start: here <Root>/content/catalog.json when it exists.
        public static void EnsureBuiltIn()
        {
            if (builtInLoaded) return;
            builtInLoaded = true;
            string path = Path.Combine(ContentFolder, "catalog.json");
            if (File.Exists(path))
            {
                try { Locators.Insert(0, ReadCatalog(path, "AddressablesMainContentCatalog")); }
                catch (Exception e) { Debug.LogError("Stand-in Addressables: bad catalog " + path + ": " + e.Message); }
            }
        }

        // A folder (its catalog.json), a file path or a file:// URL; a relative path is under <Root>/content.
        public static string CatalogFile(string catalogPath)
        {
            if (string.IsNullOrEmpty(catalogPath))
                throw new ArgumentException("empty catalog path");
            string path = catalogPath;
            if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                path = new Uri(path).LocalPath;
            else if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("remote catalogs are not served by the stand-in: " + catalogPath);
            else if (!Path.IsPathRooted(path))
                path = Path.Combine(ContentFolder, path);
            if (Directory.Exists(path))
                path = Path.Combine(path, "catalog.json");
            if (!File.Exists(path))
                throw new FileNotFoundException("catalog not found: " + path);
            return path;
        }

        public static ResourceLocationMap ReadCatalog(string file, string id)
        {
            var root = JObject.Parse(File.ReadAllText(file));
            string folder = Path.GetDirectoryName(Path.GetFullPath(file));
            var map = new ResourceLocationMap(id);
            foreach (JObject entry in (root["entries"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string address = (string)entry["address"];
                if (string.IsNullOrEmpty(address))
                    continue;
                string fileName = (string)entry["file"];
                string internalId = address;
                if (!string.IsNullOrEmpty(fileName))
                    internalId = fileName.Contains("://") || Path.IsPathRooted(fileName) ? fileName : Path.GetFullPath(Path.Combine(folder, fileName));
                var loc = new CatalogLocation
                {
                    PrimaryKey = address,
                    InternalId = internalId,
                    TypeName = (string)entry["type"],
                    Components = (entry["components"] as JArray)?.Select(c => (string)c).ToList() ?? new List<string>()
                };
                loc.ResourceType = ResolveType(loc.TypeName);
                if (loc.ResourceType == null)
                {
                    // When an entry names no type, the type is guessed from the file extension,
                    // for example .png gives Texture2D. Unity catalogs record each location's
                    // type.
                    string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
                    if (ext == ".prefab" || loc.Components.Count > 0) loc.ResourceType = typeof(GameObject);
                    else if (ext == ".txt") loc.ResourceType = typeof(TextAsset);
                    else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg") loc.ResourceType = typeof(Texture2D);
                    else if (ext == ".unity") loc.ResourceType = typeof(SceneInstance);
                }
                map.Add(address, loc);
                string guid = (string)entry["guid"];
                if (!string.IsNullOrEmpty(guid) && guid != address)
                    map.Add(guid, loc);
                foreach (var label in (entry["labels"] as JArray ?? new JArray()).Select(l => (string)l).Distinct())
                    if (!string.IsNullOrEmpty(label) && label != address)
                        map.Add(label, loc);
            }
            return map;
        }

        public static Type ResolveType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name == "Scene" || name == "SceneInstance") return typeof(SceneInstance);
            lock (typeCache)
            {
                if (typeCache.TryGetValue(name, out Type cached)) return cached;
                Type found = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types)
                    {
                        if (t.FullName == name) { found = t; break; }
                        if (found == null && t.Name == name) found = t;
                    }
                    if (found != null && found.FullName == name) break;
                }
                if (found != null) typeCache[name] = found;
                return found;
            }
        }

        // Every location for the key in every loaded catalog (a key that is a location stands for itself).
        public static List<IResourceLocation> Locate(object key, Type type)
        {
            EnsureBuiltIn();
            var result = new List<IResourceLocation>();
            if (key is IResourceLocation location)
            {
                result.Add(location);
                return result;
            }
            if (key is AssetReference reference)
                key = reference.RuntimeKey;
            if (key == null) return result;
            foreach (var locator in Locators)
                if (locator.Locate(key, type, out IList<IResourceLocation> found))
                    foreach (var loc in found)
                        if (!result.Contains(loc))
                            result.Add(loc);
            return result;
        }

        public static string FileOf(IResourceLocation location)
        {
            string id = Addressables.InternalIdTransformFunc != null ? Addressables.InternalIdTransformFunc(location) : location.InternalId;
            if (id != null && id.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                id = new Uri(id).LocalPath;
            // A remote id or a missing file fails the load here, where Unity would fetch the
            // remote bundle.
            if (string.IsNullOrEmpty(id) || id.Contains("://") || !File.Exists(id))
                throw new FileNotFoundException("no local file for " + location.PrimaryKey + ": " + id);
            return id;
        }

        // Loads (once) the asset at a location; the same object is given to every later load.
        public static Object Load(IResourceLocation location, Type requested)
        {
            // Assets stay cached per location until StandInEngine.Resetting clears them and are
            // never unloaded, unlike Unity, which unloads an asset once its handles are released.
            if (assets.TryGetValue(location, out Object cached) && cached != null)
                return cached;
            Object registered = Resources.Load("StandInAddressables/" + location.PrimaryKey, requested == null || requested == typeof(object) ? typeof(Object) : requested);
            if (registered != null)
                return assets[location] = registered;
            Type type = location.ResourceType;
            if (type == null || (requested != null && requested != typeof(object) && type.IsAssignableFrom(requested)))
                type = requested;
            if (type == null || type == typeof(object) || type == typeof(Object))
                throw new InvalidOperationException("the type of " + location.PrimaryKey + " is not known");

            if (type == typeof(GameObject))
            {
                // The prefab is a new empty GameObject that carries only the listed components,
                // with no saved children or field values, unlike a real prefab loaded by Unity.
                var prefab = new GameObject(Path.GetFileNameWithoutExtension(location.PrimaryKey));
                Resources.RegisterAsset("StandInAddressables/" + location.PrimaryKey, prefab);
                assets[location] = prefab;
                foreach (string name in (location as CatalogLocation)?.Components ?? new List<string>())
                {
                    Type c = ResolveType(name);
                    if (c == null || !typeof(Component).IsAssignableFrom(c))
                        throw new InvalidOperationException("unknown component " + name + " on " + location.PrimaryKey);
                    if (prefab.GetComponent(c) == null)
                        prefab.AddComponent(c);
                }
                return prefab;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                string file = FileOf(location);
                // A ScriptableObject is read from a JSON file with JsonUtility rules rather than
                // from serialized asset data. Its object references are then loaded by address
                // through Fill.
                var json = JToken.Parse(File.ReadAllText(file)) as JObject ?? new JObject();
                var asset = ScriptableObject.CreateInstance(type);
                asset.name = Path.GetFileNameWithoutExtension(file);
                assets[location] = asset;
                var plain = (JObject)json.DeepClone();
                Strip(plain, type);
                JsonUtility.FromJsonOverwrite(plain.ToString(), asset);
                Fill(asset, json, type);
                return asset;
            }
            if (type == typeof(TextAsset))
            {
                var text = new TextAsset(File.ReadAllText(FileOf(location)));
                text.name = Path.GetFileNameWithoutExtension(location.PrimaryKey);
                return assets[location] = text;
            }
            if (type == typeof(Texture2D) || type == typeof(Sprite))
            {
                var texture = new Texture2D(2, 2);
                ImageConversion.LoadImage(texture, File.ReadAllBytes(FileOf(location)));
                texture.name = Path.GetFileNameWithoutExtension(location.PrimaryKey);
                if (type == typeof(Texture2D))
                    return assets[location] = texture;
                // The sprite always covers the whole texture with a centred pivot, unlike Unity,
                // where the rect and pivot come from the sprite's import settings.
                var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                sprite.name = texture.name;
                return assets[location] = sprite;
            }
            // Only GameObject, ScriptableObject, TextAsset, Texture2D and Sprite are made here,
            // while Unity also loads types such as AudioClip and Material.
            throw new InvalidOperationException("the stand-in does not make assets of type " + type.Name + " (" + location.PrimaryKey + ")");
        }

        public static Object LoadKey(object key, Type type)
        {
            var found = Locate(key, type);
            if (found.Count == 0)
                throw new InvalidKeyException(key, type);
            return Load(found[0], type);
        }

        // ---- references inside ScriptableObject JSON ----

        static bool IsObjectType(Type t) => typeof(Object).IsAssignableFrom(t);

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        static bool IsPlainData(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || (t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);

        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsNotSerialized && !f.IsInitOnly)
                        yield return f;
        }

        // Whether a value of this type may hold asset references somewhere inside.
        static bool HasRefs(Type t)
        {
            if (IsObjectType(t)) return true;
            if (t == typeof(AssetReference)) return true;
            Type element = ElementType(t);
            if (element != null) return HasRefs(element);
            if (IsPlainData(t)) return false;
            lock (refTypes)
            {
                if (refTypes.TryGetValue(t, out bool known)) return known;
                refTypes[t] = false;
            }
            bool any = SerializedFields(t).Any(f => HasRefs(f.FieldType));
            lock (refTypes) refTypes[t] = any;
            return any;
        }

        // Takes the references out of the JSON that JsonUtility reads; an AssetReference may be a plain key string.
        static void Strip(JObject json, Type type)
        {
            foreach (var f in SerializedFields(type))
            {
                JToken token = json[f.Name];
                if (token == null || !HasRefs(f.FieldType)) continue;
                Type element = ElementType(f.FieldType);
                if (IsObjectType(f.FieldType) || (element != null && IsObjectType(element)))
                    json.Remove(f.Name);
                else if (f.FieldType == typeof(AssetReference) && token.Type == JTokenType.String)
                    json[f.Name] = new JObject { ["m_AssetGUID"] = token };
                else if (element != null && token is JArray items)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (element == typeof(AssetReference) && items[i].Type == JTokenType.String)
                            items[i] = new JObject { ["m_AssetGUID"] = items[i] };
                        else if (items[i] is JObject item)
                            Strip(item, element);
                    }
                }
                else if (token is JObject inner)
                    Strip(inner, f.FieldType);
            }
        }

        static Object Resolve(JToken token, Type type)
        {
            string key = token.Type == JTokenType.String ? (string)token : token is JObject o ? (string)o["address"] : null;
            if (string.IsNullOrEmpty(key)) return null;
            try { return LoadKey(key, type); }
            catch (Exception e)
            {
                // A reference that fails to load is logged and left null, and the rest of the
                // asset still loads. In Unity such references are dependencies loaded together
                // with the asset.
                Debug.LogError("Stand-in Addressables: reference '" + key + "' not loaded: " + e.Message);
                return null;
            }
        }

        // Puts the loaded references into the object that JsonUtility filled; returns the (maybe boxed) value.
        static object Fill(object target, JObject json, Type type)
        {
            foreach (var f in SerializedFields(type))
            {
                JToken token = json[f.Name];
                if (token == null || token.Type == JTokenType.Null || !HasRefs(f.FieldType) || f.FieldType == typeof(AssetReference)) continue;
                Type element = ElementType(f.FieldType);
                if (IsObjectType(f.FieldType))
                    f.SetValue(target, Resolve(token, f.FieldType));
                else if (element != null && token is JArray items)
                {
                    if (IsObjectType(element))
                    {
                        IList list = f.FieldType.IsArray ? (IList)Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(f.FieldType);
                        for (int i = 0; i < items.Count; i++)
                        {
                            Object value = Resolve(items[i], element);
                            if (f.FieldType.IsArray) list[i] = value; else list.Add(value);
                        }
                        f.SetValue(target, list);
                    }
                    else if (f.GetValue(target) is IList current)
                    {
                        for (int i = 0; i < Math.Min(current.Count, items.Count); i++)
                            if (current[i] != null && items[i] is JObject item)
                                current[i] = Fill(current[i], item, element);
                    }
                }
                else if (token is JObject inner)
                {
                    object value = f.GetValue(target);
                    if (value != null)
                        f.SetValue(target, Fill(value, inner, f.FieldType));
                }
            }
            return target;
        }
    }
}
