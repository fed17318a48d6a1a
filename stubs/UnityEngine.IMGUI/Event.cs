// Stand-in for IMGUI's Event and EventType: the event OnGUI is handling (Layout, a key that went down, Repaint).
namespace UnityEngine
{
    public enum EventType
    {
        KeyDown = 4,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public sealed class Event
    {
        internal Event(EventType type, KeyCode keyCode)
        {
            this.type = type;
            this.keyCode = keyCode;
        }

        public static Event current => GUIFrame.Current;

        public EventType type { get; set; }

        public KeyCode keyCode { get; set; }

        public void Use() => type = EventType.Used;
    }
}
