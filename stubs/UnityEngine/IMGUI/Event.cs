// Stand-in for the Unity engine's IMGUI Event, EventType and KeyCode so the plug-in runs outside the game.
namespace UnityEngine
{
    // One GUI event. The host queues it with a screen position (top-left origin); while OnGUI handles
    // it, mousePosition reads in the current control coordinates (GUI.matrix and groups undone).
    public sealed class Event
    {
        EventType typeNow;
        EventType typeRaw;

        // Where the mouse is, in screen pixels with y running down.
        internal Vector2 screenPosition;

        // The event OnGUI is handling now; null outside OnGUI.
        public static Event current { get; internal set; }

        // Setting the type also sets rawType; Use() changes only type.
        public EventType type
        {
            get { return typeNow; }
            set { typeNow = value; typeRaw = value; }
        }

        public EventType rawType
        {
            get { return typeRaw; }
        }

        public int button { get; set; }

        public Vector2 mousePosition
        {
            get { return GUIHost.Dispatching(this) ? GUI.ToLocal(screenPosition) : screenPosition; }
            set { screenPosition = GUIHost.Dispatching(this) ? GUI.ToScreen(value) : value; }
        }

        // Wheel: positive y scrolls down (content moves up), as IMGUI reports it.
        public Vector2 delta { get; set; }

        public char character { get; set; }

        public KeyCode keyCode { get; set; }

        // Marks the event as consumed so later controls in the same pass ignore it.
        public void Use()
        {
            typeNow = EventType.Used;
        }
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Ignore = 11,
        Used = 12,
    }

    // The engine's key codes for keyboard GUI events; only the editing keys a text field reads.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Delete = 127,
    }
}
