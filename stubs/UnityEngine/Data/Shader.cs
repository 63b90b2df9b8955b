// Stand-in for UnityEngine's Shader (engine not available here): a named shader with no code; Find returns
// one shader per name.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        static readonly List<string> propertyNames = new List<string>();

        Shader() { }

        public int renderQueue { get; private set; } = 2000;
        public bool isSupported { get { return true; } }

        public static Shader Find(string name)
        {
            // In this stub any non-empty name yields a shader, created on first request and reused
            // afterwards; Unity returns null when no shader of that name is available.
            if (string.IsNullOrEmpty(name)) return null;
            Shader shader;
            if (byName.TryGetValue(name, out shader) && shader != null) return shader;
            shader = new Shader();
            shader.name = name;
            byName[name] = shader;
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (propertyIds)
            {
                int id;
                if (!propertyIds.TryGetValue(name, out id))
                {
                    id = propertyNames.Count + 1;
                    propertyIds[name] = id;
                    propertyNames.Add(name);
                }
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (propertyIds) return id >= 1 && id <= propertyNames.Count ? propertyNames[id - 1] : null;
        }
    }
}
