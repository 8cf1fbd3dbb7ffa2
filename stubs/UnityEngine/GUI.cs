// Part of the stand-in for the Unity engine: immediate-mode GUI controls. Nothing is drawn; a text
// field takes the keyboard focus when the mouse is pressed inside it, and the focused field takes
// the typed characters and Backspace.
namespace UnityEngine
{
    public static class GUI
    {
        static string focusedControl = "";
        static string nextControlName = "";

        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>Names the next control; an unnamed field is known by its rect.</summary>
        public static void SetNextControlName(string name) { nextControlName = name ?? ""; }
        public static string GetNameOfFocusedControl() => focusedControl.StartsWith("@") ? "" : focusedControl;
        public static void FocusControl(string name) { focusedControl = name ?? ""; }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);

        /// <summary>
        /// The text after the current event: a mouse press inside the field focuses it; while it is
        /// focused a typed character is added and Backspace takes the last one off. Cut to maxLength
        /// when that is not negative.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string id = nextControlName != "" ? nextControlName : "@" + position;
            nextControlName = "";
            Event e = Event.current;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition)) focusedControl = id;
            if (e.type == EventType.KeyDown && focusedControl == id)
            {
                text = text ?? "";
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (e.character != '\0' && !char.IsControl(e.character)) text += e.character;
            }
            if (text != null && maxLength >= 0 && text.Length > maxLength)
                text = text.Substring(0, maxLength);
            return text;
        }
    }
}
