// Stand-in for the Unity engine's immediate-mode GUI class so the plug-in runs outside the game.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Controls work on the current Event as IMGUI's do: each takes a control id in call order, mouse
    // controls take the hot control on MouseDown inside their rect, text fields take keyboard focus.
    // During the Repaint pass every label, button, field and texture is recorded for GUIHost.
    public static class GUI
    {
        // An open group or scroll view: where its content origin is in GUI space (before the
        // matrix) and the screen rectangle it clips its content to.
        struct Clip
        {
            public float x;
            public float y;
            public Rect screen;
        }

        // An open scroll view, finished by EndScrollView.
        struct ScrollView
        {
            public int id;
            public Rect position;
            public Rect view;
            public Vector2 scroll;
        }

        static readonly List<Clip> clips = new List<Clip>();
        static readonly Stack<ScrollView> scrollViews = new Stack<ScrollView>();
        // Scroll positions changed by the wheel, handed back by the next BeginScrollView of that id.
        static readonly Dictionary<int, Vector2> scrolled = new Dictionary<int, Vector2>();
        // Names given with SetNextControlName in the current pass, by control id.
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static int lastId;
        static string nextName;
        static int focusId;
        static string focusName;
        static GUISkin skinValue;

        // The control that owns the mouse between MouseDown and MouseUp (0: none).
        internal static int hotControl;

        public static Matrix4x4 matrix { get; set; } = Identity;
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        public static GUISkin skin
        {
            get
            {
                if (skinValue == null)
                {
                    skinValue = new GUISkin();
                }
                return skinValue;
            }
        }

        static Matrix4x4 Identity
        {
            get { return Matrix4x4.Scale(new Vector3(1f, 1f, 1f)); }
        }

        // Called by GUIHost before each event pass: the state the engine gives OnGUI.
        internal static void BeginPass()
        {
            clips.Clear();
            scrollViews.Clear();
            names.Clear();
            lastId = 0;
            nextName = null;
            matrix = Identity;
            color = Color.white;
            depth = 0;
        }

        internal static void EndFrame()
        {
            scrolled.Clear();
        }

        internal static void Reset()
        {
            BeginPass();
            scrolled.Clear();
            hotControl = 0;
            focusId = 0;
            focusName = null;
        }

        // GUI space origin of the innermost group's content.
        static float OffsetX
        {
            get { return clips.Count > 0 ? clips[clips.Count - 1].x : 0f; }
        }

        static float OffsetY
        {
            get { return clips.Count > 0 ? clips[clips.Count - 1].y : 0f; }
        }

        internal static Vector2 ToScreen(Vector2 local)
        {
            Vector3 p = matrix.MultiplyPoint3x4(new Vector3(local.x + OffsetX, local.y + OffsetY, 0f));
            return new Vector2(p.x, p.y);
        }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x - OffsetX, p.y - OffsetY);
        }

        // The screen rectangle bounding a rect in the current control coordinates.
        static Rect ScreenRect(Rect r)
        {
            Vector2 a = ToScreen(new Vector2(r.xMin, r.yMin));
            Vector2 b = ToScreen(new Vector2(r.xMax, r.yMin));
            Vector2 c = ToScreen(new Vector2(r.xMin, r.yMax));
            Vector2 d = ToScreen(new Vector2(r.xMax, r.yMax));
            float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x));
            float y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y));
            float x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        // What is visible now, in screen pixels: the innermost group, else the whole screen.
        static Rect ClipRect
        {
            get { return clips.Count > 0 ? clips[clips.Count - 1].screen : new Rect(0, 0, Screen.width, Screen.height); }
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin), y0 = Math.Max(a.yMin, b.yMin);
            float x1 = Math.Min(a.xMax, b.xMax), y1 = Math.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        // The mouse is over the rect and over the visible part of the innermost group.
        static bool Hit(Rect r)
        {
            Event e = Event.current;
            return r.Contains(e.mousePosition) && ClipRect.Contains(e.screenPosition);
        }

        static void Record(string kind, Rect r, string text, string control, Texture texture)
        {
            if (!GUIHost.Recording)
            {
                return;
            }
            Rect shown = Intersect(ScreenRect(r), ClipRect);
            if (shown.width <= 0f || shown.height <= 0f)
            {
                return;
            }
            GUIHost.Add(new GUIHost.Drawn(shown, text ?? "", kind, control, texture));
        }

        static int ControlId()
        {
            int id = ++lastId;
            if (nextName != null)
            {
                names[id] = nextName;
                nextName = null;
            }
            return id;
        }

        static bool Focused(int id)
        {
            if (focusName != null)
            {
                return names.TryGetValue(id, out string n) && n == focusName;
            }
            return id == focusId;
        }

        public static void SetNextControlName(string name)
        {
            nextName = name;
        }

        // A null or empty name drops keyboard focus.
        public static void FocusControl(string name)
        {
            focusId = 0;
            focusName = string.IsNullOrEmpty(name) ? null : name;
        }

        public static string GetNameOfFocusedControl()
        {
            if (focusName != null)
            {
                return focusName;
            }
            return focusId != 0 && names.TryGetValue(focusId, out string n) ? n : "";
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Event.current.type == EventType.Repaint)
            {
                Record("label", position, text, null, null);
            }
        }

        // A mouse press that starts inside a control belongs to it until the release: returns the
        // mouse event the control took (and used), or Ignore when the event is not its own.
        static EventType Take(int id, Rect position)
        {
            Event e = Event.current;
            EventType type = e.type;
            bool own = type == EventType.MouseDown ? Hit(position)
                : (type == EventType.MouseDrag || type == EventType.MouseUp) && hotControl == id;
            if (!own)
            {
                return EventType.Ignore;
            }
            hotControl = type == EventType.MouseUp ? 0 : id;
            e.Use();
            return type;
        }

        // True on the MouseUp inside the rect that the MouseDown also hit.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = ControlId();
            if (Event.current.type == EventType.Repaint)
            {
                Record("button", position, content == null ? "" : content.text, null, null);
            }
            return Take(id, position) == EventType.MouseUp && Hit(position);
        }

        public static string TextField(Rect position, string text, GUIStyle style)
        {
            return TextField(position, text, -1, style);
        }

        // A click focuses the field; typed characters go to its end, backspace removes the last one;
        // maxLength (when not negative) caps typing.
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = ControlId();
            names.TryGetValue(id, out string name);
            if (Take(id, position) == EventType.MouseDown)
            {
                focusId = id;
                focusName = name;
            }
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.KeyDown:
                    if (!Focused(id))
                    {
                        break;
                    }
                    if (e.keyCode == KeyCode.Backspace || e.character == '\b')
                    {
                        if (text.Length > 0)
                        {
                            text = text.Substring(0, text.Length - 1);
                        }
                        e.Use();
                    }
                    else if (e.character >= ' ' && e.character != (char)127)
                    {
                        if (maxLength < 0 || text.Length < maxLength)
                        {
                            text += e.character;
                        }
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    Record("field", position, text, name ?? "", null);
                    break;
            }
            return text;
        }

        // Pressing or dragging sets the value from the mouse's place along the track.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            EventType taken = Take(ControlId(), position);
            return taken == EventType.MouseDown || taken == EventType.MouseDrag ? SliderValue(position, leftValue, rightValue) : value;
        }

        static float SliderValue(Rect position, float leftValue, float rightValue)
        {
            float t = position.width > 0f ? (Event.current.mousePosition.x - position.x) / position.width : 0f;
            t = Math.Max(0f, Math.Min(1f, t));
            return leftValue + t * (rightValue - leftValue);
        }

        // Content inside is placed relative to the group's corner and clipped to it.
        public static void BeginGroup(Rect position)
        {
            ControlId();
            Push(position.x, position.y, position);
        }

        public static void EndGroup()
        {
            clips.RemoveAt(clips.Count - 1);
        }

        static void Push(float x, float y, Rect position)
        {
            clips.Add(new Clip { x = OffsetX + x, y = OffsetY + y, screen = Intersect(ScreenRect(position), ClipRect) });
        }

        // Shows viewRect through position, scrolled by scrollPosition (kept within the content).
        // The wheel over the view scrolls it 20 pixels per unit of delta, as the engine does.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            int id = ControlId();
            if (scrolled.TryGetValue(id, out Vector2 wheel))
            {
                scrollPosition = wheel;
            }
            scrollPosition = Clamp(scrollPosition, position, viewRect);
            scrollViews.Push(new ScrollView { id = id, position = position, view = viewRect, scroll = scrollPosition });
            Push(position.x - scrollPosition.x - viewRect.x, position.y - scrollPosition.y - viewRect.y, position);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            ScrollView s = scrollViews.Pop();
            clips.RemoveAt(clips.Count - 1);
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && Hit(s.position))
            {
                Vector2 next = new Vector2(s.scroll.x + e.delta.x * 20f, s.scroll.y + e.delta.y * 20f);
                scrolled[s.id] = Clamp(next, s.position, s.view);
                e.Use();
            }
        }

        static Vector2 Clamp(Vector2 scroll, Rect position, Rect view)
        {
            float x = Math.Max(0f, Math.Min(scroll.x, view.width - position.width));
            float y = Math.Max(0f, Math.Min(scroll.y, view.height - position.height));
            return new Vector2(x, y);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            DrawTexture(position, image, ScaleMode.StretchToFill, true);
        }

        // Drawn (recorded) only on Repaint, like the engine; ScaleToFit records the fitted rect.
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (Event.current.type != EventType.Repaint || image == null)
            {
                return;
            }
            if (scaleMode == ScaleMode.ScaleToFit && image.width > 0 && image.height > 0 && position.height > 0f)
            {
                float aspect = (float)image.width / image.height;
                if (aspect > position.width / position.height)
                {
                    float h = position.width / aspect;
                    position = new Rect(position.x, position.y + (position.height - h) / 2f, position.width, h);
                }
                else
                {
                    float w = position.height * aspect;
                    position = new Rect(position.x + (position.width - w) / 2f, position.y, w, position.height);
                }
            }
            Record("texture", position, image.name, null, image);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (Event.current.type != EventType.Repaint || image == null)
            {
                return;
            }
            Record("texture", position, image.name, null, image);
        }
    }
}
