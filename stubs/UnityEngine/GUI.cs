// Part of the stand-in for the Unity engine: immediate-mode GUI controls. Nothing is drawn; text
// fields hand back their text and focus is kept by control name.
namespace UnityEngine
{
    public static class GUI
    {
        static string focusedControl = "";

        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>Nothing is clicked here, so no control takes focus by its name; FocusControl sets it.</summary>
        public static void SetNextControlName(string name) { }
        public static string GetNameOfFocusedControl() => focusedControl;
        public static void FocusControl(string name) { focusedControl = name ?? ""; }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);

        /// <summary>The text, cut to maxLength when that is not negative.</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            if (text != null && maxLength >= 0 && text.Length > maxLength)
                text = text.Substring(0, maxLength);
            return text;
        }
    }
}
