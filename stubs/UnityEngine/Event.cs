// Part of the stand-in for the Unity engine: the GUI event being handled. The player sets
// Event.current before it calls OnGUI.
namespace UnityEngine
{
    public enum EventType
    {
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

        public static Event current { get; set; } = new Event();
    }
}
