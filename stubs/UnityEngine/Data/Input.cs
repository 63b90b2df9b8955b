// Stand-in for UnityEngine's Input, Touch and TouchPhase (engine not available here): there is no device; the
// tests and the start program drive it through the stand-in API at the bottom (SetKey, SetMouseButton,
// SetMousePosition, SetTouches, SetAxis...). "Down"/"Up" hold for the frame in which the change was made
// (Time.frameCount at that moment).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public enum TouchType { Direct = 0, Indirect = 1, Stylus = 2 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public float pressure { get; set; }
        public float maximumPossiblePressure { get; set; }
        public TouchType type { get; set; }
        public float radius { get; set; }
        public float radiusVariance { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();
        static readonly Dictionary<KeyCode, int> upFrame = new Dictionary<KeyCode, int>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        static Touch[] currentTouches = new Touch[0];
        static string typed = "";
        static int typedFrame = -1;
        static Vector2 scroll;
        static int scrollFrame = -1;

        static Input()
        {
            StandInEngine.Resetting += Clear;
        }

        public static Vector3 mousePosition { get; private set; }
        public static bool mousePresent { get; set; } = true;
        public static bool touchSupported { get; set; }
        public static bool multiTouchEnabled { get; set; } = true;
        public static bool simulateMouseWithTouches { get; set; } = true;
        public static IMECompositionMode imeCompositionMode { get; set; }
        /// <summary>
        /// This is always empty because the stub has no IME, so nothing is ever being composed;
        /// Unity returns the text currently being composed.
        /// </summary>
        public static string compositionString { get { return ""; } }

        public static Vector2 mouseScrollDelta { get { return scrollFrame == Time.frameCount ? scroll : Vector2.zero; } }
        public static string inputString { get { return typedFrame == Time.frameCount ? typed : ""; } }
        public static bool anyKey { get { return held.Count > 0; } }
        public static bool anyKeyDown { get { int f = Time.frameCount; return downFrame.Values.Any(v => v == f); } }

        public static int touchCount { get { return currentTouches.Length; } }
        public static Touch[] touches { get { return (Touch[])currentTouches.Clone(); } }

        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= currentTouches.Length) throw new ArgumentException("Index out of bounds.");
            return currentTouches[index];
        }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { int f; return downFrame.TryGetValue(key, out f) && f == Time.frameCount; }
        public static bool GetKeyUp(KeyCode key) { int f; return upFrame.TryGetValue(key, out f) && f == Time.frameCount; }
        public static bool GetKey(string name) { return GetKey(KeyFromName(name)); }
        public static bool GetKeyDown(string name) { return GetKeyDown(KeyFromName(name)); }
        public static bool GetKeyUp(string name) { return GetKeyUp(KeyFromName(name)); }

        public static bool GetMouseButton(int button) { return GetKey(MouseKey(button)); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(MouseKey(button)); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(MouseKey(button)); }

        // Unity's default virtual buttons, bound to their default keys.
        static KeyCode[] ButtonKeys(string buttonName)
        {
            switch (buttonName)
            {
                case "Jump": return new[] { KeyCode.Space };
                case "Fire1": return new[] { KeyCode.LeftControl, KeyCode.Mouse0 };
                case "Fire2": return new[] { KeyCode.LeftAlt, KeyCode.Mouse1 };
                case "Fire3": return new[] { KeyCode.LeftShift, KeyCode.Mouse2 };
                case "Submit": return new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Space };
                case "Cancel": return new[] { KeyCode.Escape };
                default: throw new ArgumentException("Input Button " + buttonName + " is not setup.");
            }
        }

        public static bool GetButton(string buttonName) { return ButtonKeys(buttonName).Any(GetKey); }
        public static bool GetButtonDown(string buttonName) { return ButtonKeys(buttonName).Any(GetKeyDown); }
        public static bool GetButtonUp(string buttonName) { return ButtonKeys(buttonName).Any(GetKeyUp); }

        // Axes set through SetAxis; "Horizontal"/"Vertical" also follow the arrow and WASD keys.
        public static float GetAxis(string axisName)
        {
            float v;
            // A value given through SetAxis wins over the keys, whatever the letter case of the
            // name, and lasts until Clear. Unity has no way to set an axis.
            if (axes.TryGetValue(axisName, out v)) return v;
            switch (axisName)
            {
                case "Horizontal": return (GetKey(KeyCode.RightArrow) || GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.LeftArrow) || GetKey(KeyCode.A) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.UpArrow) || GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.DownArrow) || GetKey(KeyCode.S) ? 1f : 0f);
                case "Mouse ScrollWheel": return mouseScrollDelta.y;
                // Mouse movement axes are always 0 here because the stub tracks no pointer motion;
                // in Unity they give the mouse movement for the frame.
                case "Mouse X": case "Mouse Y": return 0f;
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        /// <summary>
        /// GetAxis has no smoothing here, so both methods give exactly -1, 0 or 1 from the keys. In
        /// Unity, GetAxis eases toward those values over several frames and only GetAxisRaw jumps
        /// straight to them.
        /// </summary>
        public static float GetAxisRaw(string axisName) { return GetAxis(axisName); }

        static KeyCode MouseKey(int button)
        {
            if (button < 0 || button > 6) throw new ArgumentException("Invalid mouse button index.");
            return KeyCode.Mouse0 + button;
        }

        // Unity's key names: "a", "1", "space", "left shift", "up", "[1]", "mouse 0"...
        static KeyCode KeyFromName(string name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            if (n.Length == 1 && n[0] >= 'a' && n[0] <= 'z') return KeyCode.A + (n[0] - 'a');
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            if (n.Length == 3 && n[0] == '[' && n[2] == ']' && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
            switch (n)
            {
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "enter": return KeyCode.Return;
                case "[enter]": return KeyCode.KeypadEnter;
                case "page up": return KeyCode.PageUp;
                case "page down": return KeyCode.PageDown;
                case "left cmd": return KeyCode.LeftCommand;
                case "right cmd": return KeyCode.RightCommand;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
            }
            if (n.StartsWith("mouse ") && n.Length == 7 && char.IsDigit(n[6])) return KeyCode.Mouse0 + (n[6] - '0');
            KeyCode key;
            if (Enum.TryParse(n.Replace(" ", ""), true, out key)) return key;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }

        // ---- Stand-in API (not Unity's): drive the input from tests and the start program. ----

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed)
            {
                // Pressing a key that is already held changes nothing, so its down frame stays at
                // the first press.
                if (held.Add(key)) downFrame[key] = Time.frameCount;
            }
            else if (held.Remove(key))
            {
                upFrame[key] = Time.frameCount;
            }
        }

        // Down in this frame and up in the next one's (a press seen by GetKeyDown, then GetKeyUp).
        public static void PressKey(KeyCode key)
        {
            SetKey(key, true);
            int frame = Time.frameCount;
            StandInEngine.BeforeUpdate += ReleaseNext;
            void ReleaseNext()
            {
                if (Time.frameCount == frame) return;
                StandInEngine.BeforeUpdate -= ReleaseNext;
                SetKey(key, false);
            }
        }

        public static void SetMouseButton(int button, bool pressed) { SetKey(MouseKey(button), pressed); }
        public static void SetMousePosition(Vector3 position) { mousePosition = position; }
        public static void SetMouseScroll(Vector2 delta) { scroll = delta; scrollFrame = Time.frameCount; }
        public static void SetInputString(string text) { typed = text ?? ""; typedFrame = Time.frameCount; }
        public static void SetAxis(string axisName, float value) { axes[axisName] = value; }
        public static void SetTouches(params Touch[] newTouches) { currentTouches = newTouches != null ? (Touch[])newTouches.Clone() : new Touch[0]; }

        public static void Clear()
        {
            held.Clear();
            downFrame.Clear();
            upFrame.Clear();
            axes.Clear();
            currentTouches = new Touch[0];
            typed = "";
            typedFrame = -1;
            scroll = Vector2.zero;
            scrollFrame = -1;
            mousePosition = Vector3.zero;
        }
    }

    public enum IMECompositionMode { Auto = 0, On = 1, Off = 2 }
}
