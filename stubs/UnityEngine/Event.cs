// Stand-in for the engine's GUI events (UnityEngine.Event, EventType): GuiLog sets the current event for each GUI pass.
using System;

namespace UnityEngine
{
    // Values as in the engine.
    public enum EventType
    {
        MouseUp = 1,
        KeyDown = 4,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public class Event
    {
        /// <summary>The event being processed; null outside OnGUI.</summary>
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }

        /// <summary>Input.mousePosition in the current GUI space: y from the top, through the inverse of GUI.matrix,
        /// relative to the open area or scroll view.</summary>
        public Vector2 mousePosition => GUILayoutUtility.LocalMouse();

        public void Use() { type = EventType.Used; }
    }
}
