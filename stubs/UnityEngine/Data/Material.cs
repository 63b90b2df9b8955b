// Stand-in for UnityEngine's Material (engine not available here): keeps the shader, the properties set by name
// and the keywords; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }

        public int renderQueue
        {
            get { return queue >= 0 ? queue : (shader != null ? shader.renderQueue : 2000); }
            set { queue = value; }
        }

        public bool HasProperty(string name)
        {
            // This is true only for names set on this material as a texture, color, float or
            // vector; offsets and scales do not count. Unity answers from the properties its
            // shader declares, whether they were set or not.
            return textures.ContainsKey(name) || colors.ContainsKey(name) || floats.ContainsKey(name) || vectors.ContainsKey(name);
        }

        public bool HasProperty(int nameID) { return HasProperty(Shader.IdToName(nameID) ?? ""); }

        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(Shader.IdToName(nameID) ?? "", value); }

        public Texture GetTexture(string name)
        {
            Texture t;
            return textures.TryGetValue(name, out t) ? t : null;
        }

        public Texture GetTexture(int nameID) { return GetTexture(Shader.IdToName(nameID) ?? ""); }

        public void SetTextureOffset(string name, Vector2 value) { offsets[name] = value; }
        public Vector2 GetTextureOffset(string name) { Vector2 v; return offsets.TryGetValue(name, out v) ? v : Vector2.zero; }
        public void SetTextureScale(string name, Vector2 value) { scales[name] = value; }
        public Vector2 GetTextureScale(string name) { Vector2 v; return scales.TryGetValue(name, out v) ? v : Vector2.one; }

        public void SetColor(string name, Color value) { colors[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.IdToName(nameID) ?? "", value); }

        public Color GetColor(string name)
        {
            Color c;
            if (colors.TryGetValue(name, out c)) return c;
            Vector4 v;
            if (vectors.TryGetValue(name, out v)) return new Color(v.x, v.y, v.z, v.w);
            // A name that was never set reads as transparent black here, and GetFloat and
            // GetVector give zero. In Unity, an unset property reads the default value its shader
            // declares.
            return new Color(0f, 0f, 0f, 0f);
        }

        public Color GetColor(int nameID) { return GetColor(Shader.IdToName(nameID) ?? ""); }

        public void SetFloat(string name, float value) { floats[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(Shader.IdToName(nameID) ?? "", value); }

        public float GetFloat(string name)
        {
            float f;
            return floats.TryGetValue(name, out f) ? f : 0f;
        }

        public float GetFloat(int nameID) { return GetFloat(Shader.IdToName(nameID) ?? ""); }

        /// <summary>
        /// Integers are kept in the float table, so values beyond 2^24 lose precision and GetInt
        /// and GetInteger truncate. Unity's SetInteger keeps a true integer property.
        /// </summary>
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public void SetInteger(string name, int value) { SetFloat(name, value); }
        public int GetInteger(string name) { return (int)GetFloat(name); }

        public void SetVector(string name, Vector4 value) { vectors[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(Shader.IdToName(nameID) ?? "", value); }

        public Vector4 GetVector(string name)
        {
            Vector4 v;
            if (vectors.TryGetValue(name, out v)) return v;
            Color c;
            if (colors.TryGetValue(name, out c)) return new Vector4(c.r, c.g, c.b, c.a);
            return Vector4.zero;
        }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }

        public string[] shaderKeywords
        {
            get { return keywords.ToArray(); }
            set { keywords.Clear(); if (value != null) foreach (var k in value) keywords.Add(k); }
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in mat.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in mat.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in mat.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in mat.offsets) offsets[kv.Key] = kv.Value;
            foreach (var kv in mat.scales) scales[kv.Key] = kv.Value;
            foreach (var k in mat.keywords) keywords.Add(k);
            queue = mat.queue;
        }
    }
}
