// Stand-in for UnityEngine's Cursor (engine not available here): keeps the cursor settings.
namespace UnityEngine
{
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        static Cursor()
        {
            StandInEngine.Resetting += () => { visible = true; lockState = CursorLockMode.None; texture = null; hotspot = Vector2.zero; };
        }

        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }

        // Stand-in API: the cursor image last set.
        public static Texture2D texture { get; private set; }
        public static Vector2 hotspot { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
            Cursor.hotspot = hotspot;
        }
    }
}
