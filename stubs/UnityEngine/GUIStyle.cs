// Part of the stand-in for the Unity engine: immediate-mode GUI look settings. They hold values; nothing is drawn.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>A style named after one of the skin's built-in styles.</summary>
        public GUIStyle(string styleName) { name = styleName; }

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
    }

    public class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
    }

    public class GUISkin
    {
        public GUIStyle textField { get; set; } = new GUIStyle("textfield");
        public GUISettings settings { get; } = new GUISettings();
    }
}
