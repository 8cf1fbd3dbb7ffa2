// Part of the stand-in for the Unity engine: the GUI event being handled. The player sets
// Event.current before each OnGUI round: the frame's mouse presses, keys and typed characters, then
// a Repaint.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        KeyDown = 4,
        KeyUp = 5,
        Repaint = 7,
        Layout = 8,
    }

    public class Event
    {
        public EventType type { get; set; } = EventType.Layout;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        /// <summary>In GUI pixels: origin at the top left of the screen.</summary>
        public Vector2 mousePosition { get; set; }

        public static Event current { get; set; } = new Event();
    }
}
