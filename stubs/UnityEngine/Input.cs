// Part of the stand-in for the Unity engine: input state. The player (stubs/UnityPlayer) sets it from
// its scripted clicks, moves, keys, typed text and axes (Press/Release, PressMouse/ReleaseMouse,
// mousePosition, inputString, SetAxis) and calls EndFrame after each frame's Update and OnGUI.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        static readonly HashSet<int> mouseHeld = new HashSet<int>();
        static readonly HashSet<int> mouseDown = new HashSet<int>();
        static readonly HashSet<int> mouseUp = new HashSet<int>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        /// <summary>Pointer position in pixels, origin at the bottom left of the screen.</summary>
        public static Vector3 mousePosition { get; set; }
        static Touch[] touches = new Touch[0];
        public static string[] joystickNames { get; set; } = new string[0];
        /// <summary>The text typed this frame.</summary>
        public static string inputString { get; set; } = "";

        public static int touchCount => touches.Length;
        public static Touch GetTouch(int index) => touches[index];
        public static string[] GetJoystickNames() => (string[])joystickNames.Clone();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool anyKeyDown => down.Count > 0 || mouseDown.Count > 0;

        public static bool GetMouseButton(int button) => mouseHeld.Contains(button);

        /// <summary>The axis value the player last set; 0 for an axis never set.</summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);

        public static void SetAxis(string axisName, float value) { axes[axisName] = value; }

        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        public static void PressMouse(int button) { if (mouseHeld.Add(button)) mouseDown.Add(button); }
        public static void ReleaseMouse(int button) { if (mouseHeld.Remove(button)) mouseUp.Add(button); }

        /// <summary>Ends the frame: presses and releases stop counting as this frame's, the scroll wheel rests.</summary>
        public static void EndFrame()
        {
            down.Clear();
            up.Clear();
            mouseDown.Clear();
            mouseUp.Clear();
            inputString = "";
            axes.Remove("Mouse ScrollWheel");
            touches = touches.Where(t => t.phase != TouchPhase.Ended && t.phase != TouchPhase.Canceled).ToArray();
        }
    }
}
