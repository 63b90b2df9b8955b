// Stand-in for UnityEngine's LayerMask (engine not available here): Unity's built-in layers only.
namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        int mask;

        public int value { get { return mask; } set { mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.mask; }
        public static implicit operator LayerMask(int intVal) { LayerMask m; m.mask = intVal; return m; }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < names.Length && names[layer] != null ? names[layer] : "";
        }

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < names.Length; i++)
                if (names[i] != null && names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new System.ArgumentNullException(nameof(layerNames));
            int result = 0;
            foreach (var n in layerNames)
            {
                // A project layer name never resolves here and adds no bit, so a mask of such
                // names is 0; Unity resolves layers named in the project settings.
                int layer = NameToLayer(n);
                if (layer != -1) result |= 1 << layer;
            }
            return result;
        }
    }
}
