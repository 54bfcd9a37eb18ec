// Host side of the IMGUI stand-in: runs each frame's GUI events through OnGUI and records what the Repaint pass draws.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    public static class GUIHost
    {
        // One thing the Repaint pass drew: its visible screen rectangle (top-left origin), its text
        // (a texture's name for textures), kind "label" | "button" | "field" | "texture", the control
        // name of a field, and the texture drawn.
        public sealed class Drawn
        {
            public readonly Rect rect;
            public readonly string text;
            public readonly string kind;
            public readonly string control;
            public readonly Texture texture;

            internal Drawn(Rect rect, string text, string kind, string control, Texture texture)
            {
                this.rect = rect;
                this.text = text;
                this.kind = kind;
                this.control = control;
                this.texture = texture;
            }
        }

        static readonly List<Event> queue = new List<Event>();
        static List<Drawn> record;
        static List<Drawn> screen = new List<Drawn>();
        static bool dispatching;
        // Where the last queued mouse event was; the Repaint event carries it for hover.
        static Vector2 mouse;

        // The last Repaint pass's record.
        public static IReadOnlyList<Drawn> Screen
        {
            get { return screen; }
        }

        internal static bool Recording
        {
            get { return record != null; }
        }

        internal static void Add(Drawn d)
        {
            record.Add(d);
        }

        // True while onGUI handles e, so its mousePosition is read in control coordinates.
        internal static bool Dispatching(Event e)
        {
            return dispatching && ReferenceEquals(e, Event.current);
        }

        // Queues a MouseDown, MouseUp, MouseDrag, ScrollWheel or KeyDown event for the next frame,
        // with mousePosition in screen pixels (top-left origin).
        public static void Queue(Event e)
        {
            queue.Add(e);
            if (e.type != EventType.KeyDown && e.type != EventType.KeyUp)
            {
                mouse = e.screenPosition;
            }
        }

        // Runs onGUI once for each queued event in order, then once for a Repaint event whose
        // drawing becomes Screen.
        public static void RunFrame(Action onGUI)
        {
            List<Event> events = new List<Event>(queue);
            queue.Clear();
            try
            {
                foreach (Event e in events)
                {
                    Dispatch(e, onGUI);
                }
                Event repaint = new Event();
                repaint.type = EventType.Repaint;
                repaint.screenPosition = mouse;
                record = new List<Drawn>();
                try
                {
                    Dispatch(repaint, onGUI);
                    screen = record;
                }
                finally
                {
                    record = null;
                }
            }
            finally
            {
                GUI.EndFrame();
            }
        }

        static void Dispatch(Event e, Action onGUI)
        {
            GUI.BeginPass();
            Event.current = e;
            dispatching = true;
            try
            {
                onGUI();
            }
            finally
            {
                dispatching = false;
                Event.current = null;
                // A mouse-up always ends the hot control, even if no control took it.
                if (e.rawType == EventType.MouseUp)
                {
                    GUI.hotControl = 0;
                }
            }
        }

        // Fills drawn only with the engine's white texture are left out of the printed screen.
        static bool Shown(Drawn d)
        {
            if (d.kind == "texture")
            {
                return !ReferenceEquals(d.texture, Texture2D.whiteTexture);
            }
            return d.kind == "field" || d.text.Length > 0;
        }

        static string Line(Drawn d)
        {
            if (d.kind == "field")
            {
                return "[field " + d.control + "] " + d.text;
            }
            if (d.kind == "texture")
            {
                return "<texture " + d.text + " " + d.texture.width + "x" + d.texture.height + ">";
            }
            return d.text;
        }

        // The screen one line each: "x y w h | text", "x y w h | [field NAME] TEXT" or
        // "x y w h | <texture NAME WxH>", rectangles rounded to whole pixels.
        public static string Print()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Drawn d in screen)
            {
                if (!Shown(d))
                {
                    continue;
                }
                sb.Append(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} | ",
                    (int)Math.Round(d.rect.x), (int)Math.Round(d.rect.y), (int)Math.Round(d.rect.width), (int)Math.Round(d.rect.height)));
                sb.Append(Line(d).Replace("\r", "").Replace("\n", "\\n"));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        // The screen rect of the entry showing text: an exact match first (a field also matches by
        // its control name or its text), else the first whose printed text contains it; null if none.
        public static Rect? Find(string text)
        {
            foreach (Drawn d in screen)
            {
                if (Shown(d) && (Line(d) == text || d.text == text || (d.kind == "field" && d.control == text)))
                {
                    return d.rect;
                }
            }
            foreach (Drawn d in screen)
            {
                if (Shown(d) && Line(d).Contains(text))
                {
                    return d.rect;
                }
            }
            return null;
        }

        // Forgets queued events, the record, focus, the hot control and scroll state (fresh worlds).
        public static void Reset()
        {
            queue.Clear();
            screen = new List<Drawn>();
            record = null;
            mouse = new Vector2(0f, 0f);
            GUI.Reset();
        }
    }
}
